// Stand-in for the SignalInterference mod's debug API (type SignalInterference.Debug, API version
// 1): the host's interference day. A severity forced in orbit waits for the next landing, one
// forced on a moon starts at once; Stop ends both; bursts need a landed round (Dropout and Garble
// also an interference day); "fail the next code" is armed until a takeoff uses the day up.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using OtherMods;

namespace SignalInterference
{
    public static class Debug
    {
        public const int ApiVersion = 1;

        private static readonly string[] Names = { "none", "Mild", "Moderate", "Severe" };
        private static readonly string[] BurstKinds = { "Crackle", "Ghost", "Dropout", "Garble", "MapNoise", "MapFreeze", "Flicker", "Lightning" };

        private static ManualLogSource _log;
        private static int _severity;
        private static int _pending;
        private static bool _failCode;
        private static readonly List<string> Bursts = new List<string>();

        /// <summary>Its state lives on the host, so it runs only there.</summary>
        public static bool Available => StandIns.IsHost;

        internal static void Reset()
        {
            _severity = 0;
            _pending = 0;
            _failCode = false;
            Bursts.Clear();
            _log = StandIns.Log("SignalInterference");
        }

        public static bool Force(int severity)
        {
            if (severity < 1 || severity > 3) return false;
            if (StandIns.Landed) Start(severity);
            else _pending = severity;
            return true;
        }

        private static void Start(int severity)
        {
            _severity = severity;
            _pending = 0;
            _log.LogInfo(Names[severity] + " interference started");
        }

        public static bool Stop()
        {
            if (_severity == 0 && _pending == 0) return false;
            _severity = 0;
            _pending = 0;
            _log.LogInfo("Interference stopped");
            return true;
        }

        public static bool Burst(string kind)
        {
            if (!StandIns.Landed || !BurstKinds.Contains(kind)) return false;
            if ((kind == "Dropout" || kind == "Garble") && _severity == 0) return false;
            Bursts.Add(kind);
            _log.LogInfo(kind + " burst");
            return true;
        }

        public static bool FailNextCode()
        {
            if (_failCode) return false;
            _failCode = true;
            return true;
        }

        public static string[] TodayState()
        {
            var rows = new List<string> { "Interference: " + Names[_severity] };
            if (_pending > 0) rows.Add("Next landing: " + Names[_pending]);
            rows.Add("Bursts today: " + Bursts.Count + (Bursts.Count > 0 ? " (" + string.Join(", ", Bursts) + ")" : ""));
            rows.Add("Fail the next code: " + (_failCode ? "armed" : "no"));
            return rows.ToArray();
        }

        internal static void OnLanding()
        {
            Bursts.Clear();
            if (_pending > 0) Start(_pending);
        }

        internal static void OnTakeoff()
        {
            _severity = 0;
            _failCode = false;
            Bursts.Clear();
        }
    }
}
