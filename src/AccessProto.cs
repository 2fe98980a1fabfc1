namespace DefinitelyNotCheats
{
    // The "who may use DNC" messages, on DNC's own message stream, told apart from the rest of its traffic by
    // their first byte, Op:
    //
    //   ASK      two bytes  | Op, version                    (client -> host)
    //   VERDICT  four bytes | Op, version, allowed, reason   (host -> client)
    internal static class AccessProto
    {
        /// <summary>
        /// Every access message starts with this byte; Access.TakeIfOurs takes anything that does.
        /// </summary>
        internal const byte Op = 6;
        internal const byte Version = 1;

        // Why the VERDICT sent a client away. Only the host writes these.
        internal const byte ReasonNone = 0;
        internal const byte ReasonHostOnly = 1;      // the host set `AllowedUsers = host`
        internal const byte ReasonNotOnList = 2;     // `AllowedUsers` names SteamIDs and this player isn't one
        internal const byte ReasonNoSteamId = 3;     // the list names SteamIDs and the host can't see this player's

        // ---------------------------------------------------------------------------------------------- on the wire

        internal static byte[] EncodeQuery()
        {
            return new byte[] { Op, Version };
        }

        internal static bool DecodeQuery(byte[] b)
        {
            // A newer version is accepted, and only its first two bytes are looked at.
            return b != null && b.Length >= 2 && b[0] == Op && b[1] >= Version;
        }

        internal static byte[] EncodeVerdict(bool allowed, byte reason)
        {
            return new[] { Op, Version, (byte)(allowed ? 1 : 0), allowed ? ReasonNone : reason };
        }

        internal static bool DecodeVerdict(byte[] b, out bool allowed, out byte reason)
        {
            allowed = false; reason = ReasonNone;
            // Three bytes are enough; a verdict without a fourth byte decodes with ReasonNone.
            if (b == null || b.Length < 3 || b[0] != Op || b[1] < Version) return false;
            allowed = b[2] == 1;
            reason  = b.Length >= 4 ? b[3] : ReasonNone;
            // An allowed verdict never carries a reason, whatever its fourth byte says.
            if (allowed) reason = ReasonNone;
            return true;
        }

        // The reason behind a refusal, worded for the player's menu. Empty when there's nothing to say
        // (an allowed client, or a reason this build doesn't know).
        internal static string ReasonText(byte reason)
        {
            switch (reason)
            {
                case ReasonHostOnly:  return "the host keeps DNC to themselves";
                case ReasonNotOnList: return "you aren't on the host's list";
                case ReasonNoSteamId: return "the host can't see your SteamID";
                default:              return "";
            }
        }
    }
}
