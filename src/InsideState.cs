using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DefinitelyNotCheats
{
    /// <summary>
    /// Keeps a player's inside/outside state right. We judge it by where he is: stood inside
    /// a dungeon tile, or outside. When that disagrees with the game's flag for long enough,
    /// the player is switched over the way the door would, and if it keeps flipping we leave
    /// him alone.
    /// </summary>
    static class InsideState
    {
        /// <summary>
        /// How long the disagreement has to last before it is acted on, so that running through
        /// a door isn't mistaken for it.
        /// </summary>
        const float Settle = 0.6f;
        /// <summary>How often everyone is rescored.</summary>
        const float Interval = 0.25f;

        // The interior as a single box around all the dungeon's tiles, a cheap first look
        // before the per-tile bound tests.
        static readonly List<DunGen.Tile> _tiles = new List<DunGen.Tile>();
        static Bounds _all;                                 // that box itself
        static Bounds _outer;                               // and that, with a margin
        static float _nextTileScan, _nextTick;
        const float OutsideMargin = 10.0f;

        // Per player: when the disagreement started, recent fixes, and whether we've given up.
        static readonly Dictionary<int, float> _wrongSince = new Dictionary<int, float>();
        static readonly Dictionary<int, List<float>> _fixes = new Dictionary<int, List<float>>();
        static readonly HashSet<int> _gaveUp = new HashSet<int>();

        internal static void Clear()
        {
            _tiles.Clear(); _wrongSince.Clear(); _fixes.Clear(); _gaveUp.Clear();
            _nextTileScan = 0f;
        }

        /// <summary>
        /// Switches a player fully inside or fully outside: his flag, his carried items,
        /// and for our own character the lighting, weather and occlusion culling.
        /// </summary>
        internal static void Apply(PlayerControllerB p, bool inside)
        {
            if (p == null) return;
            p.isInsideFactory = inside;
            if (inside)
            {
                // Being inside rules out the elevator and the ship room.
                p.isInElevator = false;
                p.isInHangarShipRoom = false;
            }

            // Items record where they are.
            if (p.ItemSlots != null)
                foreach (GrabbableObject item in p.ItemSlots)
                    if (item != null) item.isInFactory = inside;

            // The exit point that agrees with the direction we're going sets the audio
            // preset for the side you land on.
            Game.EnsureLevelCaches(false);
            EntranceTeleport exit = null;
            foreach (EntranceTeleport e in Game.Exits)
                if (e != null && e.isEntranceToBuilding == inside && e.audioReverbPreset >= 0) { exit = e; break; }

            if (exit != null && SetAudioPreset != null)
            {
                try { SetAudioPreset.Invoke(exit, new object[] { (int)p.playerClientId }); }
                catch (Exception ex)
                {
                    Exception inner = ex.InnerException ?? ex;
                    Plugin.Log.LogInfo($"DNC: door audio preset failed ({inner.GetType().Name}: {inner.Message}); setting weather and lighting directly");
                    // Dropping the exit sends our own character down the direct lighting and
                    // weather path.
                    exit = null;
                }
            }

            if (p == Game.Local)
            {
                TimeOfDay tod = TimeOfDay.Instance;
                // Lighting and weather are set by hand only when no exit matched or the preset
                // call threw.
                if (exit == null && tod != null)
                {
                    tod.insideLighting = inside;
                    if (inside) tod.DisableAllWeather(false);
                    else if (tod.currentLevelWeather >= 0 && tod.effects != null && (int)tod.currentLevelWeather < tod.effects.Length)
                        tod.effects[(int)tod.currentLevelWeather].effectEnabled = true;
                }

                // Clearing the culler's current tile makes it refresh.
                AdjacentRoomCullingModified cull = StartOfRound.Instance != null ? StartOfRound.Instance.occlusionCuller : null;
                if (cull != null) cull.currentTile = null;
            }

            // A switch made here, or from any other caller, starts the next disagreement afresh.
            _wrongSince.Remove((int)p.playerClientId);
        }

        /// <summary>
        /// Whether a point would count as inside if he were stood there: within the interior
        /// box and in reach of a tile's bounds. <c>null</c> when we don't know; the caller
        /// must not act on that.
        /// </summary>
        internal static bool? InInterior(Vector3 pos)
        {
            if (!RefreshTiles()) return null;
            // Beyond the margin box the point is surely outside; between that box and the tight
            // one the answer is unknown, so nothing is ever corrected near the building's edge.
            if (!_outer.Contains(pos)) return false;
            if (!_all.Contains(pos)) return null;
            foreach (DunGen.Tile t in _tiles)
            {
                // A destroyed tile means the dungeon has been torn down; emptying the list forces
                // a fresh scan on the next call.
                if (t == null) { _tiles.Clear(); return null; }
                Bounds b = t.Bounds; b.Expand(1f);
                if (b.Contains(pos)) return true;
            }
            // Inside the box but not within any tile, such as a gap between rooms, is treated as
            // unknown rather than outside.
            return null;
        }

        // ---------------------------------------------------------------

        internal static void Tick()
        {
            float now = Time.time;
            if (now < _nextTick) return;
            _nextTick = now + Interval;

            StartOfRound so = StartOfRound.Instance;
            RoundManager rm = RoundManager.Instance;
            if (so == null || rm == null || so.inShipPhase || !rm.dungeonCompletedGenerating) return;

            foreach (PlayerControllerB p in so.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                int id = (int)p.playerClientId;
                if (_gaveUp.Contains(id)) continue;

                bool? inside = InInterior(p.transform.position);
                // An unknown answer or an agreement resets the timer, so the disagreement must
                // hold unbroken for the whole Settle period.
                if (inside == null || inside.Value == p.isInsideFactory) { _wrongSince.Remove(id); continue; }

                float since;
                // The first disagreeing tick only records the start. At 0.25 s intervals the fix
                // comes on the fourth tick: 0.25 and 0.5 are under 0.6, and 0.75 is not.
                if (!_wrongSince.TryGetValue(id, out since)) { _wrongSince[id] = now; continue; }
                if (now - since < Settle) continue;        // give the game ticks to get it right

                // It's been wrong, and stayed the way we think. Two attempts within 20 seconds
                // at most: after that something else has hold of this and we would only be
                // undoing it forever.
                List<float> recent;
                if (!_fixes.TryGetValue(id, out recent)) _fixes[id] = recent = new List<float>();
                // Only fixes from the last 20 seconds count. A third one inside that window gives
                // up instead, and the player stays that way until Clear().
                recent.RemoveAll(x => now - x > 20f);
                if (recent.Count >= 2)
                {
                    _gaveUp.Add(id);
                    Plugin.Log.LogWarning($"DNC: stopped fixing {p.playerUsername}'s inside/outside state for today (kept flipping)");
                    continue;
                }
                recent.Add(now);

                Plugin.Log.LogInfo($"DNC: {p.playerUsername} is {(inside.Value ? "inside" : "outside")} but the game thought otherwise; fixed");
                Apply(p, inside.Value);
            }
        }

        // ---------------------------------------------------------------

        // Tiles are looked up once the dungeon has finished generating, and again only after
        // the list has been emptied.
        static bool RefreshTiles()
        {
            if (_tiles.Count > 0) return true;                  // Clear() empties these
            if (Time.time < _nextTileScan) return false;
            // While no tiles turn up, the scan is retried at most once every OutsideMargin
            // seconds.
            _nextTileScan = Time.time + OutsideMargin;

            RoundManager rm = RoundManager.Instance;
            if (rm == null || !rm.dungeonCompletedGenerating) return false;       // round over; nothing to do

            bool first = true;
            foreach (DunGen.Tile t in Object.FindObjectsOfType<DunGen.Tile>(true))
            {
                if (t == null) continue;
                _tiles.Add(t);
                Bounds b = t.Bounds; b.Expand(1f);
                // The first tile seeds the box, because growing the default Bounds would also take
                // in the world origin.
                if (first) { _all = b; first = false; }
                else _all.Encapsulate(b);
            }
            if (_tiles.Count > 0)
            {
                // Once tiles are found, the delay is lifted, so a list emptied by a destroyed tile
                // is rescanned at once.
                _nextTileScan = 0f;
                _outer = _all; _outer.Expand(20f);
            }
            return _tiles.Count > 0;
        }

        // EntranceTeleport.SetAudioPreset, looked up by reflection.
        static MethodInfo _setAudioPreset;
        static bool _lookedUp;
        static MethodInfo SetAudioPreset
        {
            get
            {
                // The lookup runs once, and a null result is kept as well, so a missing method
                // isn't searched for again.
                if (!_lookedUp) { _lookedUp = true; _setAudioPreset = AccessTools.Method(typeof(EntranceTeleport), "SetAudioPreset", new[] { typeof(int) }); }
                return _setAudioPreset;
            }
        }
    }
}
