// Stand-in for UnityEngine.IMGUIModule (Unity engine): immediate-mode GUI. Each control that is drawn is
// recorded for the frame (kind, caption, screen rect under GUI.matrix, enabled); a click that the host sets
// for the frame goes to the first enabled control under the mouse, and typed text to the focused text field.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIContent
    {
        public static GUIContent none = new GUIContent();
        public string text = "";
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public bool wordWrap { get; set; }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
    }

    public class GUI
    {
        /// <summary>A control drawn in the current frame.</summary>
        public sealed class Control { public string Kind, Caption; public Rect ScreenRect; public bool Enabled; }

        static readonly List<Control> drawn = new List<Control>();
        static readonly List<Rect> clips = new List<Rect>();
        static readonly List<Vector2> offsets = new List<Vector2>();
        static int frame = -1;
        static bool clickUsed;
        static string nextName, focused;
        static GUISkin skin0;

        public static GUISkin skin { get { return skin0 ?? (skin0 = new GUISkin()); } set { skin0 = value; } }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>Host: the controls drawn in the current frame, in drawing order.</summary>
        public static List<Control> Controls { get { return frame == Time.frameCount ? new List<Control>(drawn) : new List<Control>(); } }

        static void NewFrame()
        {
            if (frame == Time.frameCount) return;
            frame = Time.frameCount; drawn.Clear(); clips.Clear(); offsets.Clear(); clickUsed = false;
        }
        static Rect ToScreen(Rect r)
        {
            Vector2 offset = offsets.Count == 0 ? Vector2.zero : offsets[offsets.Count - 1];
            Vector3 a = matrix.MultiplyPoint(new Vector3(r.x + offset.x, r.y + offset.y, 0f)), b = matrix.MultiplyPoint(new Vector3(r.xMax + offset.x, r.yMax + offset.y, 0f));
            return new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
        }
        static bool Visible(Rect screen)
        {
            if (clips.Count == 0) return true;
            Rect clip = clips[clips.Count - 1];
            return screen.xMax > clip.xMin && screen.xMin < clip.xMax && screen.yMax > clip.yMin && screen.yMin < clip.yMax;
        }
        static Control Record(string kind, Rect rect, string caption)
        {
            NewFrame();
            Rect screen = ToScreen(rect);
            if (!Visible(screen)) return null;
            Control c = new Control { Kind = kind, Caption = caption ?? "", ScreenRect = screen, Enabled = enabled };
            drawn.Add(c);
            return c;
        }
        static bool Clicked(Control c)
        {
            if (c == null || !c.Enabled || clickUsed || !Input.GetMouseButtonDown(0)) return false;
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (!c.ScreenRect.Contains(mouse) || clips.Count > 0 && !clips[clips.Count - 1].Contains(mouse)) return false;
            clickUsed = true;
            return true;
        }

        public static void Box(Rect position, GUIContent content) { Record("box", position, content.text); }
        /// <summary>
        /// The style argument is ignored here, whereas Unity lays out and draws the text with it;
        /// the stub only records the caption and its screen rect.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { Record("label", position, text); }
        /// <summary>
        /// The style is ignored here as in Label, so a button's size, padding and font never change
        /// what is recorded or where a click lands.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) { nextName = null; return Clicked(Record("button", position, text)); }
        public static bool Toggle(Rect position, bool value, string text)
        {
            nextName = null;
            Control c = Record("toggle", position, (value ? "[x] " : "[ ] ") + text);
            return Clicked(c) ? !value : value;
        }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            // Unity tracks keyboard focus by control IDs, but this stub keys it by the name from
            // SetNextControlName or else by a string built from the rect, so two fields with the
            // same rect share focus. The style argument is ignored.
            string name = nextName ?? "textfield@" + position; nextName = null;
            Control c = Record("textfield", position, text);
            if (Clicked(c)) focused = name;
            if (c == null || focused != name || !c.Enabled) return text;
            foreach (char ch in Input.inputString)
            {
                if (ch == '\b') { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                else if (ch != '\n' && ch != '\r' && text.Length < maxLength) text += ch;
            }
            c.Caption = text;
            return text;
        }
        public static void SetNextControlName(string name) { nextName = name; }
        public static void FocusControl(string name) { focused = name; }
        public static string GetNameOfFocusedControl() { return focused ?? ""; }
        /// <summary>
        /// The scroll position is returned unchanged and viewRect is ignored, unlike Unity, which
        /// draws scrollbars and updates the position from dragging and the mouse wheel; here only
        /// the host's value moves the content.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Record("scrollview", position, "");
            clips.Add(ToScreen(position));
            Vector2 offset = offsets.Count == 0 ? Vector2.zero : offsets[offsets.Count - 1];
            offsets.Add(new Vector2(offset.x + position.x - scrollPosition.x, offset.y + position.y - scrollPosition.y));
            return scrollPosition;
        }
        public static void EndScrollView()
        {
            if (clips.Count > 0) clips.RemoveAt(clips.Count - 1);
            if (offsets.Count > 0) offsets.RemoveAt(offsets.Count - 1);
        }
    }
}
