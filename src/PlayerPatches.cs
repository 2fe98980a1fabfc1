using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace DefinitelyNotCheats
{
    /// <summary>
    /// Harmony patches on the local player: god mode (no damage, no death), infinite stamina and
    /// run speed. Each is switched by a local effect of the Me group, whose undo switches it back.
    /// </summary>
    internal static class PlayerPatches
    {
        /// <summary>Damage and death are kept off the local player.</summary>
        internal static bool God;
        /// <summary>The sprint meter stays full, except while a drain is under way.</summary>
        internal static bool InfiniteStamina;
        /// <summary>The local player's movement speed is multiplied by this; 1 leaves it alone.</summary>
        internal static float SpeedMultiplier = 1f;

        // The last place the local player stood on the ground, alive and free: god mode puts him
        // back there when he drops into a pit or off the map, which the game would have killed him
        // for.
        static Vector3 _safe;
        static bool _safeInside, _hasSafe;
        static float _lastY = float.NaN;

        /// <summary>How far under the last safe spot a blocked death has to be to count as a fall.</summary>
        const float FallDepth = 2f;

        /// <summary>Runs twice a second: remembers where the local player last stood safely.</summary>
        internal static void TrackSafe()
        {
            var p = Game.Local;
            if (p == null || p.isPlayerDead || !p.isPlayerControlled) { _hasSafe = false; _lastY = float.NaN; return; }
            // Dropping more than half a metre since the last look means falling; NaN (no last
            // look) compares false, so the first look counts as standing.
            float y = p.transform.position.y;
            bool falling = y < _lastY - 0.5f;
            _lastY = y;
            // Mid-grab, mid-animation or mid-fall is not a place to come back to.
            if (falling || p.inAnimationWithEnemy != null || p.inSpecialInteractAnimation) return;
            _safe = p.transform.position;
            _safeInside = p.isInsideFactory;
            _hasSafe = true;
        }

        static bool Guarded(PlayerControllerB p) => God && p != null && p == Game.Local;

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
        static class DamagePatch
        {
            static bool Prefix(PlayerControllerB __instance) => !Guarded(__instance);
        }

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
        static class KillPatch
        {
            static bool Prefix(PlayerControllerB __instance)
            {
                if (!Guarded(__instance)) return true;
                // A death that comes from falling would come again every frame while he keeps
                // falling, so he is put back where he last stood; any other death just doesn't
                // happen.
                if (_hasSafe && __instance.transform.position.y < _safe.y - FallDepth)
                {
                    __instance.TeleportPlayer(_safe);
                    if (__instance.isInsideFactory != _safeInside) InsideState.Apply(__instance, _safeInside);
                    Plugin.Log.LogInfo("DNC: god mode put you back where you last stood");
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
        static class UpdatePatch
        {
            // The speed is raised only for the length of the player's own Update and put back
            // after it, so the game's value underneath is never lost.
            static void Prefix(PlayerControllerB __instance, out float __state)
            {
                __state = __instance.movementSpeed;
                if (SpeedMultiplier != 1f && __instance == Game.Local) __instance.movementSpeed = __state * SpeedMultiplier;
            }

            static void Postfix(PlayerControllerB __instance, float __state)
            {
                if (__instance != Game.Local) return;
                // Put back only if the Update left our raised value alone; a value the game set
                // in the meantime stays.
                if (SpeedMultiplier != 1f && Mathf.Approximately(__instance.movementSpeed, __state * SpeedMultiplier))
                    __instance.movementSpeed = __state;
                // A stamina drain (ScareFx) wins over infinite stamina until it runs out.
                if (InfiniteStamina && Time.time >= ScareFx.DrainUntil && !__instance.isPlayerDead)
                {
                    __instance.sprintMeter = 1f;
                    __instance.isExhausted = false;
                }
            }
        }
    }
}
