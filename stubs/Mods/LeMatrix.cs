// Stand-in for the LeMatrix mod's public API (type LeMatrix.Api, API version 1): an event on the
// host that changes rooms of the interior (the dungeon's tiles) while nobody is in them, and
// changes each back when its timer ends and the room is empty again; a status, and a survey of
// the rooms it could use.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DunGen;
using OtherMods;
using UnityEngine;

namespace LeMatrix
{
    public static class Api
    {
        public const int ApiVersion = 1;
        private const float RestoreAfter = 180f;

        private static ManualLogSource _log;
        private static readonly Dictionary<Tile, float> Changed = new Dictionary<Tile, float>();
        private static string _refused;

        /// <summary>Config: survey mode only looks, it never starts an event.</summary>
        public static bool SurveyMode;

        internal static void Reset()
        {
            Changed.Clear();
            _refused = null;
            SurveyMode = false;
            _log = StandIns.Log("LeMatrix");
        }

        private static Tile[] Rooms() => Object.FindObjectsOfType<Tile>();

        private static bool Occupied(Tile t) => StandIns.Players().Any(p => !p.isPlayerDead && t.Bounds.Contains(p.transform.position));

        private static string WhyNot()
        {
            if (!StandIns.IsHost) return "not the host";
            if (!StandIns.Landed) return "no landed round";
            if (Rooms().Length == 0) return "this interior has no rooms to use";
            if (SurveyMode) return "Survey mode";
            return null;
        }

        public static bool Available => WhyNot() == null;

        public static bool Trigger(int rooms)
        {
            _refused = WhyNot();
            var free = _refused == null ? Rooms().Where(t => !Changed.ContainsKey(t) && !Occupied(t)).ToList() : new List<Tile>();
            if (_refused == null && (rooms < 1 || rooms > free.Count)) _refused = "only " + free.Count + " empty rooms to change";
            if (_refused != null) return false;
            for (int i = 0; i < rooms; i++)
            {
                var t = free[Random.Range(0, free.Count)];
                free.Remove(t);
                Changed[t] = Time.time + RestoreAfter;
                _log.LogInfo("Room " + t.name + " changed");
            }
            return true;
        }

        public static bool RestoreWhenUnseen()
        {
            if (Changed.Count == 0) return false;
            foreach (var t in Changed.Keys.ToList()) Changed[t] = Time.time;
            return true;
        }

        public static bool RestoreImmediately()
        {
            if (Changed.Count == 0) return false;
            foreach (var t in Changed.Keys.ToList()) Restore(t);
            return true;
        }

        private static void Restore(Tile t)
        {
            Changed.Remove(t);
            _log.LogInfo("Room " + (t != null ? t.name : "(gone)") + " restored");
        }

        public static string[] Status()
        {
            var rows = new List<string> { Changed.Count == 0 ? "No event running." : "Event running: " + Changed.Count + " rooms changed." };
            foreach (var kv in Changed)
            {
                float left = kv.Value - Time.time;
                rows.Add(kv.Key.name + ": " + (left > 0f ? "restores in " + left.ToString("0") + " s" : "restores once unseen"));
            }
            rows.Add(_refused != null ? "Last trigger refused: " + _refused + "." : WhyNot() == null ? "Ready to trigger." : "Can't trigger: " + WhyNot() + ".");
            return rows.ToArray();
        }

        public static string[] Survey()
        {
            var rooms = Rooms();
            var rows = new List<string> { rooms.Length + " rooms in this interior." };
            foreach (var t in rooms.OrderBy(t => t.name))
            {
                var size = t.Bounds.size;
                rows.Add(t.name + ": " + size.x.ToString("0") + " x " + size.z.ToString("0") + " m" + (Changed.ContainsKey(t) ? " (changed)" : Occupied(t) ? " (occupied)" : ""));
            }
            _log.LogInfo("Survey:\n" + string.Join("\n", rows));
            return rows.ToArray();
        }

        // A changed room goes back once its timer is over and nobody is in it.
        internal static void Tick()
        {
            foreach (var kv in Changed.ToList())
                if (kv.Key == null || (Time.time >= kv.Value && !Occupied(kv.Key))) Restore(kv.Key);
        }

        internal static void OnTakeoff()
        {
            foreach (var t in Changed.Keys.ToList()) Restore(t);
            _refused = null;
        }
    }
}
