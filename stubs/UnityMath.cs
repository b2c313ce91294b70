// Stand-in for the Unity engine's math types (UnityEngine): vectors, quaternions, matrices, bounds.
// Column vectors as Unity documents them; the work is done by System.Numerics, which stores the
// transposed (row vector) form of each matrix.
using System;
using System.Globalization;
using SN = System.Numerics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        internal SN.Vector3 Num => new SN.Vector3(x, y, z);
        internal static Vector3 From(SN.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => From(SN.Vector3.Cross(a.Num, b.Num));
        public static Vector3 Min(Vector3 a, Vector3 b) => From(SN.Vector3.Min(a.Num, b.Num));
        public static Vector3 Max(Vector3 a, Vector3 b) => From(SN.Vector3.Max(a.Num, b.Num));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        // Unity compares vectors approximately.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override string ToString() => ToString("F2");
        public string ToString(string format)
        {
            var c = CultureInfo.InvariantCulture;
            return "(" + x.ToString(format, c) + ", " + y.ToString(format, c) + ", " + z.ToString(format, c) + ")";
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        internal SN.Quaternion Num => new SN.Quaternion(x, y, z, w);
        internal static Quaternion From(SN.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public static Quaternion AngleAxis(float angle, Vector3 axis)
            => From(SN.Quaternion.CreateFromAxisAngle(axis.normalized.Num, angle * Mathf.Deg2Rad));
        // Columns right = up x forward, up, forward, as in Unity's left-handed frame.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
            => From(SN.Quaternion.Normalize(SN.Quaternion.CreateFromRotationMatrix(SN.Matrix4x4.CreateWorld(SN.Vector3.Zero, -forward.Num, upwards.Num))));
        public static Quaternion Inverse(Quaternion q) => From(SN.Quaternion.Inverse(q.Num));
        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = Math.Min(Math.Abs(SN.Quaternion.Dot(a.Num, b.Num)), 1f);
            return d > 1f - 1e-6f ? 0f : (float)Math.Acos(d) * 2f * Mathf.Rad2Deg;
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Num * b.Num);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(SN.Vector3.Transform(v.Num, q.Num));
    }

    public struct Matrix4x4
    {
        // The row vector form of this matrix: m here is the transpose of Unity's matrix.
        private SN.Matrix4x4 m;
        private Matrix4x4(SN.Matrix4x4 m) { this.m = m; }
        public static Matrix4x4 identity => new Matrix4x4(SN.Matrix4x4.Identity);
        public static Matrix4x4 Translate(Vector3 v) => new Matrix4x4(SN.Matrix4x4.CreateTranslation(v.Num));
        public static Matrix4x4 Rotate(Quaternion q) => new Matrix4x4(SN.Matrix4x4.CreateFromQuaternion(q.Num));
        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4(SN.Matrix4x4.CreateScale(v.Num));
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => Translate(pos) * Rotate(q) * Scale(s);
        // Unity's a * b applies b first.
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b.m * a.m);
        public Matrix4x4 inverse { get { SN.Matrix4x4 r; SN.Matrix4x4.Invert(m, out r); return new Matrix4x4(r); } }
        public Vector4 GetColumn(int i)
        {
            switch (i)
            {
                case 0: return new Vector4(m.M11, m.M12, m.M13, m.M14);
                case 1: return new Vector4(m.M21, m.M22, m.M23, m.M24);
                case 2: return new Vector4(m.M31, m.M32, m.M33, m.M34);
                // Any index other than 0, 1 or 2 gives column 3 here. Unity throws an
                // IndexOutOfRangeException for an index outside 0 to 3.
                default: return new Vector4(m.M41, m.M42, m.M43, m.M44);
            }
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => Vector3.From(SN.Vector3.Transform(p.Num, m));
        public Vector3 lossyScale => new Vector3(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);
        // The scale left once the rotation r is taken out of the 3x3 part: Unity's lossy scale.
        internal Vector3 ScaleWithout(Quaternion r)
        {
            var inv = Quaternion.Inverse(r);
            return new Vector3((inv * GetColumn(0)).x, (inv * GetColumn(1)).y, (inv * GetColumn(2)).z);
        }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static float Sin(float v) => (float)Math.Sin(v);
    }
}
