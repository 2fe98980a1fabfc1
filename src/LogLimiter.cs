using System.Collections.Generic;

namespace DefinitelyNotCheats
{
    // Keeps the host's log readable when someone is poking at DNC on purpose: same (client, action) once every
    // 15 s, and no more than 20 of any kind in the window. Pure: Time.unscaledTime is an input, not a dependency.
    internal sealed class LogLimiter
    {
        internal float PerKeySeconds = 15f;
        internal float WindowSeconds = 60f;
        internal int   MaxPerWindow  = 20;

        readonly Dictionary<string, float> _lastByKey = new Dictionary<string, float>();
        float _windowStart = float.NegativeInfinity;
        int   _inWindow;
        int   _suppressed;

        // true = log it now. `suppressedBefore` is how many were left out since the last one that got logged.
        internal bool Allow(string key, float now, out int suppressedBefore)
        {
            suppressedBefore = 0;
            // The first call always opens a window, because the start is negative infinity.
            if (now - _windowStart >= WindowSeconds) { _windowStart = now; _inWindow = 0; }

            float last;
            // The per-key check comes before the global cap, and either one counts a suppression
            // once.
            if (_lastByKey.TryGetValue(key, out last) && now - last < PerKeySeconds) { _suppressed++; return false; }
            // Example: 20 different keys logged early in a window, then every 21st line waits
            // until 60 s after the window's start.
            if (_inWindow >= MaxPerWindow) { _suppressed++; return false; }

            _lastByKey[key] = now;
            _inWindow++;
            // The count covers every key suppressed since the last line that got through.
            suppressedBefore = _suppressed;
            _suppressed = 0;

            // Clearing forgets every key's last time, so at most one extra line per key gets
            // through afterwards.
            if (_lastByKey.Count > 512) _lastByKey.Clear();       // bounded: the keys are players and actions, not data
            return true;
        }

        internal void Reset()
        {
            _lastByKey.Clear();
            _windowStart = float.NegativeInfinity;
            _inWindow = 0;
            _suppressed = 0;
        }
    }
}
