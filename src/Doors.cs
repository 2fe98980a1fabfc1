using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace DefinitelyNotCheats;

// Resolves the AnimatedObjectTrigger of a door, which may sit on the DoorLock itself, on its
// door trigger, on a parent or on a child.
internal static class Doors
{
    // Last door each player came close to, with the time.
    static readonly Dictionary<ulong, (DoorLock door, float t)> _last = new();

    /// <summary>
    /// The first lookup that finds a trigger wins, in this order: the lock itself, its doorTrigger,
    /// a parent, a child. A null door, or a door with no trigger anywhere, gives null.
    /// </summary>
    internal static AnimatedObjectTrigger Anim(DoorLock d)
        => d == null ? null
         : d.GetComponent<AnimatedObjectTrigger>()
           ?? (d.doorTrigger != null ? d.doorTrigger.GetComponent<AnimatedObjectTrigger>() : null)
           ?? d.GetComponentInParent<AnimatedObjectTrigger>()
           ?? d.GetComponentInChildren<AnimatedObjectTrigger>();

    internal static bool IsOpen(DoorLock d)
    {
        var a = Anim(d);
        // With no animation trigger, the state comes from the private isDoorOpened field, read by
        // reflection.
        return a != null ? a.boolValue : Traverse.Create(d).Field("isDoorOpened").GetValue<bool>();
    }

    // Plays the closing animation if the door is open and closes it over the network.
    internal static bool Close(DoorLock d)
    {
        var a = Anim(d);
        // Returns false without any network call when no trigger is found.
        if (a == null) return false;
        if (a.boolValue) a.TriggerAnimationNonPlayer(false, true, true);
        d.CloseDoorNonPlayerServerRpc();
        return true;
    }

    // Remembers, for each living player, the last door they came within 1.6 units of.
    internal static void Track()
    {
        if (Game.Doors.Length == 0) return;
        foreach (var p in Game.Living())
        {
            var d = Game.Nearest(Game.Doors, p.transform.position, 1.6f);
            // Only the latest door per client id is kept.
            if (d != null) _last[p.playerClientId] = (d, Time.time);
        }
    }

    /// <summary>
    /// An entry counts only while it is under 30 seconds old and the player is within 15 units of
    /// that door. For example, a door seen at t=100 stops counting at t=130.
    /// </summary>
    internal static DoorLock LastThrough(PlayerControllerB p)
        => p != null && _last.TryGetValue(p.playerClientId, out var e) && e.door != null
           && Time.time - e.t < 30f && Vector3.Distance(e.door.transform.position, p.transform.position) < 15f
            ? e.door : null;

    internal static void Clear() => _last.Clear();
}
