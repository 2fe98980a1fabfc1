// Stand-in for STL, a shared team lives mod (type Stl.Api, API version 1): the crew's pool of
// lives; each death in the crew uses one while any are left.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using OtherMods;

namespace Stl
{
    public static class Api
    {
        public const int ApiVersion = 1;

        private static ManualLogSource _log;
        private static readonly HashSet<ulong> Dead = new HashSet<ulong>();

        private static int Lives;

        internal static void Reset()
        {
            Lives = 3;
            Dead.Clear();
            _log = StandIns.Log("STL");
        }

        /// <summary>Adds n lives to the pool; the new count.</summary>
        public static int AddLives(int n) => Lives += n;

        // The host keeps the pool.
        internal static void Tick()
        {
            if (!StandIns.IsHost) return;
            foreach (var p in StandIns.Players())
            {
                if (!p.isPlayerDead) { Dead.Remove(p.playerClientId); continue; }
                if (!Dead.Add(p.playerClientId) || Lives == 0) continue;
                Lives--;
                _log.LogInfo(p.playerUsername + " died: a team life used, " + Lives + " left");
            }
        }
    }
}
