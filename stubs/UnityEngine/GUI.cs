// Stand-in for the engine's immediate-mode GUI (GUI, GUILayout, GUIStyle): nothing is drawn. The
// texts of the labels and buttons drawn in the current OnGUI pass are kept (what a player would
// see), a click queued by a button's text makes the next Button call with that text answer true
// once, and Begin and End calls must balance, as in the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum CursorLockMode { None, Locked, Confined }
    public enum KeyCode { None = 0, Escape = 27 }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            // The copy shares the source style's padding object in this stub, so changing one
            // style's padding changes the other's, unlike Unity, where the copy gets its own
            // padding.
            padding = other.padding;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
        }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>The texts drawn in the current OnGUI pass: labels as they are, buttons in brackets.</summary>
        public static readonly List<string> Drawn = new List<string>();
        static readonly List<string> s_clicks = new List<string>();
        internal static readonly Stack<string> s_open = new Stack<string>();

        /// <summary>The player clicks the button with this text the next time it is drawn.</summary>
        public static void Click(string buttonText) => s_clicks.Add(buttonText);

        internal static void BeginPass() { Drawn.Clear(); s_open.Clear(); }
        internal static void EndPass()
        {
            s_clicks.Clear();
            if (s_open.Count > 0) throw new InvalidOperationException("GUI Error: " + s_open.Count + " layout group(s) left open: " + string.Join(", ", s_open));
        }

        internal static bool Pressed(string text)
        {
            Drawn.Add("[" + text + "]");
            return s_clicks.Remove(text);
        }

        public static void Label(Rect r, string text, GUIStyle style) => Drawn.Add(text);
        public static void Box(Rect r, GUIContent content, GUIStyle style) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) { }
    }

    public static class GUILayout
    {
        static void Open(string kind) => GUI.s_open.Push(kind);
        static void Close(string kind)
        {
            if (GUI.s_open.Count == 0 || GUI.s_open.Peek() != kind)
                throw new InvalidOperationException("GUI Error: End" + kind + " doesn't match the open group");
            GUI.s_open.Pop();
        }

        public static void BeginArea(Rect r) => Open("Area");
        public static void EndArea() => Close("Area");
        public static void BeginHorizontal(params GUILayoutOption[] o) => Open("Horizontal");
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] o) => Open("Horizontal");
        public static void EndHorizontal() => Close("Horizontal");
        public static void BeginVertical(params GUILayoutOption[] o) => Open("Vertical");
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] o) => Open("Vertical");
        public static void EndVertical() => Close("Vertical");
        /// <summary>
        /// This stub always returns the scroll position it was given, unlike Unity, which returns
        /// the new position after the player scrolls or drags.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] o) { Open("ScrollView"); return scroll; }
        public static void EndScrollView() => Close("ScrollView");

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Drawn.Add(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Pressed(text);
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }

        public static GUILayoutOption Width(float w) => new GUILayoutOption("Width", w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption("Height", h);
        public static GUILayoutOption MinHeight(float h) => new GUILayoutOption("MinHeight", h);
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// This stub always returns a rect at the origin and ignores the options, unlike Unity,
        /// which reserves the space in the current layout group and returns where it lies.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] o) => new Rect(0, 0, width, height);
    }
}
