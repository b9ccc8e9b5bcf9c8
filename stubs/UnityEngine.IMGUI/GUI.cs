// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, Event): a recorder.
// Each call that shows text appends a line to GUI.Record (the host prints and clears it). Buttons, toggles and
// toolbars act only when the host asked for a click on their label (GUI.Click): a button then returns true once,
// a toggle flips, a toolbar selects that entry. No layout is computed: rects are empty. Each frame's OnGUI pass starts a new record.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    /// <summary>
    /// Only six of Unity's event types, at Unity's numbers.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8 }

    /// <summary>The GUI event being processed: the recorder runs one pass, a Repaint.</summary>
    public class Event
    {
        /// <summary>
        /// One shared event that stays a Repaint unless set; in Unity its type changes with each
        /// OnGUI pass, such as Layout and Repaint.
        /// </summary>
        public static Event current { get; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent("");
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            richText = other.richText;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            fixedHeight = other.fixedHeight;
            margin = new RectOffset { left = other.margin.left, right = other.margin.right, top = other.margin.top, bottom = other.margin.bottom };
        }

        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public int fontSize { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset margin { get; set; } = new RectOffset();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle horizontalScrollbar { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static readonly List<string> s_Record = new List<string>();
        static readonly HashSet<string> s_Clicks = new HashSet<string>();

        /// <summary>The lines shown since the host last cleared it.</summary>
        public static IReadOnlyList<string> Record => s_Record;
        public static void ClearRecord() => s_Record.Clear();

        /// <summary>Asks for a click on the button, toggle or toolbar entry with this label; used by the next such call.</summary>
        public static void Click(string label) => s_Clicks.Add(label);

        internal static void Show(string line) => s_Record.Add(line);

        internal static bool TakeClick(string label) => enabled && label != null && s_Clicks.Remove(label);

        public static GUISkin skin { get; set; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text) => Show("Label: " + text);
        public static void Label(Rect position, string text, GUIStyle style) => Show("Label: " + text);
        /// <summary>
        /// An empty text records nothing here, though Unity still draws the box.
        /// </summary>
        public static void Box(Rect position, string text) { if (!string.IsNullOrEmpty(text)) Show("Box: " + text); }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DragWindow(Rect position) { }

        /// <summary>
        /// Returns the scroll position unchanged; in Unity it returns the position the user
        /// scrolled to.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Show("Label: " + text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Show("Label: " + text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) { if (!string.IsNullOrEmpty(content.text)) GUI.Show("Label: " + content.text); }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Show("Button: [" + text + "]");
            return GUI.TakeClick(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (GUI.TakeClick(text)) value = !value;
            GUI.Show("Toggle: [" + (value ? "x" : " ") + "] " + text);
            return value;
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            for (int i = 0; i < texts.Length; i++)
                if (GUI.TakeClick(texts[i])) selected = i;
            var shown = new string[texts.Length];
            for (int i = 0; i < texts.Length; i++) shown[i] = i == selected ? "[" + texts[i] + "]" : texts[i];
            GUI.Show("Toolbar: " + string.Join(" | ", shown));
            return selected;
        }

        /// <summary>
        /// Returns the text as passed, so typing never changes it, unlike Unity's field.
        /// </summary>
        public static string TextField(string text, params GUILayoutOption[] options)
        {
            GUI.Show("TextField: " + text);
            return text;
        }

        /// <summary>Draws the window's content at once, under its title.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            // Runs the content at once and returns the given rectangle; Unity runs it later and
            // sizes the rectangle by layout.
            GUI.Show("Window: " + text);
            func(id);
            return screenRect;
        }

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        /// <summary>
        /// Layout groups do nothing here and unmatched Begin and End calls go unchecked, which
        /// Unity reports as errors.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(string style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }

    public static class GUIUtility
    {
        /// <summary>The IMGUI control with keyboard focus: none (the recorder has no text focus).</summary>
        public static int keyboardControl { get; set; }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Always empty; Unity returns space reserved in the layout.
        /// </summary>
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => new Rect();
        public static Rect GetLastRect() => new Rect();
    }
}
