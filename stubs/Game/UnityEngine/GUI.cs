// Stand-in for the game's engine (Unity): the immediate-mode GUI (GUI, styles, skin, events), run and recorded by the start.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter = 271,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum TextClipping { Overflow, Clip }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    /// <summary>The event that the current OnGUI pass handles; null outside OnGUI.</summary>
    public sealed class Event
    {
        /// <summary>The mouse point on the screen, top-left origin.</summary>
        internal Vector2 screenMouse;

        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 delta { get; set; }

        /// <summary>In the current GUI coordinates: through the inverse of GUI.matrix, less the open groups' offset.</summary>
        public Vector2 mousePosition => (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(screenMouse) - GUI.Offset;

        public void Use() => type = EventType.Used;
    }

    public sealed class Font : Object
    {
        /// <summary>
        /// Only the name is kept and the size is ignored, unlike Unity, which builds a font of that
        /// size from the operating system's font.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new() { name = fontname };
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none => new();

        public GUIStyleState normal { get; set; } = new();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
    }

    public sealed class GUIContent
    {
        public static GUIContent none => new(string.Empty);

        public GUIContent(string text) => this.text = text;

        public string text { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new();
        public GUIStyle box { get; set; } = new();
        public GUIStyle button { get; set; } = new();
    }

    /// <summary>
    /// Controls act on Event.current: a button returns true on the MouseUp inside it; a text field takes keyboard
    /// focus on a MouseDown inside it and then edits its text from KeyDown events; GUI.enabled false makes them inert.
    /// During Repaint every control is recorded with its screen rect (top-left origin, after GUI.matrix and groups).
    /// </summary>
    public static class GUI
    {
        /// <summary>The open groups, each in absolute GUI coordinates and cut to the groups around it.</summary>
        private static readonly List<Rect> groups = new();
        internal static readonly List<DrawnControl> Drawn = new();
        private static int nextControlId;
        private static int keyboardControl;
        private static string nextControlName;
        private static string focusName;

        public static GUISkin skin { get; } = new();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }

        internal static Vector2 Offset => groups.Count == 0 ? Vector2.zero : groups[^1].position;

        /// <summary>Starts one OnGUI pass for the event: resets matrix, colour, enabled state, groups and control ids.</summary>
        internal static void BeginPass(Event e)
        {
            Event.current = e;
            groups.Clear();
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            nextControlId = 0;
            nextControlName = null;
            if (e.type == EventType.Repaint)
                Drawn.Clear();
        }

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        /// <summary>
        /// The style is ignored here: only the kind, rect and text are recorded, unlike Unity,
        /// where the style sets the font, size, alignment and wrapping of what is drawn.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Draw("Label", position, content?.text);

        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Draw("Box", position, content?.text);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            var e = Event.current;
            var clicked = false;
            // A MouseUp inside the rect makes the button return true even when the MouseDown
            // landed elsewhere, unlike Unity, where the button must first have taken the press as
            // its hot control.
            if (e != null && (e.type == EventType.MouseDown || e.type == EventType.MouseUp) && Hit(position))
            {
                clicked = e.type == EventType.MouseUp;
                e.Use();
            }
            Draw("Button", position, content?.text);
            return clicked;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);

        /// <summary>
        /// ScaleMode and alphaBlend are ignored and the whole rect is recorded, unlike Unity, which
        /// fits the image into the rect by the scale mode.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) =>
            Draw("Texture", position, image ? image.name : string.Empty);

        public static string TextField(Rect position, string text, int maxLength) => EditText("TextField", position, text, maxLength, false);

        public static string TextArea(Rect position, string text, int maxLength) => EditText("TextArea", position, text, maxLength, true);

        public static void SetNextControlName(string name) => nextControlName = name;

        /// <summary>Gives keyboard focus to the text field drawn under that name.</summary>
        public static void FocusControl(string name) => focusName = name;

        public static void BeginGroup(Rect position)
        {
            var absolute = new Rect(position.x + Offset.x, position.y + Offset.y, position.width, position.height);
            groups.Add(groups.Count == 0 ? absolute : Intersect(absolute, groups[^1]));
        }

        public static void EndGroup() => groups.RemoveAt(groups.Count - 1);

        private static string EditText(string kind, Rect position, string text, int maxLength, bool multiline)
        {
            text ??= string.Empty;
            var id = ++nextControlId;
            if (nextControlName != null && nextControlName == focusName)
            {
                keyboardControl = id;
                focusName = null;
            }
            nextControlName = null;
            var e = Event.current;
            if (e != null && enabled)
            {
                if (e.type == EventType.MouseDown)
                {
                    if (Hit(position))
                    {
                        keyboardControl = id;
                        e.Use();
                    }
                    else if (keyboardControl == id)
                        keyboardControl = 0;
                }
                else if (e.type == EventType.KeyDown && keyboardControl == id)
                {
                    // Text here is only appended at the end and Backspace only removes the last
                    // character, with no cursor, selection or arrow keys, unlike Unity's editor,
                    // which edits at the cursor.
                    var c = multiline && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) ? '\n' : e.character;
                    if (e.keyCode == KeyCode.Backspace)
                    {
                        if (text.Length > 0)
                            text = text[..^1];
                        e.Use();
                    }
                    else if (!char.IsControl(c) || (multiline && c == '\n'))
                    {
                        if (maxLength < 0 || text.Length < maxLength)
                            text += c;
                        e.Use();
                    }
                }
            }
            Draw(kind, position, text);
            return text;
        }

        /// <summary>Whether the event's point lies in the rect and inside the open groups, with controls enabled.</summary>
        private static bool Hit(Rect position)
        {
            var point = Event.current.mousePosition;
            return enabled && position.Contains(point) && (groups.Count == 0 || groups[^1].Contains(point + Offset));
        }

        /// <summary>Records the control in a Repaint pass: its part inside the open groups, through GUI.matrix, as screen bounds.</summary>
        private static void Draw(string kind, Rect position, string text)
        {
            if (Event.current?.type != EventType.Repaint)
                return;
            var shown = new Rect(position.x + Offset.x, position.y + Offset.y, position.width, position.height);
            if (groups.Count > 0)
            {
                shown = Intersect(shown, groups[^1]);
                if (shown.width <= 0f || shown.height <= 0f)
                    return;
            }
            var corners = new[] { shown.position, new Vector2(shown.xMax, shown.y), new Vector2(shown.x, shown.yMax), new Vector2(shown.xMax, shown.yMax) };
            float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            foreach (var corner in corners)
            {
                var p = matrix.MultiplyPoint3x4(corner);
                xMin = Math.Min(xMin, p.x);
                yMin = Math.Min(yMin, p.y);
                xMax = Math.Max(xMax, p.x);
                yMax = Math.Max(yMax, p.y);
            }
            Drawn.Add(new DrawnControl(kind, new Rect(xMin, yMin, xMax - xMin, yMax - yMin), text ?? string.Empty));
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0f, Math.Min(a.xMax, b.xMax) - x), Math.Max(0f, Math.Min(a.yMax, b.yMax) - y));
        }
    }

    public static class GUIUtility
    {
        /// <summary>Turns GUI.matrix so that what is drawn next is rotated by angle degrees (clockwise on screen) around the point.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 pivot = pivotPoint + GUI.Offset;
            GUI.matrix = GUI.matrix * Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
        }
    }
}
