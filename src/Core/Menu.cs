using System;
using System.Collections.Generic;

namespace DefinitelyNotCheats.Core
{
    public sealed class Node
    {
        public string Label;
        /// <summary>
        /// Evaluated every time the text is read, so a row can say what it is and what
        /// state it's in right now.
        /// </summary>
        public Func<string> LabelFn;
        public Func<string> Disabled;              // reason, or null
        public Func<List<Node>> Children;          // groups
        public string Key;                         // remembers the cursor inside this group

        public string ArgKey;                      // choices
        public string ArgValue;
        public string ActionId;                    // actions
        public Action RunLocal;                    // not sent; opens and shows instead

        /// <summary>For value rows: what it is showing right now.</summary>
        public Func<string> ValueText;
        /// <summary>For value rows: changes it by one step and says what happened.</summary>
        public Action<int> Change;
        /// <summary>One line of what this row does, for rows that need more than its name.</summary>
        public string Hint;
        /// <summary>Arguments this row carries that Collect doesn't know about.</summary>
        public Dictionary<string, string> Extra;

        /// <summary>
        /// Names of the orders a group's members can be listed in; the first is the
        /// default.
        /// </summary>
        public string[] Sorts;
        /// <summary>Given the chosen sort, builds the children.</summary>
        public Func<int, List<Node>> SortedChildren;

        /// <summary>
        /// LabelFn wins when set, so Text can change between reads.
        /// </summary>
        public string Text => LabelFn != null ? LabelFn() : Label;

        /// <summary>Enter changes one, so there is nothing for it to open.</summary>
        public bool IsValue => Change != null;
        public bool IsGroup => Children != null;

        public static Node Group(string label, Func<List<Node>> children, Func<string> disabled = null, string key = null)
            => new Node { Label = label, Children = children, Disabled = disabled, Key = key };

        /// <summary>
        /// Children is set so the node counts as a group. Navigator builds from SortedChildren when
        /// it exists.
        /// </summary>
        public static Node Sorted(string label, string[] sorts, Func<int, List<Node>> build, Func<string> disabled = null, string key = null)
            => new Node
            {
                Label = label,
                Sorts = sorts,
                SortedChildren = build,
                Children = () => build(0),
                Disabled = disabled,
                Key = key,
            };

        public static Node Choice(string label, string argKey, string argValue, Func<List<Node>> next, Func<string> disabled = null)
            => new Node { Label = label, ArgKey = argKey, ArgValue = argValue, Children = next, Disabled = disabled };

        public static Node Act(string label, string actionId, Func<string> disabled = null, string argKey = null, string argValue = null)
            => new Node { Label = label, ActionId = actionId, Disabled = disabled, ArgKey = argKey, ArgValue = argValue };

        public static Node Local(string label, Action run, Func<string> disabled = null)
            => new Node { Label = label, RunLocal = run, Disabled = disabled };

        /// <summary>
        /// A row whose state you read here and change with left and right, rather than
        /// opening it.
        /// </summary>
        public static Node Value(string label, Func<string> value, Action<int> change)
            => new Node { Label = label, ValueText = value, Change = change };

        /// <summary>
        /// One line of information in a list, for saying why its neighbours are in it.
        ///
        /// It is a disabled row, so pressing it does nothing. An empty string rather than
        /// null, because null is how a row says it works.
        /// </summary>
        public static Node Info(string label) => new Node { Label = label, Disabled = () => "" };
    }

    public sealed class Invoke
    {
        public string ActionId;
        public Action RunLocal;
        public Dictionary<string, string> Args;
        public string Path;
    }

    /// <summary>
    /// Pure navigation. No rendering, no input: feed it MenuKeys and it walks the tree.
    /// </summary>
    public sealed class Navigator
    {
        private sealed class Frame
        {
            public Node Node;
            public List<Node> Items;
            public int Cursor;
            public string Key;
            public int SortIndex;
        }

        private readonly List<Frame> _stack = new List<Frame>();
        /// <summary>
        /// Cursors and sort choices are keyed by group path. A group whose label text changes loses
        /// both, and same-named siblings without a Key share them.
        /// </summary>
        private readonly Dictionary<string, int> _remember = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _sortRemember = new Dictionary<string, int>();
        private readonly Node _root;
        public int Version { get; private set; }

