// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event). Nothing is drawn:
// each OnGUI pass records what it drew (window title, labels, buttons, toggles, sliders,
// toolbars, icons) as text lines the host prints, and answers the host's pending clicks,
// toggles, slider values and key events.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used = 12 }

    public class RectOffset { public int left, right, top, bottom; public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; } }
    public class GUIStyleState { public Color textColor; }
    public class GUIStyle
    {
        public int fontSize; public FontStyle fontStyle; public TextAnchor alignment; public bool wordWrap, richText;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        /// <summary>
        /// The copy leaves padding at zero instead of copying it, unlike Unity, whose copy
        /// constructor copies every setting of the source style.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; normal = new GUIStyleState { textColor = other.normal.textColor }; }
        public static GUIStyle none => new GUIStyle();
    }
    public class GUISkin { public GUIStyle label = new GUIStyle(); }
    public class GUIContent { public string text, tooltip; public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; } }
    public sealed class GUILayoutOption { internal float width; }
    public static class GUIUtility { public static int keyboardControl; }

    public class Event
    {
        public EventType type = EventType.Repaint; public KeyCode keyCode; public bool shift, control, alt;
        public static Event current { get; internal set; } = new Event();
        public void Use() => type = EventType.Used;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();
        internal static readonly List<string> drawn = new List<string>();
        static readonly List<string> last = new List<string>();
        static readonly List<(string kind, string text, object value)> actions = new List<(string, string, object)>();
        static readonly Dictionary<string, int> seen = new Dictionary<string, int>();
        static Event keyEvent;
        internal static string lastLabel = "";

        // ---- host side ----
        /// <summary>What the last OnGUI pass drew, a line per item.</summary>
        public static IReadOnlyList<string> Screen => last;
        /// <summary>Clicks the next button (or toolbar entry) drawn with this text; "TEXT#N" picks the Nth.</summary>
        public static void Click(string text) => actions.Add(("click", text, null));
        public static void SetToggle(string text, bool value) => actions.Add(("toggle", text, value));
        /// <summary>Sets the next slider drawn just after a label that starts with this text.</summary>
        public static void Slide(string label, float value) => actions.Add(("slide", label, value));
        public static void Key(KeyCode key, bool shift = false, bool control = false, bool alt = false)
            => keyEvent = new Event { type = EventType.KeyDown, keyCode = key, shift = shift, control = control, alt = alt };
        internal static void Reset() { drawn.Clear(); last.Clear(); actions.Clear(); keyEvent = null; }

        internal static void BeginPass()
        {
            drawn.Clear(); seen.Clear(); lastLabel = ""; color = Color.white; matrix = Matrix4x4.identity;
            Event.current = keyEvent ?? new Event();
        }
        internal static void EndPass()
        {
            last.Clear(); last.AddRange(drawn);
            foreach (var a in actions) Debug.LogWarning("GUI: nothing drawn matches " + a.kind + " '" + a.text + "'");
            actions.Clear();
            if (keyEvent != null && Event.current.type != EventType.Used) Debug.Log("GUI: key " + keyEvent.keyCode + " not used");
            keyEvent = null; Event.current = new Event();
        }

        static string Numbered(string text) { seen.TryGetValue(text, out int n); seen[text] = ++n; return text + "#" + n; }
        internal static bool Take(string kind, string text, out object value, bool prefix = false)
        {
            string numbered = text == null ? null : Numbered(kind + ":" + text).Substring(kind.Length + 1);
            for (int i = 0; i < actions.Count; i++)
            {
                var a = actions[i];
                if (a.kind != kind || text == null) continue;
                bool match = prefix ? text.StartsWith(a.text, StringComparison.Ordinal) : a.text == text || a.text == numbered;
                if (!match) continue;
                actions.RemoveAt(i); value = a.value; return true;
            }
            value = null; return false;
        }

        // ---- the mod's side ----
        public static Rect Window(int id, Rect rect, WindowFunction func, string title)
        {
            drawn.Add("== " + title + " ==");
            func(id);
            drawn.Add("== end ==");
            return rect;
        }
        /// <summary>
        /// Empty here, so a window never moves; in Unity this lets the user drag the window by the
        /// given area.
        /// </summary>
        public static void DragWindow(Rect rect) { }
        /// <summary>A label drawn twice in a row (a drop shadow, then the text) is recorded once.</summary>
        public static void Label(Rect rect, string text, GUIStyle style) { if (!string.IsNullOrEmpty(text) && (drawn.Count == 0 || drawn[drawn.Count - 1] != text)) drawn.Add(text); }
        public static void Label(Rect rect, GUIContent content, GUIStyle style) => Label(rect, content.text, style);
        public static void DrawTexture(Rect rect, Texture texture) => DrawTexture(rect, texture, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect rect, Texture texture, ScaleMode mode, bool alphaBlend)
        {
            if (texture && texture != Texture2D.whiteTexture && !string.IsNullOrEmpty(texture.name)) drawn.Add("(icon " + texture.name + ")");
        }
        public static void DrawTextureWithTexCoords(Rect rect, Texture texture, Rect uv) => DrawTexture(rect, texture);
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption { width = width };
        public static void Label(string text, params GUILayoutOption[] options) { GUI.lastLabel = text ?? ""; if (!string.IsNullOrEmpty(text)) GUI.drawn.Add(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(text, options);
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.drawn.Add("[" + text + "]");
            return GUI.Take("click", text, out _);
        }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (GUI.Take("toggle", text, out object set)) value = (bool)set;
            GUI.drawn.Add((value ? "[x] " : "[ ] ") + text);
            return value;
        }
        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] options)
        {
            if (GUI.Take("slide", GUI.lastLabel, out object set, prefix: true)) value = Mathf.Clamp((float)set, min, max);
            GUI.drawn.Add("<slider " + value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " of " + min + ".." + max + ">");
            GUI.lastLabel = "";
            return value;
        }
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            for (int i = 0; i < texts.Length; i++) if (GUI.Take("click", texts[i], out _)) selected = i;
            GUI.drawn.Add("{" + string.Join(" | ", texts.Select((t, i) => i == selected ? "*" + t + "*" : t)) + "}");
            return selected;
        }
        /// <summary>
        /// Space, FlexibleSpace and the horizontal group calls do nothing here, since no positions
        /// are computed; in Unity they shape the automatic layout.
        /// </summary>
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        /// <summary>
        /// Gives back the same scroll position it was passed, so content never scrolls; Unity
        /// returns the position after the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 position, params GUILayoutOption[] options) => position;
        public static void EndScrollView() { }
    }
}
