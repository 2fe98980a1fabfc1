// Stand-in for the Isolation mod's public API (type Isolation.Api, API version 2): a horror agent
// on each PC with a fear level for its local player that rises while they are alone (faster
// inside) and falls near other living players, an intensity tier from it, scare effects it fires
// by itself at the higher tiers unless suppressed, and effects fired on request, refused when they
// can't happen here.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using OtherMods;
using UnityEngine;

namespace Isolation
{
    public static class Api
    {
        public const int ApiVersion = 2;

        private static readonly string[] Keys =
        {
            "ItemDrop", "Door", "WalkieStatic", "LightFlicker", "FootstepsBehind", "FootstepsAhead",
            "FriendItem", "FlashlightStutter", "NameTag", "Silhouette", "NameCall", "Whisper",
        };

        private static ManualLogSource _log;
        private static float _suppressedUntil;
        private static float _nextAuto;

        public static float Level { get; private set; }
        public static int Tier => Level < 25f ? 0 : Level < 50f ? 1 : Level < 75f ? 2 : 3;

        /// <summary>Running: a landed round and a living local player.</summary>
        public static bool Available => StandIns.Landed && StandIns.Local != null && !StandIns.Local.isPlayerDead;

        internal static void Reset()
        {
            Level = 0f;
            _suppressedUntil = 0f;
            _nextAuto = 0f;
            _log = StandIns.Log("Isolation");
        }

        public static string[] Effects() => Keys.ToArray();

        public static void AddLevel(float amount) => Level = Mathf.Clamp(Level + amount, 0f, 100f);

        public static void Suppress(float seconds) => _suppressedUntil = Mathf.Max(_suppressedUntil, Time.time + seconds);

        /// <summary>Fires an effect on this PC's player: "" when it fired, else why not. A manual trigger
        /// goes through a suppression; ignoreDanger skips the check for enemies close by.</summary>
        public static string Trigger(string effect, bool manual, bool ignoreDanger)
        {
            if (!Keys.Contains(effect)) return "unknown effect";
            if (!Available) return "not running";
            if (!manual && Time.time < _suppressedUntil) return "suppressed";
            var me = StandIns.Local;
            if (!ignoreDanger && Object.FindObjectsOfType<EnemyAI>().Any(e => !e.isEnemyDead && Vector3.Distance(e.transform.position, me.transform.position) < 12f))
                return "an enemy is close";
            string why = null;
            switch (effect)
            {
                case "Door":
                case "LightFlicker":
                    if (!me.isInsideFactory) why = "needs them inside";
                    break;
                case "FlashlightStutter":
                    if (!me.ItemSlots.OfType<FlashlightItem>().Any(f => f != null && f.isBeingUsed)) why = "no flashlight on";
                    break;
                case "WalkieStatic":
                    if (!me.ItemSlots.OfType<WalkieTalkie>().Any(w => w != null)) why = "no walkie";
                    break;
                case "FriendItem":
                case "NameCall":
                case "NameTag":
                    if (!StandIns.Players().Any(p => p != me && !p.isPlayerDead)) why = "nobody else alive";
                    break;
            }
            if (why != null) return why;
            // a scare feeds the fear it plays on
            AddLevel(5f);
            _log.LogInfo((manual ? "Triggered " : "Fired ") + effect + " on " + me.playerUsername + " (level " + Level.ToString("0") + ")");
            return "";
        }

        internal static void Tick(float dt)
        {
            if (!Available) return;
            var me = StandIns.Local;
            bool company = StandIns.Players().Any(p => p != me && !p.isPlayerDead && Vector3.Distance(p.transform.position, me.transform.position) < 10f);
            AddLevel(company ? -2f * dt : (me.isInsideFactory ? 1f : 0.5f) * dt);
            // tier 2 and up, every 30 s, a scare of its own
            if (Tier < 2 || Time.time < _nextAuto || Time.time < _suppressedUntil) return;
            _nextAuto = Time.time + 30f;
            Trigger(Keys[Random.Range(0, Keys.Length)], false, false);
        }
    }
}
