// Stand-in for the Unity engine's immediate mode GUI (UnityEngine IMGUI). Nothing is drawn: every
// Label, Button, HorizontalSlider and TextField of a pass is recorded as a numbered line, the
// screen, and the host's one queued action (Engine.Act) is answered by its control in the next
// pass. Styles, skins and textures only hold their values.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;
        private readonly int _width;
        public Texture2D(int width, int height) { _width = width; _pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) { _pixels[y * _width + x] = c; }
        public void Apply() { }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public int fontSize;
        public float fixedHeight;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool wordWrap;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            fontSize = other.fontSize; fixedHeight = other.fixedHeight; alignment = other.alignment;
            fontStyle = other.fontStyle; wordWrap = other.wordWrap; padding = other.padding;
        }
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(), label = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>
        /// Does nothing, so a window never moves, unlike Unity, where a drag on the window moves
        /// it.
        /// </summary>
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        internal static readonly List<string> screen = new List<string>();
        internal static Tuple<int, string> action;

        // Records the control and answers whether the queued action is meant for it.
        private static bool Record(string kind, string text, out string value)
        {
            int n = screen.Count + 1;
            screen.Add(n + " " + kind + " " + text);
            bool hit = action != null && action.Item1 == n;
            value = hit ? action.Item2 : null;
            return hit;
        }

        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title, GUIStyle style, params GUILayoutOption[] options)
        {
            // Calls the window function once per pass and returns the rect unchanged. Unity runs
            // it for each GUI event, such as layout and repaint, and sizes the window to its
            // layout.
            func(id);
            return rect;
        }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { string v; Record("Label", text, out v); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { string v; return Record("Button", text, out v); }
        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] options)
        {
            string v;
            var c = CultureInfo.InvariantCulture;
            if (Record("Slider", value.ToString("F3", c) + " (" + min.ToString(c) + ".." + max.ToString(c) + ")", out v) && v != null)
                return Mathf.Clamp(float.Parse(v, c), min, max);
            return value;
        }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            string v;
            return Record("TextField", text, out v) && v != null ? v : text;
        }
    }
}
