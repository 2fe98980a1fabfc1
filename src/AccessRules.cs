using System;
using System.Collections.Generic;
using System.Globalization;

namespace DefinitelyNotCheats
{
    internal enum AccessMode { HostOnly, Everyone, List }

    // The parsed [Access].AllowedUsers. One per process (the host reads its config; a client's own is ignored).
    internal sealed class AccessList
    {
        /// <summary>
        /// Parse always sets this; HostOnly is its starting value.
        /// </summary>
        internal AccessMode            Mode;
        internal readonly HashSet<ulong> Ids = new HashSet<ulong>();
        internal readonly List<string> Warnings = new List<string>();     // tokens that didn't parse: worth saying once, not per lobby

        internal string Describe()
        {
            if (Mode == AccessMode.Everyone) return "everyone";
            // List mode is only set by Parse when at least one id was kept.
            if (Mode == AccessMode.List && Ids.Count > 0) return "the host + " + Ids.Count + (Ids.Count == 1 ? " SteamID" : " SteamIDs");
            return "only the host";
        }
    }

    // The rules for who may use DNC: pure strings and numbers, no Unity.
    //
    //   "host"                 -> only the host (DEFAULT)
    //   "everyone"             -> every player who has DNC
    //   "76561198000000001, 76561198000000002" (any separator: ,  ;  space  tab  newline)  ->  the host + those SteamIDs
    internal static class AccessRules
    {
        internal const string DefaultValue = "host";

        // Only a plain decimal number inside the individual-account SteamID64 range counts.
        internal const ulong SteamId64Min = 76561197960265729UL;

        /// <summary>
        /// Both ends are inclusive; 0 and any non-7656... number fail.
        /// </summary>
        internal static bool IsPlausibleSteamId(ulong id) { return id >= SteamId64Min && id <= SteamId64Max; }
        internal const ulong SteamId64Max = 76561202255233023UL;      // the top of the 7656... individual range

        internal static AccessList Parse(string raw)
        {
            AccessList list = new AccessList { Mode = AccessMode.HostOnly };
            // Null and whitespace-only values both end in the empty-value warning and host-only.
            string value = raw == null ? "" : raw.Trim();
            if (value.Length == 0)
            {
                list.Warnings.Add("AllowedUsers is empty; using \"" + DefaultValue + "\" (only the host can use DNC).");
                return list;
            }
            // "host" and "everyone" are keywords only as the whole value, in any case. Inside a
            // list, a "host" token is skipped silently.
            if (string.Equals(value, DefaultValue, StringComparison.OrdinalIgnoreCase)) return list;
            if (string.Equals(value, "everyone", StringComparison.OrdinalIgnoreCase))
            { list.Mode = AccessMode.Everyone; return list; }

            // '\r' isn't a separator, but Trim below removes it. Example: "A;\r\nB" splits into
            // "A", "\r", "B", and "\r" trims to empty and is skipped.
            string[] tokens = value.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length; i++)
            {
                string t = tokens[i].Trim();
                if (t.Length == 0 || string.Equals(t, DefaultValue, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(t, "everyone", StringComparison.OrdinalIgnoreCase))
                { list.Warnings.Add("AllowedUsers: \"everyone\" can't be mixed with SteamIDs; ignored (use everyone on its own)."); continue; }
                ulong id;
                // NumberStyles.None rejects signs, spaces and group separators; a number too large
                // for ulong also fails here.
                if (!ulong.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out id))          // decimal digits only
                { list.Warnings.Add("AllowedUsers: \"" + Short(t) + "\" isn't a SteamID64 (17 digits, starts 7656...); ignored."); continue; }
                if (!IsPlausibleSteamId(id))
                { list.Warnings.Add("AllowedUsers: " + t + " isn't a valid SteamID64 (a profile's 17-digit 7656... number); ignored."); continue; }
                // A SteamID listed twice counts once.
                list.Ids.Add(id);
            }
            if (list.Ids.Count > 0) list.Mode = AccessMode.List;
            else list.Warnings.Add("AllowedUsers has no valid SteamID; only the host can use DNC.");
            return list;
        }

        // What may stand between SteamIDs: comma, semicolon, space, tab, newline.
        static char[] MakeSeparators() { return new[] { ',', ';', ' ', '\t', '\n' }; }
        static char[] Separators = MakeSeparators();
        /// <summary>
        /// The echoed token is capped at 40 characters, so a pasted wall of text makes a short
        /// warning.
        /// </summary>
        static string Short(string s) { return s.Length > 40 ? s.Substring(0, 40) + "..." : s; }

        // --------------------------------------------------------------------------------------- the decision

        // Who may USE DNC (see this class). The host to its own DNC: always. No list given: only the host.
        internal static bool Decide(AccessList list, ulong requesterSteam, ulong hostSteam, bool requesterIsHost)
        {
            if (requesterIsHost) return true;
            if (list == null) return false;                  // no list: only the host
            // Everyone admits a player whose SteamID is still 0.
            if (list.Mode == AccessMode.Everyone) return true;
            if (requesterSteam == 0) return false;           // can't see who it is
            // The host's own SteamID passes in any mode, even when its network id doesn't match.
            if (hostSteam != 0 && requesterSteam == hostSteam) return true;   // the host's own SteamID
            return list.Mode == AccessMode.List && list.Ids.Contains(requesterSteam);
        }

        // Why a refused player was refused, as sent to them in the verdict.
        internal static byte Reason(AccessList list, ulong requesterSteam)
        {
            // HostOnly comes first, so ReasonNoSteamId is only ever sent in List mode.
            if (list == null || list.Mode == AccessMode.HostOnly) return AccessProto.ReasonHostOnly;
            if (requesterSteam == 0) return AccessProto.ReasonNoSteamId;
            return AccessProto.ReasonNotOnList;
        }
    }
}
