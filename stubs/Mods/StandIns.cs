// Stand-in for the other mods' loading, as BepInEx would load them beside the plug-in: not any
// mod's API, just what starts them here. Install() resets every stand-in mod's state, adds the
// modded enemy to the moon and creates the object whose Update runs the mods each frame (their
// clocks, and what they do when the ship lands or takes off). Also the few world reads they share.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace OtherMods
{
    public static class StandIns
    {
        /// <summary>Called by the launcher when the mods are loaded (after the moon is built).</summary>
        public static void Install()
        {
            MimicPlus.Debug.Reset();
            Isolation.Api.Reset();
            SignalInterference.Debug.Reset();
            LeMatrix.Api.Reset();
            WeatherRegistry.Api.Reset();
            Bcm.Api.Reset();
            Lll.Api.Reset();
            Lp.Api.Reset();
            Stl.Api.Reset();
            Lurker.Register();
            var go = new GameObject("OtherMods");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<Ticker>();
        }

        internal static ManualLogSource Log(string source) => BepInEx.Logging.Logger.CreateLogSource(source);

        internal static bool Landed => StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase;

        internal static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;

        internal static PlayerControllerB Local => StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;

        /// <summary>The players in the lobby: the controlled slots and the dead.</summary>
        internal static IEnumerable<PlayerControllerB> Players()
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null) return new PlayerControllerB[0];
            return StartOfRound.Instance.allPlayerScripts.Where(p => p != null && (p.isPlayerControlled || p.isPlayerDead));
        }
    }

    // Runs the stand-in mods each frame and tells them when the ship lands or takes off.
    internal sealed class Ticker : MonoBehaviour
    {
        private bool _landed;

        private void Update()
        {
            bool landed = StandIns.Landed;
            if (landed != _landed)
            {
                _landed = landed;
                if (landed)
                {
                    Bcm.Api.OnLanding();
                    Lll.Api.OnLanding();
                    SignalInterference.Debug.OnLanding();
                }
                else
                {
                    WeatherRegistry.Api.OnTakeoff();
                    Bcm.Api.OnTakeoff();
                    SignalInterference.Debug.OnTakeoff();
                    LeMatrix.Api.OnTakeoff();
                    MimicPlus.Debug.OnTakeoff();
                }
            }
            WeatherRegistry.Api.Tick();
            Isolation.Api.Tick(Time.deltaTime);
            LeMatrix.Api.Tick();
            MimicPlus.Debug.Tick();
            Stl.Api.Tick();
        }
    }
}
