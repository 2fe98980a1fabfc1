using System;
using System.Collections.Generic;
using System.Text;
using DefinitelyNotCheats.Core;
using UnityEngine;

namespace DefinitelyNotCheats
{
    /// <summary>
    /// Draws the menu with IMGUI from what the navigator holds, and the spectate panel. The texts
    /// are built again only when something said the menu changed (Dirty), the navigator moved, the
    /// result line changed or the screen size did; the frames in between draw the cached lines.
    /// Enabled only while there is something to draw.
    /// </summary>
    internal class MenuView : MonoBehaviour
    {
        internal static MenuView Instance;
        internal static bool Dirty = true;

        /// <summary>Rows shown at once; longer lists scroll with the cursor.</summary>
        private const int MaxRows = 20;

        private struct Row
        {
            public string Text;
            public bool Grey, Cursor;
        }

        private readonly List<Row> _rows = new List<Row>();
        private string _title = "", _order, _hint, _keys, _result;
        private int _version = -1;
        private int _screenW, _screenH;
        private Rect _box;
        private float _rowH, _pad, _hintH, _resultH;
        private GUIStyle _rowStyle, _smallStyle, _boxStyle;
        private int _errors;

        private static readonly Color Grey = new Color(0.55f, 0.55f, 0.55f, 1f);
        private static readonly Color CursorColour = new Color(1f, 0.85f, 0.3f, 1f);

        void Awake()
        {
            Instance = this;
            UpdateEnabled();
        }

        /// <summary>
        /// On while the menu is open or a view is being watched. The spectate panel steps under a
        /// top-left menu, so it is laid out again whenever the menu opens or closes.
        /// </summary>
        internal static void UpdateEnabled()
        {
            if (Instance == null) return;
            if (Spectate.Active) Spectate.Relayout();
            Instance.enabled = Runner.MenuOpen || Spectate.Active;
            Dirty = true;
        }

        void OnGUI()
        {
            if (Runner.MenuOpen)
            {
                try { DrawMenu(); }
                catch (Exception e) { if (_errors++ < 20) Plugin.Log.LogWarning("DNC menu: " + e.Message); }
            }
            Spectate.Draw();
        }

        private void DrawMenu()
        {
            // Only the repaint pass shows anything; the other passes would draw the same again.
            if (Event.current.type != EventType.Repaint) return;
            var nav = MenuTree.Nav;
            if (Dirty || nav.Version != _version || !ReferenceEquals(DNC.ResultLine, _result)
                || Screen.width != _screenW || Screen.height != _screenH)
                Rebuild(nav);

            var old = GUI.contentColor;
            GUI.Box(_box, _title, _boxStyle);
            float x = _box.x + _pad, w = _box.width - 2 * _pad, y = _box.y + _pad + _rowH;
            if (_order != null) { GUI.contentColor = Grey; GUI.Label(new Rect(x, y, w, _rowH), _order, _smallStyle); y += _rowH; }
            foreach (var r in _rows)
            {
                GUI.contentColor = r.Cursor ? CursorColour : r.Grey ? Grey : old;
                GUI.Label(new Rect(x, y, w, _rowH), r.Text, _rowStyle);
                y += _rowH;
            }
            y += _pad;
            GUI.contentColor = Grey;
            if (_hint != null) { GUI.Label(new Rect(x, y, w, _hintH), _hint, _smallStyle); y += _hintH; }
            GUI.Label(new Rect(x, y, w, _rowH), _keys, _smallStyle);
            y += _rowH;
            GUI.contentColor = old;
            if (_result != null) GUI.Label(new Rect(x, y, w, _resultH), "» " + _result, _smallStyle);
        }

