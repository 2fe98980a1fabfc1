using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace DefinitelyNotCheats
{
    /// <summary>
    /// Harmony patches on the game's own code: frozen enemies stand still, ignored players can't be
    /// targeted, the round manager's (and BCM's) spawning can be switched off, swapped exits lead
    /// to each other, the terminal shows a pending line, and the next interior can be forced.
    /// The [HarmonyPatch] classes here are applied by the plug-in's PatchAll; the rest is patched
    /// by hand when first needed.
    /// </summary>
    internal static class Patches
    {
        /// <summary>Door used → door the player comes out of instead (filled by the swapexits fx).</summary>
        internal static readonly Dictionary<EntranceTeleport, EntranceTeleport> ExitSwap = new Dictionary<EntranceTeleport, EntranceTeleport>();
        /// <summary>Enemies whose Update is skipped.</summary>
        internal static readonly HashSet<EnemyAI> Frozen = new HashSet<EnemyAI>();
        /// <summary>Player indices no enemy may target (the ignoreplayer fx).</summary>
        internal static readonly HashSet<int> IgnoredPlayers = new HashSet<int>();
        /// <summary>
        /// Reference counts: above zero, the round manager's own spawning (and BCM's) is off on
        /// that side.
        /// </summary>
        internal static int SpawnOffInside, SpawnOffOutside;

        static readonly Harmony _harmony = new Harmony("DefinitelyNotCheats.Patches");
        static readonly HashSet<MethodBase> _freezePatched = new HashSet<MethodBase>();
        // One enemy ignoring one player until a time (GrabEscape's window after a grab).
        static readonly Dictionary<(EnemyAI e, int p), float> _ignoreUntil = new Dictionary<(EnemyAI, int), float>();
        static bool _lateDone;

        /// <summary>
        /// Patches that need other mods loaded first. Runner calls this every frame; the first
        /// call comes after every plug-in's Awake, and it only ever works once.
        /// </summary>
        internal static void ApplyLate()
        {
            if (_lateDone) return;
            _lateDone = true;
            // BCM's events spawn through their own method, past the round manager's.
            var bcm = AccessTools.TypeByName("Bcm.Spawner");
            var spawn = bcm != null ? AccessTools.Method(bcm, "SpawnEnemy") : null;
            if (spawn == null) return;
            try
            {
                _harmony.Patch(spawn, prefix: new HarmonyMethod(typeof(Patches), nameof(BcmSpawnPrefix)));
                Plugin.Log.LogInfo("DNC: BCM spawns follow the spawning switch");
            }
            catch (Exception e) { Plugin.Log.LogWarning("DNC: couldn't patch BCM's spawns: " + e.Message); }
        }

        // BCM says per spawn which side it is on; a skipped spawn returns null, as a failed one.
        static bool BcmSpawnPrefix(bool inside, ref GameObject __result)
        {
            if (!SpawnOff(inside)) return true;
            __result = null;
            return false;
        }

        static bool SpawnOff(bool inside) => inside ? SpawnOffInside > 0 : SpawnOffOutside > 0;

        /// <summary>
        /// Makes frozen enemies of this type skip their Update (the most derived one, which for
        /// the vanilla AIs calls the shared one). Patched once per method.
        /// </summary>
        internal static void EnsureFreezePatched(Type t)
        {
            var update = t != null ? AccessTools.Method(t, "Update", Type.EmptyTypes) : null;
            // Harmony patches a method where it is declared: a type without its own Update runs
            // an inherited one, which is patched instead.
            if (update != null && update.DeclaringType != t) update = AccessTools.DeclaredMethod(update.DeclaringType, "Update", Type.EmptyTypes);
            if (update == null || !_freezePatched.Add(update)) return;
            try { _harmony.Patch(update, prefix: new HarmonyMethod(typeof(Patches), nameof(FreezePrefix))); }
            catch (Exception e) { Plugin.Log.LogWarning("DNC: couldn't freeze " + t.Name + ": " + e.Message); }
        }

        static bool FreezePrefix(EnemyAI __instance) => !Frozen.Contains(__instance);

        /// <summary>This one enemy leaves this player alone for a while.</summary>
        internal static void IgnoreFor(EnemyAI e, int player, float seconds)
        {
            if (e == null) return;
            _ignoreUntil[(e, player)] = Time.time + seconds;
        }

        internal static bool Ignores(EnemyAI e, PlayerControllerB p)
        {
            if (p == null) return false;
            int id = (int)p.playerClientId;
            if (IgnoredPlayers.Contains(id)) return true;
            if (!_ignoreUntil.TryGetValue((e, id), out var until)) return false;
            if (Time.time < until) return true;
            _ignoreUntil.Remove((e, id));
            return false;
        }

        // ---- the round manager's own spawning --------------------------------

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.AssignRandomEnemyToVent))]
        static class VentAssignPatch
        {
            static bool Prefix(ref bool __result)
            {
                if (SpawnOffInside <= 0) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnEnemyFromVent))]
        static class VentSpawnPatch
        {
            // An enemy already crawling through a vent when spawning went off doesn't come out;
            // the vent is emptied, so it doesn't come out later either.
            static bool Prefix(EnemyVent vent)
            {
                if (SpawnOffInside <= 0) return true;
                if (vent != null) { vent.occupied = false; vent.enemyType = null; }
                return false;
            }
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnRandomOutsideEnemy))]
        static class OutsideSpawnPatch
        {
            static bool Prefix(ref GameObject __result)
            {
                if (SpawnOffOutside <= 0) return true;
                __result = null;
                return false;
            }
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnRandomDaytimeEnemy))]
        static class DaytimeSpawnPatch
        {
            static bool Prefix(ref GameObject __result)
            {
                if (SpawnOffOutside <= 0) return true;
                __result = null;
                return false;
            }
        }

        // ---- swapped exits ---------------------------------------------------

        // A door looks up where it leads each time it is used (and again after the swap's
        // ResetExits); a swapped door answers with its partner.
        [HarmonyPatch(typeof(EntranceTeleport), nameof(EntranceTeleport.FindExitPoint))]
        static class ExitSwapPatch
        {
            static bool Prefix(EntranceTeleport __instance, ref bool __result)
            {
                if (!ExitSwap.TryGetValue(__instance, out var to) || to == null) return true;
                __instance.exitScript = to;
                var t = Traverse.Create(__instance);
                t.Field("gotExitPoint").SetValue(true);
                t.Field("exitPointDoesntExist").SetValue(false);
                __result = true;
                return false;
            }
        }

        // ---- the terminal line -------------------------------------------------

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.BeginUsingTerminal))]
        static class TerminalLinePatch
        {
            static void Postfix(Terminal __instance)
            {
                var line = ScareFx.PendingTerminalLine;
                // Only once the terminal really opened for the local player.
                if (line == null || !__instance.terminalInUse || Game.Local == null || !Game.Local.inTerminalMenu) return;
                __instance.currentText += line + "\n\n";
                int id = ScareFx.PendingTerminalFx;
                ScareFx.PendingTerminalLine = null;
                ScareFx.PendingTerminalFx = -1;
                Plugin.Log.LogInfo("DNC: the terminal showed \"" + line + "\"");
                // Shown: the waiting fx ends here and its host effect on the host.
                FxRunner.Finished(id);
            }
        }

        // ---- the forced interior ---------------------------------------------

        // For this one generation the level offers only the forced interior, if it offers that
        // interior at all; its own list is put back afterwards.
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
        static class InteriorPatch
        {
            static void Prefix(RoundManager __instance, out IntWithRarity[] __state)
            {
                __state = null;
                var name = Compat.ForcedInterior;
                var level = __instance.currentLevel;
                if (string.IsNullOrEmpty(name) || level == null || level.dungeonFlowTypes == null) return;
                int id = Array.FindIndex(__instance.dungeonFlowTypes, t => t != null && t.dungeonFlow != null && t.dungeonFlow.name == name);
                if (id < 0 || !Array.Exists(level.dungeonFlowTypes, x => x != null && x.id == id && x.rarity > 0))
                {
                    Plugin.Log.LogInfo("DNC: " + level.PlanetName + " doesn't offer the interior " + name + "; left to chance");
                    return;
                }
                __state = level.dungeonFlowTypes;
                level.dungeonFlowTypes = new[] { new IntWithRarity { id = id, rarity = 1 } };
                Plugin.Log.LogInfo("DNC: interior forced to " + name);
            }

            static void Postfix(RoundManager __instance, IntWithRarity[] __state)
            {
                if (__state != null && __instance.currentLevel != null) __instance.currentLevel.dungeonFlowTypes = __state;
            }
        }

        // ---- ignored players ---------------------------------------------------

        // Every way an enemy picks or keeps a target asks whether the player is targetable.
        [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.PlayerIsTargetable))]
        static class TargetablePatch
        {
            static void Postfix(EnemyAI __instance, PlayerControllerB playerScript, ref bool __result)
            {
                if (__result && Ignores(__instance, playerScript)) __result = false;
            }
        }
    }
}
