/*
 * Finds the prefab for a hazard kind by scanning level data for a spawn entry whose prefab holds
 * the matching component, and caches the first found per kind.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DefinitelyNotCheats;

// Hazard prefabs looked up in the game's own level data (current level first, then all
// levels) and cached by kind.
internal static class Hazards
{
    static readonly Dictionary<string, GameObject> Cache = new();

    internal static string Name(string what) => what switch
    {
        "turret" => "Turret",
        "mine" => "Landmine",
        "spike" => "Spike trap",
        _ => what,
    };

    internal static GameObject Prefab(string what)
    {
        // A cached prefab is reused only while Unity still reports it as alive.
        if (Cache.TryGetValue(what, out var c) && c != null) return c;
        var type = what == "turret" ? typeof(Turret)
                 : what == "mine" ? typeof(Landmine)
                 : what == "spike" ? typeof(SpikeRoofTrap) : null;
        if (type == null) return null;
        var levels = StartOfRound.Instance?.levels ?? new SelectableLevel[0];
        var current = StartOfRound.Instance?.currentLevel;
        // The current level goes first, and may be searched again within levels.
        foreach (var lvl in new[] { current }.Concat(levels))
        {
            if (lvl == null) continue;
            // Indoor hazards are checked before spawnable map objects; inactive children count.
            foreach (var h in lvl.indoorMapHazards ?? new IndoorMapHazard[0])
                if (h?.hazardType?.prefabToSpawn != null && h.hazardType.prefabToSpawn.GetComponentInChildren(type, true) != null)
                { Cache[what] = h.hazardType.prefabToSpawn; return h.hazardType.prefabToSpawn; }
            foreach (var o in lvl.spawnableMapObjects ?? new SpawnableMapObject[0])
                if (o?.prefabToSpawn != null && o.prefabToSpawn.GetComponentInChildren(type, true) != null)
                { return Cache[what] = o.prefabToSpawn; }
        }
        // An unknown kind or no match returns null and caches nothing, so the next call searches
        // again.
        return null;
    }
}