        public Navigator(Node root)
        {
            _root = root;
            Reset();
        }

        public void Reset()
        {
            _stack.Clear();
            Push(_root, "root");
        }

        /// <summary>
        /// Builds the list again without losing where the cursor was, for when something the
        /// rows say has changed underneath.
        /// </summary>
        public void Refresh()
        {
            var top = Top;
            top.Items = SafeChildren(top);
            top.Cursor = Clamp(top.Cursor, top.Items.Count);
            Version++;
        }

        /// <summary>
        /// This node's live state changed, but the list's shape did not, so the cursor stays
        /// exactly where it is and only a render is due.
        /// </summary>
        public void Touch() => Version++;

        private void Push(Node n, string key)
        {
            // Clamped in case the group now offers fewer orders.
            _sortRemember.TryGetValue(key, out int sort);
            var f = new Frame
            {
                Node = n,
                Key = key,
                SortIndex = n.Sorts != null ? Clamp(sort, n.Sorts.Length) : 0,
            };
            f.Items = SafeChildren(f);
            _remember.TryGetValue(key, out int saved);
            f.Cursor = Clamp(saved, f.Items.Count);
            _stack.Add(f);
            Version++;
        }

        /// <summary>
        /// A failing builder shows its message as a row instead of breaking navigation.
        /// </summary>
        private static List<Node> SafeChildren(Frame f)
        {
            try
            {
                if (f.Node.SortedChildren != null) return f.Node.SortedChildren(f.SortIndex) ?? new List<Node>();
                return f.Node.Children?.Invoke() ?? new List<Node>();
            }
            catch (Exception e)
            {
                return new List<Node> { Node.Info("(couldn't build list: " + e.Message + ")") };
            }
        }

        /// <summary>What the current group is ordered by, or null when it isn't an ordered one.</summary>
        public string SortName
        {
            get
            {
                var g = Top.Node;
                // A single order is reported as none.
                if (g.Sorts == null || g.Sorts.Length <= 1) return null;
                return g.Sorts[Top.SortIndex];
            }
        }

        /// <summary>
        /// Moves the current group on to its next order, wrapping back to the first.
        /// </summary>
        private void CycleSort()
        {
            var f = Top;
            if (f.Node.Sorts == null || f.Node.Sorts.Length < 2) return;

            // The cursor follows the row rather than the slot, so re-ordering doesn't
            // leave it sitting on somebody else. When the row is gone it goes to the top.
            string keep = Current?.Text;
            f.SortIndex = (f.SortIndex + 1) % f.Node.Sorts.Length;
            _sortRemember[f.Key] = f.SortIndex;
            f.Items = SafeChildren(f);
            // Matches by text, so among duplicate rows the first gets the cursor.
            int at = keep == null ? -1 : f.Items.FindIndex(x => x.Text == keep);
            f.Cursor = at >= 0 ? at : 0;
            Remember();
            Version++;
        }

        /// <summary>
        /// An empty list keeps the cursor at 0. Current checks the count before indexing.
        /// </summary>
        private static int Clamp(int v, int count)
            => count == 0 ? 0 : Math.Max(0, Math.Min(count - 1, v));

        private Frame Top => _stack[_stack.Count - 1];

        public int Depth => _stack.Count;
        public IReadOnlyList<Node> Items => Top.Items;
        public int Cursor => Top.Cursor;
        public Node Current => Top.Items.Count > 0 ? Top.Items[Top.Cursor] : null;

        public string PathText(string sep = " › ")
        {
            var sb = new System.Text.StringBuilder();
            // Starts at 1, so the root's label never appears in the path.
            for (int i = 1; i < _stack.Count; i++)
            {
                if (sb.Length > 0) sb.Append(sep);
                sb.Append(_stack[i].Node.Text);
            }
            return sb.ToString();
        }

        /// <summary>Accumulated arguments from every choice node above and including the current one.</summary>
        public Dictionary<string, string> CollectArgs()
        {
            var a = new Dictionary<string, string>();
            foreach (var f in _stack)
                if (f.Node.ArgKey != null) a[f.Node.ArgKey] = f.Node.ArgValue;
            return a;
        }

