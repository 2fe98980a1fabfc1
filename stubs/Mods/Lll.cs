// Stand-in for LLL, a level/interior loader mod (type Lll.Api, API version 1): it adds an
// interior of its own to the game's list of dungeon flows and to the last moon's choices (so the
// other moons don't offer it), lists every interior the game can build, by flow name, with the
// mod it came from, and logs which one a landing got.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using OtherMods;
using UnityEngine;

namespace Lll
{
    public static class Api
    {
        public const int ApiVersion = 1;
        private const string Mine = "Catacombs";

        private static ManualLogSource _log;
        private static readonly HashSet<DunGen.Graph.DungeonFlow> Added = new HashSet<DunGen.Graph.DungeonFlow>();

        internal static void Reset()
        {
            Added.Clear();
            _log = StandIns.Log("LLL");
            var rm = RoundManager.Instance;
            if (rm == null) return;
            var flow = ScriptableObject.CreateInstance<DunGen.Graph.DungeonFlow>();
            flow.name = Mine;
            flow.roomsWide = 2;
            flow.roomsLong = 5;
            Added.Add(flow);
            int id = rm.dungeonFlowTypes.Length;
            rm.dungeonFlowTypes = rm.dungeonFlowTypes.Append(new IndoorMapType { dungeonFlow = flow }).ToArray();
            var level = StartOfRound.Instance.levels.LastOrDefault(l => l != null && l.planetHasTime);
            if (level != null) level.dungeonFlowTypes = level.dungeonFlowTypes.Append(new IntWithRarity { id = id, rarity = 20 }).ToArray();
        }

        /// <summary>"flow name|mod" for every interior the game can build.</summary>
        public static string[] Interiors()
        {
            var rm = RoundManager.Instance;
            if (rm == null) return new string[0];
            return rm.dungeonFlowTypes.Where(t => t != null && t.dungeonFlow != null)
                .Select(t => t.dungeonFlow.name + "|" + (Added.Contains(t.dungeonFlow) ? "OtherMods" : "Vanilla")).ToArray();
        }

        internal static void OnLanding()
        {
            var rm = RoundManager.Instance;
            var flow = rm != null && rm.currentDungeonType >= 0 && rm.currentDungeonType < rm.dungeonFlowTypes.Length ? rm.dungeonFlowTypes[rm.currentDungeonType].dungeonFlow : null;
            if (flow != null) _log.LogInfo(StartOfRound.Instance.currentLevel.PlanetName + ": interior " + flow.name);
        }
    }
}
