using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace DefinitelyNotCheats;

/// <summary>
/// The game's item list as the Items menu and the bait see it, and spawning one into the world
/// on the host so Remove my spawns can take it back.
/// </summary>
internal static class Items
{
    /// <summary>
    /// Every item that can be spawned, each name once: the first of a name wins, as Find would
    /// pick it.
    /// </summary>
    internal static List<Item> All()
    {
        var list = new List<Item>();
        var known = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
            ? StartOfRound.Instance.allItemsList.itemsList : null;
        if (known == null) return list;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var i in known)
            if (i != null && i.spawnPrefab != null && !string.IsNullOrEmpty(i.itemName) && names.Add(i.itemName))
                list.Add(i);
        return list;
    }

    /// <summary>
    /// Modded when the item's script comes from outside the game's own assembly, the way
    /// EnemyCatalog tells modded enemies by their AI's assembly.
    /// </summary>
    internal static bool IsModded(Item i)
    {
        var g = i != null && i.spawnPrefab != null ? i.spawnPrefab.GetComponent<GrabbableObject>() : null;
        return g != null && g.GetType().Assembly != typeof(GrabbableObject).Assembly;
    }

    /// <summary>By item name, ignoring case; null when there is none.</summary>
    internal static Item Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        return All().FirstOrDefault(i => string.Equals(i.itemName, name, StringComparison.OrdinalIgnoreCase));
    }

    internal static Item RandomScrap()
    {
        var scrap = All().Where(i => i.isScrap).ToList();
        return scrap.Count == 0 ? null : scrap[Random.Range(0, scrap.Count)];
    }

    /// <summary>
    /// A copy of the item's prefab at pos, worth value, spawned for everyone and recorded as the
    /// requester's. False when it can't be networked.
    /// </summary>
    internal static bool Spawn(Item item, Vector3 pos, int value, Ctx requester)
    {
        if (item == null || item.spawnPrefab == null) return false;
        var rm = RoundManager.Instance;
        // Under the level's props, as the hazards are, so it goes with the moon.
        var parent = rm != null && rm.mapPropsContainer != null ? rm.mapPropsContainer.transform : null;
        var go = Object.Instantiate(item.spawnPrefab, pos, Quaternion.identity, parent);
        var nob = go.GetComponent<NetworkObject>();
        if (nob == null)
        {
            Object.Destroy(go);
            Plugin.Log.LogWarning("DNC: " + item.itemName + " has no NetworkObject; not spawned.");
            return false;
        }
        nob.Spawn();
        var grab = go.GetComponent<GrabbableObject>();
        if (grab != null)
        {
            grab.SetScrapValue(value);
            // The clients learn the value the way they learn the level's own scrap values.
            if (rm != null) rm.SyncScrapValuesClientRpc(new NetworkObjectReference[] { nob }, new[] { value });
        }
        Spawns.Track(requester, nob, "item");
        return true;
    }
}
