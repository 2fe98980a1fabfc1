/*
 * Records, per requesting client, each network object spawned on their behalf with a kind string.
 * Registers a host-only "removespawns" command that despawns only that client's own objects. It
 * also provides a small fluent helper that attaches key/value arguments to a menu node.
 */
using System.Collections.Generic;
using System.Linq;
using DefinitelyNotCheats.Core;

namespace DefinitelyNotCheats;

/// <summary>
/// Remove-what-you-spawned: the host records each NetworkObject with whoever asked for it,
/// and Remove walks THAT client's list only.
/// </summary>
internal static class Spawns
{
    /// <summary>
    /// Keyed by the requester's client id; each tuple is the spawned object and its kind ("enemy",
    /// "item", or anything else, which is counted as a hazard).
    /// </summary>
    private static readonly Dictionary<ulong, List<(Unity.Netcode.NetworkObject, string)>> Mine = new Dictionary<ulong, List<(Unity.Netcode.NetworkObject, string)>>();

    internal static void Track(Ctx c, Unity.Netcode.NetworkObject no, string kind)
    {
        if (c == null || no == null) return;
        // Creates the client's list on first use; duplicate objects are not filtered.
        if (!Mine.TryGetValue(c.Requester, out var list)) Mine[c.Requester] = list = new List<(Unity.Netcode.NetworkObject, string)>();
        list.Add((no, kind));
    }

    internal static void Track(Ctx c, Unity.Netcode.NetworkObjectReference r, string kind)
    {
        // A reference that no longer resolves is silently not tracked.
        if (r.TryGet(out var no)) Track(c, no, kind);
    }

    internal static void Clear() => Mine.Clear();

    internal static void Register()
    {
        // The result string is returned to the requester only, since broadcast is off.
        DNC.Register("removespawns", Scope.Host, c =>
        {
            var which = Args.Get(c.Args, "which", "all"); // "all" | "enemies" | "hazards"
            if (!Mine.TryGetValue(c.Requester, out var list) || list.Count == 0)
                return "You haven't spawned anything this round.";
            int enemies = 0, hazards = 0, items = 0, held = 0;
            // Iterates a copy because entries are removed from the live list inside the loop.
            foreach (var (obj, kind) in list.ToList())
            {
                if (obj == null || !obj.IsSpawned) { list.Remove((obj, kind)); continue; } // collected/despawned already: sweep, count nothing
                // Any filter except "all" must equal the kind plus "s", for example "items" for
                // kind "item".
                if (which != "all" && which != kind + "s") continue; // belongs to the other filter; stays for a second call
                switch (kind)
                {
                    case "enemy": RoundManager.Instance.DespawnEnemyOnServer(obj); enemies++; break;
                    case "item":
                        // Despawning a carried item orphans it client-side.
                        var grab = obj.GetComponent<GrabbableObject>();
                        // Held or pocketed items skip the removal below, so they stay tracked and
                        // a later call can remove them once dropped.
                        if (grab != null && (grab.isHeld || grab.isPocketed)) { held++; continue; }
                        obj.Despawn(true); items++; break;
                    default: obj.Despawn(true); hazards++; break;
                }
                list.Remove((obj, kind));
            }
            // Forced refresh so level caches stop listing what was just despawned.
            Game.EnsureLevelCaches(force: true);
            var report = new List<string>();
            // Picks the singular for one, for example 1 gives "1 enemy" and 3 gives "3 enemies".
            if (enemies > 0) report.Add(enemies + " enem" + (enemies == 1 ? "y" : "ies"));
            if (hazards > 0) report.Add(hazards + " hazard" + (hazards == 1 ? "" : "s"));
            if (items > 0) report.Add(items + " item" + (items == 1 ? "" : "s"));
            var result = report.Count == 0 ? "Nothing of yours to remove there." : "Removed " + string.Join(", ", report) + ".";
            return held > 0 ? result + " " + held + " held item" + (held == 1 ? "" : "s") + " left alone." : result;
        }, broadcast: false);
    }
}

internal static class NodeExt
{
    /// <summary>Attach an arg to a menu node (Extra feeds the Invoke on Local/Host taps).</summary>
    internal static Node WithArg(this Node n, string key, string value)
    {
        var e = n.Extra ?? new Dictionary<string, string>();
        e[key] = value;
        n.Extra = e;
        return n;
    }
}
