// Plain stand-in for Unity's input and IMGUI (GUI, GUILayout, styles, skins), written from Hearthfolk's calls.
// Drawing draws nothing; a click queued by the host's part makes the control with that text return true once.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> PressedThisFrame = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Released = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> ReleasedThisFrame = new HashSet<KeyCode>();
        private static readonly List<Func<string, bool>> Clicks = new List<Func<string, bool>>();
        private static readonly List<Func<string, bool>> ClicksThisFrame = new List<Func<string, bool>>();
        private static readonly Queue<string> Texts = new Queue<string>();

        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode key) => Held.Contains(key) || PressedThisFrame.Contains(key);
        public static bool GetKeyDown(KeyCode key) => PressedThisFrame.Contains(key);
        public static bool GetKeyUp(KeyCode key) => ReleasedThisFrame.Contains(key);
        // Mouse buttons are the keys Mouse0, Mouse1, Mouse2.
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        internal static void Hold(KeyCode key) => Held.Add(key);
        /// <summary>
        /// A key-up is recorded only for a held key, so a key given by Press alone never reports
        /// GetKeyUp, unlike Unity.
        /// </summary>
        internal static void Release(KeyCode key) { if (Held.Remove(key)) Released.Add(key); }
        internal static void Press(KeyCode key) => Pressed.Add(key);
        internal static void QueueClick(Func<string, bool> control) => Clicks.Add(control);
        internal static void QueueText(string text) => Texts.Enqueue(text);

        internal static void BeginFrame()
        {
            PressedThisFrame.Clear();
            PressedThisFrame.UnionWith(Pressed);
            Pressed.Clear();
            ReleasedThisFrame.Clear();
            ReleasedThisFrame.UnionWith(Released);
            Released.Clear();
        }

        internal static void BeginGui()
        {
            ClicksThisFrame.Clear();
            ClicksThisFrame.AddRange(Clicks);
            Clicks.Clear();
        }

        internal static void EndFrame()
        {
            ClicksThisFrame.Clear();
            PressedThisFrame.Clear();
            ReleasedThisFrame.Clear();
        }

        internal static bool TakeClick(string text)
        {
            if (text == null || !GUI.enabled) return false;
            int i = ClicksThisFrame.FindIndex(control => control(text));
            if (i < 0) return false;
            ClicksThisFrame.RemoveAt(i);
            return true;
        }

        internal static string TakeText(string current) => Texts.Count > 0 ? Texts.Dequeue() : current;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080; Unity gives the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used }

    public sealed class Event
    {
        private EventType _type = EventType.Repaint, _rawType = EventType.Repaint;
        /// <summary>
        /// One shared event for the whole run, whose type stays as last set; Unity supplies the
        /// event being handled in each OnGUI pass.
        /// </summary>
        public static Event current { get; } = new Event();
        public EventType type { get => _type; set => _type = _rawType = value; }
        /// <summary>The type as set, even after Use.</summary>
        public EventType rawType => _rawType;
        public Vector2 delta { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public bool shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        public void Use() => _type = EventType.Used;
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(), hover = new GUIStyleState(),
            onHover = new GUIStyleState(), active = new GUIStyleState(), onActive = new GUIStyleState(),
            focused = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth, stretchHeight, clipping;
        public float fixedWidth, fixedHeight;
        public string name = "";

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); onNormal = Copy(other.onNormal); hover = Copy(other.hover); onHover = Copy(other.onHover);
            active = Copy(other.active); onActive = Copy(other.onActive); focused = Copy(other.focused); onFocused = Copy(other.onFocused);
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border); overflow = Copy(other.overflow);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; name = other.name;
        }
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        private static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
        public static GUIStyle none => new GUIStyle();
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle box = new GUIStyle(), label = new GUIStyle(), textField = new GUIStyle(), textArea = new GUIStyle(),
            button = new GUIStyle(), toggle = new GUIStyle(), window = new GUIStyle(), horizontalSlider = new GUIStyle(),
            horizontalSliderThumb = new GUIStyle(), verticalSlider = new GUIStyle(), verticalSliderThumb = new GUIStyle(),
            horizontalScrollbar = new GUIStyle(), verticalScrollbar = new GUIStyle(), verticalScrollbarThumb = new GUIStyle(),
            scrollView = new GUIStyle();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GUIContent
    {
        public string text;
        public string tooltip;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Does nothing, so GUI.matrix is not changed as it is in Unity.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivot) { }
    }

    public static class GUI
    {
        private static GUISkin _skin;
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get => _skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => _skin = value ?? ScriptableObject.CreateInstance<GUISkin>(); }
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";

        public static void Label(Rect r, string text, GUIStyle style) { }
        public static void Box(Rect r, string text) { }
        public static void Box(Rect r, GUIContent content) { }
        public static bool Button(Rect r, string text) => Input.TakeClick(text);
        public static bool Button(Rect r, GUIContent content, GUIStyle style) => Input.TakeClick(content?.text);
        public static void DrawTexture(Rect r, Texture texture) { }
        public static void DrawTexture(Rect r, Texture texture, ScaleMode mode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture texture, Rect uv, bool alphaBlend) { }
        public static void BeginGroup(Rect r) { }
        public static void EndGroup() { }
        /// <summary>
        /// Does nothing, so a window cannot be dragged in this stub.
        /// </summary>
        public static void DragWindow(Rect r) { }
        public static void FocusControl(string name) { }
        internal static string Clip(string s, int max) => s != null && max > 0 && s.Length > max ? s.Substring(0, max) : s;
    }

    public static class GUILayout
    {
        /// <summary>
        /// Options hold no value, so sizes asked for here are ignored.
        /// </summary>
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption();

        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => Input.TakeClick(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Input.TakeClick(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Input.TakeClick(text) ? !value : value;
        /// <summary>
        /// Takes the next queued text for whichever field is called, not the focused one as in
        /// Unity.
        /// </summary>
        public static string TextField(string text, params GUILayoutOption[] options) => Input.TakeText(text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.Clip(Input.TakeText(text), maxLength);
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// Gives back the scroll position unchanged; Unity updates it from scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options) => scroll;
        public static Vector2 BeginScrollView(Vector2 scroll, GUIStyle style, params GUILayoutOption[] options) => scroll;
        public static void EndScrollView() { }
        /// <summary>
        /// Runs the window function at once and gives back the rect as passed; Unity sizes the rect
        /// to the window's layout.
        /// </summary>
        public static Rect Window(int id, Rect r, GUI.WindowFunction func, string title, params GUILayoutOption[] options) { func(id); return r; }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// A fixed rect, not the last control's rect as in Unity.
        /// </summary>
        public static Rect GetLastRect() => new Rect(0f, 0f, 100f, 20f);
        /// <summary>
        /// Placed at the origin with the size asked; Unity places the rect in the current layout.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }
}
