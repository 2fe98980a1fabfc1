using System;
using System.Collections.Generic;

namespace DefinitelyNotCheats.Core
{
    /// <summary>
    /// Remembers the last few things invoked, newest first, with their arguments and
    /// path, so one can be run again without walking the tree.
    /// </summary>
    public sealed class History
    {
        public sealed class Entry
        {
            public string ActionId;
            public string Args;
            public string Path;
        }

        private readonly List<Entry> _items = new List<Entry>();
        public IReadOnlyList<Entry> Items => _items;
        public int Max = 5;

        public Entry Last => _items.Count > 0 ? _items[0] : null;

        /// <summary>
        /// The same action with the same encoded args moves to the front instead of repeating. Path
        /// isn't compared.
        /// </summary>
        public void Push(string actionId, string args, string path)
        {
            _items.RemoveAll(x => x.ActionId == actionId && x.Args == args);
            _items.Insert(0, new Entry { ActionId = actionId, Args = args, Path = path });
            Trim();
        }

        public void Trim()
        {
            // Max is held to 1–20, so 0 still keeps one entry.
            int max = Math.Max(1, Math.Min(20, Max));
            while (_items.Count > max) _items.RemoveAt(_items.Count - 1);
        }
    }
}
