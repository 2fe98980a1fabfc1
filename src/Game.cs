using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace DefinitelyNotCheats
{
    /// <summary>
    /// The world as the menu and the actions see it: who I am, who is picked, whether there is a
    /// round to act on, and the level's doors, exits and hazards found once per landing.
    /// </summary>
    internal static class Game
    {
        internal static PlayerControllerB Local => StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;

        internal static ulong LocalClientId => NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0UL;

        internal static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

        /// <summary>
        /// A session is running and this PC has its player, in orbit or landed.
        /// </summary>
        internal static bool InGame => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening && Local != null;

        /// <summary>
        /// Landed, with a level to act on. A ship on its way back up no longer counts once it is in
        /// orbit again.
        /// </summary>
        internal static bool OnMoon => InGame && !StartOfRound.Instance.inShipPhase && StartOfRound.Instance.shipHasLanded;

        /// <summary>
        /// Chat or the terminal has the keyboard, so keys are text, not shortcuts or movement.
        /// </summary>
        internal static bool Typing
        {
            get
            {
                var p = Local;
                return p != null && (p.isTypingChat || p.inTerminalMenu);
            }
        }

        // ---- the picked player ----

        /// <summary>
        /// The picked player (DNC.TargetId) while they are playing; null when nobody is picked or
        /// they died or left.
        /// </summary>
        internal static PlayerControllerB Target
        {
            get
            {
                if (DNC.TargetId == ulong.MaxValue) return null;
                foreach (var p in Players())
                    if (p.isPlayerControlled && !p.isPlayerDead && p.playerClientId == DNC.TargetId) return p;
                return null;
            }
        }

        /// <summary>Why an action on "them" can't run now, or null.</summary>
        internal static string NoTarget()
        {
            if (DNC.TargetId == ulong.MaxValue) return "pick a target";
            var p = PlayerByIndex((int)DNC.TargetId);
            // A picked player who died stays picked, so a revive gives them back.
            if (Target == null) return p != null && p.isPlayerDead ? "they're dead" : "pick a target";
            return null;
        }

        internal static string NotOnMoon()
        {
            if (!InGame) return "not in a game";
            return OnMoon ? null : "land on a moon first";
        }

        /// <summary>What the Target row shows.</summary>
        internal static string TargetLabel()
        {
            if (DNC.TargetId == ulong.MaxValue) return "nobody";
            var p = PlayerByIndex((int)DNC.TargetId);
            if (p == null) return "nobody";
            if (p.isPlayerDead) return p.playerUsername + " (dead)";
            return p.playerUsername + (p == Local ? " (you)" : "");
        }

        /// <summary>
        /// Steps the pick through the players who are playing, in slot order, wrapping round. From
        /// nobody, Right takes the first and Left the last.
        /// </summary>
        internal static void CycleTarget(int step)
        {
            var list = Living().OrderBy(p => p.playerClientId).ToList();
            if (list.Count == 0 || step == 0) return;
            int at = list.FindIndex(p => p.playerClientId == DNC.TargetId);
            if (at < 0) at = step > 0 ? 0 : list.Count - 1;
            else at = ((at + step) % list.Count + list.Count) % list.Count;
            DNC.TargetId = list[at].playerClientId;
            MenuView.Dirty = true;
        }

        /// <summary>
        /// A pick whose player has left the game (their slot is no longer played and they aren't
        /// lying dead in it) goes back to nobody, so the id can't point at whoever takes the slot
        /// next.
        /// </summary>
        internal static void UpdateTarget()
        {
            if (DNC.TargetId == ulong.MaxValue) return;
            var p = PlayerByIndex((int)DNC.TargetId);
            if (p != null && (p.isPlayerControlled || p.isPlayerDead)) return;
            DNC.TargetId = ulong.MaxValue;
            MenuView.Dirty = true;
        }

        // ---- the players ----

        /// <summary>The player in this slot (slot = playerClientId), or null.</summary>
        internal static PlayerControllerB PlayerByIndex(int index)
        {
            var all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (all == null || index < 0 || index >= all.Length) return null;
            return all[index];
        }

        private static IEnumerable<PlayerControllerB> Players()
        {
            var all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (all == null) yield break;
            foreach (var p in all) if (p != null) yield return p;
        }

        internal static IEnumerable<PlayerControllerB> Living() => Players().Where(p => p.isPlayerControlled && !p.isPlayerDead);

        internal static IEnumerable<PlayerControllerB> Dead() => Players().Where(p => p.isPlayerDead);

        // ---- small helpers ----

        /// <summary>A distance for a reply, in whole metres: "12 m".</summary>
        internal static string Metres(float metres) => Mathf.RoundToInt(metres) + " m";

        /// <summary>The nearest live one within max metres of pos, or null.</summary>
        internal static T Nearest<T>(IEnumerable<T> list, Vector3 pos, float max) where T : Component
        {
            if (list == null) return null;
            T best = null;
            float bestD = max;
            foreach (var x in list)
            {
                if (x == null) continue;
                float d = Vector3.Distance(x.transform.position, pos);
                if (d <= bestD) { bestD = d; best = x; }
            }
            return best;
        }

        // ---- the level's fixtures ----

        internal static DoorLock[] Doors = new DoorLock[0];
        internal static TerminalAccessibleObject[] BigDoors = new TerminalAccessibleObject[0];
        internal static EntranceTeleport[] Exits = new EntranceTeleport[0];
        internal static Turret[] Turrets = new Turret[0];
        internal static Landmine[] Mines = new Landmine[0];
        internal static SpikeRoofTrap[] Spikes = new SpikeRoofTrap[0];
        internal static SteamValveHazard[] Valves = new SteamValveHazard[0];
        internal static BreakerBox Breaker;

        /// <summary>
        /// One object from the last search. The level's objects go with the moon, so once it is
        /// destroyed the lists belong to a level that is gone.
        /// </summary>
        private static Object _sentinel;

        /// <summary>
        /// Finds the level's fixtures when the lists are stale: never filled, filled on a level that
        /// has since gone, filled when nothing was there yet, or when asked to (after something was
        /// added or removed).
        /// </summary>
        internal static void EnsureLevelCaches(bool force = false)
        {
            if (!force && _sentinel != null) return;
            Doors = Object.FindObjectsOfType<DoorLock>();
            BigDoors = Object.FindObjectsOfType<TerminalAccessibleObject>().Where(d => d.isBigDoor).ToArray();
            Exits = Object.FindObjectsOfType<EntranceTeleport>();
            Turrets = Object.FindObjectsOfType<Turret>();
            Mines = Object.FindObjectsOfType<Landmine>();
            Spikes = Object.FindObjectsOfType<SpikeRoofTrap>();
            Valves = Object.FindObjectsOfType<SteamValveHazard>();
            Breaker = Object.FindObjectOfType<BreakerBox>();
            _sentinel = (Object)Exits.FirstOrDefault() ?? (Object)Doors.FirstOrDefault() ?? (Object)Breaker
                ?? (Object)BigDoors.FirstOrDefault() ?? (Object)Valves.FirstOrDefault() ?? (Object)Turrets.FirstOrDefault()
                ?? (Object)Mines.FirstOrDefault() ?? Spikes.FirstOrDefault();
        }
    }
}