        private void Rebuild(Navigator nav)
        {
            Dirty = false;
            _version = nav.Version;
            _result = DNC.ResultLine;
            _screenW = Screen.width;
            _screenH = Screen.height;
            if (string.IsNullOrEmpty(_result)) _result = null;

            string path = nav.PathText(" › ");
            _title = path.Length > 0 ? "DNC › " + path : "DNC";
            _order = nav.SortName != null ? "Order: " + nav.SortName + "  (Delete: next order)" : null;

            _rows.Clear();
            var items = nav.Items;
            int cursor = nav.Cursor;
            // A window of rows round the cursor, so a long list keeps it in view.
            int first = Mathf.Clamp(cursor - MaxRows / 2, 0, Mathf.Max(0, items.Count - MaxRows));
            int last = Mathf.Min(items.Count, first + MaxRows);
            if (first > 0) _rows.Add(new Row { Text = "  ↑ " + first + " more", Grey = true });
            for (int i = first; i < last; i++) _rows.Add(RowFor(items[i], i == cursor));
            if (last < items.Count) _rows.Add(new Row { Text = "  ↓ " + (items.Count - last) + " more", Grey = true });
            if (items.Count == 0) _rows.Add(new Row { Text = "  (empty)", Grey = true });

            var cur = nav.Current;
            _hint = cur != null && !string.IsNullOrEmpty(cur.Hint) ? cur.Hint : null;
            _keys = cur != null && cur.IsValue
                ? "←/→ change · ↑/↓ move · Backspace back"
                : "↑/↓ move · Enter run/open (hold: when…) · ← back" + (nav.SortName != null ? " · Del order" : "");

            Layout();
        }

        private static Row RowFor(Node n, bool cursor)
        {
            string text = n.Text, reason = n.Disabled?.Invoke();
            var sb = new StringBuilder(cursor ? "> " : "  ");
            sb.Append(text);
            if (n.IsValue)
            {
                string v = n.ValueText != null ? n.ValueText() : "";
                sb.Append(": ‹ ").Append(v).Append(" ›");
            }
            else if (n.IsGroup) sb.Append(" ›");
            // Info rows are greyed with an empty reason: nothing to add to them.
            if (!string.IsNullOrEmpty(reason)) sb.Append("  (").Append(reason).Append(')');
            return new Row { Text = sb.ToString(), Grey = reason != null, Cursor = cursor };
        }

        /// <summary>
        /// Sizes follow the screen height (1080 p is 1:1); the box is as wide as its longest line
        /// within limits, top-centre or top-left as the settings say.
        /// </summary>
        private void Layout()
        {
            float scale = Mathf.Max(0.5f, Screen.height / 1080f);
            int size = Mathf.RoundToInt(16 * scale);
            if (_rowStyle == null || _rowStyle.fontSize != size)
            {
                _rowStyle = new GUIStyle(GUI.skin.label) { fontSize = size, wordWrap = false, richText = false };
                _smallStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(13 * scale), wordWrap = true, richText = false };
                _boxStyle = new GUIStyle(GUI.skin.box) { fontSize = size, richText = false };
            }
            _pad = Mathf.Round(8 * scale);
            _rowH = Mathf.Ceil(_rowStyle.CalcSize(new GUIContent("Ag")).y);

            float width = _boxStyle.CalcSize(new GUIContent(_title)).x;
            foreach (var r in _rows) width = Mathf.Max(width, _rowStyle.CalcSize(new GUIContent(r.Text)).x);
            width = Mathf.Clamp(width + 2 * _pad, 380 * scale, Screen.width * 0.45f);
            float inner = width - 2 * _pad;
            _hintH = _hint != null ? _smallStyle.CalcHeight(new GUIContent(_hint), inner) : 0f;
            _resultH = _result != null ? _smallStyle.CalcHeight(new GUIContent("» " + _result), inner) : 0f;

            float height = _pad + _rowH                          // title
                           + (_order != null ? _rowH : 0f)
                           + _rows.Count * _rowH + _pad
                           + _hintH + _rowH + _resultH + _pad;
            float margin = 12 * scale;
            float x = Settings.Data.menuPosition == 1 ? margin : (Screen.width - width) / 2f;
            _box = new Rect(x, margin, width, height);
        }
    }
}
