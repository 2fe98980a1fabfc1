// Stand-in for the Unity engine's immediate-mode GUI (IMGUI): GUI draw calls, GUIStyle,
// GUIContent, GUISkin, Event.current. Nothing is rendered: during the Repaint pass each draw call
// adds one line to GUI.Drawn (stand-in only), e.g. "Label [10,20,300,24] text".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { Repaint = 7, Layout = 8, Ignore = 11 }
    public enum ScaleMode { ScaleToFit = 2 }
    public enum TextAnchor { UpperCenter }
    public enum FontStyle { }
    public enum TextClipping { }

    public sealed class Event
    {
        public EventType type;
        /// <summary>
        /// Outside a pass this holds an Ignore event; in Unity, Event.current is null outside
        /// OnGUI.
        /// </summary>
        public static Event current { get; internal set; } = new Event { type = EventType.Ignore };
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class Font : Object { }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public Font font;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public float fixedWidth, fixedHeight;
        public Vector2 contentOffset;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border); overflow = Copy(other.overflow);
            fontSize = other.fontSize; fontStyle = other.fontStyle; font = other.font; alignment = other.alignment; clipping = other.clipping;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; contentOffset = other.contentOffset;
        }
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };
        private static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);

        // Plain metrics: every character half the font size wide, a line 1.25 font sizes high.
        private int Size => fontSize > 0 ? fontSize : 13;
        private float LineHeight => Mathf.Ceil(Size * 1.25f);
        internal string Plain(string text) => richText && text != null ? Regex.Replace(text, "<[^<>]+>", "") : text ?? "";
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Plain(content?.text).Split('\n');
            float w = 0f;
            foreach (var l in lines) w = Mathf.Max(w, l.Length * Size * 0.5f);
            float width = fixedWidth > 0 ? fixedWidth : Mathf.Ceil(w) + padding.horizontal;
            float height = fixedHeight > 0 ? fixedHeight : lines.Length * LineHeight + padding.vertical;
            return new Vector2(width, height);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            var lines = Plain(content?.text).Split('\n');
            int count = 0;
            float inner = Mathf.Max(1f, width - padding.horizontal);
            // Wrapping counts characters against the inner width rather than breaking at words as
            // Unity does, so with fontSize 13 a 40-character line in a 104-pixel-wide label gives
            // ceil(260 / 104) = 3 lines.
            foreach (var l in lines) count += wordWrap ? Mathf.Max(1, Mathf.CeilToInt(l.Length * Size * 0.5f / inner)) : 1;
            return count * LineHeight + padding.vertical;
        }
    }

    public class GUIContent
    {
        public string text = "";
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle label = new GUIStyle { name = "label", padding = new RectOffset(0, 0, 3, 3), wordWrap = true };
    }

    public static class GUI
    {
        private static GUISkin s_Skin;
        private static bool s_Recording;

        /// <summary>Stand-in only: what the last frame's OnGUI Repaint pass drew, one line per call.</summary>
        public static readonly List<string> Drawn = new List<string>();

        /// <summary>
        /// Reading this outside OnGUI works here and lazily builds a skin with only box and label
        /// styles; in Unity it is an error outside OnGUI, and the skin has many more styles.
        /// </summary>
        public static GUISkin skin { get => s_Skin ??= NewSkin(); set => s_Skin = value; }
        private static GUISkin NewSkin() { var s = new GUISkin(); Object.Live.Remove(s); return s; }
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static bool enabled = true, changed;
        public static int depth;

        internal static void BeginFrame() { Drawn.Clear(); }
        internal static void BeginPass(EventType type) { Event.current = new Event { type = type }; s_Recording = type == EventType.Repaint; }
        internal static void EndPass() { Event.current = new Event { type = EventType.Ignore }; s_Recording = false; }
        internal static void Reset()
        {
            Drawn.Clear(); s_Skin = null; s_Recording = false;
            color = backgroundColor = contentColor = Color.white; enabled = true; changed = false; depth = 0;
            Event.current = new Event { type = EventType.Ignore };
        }

        private static string R(Rect r) => "[" + N(r.x) + "," + N(r.y) + "," + N(r.width) + "," + N(r.height) + "]";
        private static string N(float v) => Math.Round(v, 1).ToString(CultureInfo.InvariantCulture);
        private static void Record(string kind, Rect r, string text)
        {
            if (s_Recording) Drawn.Add(kind + " " + R(r) + (string.IsNullOrEmpty(text) ? "" : " " + text));
        }

        /// <summary>
        /// The style, GUI.color, GUI.enabled and GUI.depth are ignored, so they never change what
        /// Drawn records.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image, scaleMode, alphaBlend, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
            => Record("DrawTexture", position, image != null ? image.name : "null");
    }
}
