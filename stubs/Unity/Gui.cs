// Stand-in for the Unity engine: immediate-mode GUI (labels are recorded for the host to read).
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class GUI
    {
        /// <summary>Host: every non-empty label text drawn since the host last cleared it (at the start of each OnGUI pass).</summary>
        public static readonly List<(Rect rect, string text)> Drawn = new();
        public static GUISkin skin { get; } = new GUISkin();
        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(text)) Drawn.Add((position, text));
        }
    }

    public partial class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            border = other.border; padding = other.padding; margin = other.margin;
        }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
    }

    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public partial class RectOffset
    {
        readonly int _left, _right, _top, _bottom;
        public RectOffset(int left, int right, int top, int bottom) { _left = left; _right = right; _top = top; _bottom = bottom; }
    }

    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum FontStyle { Normal, Bold }
    public enum EventType { Repaint = 7 }

    /// <summary>The GUI event being handled: always a repaint here, as OnGUI runs once a frame.</summary>
    public partial class Event
    {
        public static Event current { get; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
    }
}
