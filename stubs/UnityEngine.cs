// Stand-in for the Unity engine (UnityEngine): objects and their lifetime, game objects, components,
// the transform hierarchy, behaviours and coroutines, input, cursor, camera and renderers.
// Engine is not Unity's: it is the host's handle that runs frames, loads a scene and delivers input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum CursorLockMode { None, Locked, Confined }

    public class Object
    {
        internal bool destroyed, dontDestroy;
        private string _name;
        public virtual string name { get => _name; set => _name = value; }

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        // A destroyed object compares equal to null and is false as a bool.
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !Alive(this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        // Takes effect at the end of the frame.
        public static void Destroy(Object o) { if (Alive(o) && !Engine.pending.Contains(o)) Engine.pending.Add(o); }
        public static void DontDestroyOnLoad(Object o)
        {
            var c = o as Component;
            var go = c != null ? c.gameObject : o as GameObject;
            // Marks the root of the object's tree, whatever object is passed. Unity takes only a
            // root game object or a component on one, and otherwise warns and marks nothing.
            if (go != null) go.transform.Root().gameObject.dontDestroy = true; else o.dontDestroy = true;
        }
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
        {
            // The sort mode is ignored, and results follow the order in which the game objects
            // were made, while Unity sorts by instance ID when asked. Only components are
            // searched, so asking for GameObject finds nothing here, unlike Unity.
            return Engine.objects.Where(g => inactive == FindObjectsInactive.Include || g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<T>()).Where(Alive).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag. No OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        // Awake runs at once.
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            // Only Awake is sent. This stub never sends OnEnable or Start, which Unity sends to a
            // new enabled behaviour.
            Engine.Send(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => Alive(c as Object));
        public T[] GetComponents<T>() => components.OfType<T>().Where(c => Alive(c as Object)).ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            // Tests only activeSelf, so a starting object under an inactive parent is still
            // searched. Unity tests activeInHierarchy and would skip it.
            if (!includeInactive && !t.gameObject.activeSelf) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (var child in t.children) Collect(child, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        internal Transform Root() => _parent != null ? _parent.Root() : this;
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent != null ? _parent.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => localToWorldMatrix.GetColumn(3);
            set => localPosition = _parent != null ? _parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * localRotation : localRotation;
            set => localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }
        public Vector3 lossyScale => localToWorldMatrix.ScaleWithout(rotation);
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        // True for the transform itself too.
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }
        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var world = localToWorldMatrix;
            var rot = rotation;
            if (_parent != null) _parent.children.Remove(this);
            _parent = p;
            if (p != null) p.children.Add(this);
            if (!worldPositionStays) return;
            var local = p != null ? p.worldToLocalMatrix * world : world;
            localPosition = local.GetColumn(3);
            localRotation = p != null ? Quaternion.Inverse(p.rotation) * rot : rot;
            localScale = local.ScaleWithout(localRotation);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting it sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal AsyncOperation wait;
        internal bool done;

        // Runs until the next yield: null waits a frame, a nested IEnumerator runs to its end
        // first, an AsyncOperation waits until it is done.
        internal void Step()
        {
            // Only a destroyed owner ends the routine here. Unity also stops a behaviour's
            // coroutines when its game object is deactivated.
            if (done || !Object.Alive(owner)) { done = true; return; }
            if (wait != null) { if (!wait.isDone) return; wait = null; }
            while (stack.Count > 0)
            {
                var e = stack.Peek();
                if (!e.MoveNext()) { stack.Pop(); continue; }
                if (e.Current is IEnumerator nested) { stack.Push(nested); continue; }
                wait = e.Current as AsyncOperation;
                return;
            }
            done = true;
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts even when the game object is inactive. Unity refuses there with an error.
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Engine.coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Clear, Return, Pause, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Minus, Equals, Comma, Period, Slash, Backslash, Semicolon, Quote, BackQuote, LeftBracket, RightBracket,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, CapsLock,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        // True during the one frame the host pressed the key.
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Cursor
    {
        private static CursorLockMode _lockState;
        private static bool _visible = true;
        // The setters are not inlined, so a Harmony patch on them takes effect.
        public static CursorLockMode lockState { get => _lockState; [MethodImpl(MethodImplOptions.NoInlining)] set => _lockState = value; }
        public static bool visible { get => _visible; [MethodImpl(MethodImplOptions.NoInlining)] set => _visible = value; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Picks the first enabled camera on an active object. Unity's main camera is the first
        /// enabled one tagged MainCamera, and this stub has no tags.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault(c => c.enabled);
    }

    public class Collider : Component { }
    public class Material : Object { }
    public class Mesh : Object { public Bounds bounds { get; set; } }
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();
    }

    public class Renderer : Component
    {
        private Dictionary<string, object> _block = new Dictionary<string, object>();
        public bool enabled { get; set; } = true;
        public virtual Bounds localBounds { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public void GetPropertyBlock(MaterialPropertyBlock block) { block.values = new Dictionary<string, object>(_block); }
        public void SetPropertyBlock(MaterialPropertyBlock block) { _block = new Dictionary<string, object>(block.values); }
    }

    public class MeshRenderer : Renderer
    {
        // The bounds of the mesh of the MeshFilter beside it.
        public override Bounds localBounds
        {
            get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default(Bounds); }
        }
    }
    public class SkinnedMeshRenderer : Renderer { public Transform rootBone { get; set; } }
    public class ParticleSystemRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class LineRenderer : Renderer { }

    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pending = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // Calls a Unity message (Awake, Update, ...) by name, as the engine does; an exception is
        // logged and the frame goes on.
        internal static void Send(Component c, string message)
        {
            var type = c.GetType();
            MethodInfo m;
            if (!Messages.TryGetValue((type, message), out m))
            {
                for (var t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  :Unity] " + e.InnerException); }
        }

        private static void SendAll(string message)
        {
            foreach (var b in objects.SelectMany(g => g.components.OfType<Behaviour>()).ToArray())
                if (Object.Alive(b) && b.isActiveAndEnabled) Send(b, message);
        }

        /// <summary>One frame: Update, coroutines, LateUpdate, OnGUI, then the destroys.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            SendAll("Update");
            foreach (var c in coroutines.ToArray()) c.Step();
            coroutines.RemoveAll(c => c.done);
            SendAll("LateUpdate");
            GUILayout.screen.Clear();
            SendAll("OnGUI");
            GUILayout.action = null;
            Input.down.Clear();
            FlushDestroys();
        }

        /// <summary>The key is down during the next frame only.</summary>
        public static void PressKey(KeyCode key) { Input.down.Add(key); }

        /// <summary>The numbered controls of the last IMGUI pass.</summary>
        public static IReadOnlyList<string> Screen => GUILayout.screen;

        /// <summary>Acts on control N in the next IMGUI pass: a click (value null), a slider value or a typed text.</summary>
        public static void Act(int control, string value) { GUILayout.action = Tuple.Create(control, value); }

        /// <summary>Loads an empty scene: every object not marked by DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene() { DestroyAll(false); }

        /// <summary>Destroys everything, marked objects too: a fresh engine.</summary>
        public static void Reset()
        {
            DestroyAll(true);
            coroutines.Clear();
            Input.down.Clear();
            GUILayout.screen.Clear();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private static void DestroyAll(bool all)
        {
            foreach (var g in objects.Where(g => g.transform.parent == null && (all || !g.dontDestroy)).ToArray()) Object.Destroy(g);
            FlushDestroys();
        }

        private static void FlushDestroys()
        {
            while (pending.Count > 0)
            {
                var o = pending[0];
                pending.RemoveAt(0);
                if (!Object.Alive(o)) continue;
                var go = o as GameObject;
                var c = o as Component;
                if (go != null)
                {
                    // OnDestroy runs while the whole tree is still alive, then the tree goes.
                    var tree = go.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToArray();
                    foreach (var b in tree.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray()) Send(b, "OnDestroy");
                    go.transform.SetParent(null, false);
                    foreach (var g in tree)
                    {
                        foreach (var k in g.components) k.destroyed = true;
                        g.destroyed = true;
                        objects.Remove(g);
                    }
                }
                else if (c != null)
                {
                    if (c is MonoBehaviour) Send(c, "OnDestroy");
                    c.destroyed = true;
                    c.gameObject.components.Remove(c);
                }
                else o.destroyed = true;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}