        /// <summary>Returns an Invoke when Enter hit something runnable; otherwise null.</summary>
        public Invoke Press(MenuKey k)
        {
            var f = Top;
            var cur = Current;
            switch (k)
            {
                case MenuKey.Up:
                    // Wraps from the first row to the last.
                    if (f.Items.Count > 0) { f.Cursor = (f.Cursor - 1 + f.Items.Count) % f.Items.Count; Remember(); Version++; }
                    return null;
                case MenuKey.Down:
                    if (f.Items.Count > 0) { f.Cursor = (f.Cursor + 1) % f.Items.Count; Remember(); Version++; }
                    return null;
                case MenuKey.Left:
                    // On anything but a value row, Left goes back.
                    if (cur != null && cur.IsValue) { SafeChange(cur, -1); return null; }
                    else { Back(); return null; }
                case MenuKey.Back:
                    Back();
                    return null;
                case MenuKey.Sort:
                    CycleSort();
                    return null;
                case MenuKey.Right:
                    if (cur != null && cur.IsValue) { SafeChange(cur, +1); return null; }
                    return Open(cur, false);  // Right opens a group but never fires an action
                case MenuKey.Enter:
                    if (cur != null && cur.IsValue) return null;  // value rows change with arrows, not enter
                    return Open(cur, true);
            }
            return null;
        }

        /// <summary>
        /// True when the current row is an action, not a group or a value row, that can
        /// run right now.
        /// </summary>
        public bool OnRunnableAction
        {
            get
            {
                var cur = Current;
                if (cur == null || cur.IsGroup || cur.IsValue || cur.ActionId == null) return false;
                // A Disabled check that throws counts as not runnable.
                try { return cur.Disabled?.Invoke() == null; } catch { return false; }
            }
        }

        /// <summary>
        /// Opens the current row as though enter had been pressed there, but only when it is
        /// a runnable action.
        /// </summary>
        public Invoke Peek() => OnRunnableAction ? Open(Current, true) : null;

        /// <summary>Appends a throwaway group to the path for preview screens, without it being a real node.</summary>
        public void PushTemp(string label, List<Node> items)
        {
            var n = Node.Group(label, () => items);
            // "/~" keeps the temporary key apart from real child keys, which use "/".
            _stack.Add(new Frame { Node = n, Items = items, Cursor = 0, Key = Top.Key + "/~" + label, SortIndex = 0 });
            Version++;
        }

        /// <summary>Closes the current group and rebuilds the one underneath.</summary>
        public void Pop() => Back();

        private void SafeChange(Node n, int d)
        {
            // A failing Change is ignored, but the row is re-rendered anyway.
            try { n.Change(d); } catch { }
            Version++;
        }

        private void Remember() => _remember[Top.Key] = Top.Cursor;

        private void Back()
        {
            // The root is never popped. The group underneath is rebuilt, since its rows may have
            // changed while it was covered.
            if (_stack.Count > 1) { _stack.RemoveAt(_stack.Count - 1); Refresh(); }
        }

        private Invoke Open(Node n, bool enter)
        {
            if (n == null) return null;
            string reason = null;
            // A throwing Disabled check counts as disabled.
            try { reason = n.Disabled?.Invoke(); } catch (Exception e) { reason = e.Message; }
            if (reason != null) { return null; } // a disabled row neither opens nor fires

            if (n.IsGroup)
            {
                string key = n.Key ?? (Top.Key + "/" + n.Text);
                Push(n, key);
                return null;
            }
            // Value rows are handled before we get here, in Press
            if (n.ActionId == null && n.RunLocal == null) return null;
            if (!enter) return null;

            var args = CollectArgs();
            // The row's own argument overrides inherited ones, and Extra overrides both.
            if (n.ArgKey != null) args[n.ArgKey] = n.ArgValue;
            if (n.Extra != null) foreach (var kv in n.Extra) args[kv.Key] = kv.Value;
            string path = PathText();
            // A row at the root gives a path that is just its own text.
            path = path.Length > 0 ? path + " › " + n.Text : n.Text;
            return new Invoke { ActionId = n.ActionId, RunLocal = n.RunLocal, Args = args, Path = path };
        }
    }
}
