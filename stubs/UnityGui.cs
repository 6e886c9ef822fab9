// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, Event) and input
// (Input, KeyCode, Screen, Cursor). Nothing is rendered: what OnGUI draws is recorded as text lines
// so the host can print it, and keys are pressed by the host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        /// <summary>Presses a key for the coming frame, as the player would.</summary>
        public static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) { if (held.Remove(key)) up.Add(key); }
        internal static void EndFrame() { down.Clear(); up.Clear(); }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int b) => held.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => down.Contains(KeyCode.Mouse0 + b);
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;
        public static Vector3 mousePosition { get; set; }
        /// <summary>
        /// Always zero in this stub, so scroll wheel input never arrives; Unity reports how far the
        /// wheel moved this frame.
        /// </summary>
        public static Vector2 mouseScrollDelta => Vector2.zero;
        /// <summary>
        /// Always empty here, so no typed characters come through this property; Unity returns the
        /// characters entered this frame.
        /// </summary>
        public static string inputString => "";
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used = 12 }
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4 }
    public sealed class Event
    {
        static readonly Queue<Event> queued = new Queue<Event>();
        public static Event current { get; set; } = new Event();
        public EventType type { get; set; } = EventType.Layout;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp;
        public void Use() { type = EventType.Used; }
        /// <summary>Queues an event that the next OnGUI pass receives, as a key typed into a window.</summary>
        public static void Queue(Event e) => queued.Enqueue(e);
        internal static Event Pending(EventType fallback) => queued.Count > 0 ? queued.Dequeue() : new Event { type = fallback };
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState { public Color textColor = Color.white; public Texture2D background; }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState();
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public bool stretchWidth { get; set; }
        public bool stretchHeight { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public Vector2 contentOffset { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public GUIStyle() { }
        /// <summary>
        /// Unity's copy constructor copies every property, but this one leaves focused, the four
        /// "on" states, border, overflow, contentOffset and both stretch flags at their defaults.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            active = new GUIStyleState { textColor = other.active.textColor, background = other.active.background };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; font = other.font;
            clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }
        public static GUIStyle none => new GUIStyle();
        /// <summary>Glyph boxes are roughly half as wide as the font is tall.</summary>
        public Vector2 CalcSize(GUIContent content) { string t = content?.text ?? ""; var lines = t.Split('\n'); return new Vector2(lines.Max(l => l.Length) * fontSize * 0.55f + padding.horizontal, lines.Length * fontSize * 1.25f + padding.vertical); }
        /// <summary>
        /// Characters per line come from a fixed width per character rather than measured glyphs as
        /// in Unity: width 200 at fontSize 14 with no padding gives 200 / 7.7, about 26 characters
        /// per line.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            string t = content?.text ?? ""; float perLine = Math.Max(1f, (width - padding.horizontal) / (fontSize * 0.55f));
            int lines = wordWrap ? t.Split('\n').Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length / perLine))) : t.Split('\n').Length;
            return lines * fontSize * 1.25f + padding.vertical;
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle(), toggle = new GUIStyle(), textField = new GUIStyle(), textArea = new GUIStyle(), window = new GUIStyle(), horizontalSlider = new GUIStyle(), horizontalSliderThumb = new GUIStyle(), verticalScrollbar = new GUIStyle(), scrollView = new GUIStyle();
        public Font font { get; set; }
    }

    public class GUIContent
    {
        public string text; public Texture image; public string tooltip;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public static GUIContent none => new GUIContent("");
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }
        public static Vector2 ScreenToGUIPoint(Vector2 p) => p;
        /// <summary>
        /// Does nothing here, whereas Unity changes GUI.matrix so later drawing is scaled around
        /// the pivot.
        /// </summary>
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot) { }
    }

    public static class GUI
    {
        static readonly List<string> drawn = new List<string>();
        static readonly HashSet<string> clicks = new HashSet<string>();
        /// <summary>What the last OnGUI pass drew, one text line each.</summary>
        public static IReadOnlyList<string> Drawn => drawn;
        /// <summary>The next GUI pass reports a click on the button or toggle that carries this text.</summary>
        public static void Click(string text) => clicks.Add(text);
        internal static void BeginFrame() { drawn.Clear(); }
        internal static void Record(string kind, string text) { if (!string.IsNullOrEmpty(text)) drawn.Add(kind + " " + text); }
        internal static bool Clicked(string text) => text != null && clicks.Remove(text);
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; }
        public static void Label(Rect r, string text) => Record("[label]", text);
        public static void Label(Rect r, string text, GUIStyle style) => Record("[label]", text);
        public static void Label(Rect r, GUIContent content) => Record("[label]", content?.text);
        public static void Label(Rect r, GUIContent content, GUIStyle style) => Record("[label]", content?.text);
        public static void Label(Rect r, Texture image) { }
        public static void Box(Rect r, string text) => Record("[box]", text);
        public static void Box(Rect r, string text, GUIStyle style) => Record("[box]", text);
        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record("[box]", content?.text);
        public static void Box(Rect r, Texture image) { }
        public static bool Button(Rect r, string text) { Record("[button]", text); return enabled && Clicked(text); }
        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, text);
        public static bool Button(Rect r, GUIContent content) => Button(r, content?.text);
        public static bool Button(Rect r, GUIContent content, GUIStyle style) => Button(r, content?.text);
        /// <summary>
        /// Always false, so an image button can never be clicked here; Unity returns true on the
        /// frame it is clicked.
        /// </summary>
        public static bool Button(Rect r, Texture image, GUIStyle style) => false;
        /// <summary>
        /// Unlike Unity, a toggle still flips on a click while GUI.enabled is false.
        /// </summary>
        public static bool Toggle(Rect r, bool value, string text) { Record("[toggle]", (value ? "[x] " : "[ ] ") + text); return Clicked(text) ? !value : value; }
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style) => Toggle(r, value, text);
        public static bool Toggle(Rect r, bool value, GUIContent content, GUIStyle style) => Toggle(r, value, content?.text);
        static string typed;
        /// <summary>The next text field drawn takes this text, as typing into the focused field does.</summary>
        public static void Type(string text) => typed = text;
        public static string TextField(Rect r, string text) { if (typed != null) { text = typed; typed = null; } Record("[field]", text); return text; }
        public static string TextField(Rect r, string text, GUIStyle style) => TextField(r, text);
        /// <summary>
        /// The max length is ignored here, whereas Unity caps the text at that many characters.
        /// </summary>
        public static string TextField(Rect r, string text, int max, GUIStyle style) => TextField(r, text);
        /// <summary>
        /// Text set with GUI.Type never reaches a text area, which returns its input unchanged; in
        /// Unity a focused text area takes typed text.
        /// </summary>
        public static string TextArea(Rect r, string text) { Record("[field]", text); return text; }
        /// <summary>
        /// Returns the value it was given, so a slider never moves; Unity returns the value the
        /// player drags it to.
        /// </summary>
        public static float HorizontalSlider(Rect r, float value, float min, float max) => value;
        public static float HorizontalSlider(Rect r, float value, float min, float max, GUIStyle s, GUIStyle t) => value;
        public static void DrawTexture(Rect r, Texture image) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alpha) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alpha, float aspect) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alpha, float aspect, Color color, float border, float radius) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect uv) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect uv, bool alpha) { }
        public static void BeginGroup(Rect r) { }
        public static void BeginGroup(Rect r, GUIStyle style) { }
        public static void EndGroup() { }
        public static void BeginClip(Rect r) { }
        public static void EndClip() { }
        /// <summary>
        /// The scroll position comes back unchanged; Unity returns the position after the player
        /// scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Rect r, Vector2 scroll, Rect view) => scroll;
        public static Vector2 BeginScrollView(Rect r, Vector2 scroll, Rect view, bool h, bool v) => scroll;
        public static Vector2 BeginScrollView(Rect r, Vector2 scroll, Rect view, GUIStyle h, GUIStyle v) => scroll;
        public static void EndScrollView() { }
        public static void FocusControl(string name) { }
        public static void SetNextControlName(string name) { }
        /// <summary>
        /// Always empty, unlike Unity, which names the control that holds keyboard focus.
        /// </summary>
        public static string GetNameOfFocusedControl() => "";
        /// <summary>
        /// The rect comes back unchanged and DragWindow does nothing, so windows never move as they
        /// can in Unity.
        /// </summary>
        public static Rect Window(int id, Rect r, WindowFunction fn, string title) { Record("[window]", title); fn(id); return r; }
        public static void DragWindow() { }
        public static void DragWindow(Rect r) { }
        public delegate void WindowFunction(int id);
    }

    public sealed class GUILayoutOption { internal GUILayoutOption() { } }
    public static class GUILayoutUtility
    {
        /// <summary>
        /// The rect always starts at the origin and the options are ignored; Unity places it at the
        /// next free spot in the current layout.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0, 0, width, height);
    }
    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption();
        public static GUILayoutOption MaxWidth(float w) => new GUILayoutOption();
        public static GUILayoutOption MinHeight(float h) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool e) => new GUILayoutOption();
        public static void Label(string text, params GUILayoutOption[] o) => GUI.Record("[label]", text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Record("[label]", text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] o) => GUI.Record("[label]", content?.text);
        public static void Box(string text, params GUILayoutOption[] o) => GUI.Record("[box]", text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Record("[box]", text);
        public static bool Button(string text, params GUILayoutOption[] o) => GUI.Button(default, text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Button(default, text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] o) => GUI.Toggle(default, value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] o) => GUI.Toggle(default, value, text);
        public static string TextField(string text, params GUILayoutOption[] o) => GUI.TextField(default, text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] o) => GUI.TextField(default, text);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] o) { var t = GUI.TextField(default, text) ?? ""; return t.Length > maxLength ? t.Substring(0, maxLength) : t; }
        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] o) => value;
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginArea(Rect r) { }
        public static void BeginArea(Rect r, GUIStyle style) { }
        public static void BeginArea(Rect r, string text, GUIStyle style) => GUI.Record("[box]", text);
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] o) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] o) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] o) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] o) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] o) => scroll;
        public static Vector2 BeginScrollView(Vector2 scroll, GUIStyle style, params GUILayoutOption[] o) => scroll;
        public static Vector2 BeginScrollView(Vector2 scroll, bool h, bool v, params GUILayoutOption[] o) => scroll;
        public static void EndScrollView() { }
    }
}
