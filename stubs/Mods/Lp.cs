// Stand-in for LP, a skill points mod (type Lp.Api, API version 1): each player's unspent skill
// points, kept per Steam account.
using System.Collections.Generic;

namespace Lp
{
    public static class Api
    {
        public const int ApiVersion = 1;

        private static readonly Dictionary<ulong, int> Points = new Dictionary<ulong, int>();

        internal static void Reset() => Points.Clear();

        /// <summary>Adds n points to that account; its new total.</summary>
        public static int AddPoints(ulong steamId, int n)
        {
            Points.TryGetValue(steamId, out int have);
            return Points[steamId] = have + n;
        }
    }
}
