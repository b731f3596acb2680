// Stand-in for Unity's IMGUI (UnityEngine.GUI, GUILayout, GUIUtility, GUILayoutUtility, GUIStyle, GUISkin, Event, ...):
// plain replacements so the plug-in's window runs outside Unity. Nothing is drawn: each OnGUI pass records the
// controls it met, in order (StandIn.Controls), and the host's queued clicks and typing reach the controls in an
// input-event pass, the way Unity delivers a MouseDown or KeyDown event. Layout is a rough stacking of fixed-size rows.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Only four event types exist here, and their values match Unity's; Unity's enum has more,
    /// such as MouseUp, MouseDrag and Used.
    /// </summary>
    public enum EventType
    {
        MouseDown = 0,
        KeyDown = 4,
        Repaint = 7,
        Layout = 8,
    }

    public class Event
    {
        internal Event(EventType type, Vector2 mousePosition)
        {
            this.type = type;
            this.mousePosition = mousePosition;
        }

        // The event of the OnGUI pass running now; null outside OnGUI.
        public static Event current => ImguiHost.CurrentEvent;

        public EventType type { get; }
        public Vector2 mousePosition { get; }
    }

    public sealed class ExitGUIException : Exception
    {
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            richText = other.richText;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            normal = Copy(other.normal);
            onNormal = Copy(other.onNormal);
            focused = Copy(other.focused);
            onFocused = Copy(other.onFocused);
        }

        private static GUIStyleState Copy(GUIStyleState s) =>
            new GUIStyleState { background = s.background, textColor = s.textColor };

        public static GUIStyle none { get; } = new GUIStyle();

        public bool richText { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState onNormal { get; } = new GUIStyleState();
        public GUIStyleState focused { get; } = new GUIStyleState();
        public GUIStyleState onFocused { get; } = new GUIStyleState();
    }

    public class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent();

        public string text { get; set; } = string.Empty;
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle toggle { get; } = new GUIStyle();
        public GUIStyle window { get; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, ExpandWidth }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value)
        {
            this.kind = kind;
            this.value = value;
        }
    }

    public static class GUIUtility
    {
        // Non-zero while a text field has keyboard focus; set 0 to drop the focus.
        public static int keyboardControl
        {
            get => ImguiHost.KeyboardControl;
            set => ImguiHost.KeyboardControl = value;
        }

        public static int hotControl
        {
            get => ImguiHost.HotControl;
            set => ImguiHost.HotControl = value;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin => ImguiHost.Skin;
        public static Matrix4x4 matrix { get; set; } = ImguiHost.Identity;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        public static void SetNextControlName(string name) => ImguiHost.NextControlName = name;

        public static string GetNameOfFocusedControl() => ImguiHost.FocusedName;

        /// <summary>
        /// Does nothing here; in Unity, dragging inside the rect moves the window.
        /// </summary>
        public static void DragWindow(Rect position) { }

        public static void DrawTexture(Rect position, Texture image) { }

        /// <summary>
        /// The rect is ignored: a queued click finds the button by index or text, while Unity tests
        /// the mouse position against the rect.
        /// </summary>
        public static bool Button(Rect position, GUIContent content) =>
            ImguiHost.Button(content != null ? content.text : string.Empty, null, layout: false);
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption ExpandWidth(bool expand) =>
            new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style,
            params GUILayoutOption[] options) => ImguiHost.Window(id, screenRect, func, text, options);

        /// <summary>
        /// Returns the position unchanged and neither clips nor draws scrollbars, ignoring the
        /// flags and styles; Unity's scroll view moves with scrollbar drags and the mouse wheel.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            ImguiHost.BeginGroup(false, options);
            return scrollPosition;
        }

        public static void EndScrollView() => ImguiHost.EndGroup();

        public static void BeginVertical(params GUILayoutOption[] options) => ImguiHost.BeginGroup(false, options);
        public static void EndVertical() => ImguiHost.EndGroup();
        public static void BeginHorizontal() => ImguiHost.BeginGroup(true, null);
        public static void EndHorizontal() => ImguiHost.EndGroup();

        public static void Space(float pixels) => ImguiHost.Space(pixels);
        /// <summary>
        /// Takes no room here; in Unity it soaks up the leftover space in its group.
        /// </summary>
        public static void FlexibleSpace() { }

        /// <summary>
        /// Styles are ignored by every control here: controls default to a fixed-size row instead
        /// of being measured from style and content as in Unity.
        /// </summary>
        public static void Label(string text, GUIStyle style) => ImguiHost.Label(text, null);
        public static void Label(string text, params GUILayoutOption[] options) => ImguiHost.Label(text, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => ImguiHost.Label(text, options);

        public static bool Button(string text, params GUILayoutOption[] options) => ImguiHost.Button(text, options);
        public static bool Button(string text, GUIStyle style) => ImguiHost.Button(text, null);

        public static bool Toggle(bool value, string text, GUIStyle style) => ImguiHost.Toggle(value, text, null);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => ImguiHost.Toggle(value, text, options);

        public static int Toolbar(int selected, string[] texts) => ImguiHost.Toolbar(selected, texts);

        /// <summary>
        /// Returns the value as given and ignores both bounds, as no input reaches a slider here;
        /// in Unity dragging the thumb changes it.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue) => ImguiHost.Slider(value);

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) =>
            ImguiHost.TextField(text, maxLength, options);

        public static string TextField(string text, int maxLength) => ImguiHost.TextField(text, maxLength, null);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect() => ImguiHost.LastRect;

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            ImguiHost.Place(width, height, options);
    }

    // Runs the OnGUI passes of a frame and keeps IMGUI's state between them.
    internal static class ImguiHost
    {
        private const float RowHeight = 20f, Spacing = 4f, TitleHeight = 22f, DefaultWidth = 100f;

        // One queued host action: a click (by index or by text) or typing into a named text field.
        private sealed class Input
        {
            public int ClickIndex = -1;
            public string ClickText;
            public string TypeName;
            public string TypeText;
            public bool Used;
            public bool IsClick => TypeName == null;
        }

        private sealed class Group
        {
            public bool Horizontal;
            public float X, Y, Width, Height;
            public float FixedWidth = -1f, FixedHeight = -1f;
        }

        internal static readonly Matrix4x4 Identity = Matrix4x4.Scale(new Vector3(1f, 1f, 1f));

        private static readonly List<Input> queue = new List<Input>();
        private static readonly Stack<Group> groups = new Stack<Group>();
        private static List<GuiControl> passControls = new List<GuiControl>();
        private static IReadOnlyList<GuiControl> lastControls = new List<GuiControl>();
        private static Input pending;
        private static int keyboardControl;
        private static string focusedName = string.Empty;

        internal static GUISkin Skin { get; private set; } = new GUISkin();
        internal static Event CurrentEvent { get; private set; }
        internal static int HotControl { get; set; }
        internal static string NextControlName { get; set; }
        internal static Rect LastRect { get; private set; }
        internal static Vector2 MousePosition { get; set; } = new Vector2(-1f, -1f);
        internal static IReadOnlyList<GuiControl> Controls => lastControls;

        static ImguiHost()
        {
            StandIn.ResetHooks += ResetState;
        }

        private static void ResetState()
        {
            queue.Clear();
            groups.Clear();
            passControls = new List<GuiControl>();
            lastControls = passControls;
            pending = null;
            keyboardControl = 0;
            focusedName = string.Empty;
            Skin = new GUISkin();
            CurrentEvent = null;
            HotControl = 0;
            NextControlName = null;
            LastRect = default;
            MousePosition = new Vector2(-1f, -1f);
            GUI.matrix = Identity;
            GUI.color = Color.white;
            GUI.enabled = true;
        }

        internal static int KeyboardControl
        {
            get => keyboardControl;
            set
            {
                keyboardControl = value;
                if (value == 0) focusedName = string.Empty;
            }
        }

        internal static string FocusedName => keyboardControl != 0 ? focusedName : string.Empty;

        internal static void QueueClick(int index) => queue.Add(new Input { ClickIndex = index });
        internal static void QueueClick(string text) => queue.Add(new Input { ClickText = text ?? string.Empty });
        internal static void QueueType(string controlName, string text) =>
            queue.Add(new Input { TypeName = controlName ?? string.Empty, TypeText = text ?? string.Empty });

        // Called by the frame loop once per frame, after LateUpdate. As in Unity, each input event gets its own
        // Layout + event pass; then Layout + Repaint. StandIn.Controls ends up with the Repaint pass's controls.
        internal static void RunPasses(Action invokeOnGui)
        {
            while (queue.Count > 0)
            {
                Input input = queue[0];
                queue.RemoveAt(0);
                RunPass(EventType.Layout, invokeOnGui);
                pending = input;
                if (input.IsClick) KeyboardControl = 0; // a click takes the focus away from a text field
                try { RunPass(input.IsClick ? EventType.MouseDown : EventType.KeyDown, invokeOnGui); }
                finally { pending = null; }
            }
            RunPass(EventType.Layout, invokeOnGui);
            RunPass(EventType.Repaint, invokeOnGui);
            lastControls = passControls;
        }

        private static void RunPass(EventType type, Action invokeOnGui)
        {
            passControls = new List<GuiControl>();
            groups.Clear();
            groups.Push(new Group());
            NextControlName = null;
            GUI.matrix = Identity;
            GUI.color = Color.white;
            GUI.enabled = true;
            CurrentEvent = new Event(type, MousePosition);
            try { invokeOnGui(); }
            catch (ExitGUIException) { }
            finally { CurrentEvent = null; }
        }

        // --- controls ---------------------------------------------------------

        private static GuiControl Record(string kind, string text, string value)
        {
            var control = new GuiControl(passControls.Count, kind, text ?? string.Empty, value, GUI.enabled, NextControlName);
            NextControlName = null;
            passControls.Add(control);
            return control;
        }

        // True when this pass's queued click lands on the control (first match by index or by trimmed text).
        private static bool Clicked(GuiControl control)
        {
            if (pending == null || pending.Used || !pending.IsClick) return false;
            bool hit = pending.ClickIndex >= 0
                ? pending.ClickIndex == control.Index
                : string.Equals(control.Text.Trim(), pending.ClickText.Trim(), StringComparison.Ordinal);
            if (!hit) return false;
            pending.Used = true;
            return control.Enabled;
        }

        internal static void Label(string text, GUILayoutOption[] options)
        {
            Record("label", text, null);
            Place(DefaultWidth, RowHeight, options);
        }

        /// <summary>
        /// A button reports its click in the MouseDown pass here, while Unity's button returns true
        /// on MouseUp over it.
        /// </summary>
        internal static bool Button(string text, GUILayoutOption[] options, bool layout = true)
        {
            GuiControl control = Record("button", text, null);
            if (layout) Place(DefaultWidth, RowHeight, options);
            return Clicked(control);
        }

        internal static bool Toggle(bool value, string text, GUILayoutOption[] options)
        {
            GuiControl control = Record("toggle", text, value.ToString());
            Place(DefaultWidth, RowHeight, options);
            return Clicked(control) ? !value : value;
        }

        internal static int Toolbar(int selected, string[] texts)
        {
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                GuiControl control = Record("toolbar", texts[i], (i == selected).ToString());
                if (Clicked(control)) result = i;
            }
            Place(DefaultWidth * Math.Max(1, texts.Length), RowHeight, null);
            return result;
        }

        internal static float Slider(float value)
        {
            Record("slider", string.Empty, value.ToString(CultureInfo.InvariantCulture));
            Place(DefaultWidth, RowHeight, null);
            return value;
        }

        /// <summary>
        /// Typing replaces the whole text at once, and the field is found by its control name even
        /// without focus; in Unity each KeyDown adds one character to the field that holds keyboard
        /// focus.
        /// </summary>
        internal static string TextField(string text, int maxLength, GUILayoutOption[] options)
        {
            GuiControl control = Record("textfield", string.Empty, text);
            Place(DefaultWidth, RowHeight, options);
            if (pending == null || pending.Used) return text;
            if (pending.IsClick)
            {
                if (Clicked(control)) Focus(control);
                return text;
            }
            if (!control.Enabled || !string.Equals(pending.TypeName, control.Name, StringComparison.Ordinal)) return text;
            pending.Used = true;
            Focus(control);
            string typed = pending.TypeText;
            return maxLength > 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
        }

        private static void Focus(GuiControl control)
        {
            keyboardControl = 1000 + control.Index;
            focusedName = control.Name ?? string.Empty;
        }

        internal static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUILayoutOption[] options)
        {
            Record("window", text, null);
            float width = Fixed(options, GUILayoutOption.Kind.Width, screenRect.width);
            var root = new Group { X = 0f, Y = TitleHeight, FixedWidth = width };
            Group[] outer = groups.ToArray(); // innermost first
            groups.Clear();
            groups.Push(root);
            try { func(id); }
            finally
            {
                groups.Clear();
                for (int i = outer.Length - 1; i >= 0; i--) groups.Push(outer[i]);
            }
            float height = Math.Max(screenRect.height, TitleHeight + root.Height + Spacing);
            return new Rect(screenRect.x, screenRect.y, width, height);
        }

        // --- layout: groups stack their children, rows of RowHeight by default ----------------------------

        internal static void BeginGroup(bool horizontal, GUILayoutOption[] options)
        {
            Group parent = groups.Peek();
            var group = new Group
            {
                Horizontal = horizontal,
                X = parent.Horizontal ? parent.X + parent.Width : parent.X,
                Y = parent.Horizontal ? parent.Y : parent.Y + parent.Height,
                FixedWidth = Fixed(options, GUILayoutOption.Kind.Width, -1f),
                FixedHeight = Fixed(options, GUILayoutOption.Kind.Height, -1f),
            };
            groups.Push(group);
        }

        internal static void EndGroup()
        {
            if (groups.Count < 2) return;
            Group group = groups.Pop();
            Place(group.FixedWidth >= 0f ? group.FixedWidth : group.Width,
                group.FixedHeight >= 0f ? group.FixedHeight : group.Height, null);
        }

        internal static void Space(float pixels)
        {
            Group g = groups.Peek();
            if (g.Horizontal) g.Width += pixels;
            else g.Height += pixels;
        }

        internal static Rect Place(float width, float height, GUILayoutOption[] options)
        {
            width = Math.Max(Fixed(options, GUILayoutOption.Kind.Width, width), Fixed(options, GUILayoutOption.Kind.MinWidth, 0f));
            height = Fixed(options, GUILayoutOption.Kind.Height, height);
            Group g = groups.Peek();
            Rect r;
            if (g.Horizontal)
            {
                r = new Rect(g.X + g.Width, g.Y, width, height);
                g.Width += width + Spacing;
                g.Height = Math.Max(g.Height, height);
            }
            else
            {
                r = new Rect(g.X, g.Y + g.Height, width, height);
                g.Height += height + Spacing;
                g.Width = Math.Max(g.Width, width);
            }
            LastRect = r;
            return r;
        }

        private static float Fixed(GUILayoutOption[] options, GUILayoutOption.Kind kind, float fallback)
        {
            if (options != null)
                foreach (GUILayoutOption o in options)
                    if (o != null && o.kind == kind) return o.value;
            return fallback;
        }
    }
}
