/*
 * Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUILayoutUtility, GUIUtility, Event,
 * GUIStyle, GUISkin, GUIContent). Layout is a plain flow: each control gets the next rectangle in
 * its horizontal or vertical group when it is called, honouring Width, MinWidth and Height.
 * Buttons, sliders and window dragging answer mouse events as IMGUI controls do, and every Repaint
 * records what is drawn (text, screen rectangle, slider value) in Engine.Drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown,
        MouseUp,
        MouseDrag,
        KeyDown,
        Repaint,
        Used
    }

    public enum FocusType
    {
        Passive
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAnchor
    {
        MiddleLeft,
        MiddleCenter,
        MiddleRight
    }

    public enum TextClipping
    {
        Overflow,
        Clip
    }

    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }

        public void Use() => type = EventType.Used;
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly float Value;

        internal GUILayoutOption(string kind, float value)
        {
            Kind = kind;
            Value = value;
        }
    }

    public class GUIContent
    {
        public static GUIContent none = new GUIContent(string.Empty);

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public sealed class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            // Shares the RectOffset instances of the source style, so changing padding.left on the
            // copy also changes the original. Unity's copy constructor gives the new style its own
            // offsets.
            border = other.border;
            padding = other.padding;
            margin = other.margin;
            overflow = other.overflow;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
        }

        public static GUIStyle none => new GUIStyle();

        public Font font { get; set; }
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState active { get; } = new GUIStyleState();
        public GUIStyleState focused { get; } = new GUIStyleState();
        public GUIStyleState onNormal { get; } = new GUIStyleState();
        public GUIStyleState onHover { get; } = new GUIStyleState();
        public GUIStyleState onActive { get; } = new GUIStyleState();
        public GUIStyleState onFocused { get; } = new GUIStyleState();

        /// <summary>
        /// Records only the text and rectangle, and only on a Repaint. The hover, active, on and
        /// focus flags are ignored, whereas Unity draws the matching style state.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) =>
            Flow.Record(content.text, position);
    }

    public sealed class GUISkin
    {
        public GUIStyle window { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle horizontalSlider { get; } = new GUIStyle();
        public GUIStyle horizontalSliderThumb { get; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; } = new GUIStyle();
        public GUIStyle scrollView { get; } = new GUIStyle();
    }

    public class GUIUtility
    {
        private static int _ids;

        public static int hotControl { get; set; }

        /// <summary>Settable in the stand-in: the host says which IMGUI control has keyboard focus.</summary>
        public static int keyboardControl { get; set; }

        public static int GetControlID(FocusType focus) => ++_ids;

        internal static void BeginOnGUI()
        {
            _ids = 0;
            Flow.Reset(new Rect(0f, 0f, Screen.width, Screen.height), new RectOffset());
        }
    }

    public class GUI
    {
        private static GUISkin _skin;
        private static Rect _window;

        public delegate void WindowFunction(int id);

        public static GUISkin skin => _skin ??= new GUISkin();

        /// <summary>Runs the window function with window-local rectangles and mouse position.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Event e = Event.current;
            Vector2 screenMouse = e.mousePosition;
            Rect outer = _window;
            _window = clientRect;
            e.mousePosition = screenMouse - new Vector2(clientRect.x, clientRect.y);
            Flow.Push(clientRect, style.padding);
            Flow.Record(text, new Rect(0f, 0f, clientRect.width, clientRect.height));
            try
            {
                // The window function runs at once, inside this call and on the current event.
                // Unity queues the window and runs its function after the OnGUI that declared it.
                func(id);
            }
            finally
            {
                Flow.Pop();
                e.mousePosition = screenMouse;
            }

            Rect moved = _window;
            _window = outer;
            return moved;
        }

        public static void DragWindow(Rect position)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown when e.button == 0 && position.Contains(e.mousePosition):
                    GUIUtility.hotControl = id;
                    e.Use();
                    break;
                case EventType.MouseDrag when GUIUtility.hotControl == id:
                    _window.x += e.delta.x;
                    _window.y += e.delta.y;
                    e.Use();
                    break;
                case EventType.MouseUp when GUIUtility.hotControl == id:
                    GUIUtility.hotControl = 0;
                    e.Use();
                    break;
            }
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            float at = leftValue + Mathf.Clamp01((e.mousePosition.x - position.x) / position.width) * (rightValue - leftValue);
            switch (e.type)
            {
                case EventType.MouseDown when e.button == 0 && position.Contains(e.mousePosition):
                    GUIUtility.hotControl = id;
                    e.Use();
                    return at;
                case EventType.MouseDrag when GUIUtility.hotControl == id:
                    e.Use();
                    return at;
                case EventType.MouseUp when GUIUtility.hotControl == id:
                    GUIUtility.hotControl = 0;
                    e.Use();
                    break;
                case EventType.Repaint:
                    Flow.Record(string.Empty, position, value);
                    break;
            }

            return value;
        }

        /// <summary>True when a left mouse-up lands in the rectangle after a mouse-down there.</summary>
        internal static bool Button(Rect rect, string text)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown when e.button == 0 && rect.Contains(e.mousePosition):
                    GUIUtility.hotControl = id;
                    e.Use();
                    break;
                case EventType.MouseUp when GUIUtility.hotControl == id:
                    GUIUtility.hotControl = 0;
                    e.Use();
                    return rect.Contains(e.mousePosition);
                case EventType.Repaint:
                    Flow.Record(text, rect);
                    break;
            }

            return false;
        }
    }

    public class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        /// <summary>
        /// Flow never reads this option, so it has no effect here. In Unity it makes a control
        /// stretch, or keeps it at its natural width.
        /// </summary>
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand ? 1f : 0f);

        /// <summary>
        /// The style argument is ignored here and in Box, Button and GetRect, so its padding,
        /// margin, font and fixed sizes play no part in the rectangle. Unity computes the rectangle
        /// from the style.
        /// </summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            Flow.Record(text, Flow.Next(text, options));

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Button(Flow.Next(text, options), text);

        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            Flow.Record(content.text, Flow.Next(content.text, options));

        public static void Space(float pixels) => Flow.Space(pixels);

        /// <summary>A plain flow layout has no spare room to share out, so this takes none.</summary>
        public static void FlexibleSpace()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Flow.Begin(true, options);
        public static void EndHorizontal() => Flow.End();
        /// <summary>
        /// The style is ignored, so no background is drawn and no padding is applied. Unity does
        /// both for a styled vertical group.
        /// </summary>
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Flow.Begin(false, options);
        public static void EndVertical() => Flow.End();

        /// <summary>The view shows all of its contents, so the position never changes.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        {
            // Options are dropped, so a Height does not bound the view: the group grows with its
            // contents, and nothing is clipped and no scrollbar is drawn, unlike in Unity.
            Flow.Begin(false, null);
            return scrollPosition;
        }

        public static void EndScrollView() => Flow.End();
    }

    public class GUILayoutUtility
    {
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Flow.Next(content.text, options);

        public static Rect GetLastRect() => Flow.Last;
    }

    /// <summary>The flow layout: groups of controls placed one after another.</summary>
    internal static class Flow
    {
        private const float Spacing = 2f;
        private static readonly Stack<(Group, Stack<Group>, Vector2)> Windows = new Stack<(Group, Stack<Group>, Vector2)>();
        private static Stack<Group> _open = new Stack<Group>();
        private static Group _group;
        private static Vector2 _offset;

        internal static Rect Last;

        internal static void Reset(Rect area, RectOffset padding)
        {
            Windows.Clear();
            Start(area, padding);
        }

        internal static void Push(Rect area, RectOffset padding)
        {
            Windows.Push((_group, _open, _offset));
            Start(area, padding);
        }

        internal static void Pop() => (_group, _open, _offset) = Windows.Pop();

        internal static Rect Next(string text, GUILayoutOption[] options)
        {
            float? width = Option(options, "Width");
            float minWidth = Option(options, "MinWidth") ?? 0f;
            float height = Option(options, "Height") ?? 20f;
            Rect r;
            if (_group.Horizontal)
            {
                // Without a Width, a control in a row is sized by character count rather than by
                // font: a 5-letter label is 8 × 5 + 12 = 52 pixels wide, raised to any MinWidth.
                // Unity measures the text with the style's font.
                r = new Rect(_group.Cursor, _group.Y, width ?? Math.Max(minWidth, 8f * (text ?? string.Empty).Length + 12f), height);
                _group.Cursor += r.width + Spacing;
                _group.Extent = Math.Max(_group.Extent, height);
            }
            else
            {
                r = new Rect(_group.X, _group.Cursor, width ?? Math.Max(minWidth, _group.Width), height);
                _group.Cursor += height + Spacing;
            }

            Last = r;
            return r;
        }

        internal static void Space(float pixels) => _group.Cursor += pixels;

        internal static void Begin(bool horizontal, GUILayoutOption[] options)
        {
            Group parent = _group;
            _open.Push(parent);
            float x = parent.Horizontal ? parent.Cursor : parent.X;
            float y = parent.Horizontal ? parent.Y : parent.Cursor;
            float width = Option(options, "Width") ?? (parent.Horizontal ? 0f : parent.Width);
            _group = new Group { Horizontal = horizontal, X = x, Y = y, Width = width, Cursor = horizontal ? x : y };
        }

        internal static void End()
        {
            Group g = _group;
            _group = _open.Pop();
            Last = new Rect(g.X, g.Y, g.Horizontal ? g.Cursor - g.X : g.Width, g.Horizontal ? g.Extent : g.Cursor - g.Y);
            if (_group.Horizontal)
            {
                _group.Cursor += Last.width + Spacing;
                _group.Extent = Math.Max(_group.Extent, Last.height);
            }
            else
            {
                _group.Cursor += Last.height + Spacing;
            }
        }

        /// <summary>On a Repaint, keeps what is drawn, moved to screen coordinates.</summary>
        internal static void Record(string text, Rect rect, float value = 0f)
        {
            if (Event.current?.type == EventType.Repaint)
            {
                Engine.Drawn.Add(new DrawnControl
                {
                    Text = text,
                    Rect = new Rect(rect.x + _offset.x, rect.y + _offset.y, rect.width, rect.height),
                    Value = value,
                });
            }
        }

        private static void Start(Rect area, RectOffset padding)
        {
            _open = new Stack<Group>();
            _offset = new Vector2(area.x, area.y);
            _group = new Group { X = padding.left, Y = padding.top, Width = area.width - padding.left - padding.right, Cursor = padding.top };
        }

        private static float? Option(GUILayoutOption[] options, string kind) =>
            options?.LastOrDefault(o => o.Kind == kind)?.Value;

        private sealed class Group
        {
            public bool Horizontal;
            public float X;
            public float Y;
            public float Width;
            public float Cursor;
            public float Extent;
        }
    }
}
