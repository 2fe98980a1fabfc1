/*
 * Turns a menu command invocation into a deferred local effect. WhenNodes offers one node per
 * option, and Schedule copies the arguments, stores the chosen target's client id under "t", and
 * adds an effect to the local effect list. Timer effects fire from OnExpire at their end time.
 * Situation effects have no end time and check the target on every Tick, then invoke the command
 * silently and mark themselves Done.
 */
using System.Collections.Generic;
using System.Linq;
using DefinitelyNotCheats.Core;
using GameNetcodeStuff;
using UnityEngine;

namespace DefinitelyNotCheats;

/// <summary>
/// Schedule menu. Takes any compiled command and runs it for a target later: on a timer
/// (10 s - 2 min), or once when a situation holds: going inside, coming outside, approaching
/// the ship, or being alone (30 m+ from you, held for 5 s). Inside/outside/ship only fire
/// after the situation was false at least once, so a bare "when they next go inside" waits
/// for the next time they DO go inside. Shows as a local "scheduled" effect; marking it Done
/// before it fires means nothing happens.
/// </summary>
internal static class Scheduler
{
    internal const float HoldSeconds = 1.5f;

    private const float NearShip = 30f; // outside the ship, in meters
    private const float AloneDistance = 30f;
    private const float AloneHold = 5f;

    /// <summary>
    /// Codes starting with "t" are timers whose remainder is the delay in seconds, so "t120" means
    /// 120 s.
    /// </summary>
    internal static readonly (string Label, string When)[] Options = {
        ("In 10 s", "t10"), ("In 30 s", "t30"), ("In 1 min", "t60"), ("In 2 min", "t120"),
        ("When they next go inside", "inside"), ("When they next come outside", "outside"),
        ("When they're approaching the ship", "ship"),
        ("When they're alone (30 m+ from you)", "alone"),
    };

    internal static List<Node> WhenNodes(Invoke inv)
    {
        var nodes = new List<Node>();
        foreach (var (label, when) in Options)
        {
            // Scheduling also pops the menu back one level; the third lambda supplies the
            // greyed-out reason.
            nodes.Add(Node.Local(label, () =>
            {
                Schedule(inv, when);
                MenuTree.Nav.Pop();
            }, () => Disabled(when)));
        }
        return nodes;
    }

    /// <summary>Timers don't care about the target; "alone"/situations greyed until you have one.</summary>
    private static string Disabled(string when)
    {
        // Returns null when enabled, otherwise the reason; checks run in order, so a missing
        // target is reported before "not on a moon".
        if (when.StartsWith("t")) return null;
        var target = Game.Target;
        if (target == null) return "pick a target";
        if (when == "alone" && target == Game.Local) return "that's you";
        if (!Game.OnMoon) return "not on a moon";
        return null;
    }

    private static string Short(string path)
    {
        var parts = (path ?? "").Split('›');
        // Drops the first segment when there are several, so "A›B›C" shows "B›C". Anything over 48
        // characters is cut to 47 plus an ellipsis.
        var display = string.Join("›", parts.Skip(parts.Length > 1 ? 1 : 0)).Trim();
        return display.Length <= 48 ? display : display.Substring(0, 47) + "…";
    }

    internal static void Schedule(Invoke inv, string when)
    {
        if (inv == null || inv.ActionId == null) return;
        // Copied so later changes to inv.Args don't reach the scheduled call; "-1" stands for no
        // target.
        var args = new Dictionary<string, string>(inv.Args);
        var target = Game.Target;
        args["t"] = target != null ? target.playerClientId.ToString() : "-1";
        var label = Short(inv.Path);
        var e = new Effect { Label = label, Kind = "scheduled", UndoOnExpire = false };

        if (when.StartsWith("t"))
        {
            // "t30" parses to 30; 120 s shows as "2 min", and under 60 shows in seconds.
            var seconds = float.Parse(when.Substring(1));
            e.EndTime = Time.time + seconds;
            // Each firing gets a fresh copy of args, so the invoked command cannot change the
            // stored set.
            e.OnExpire = () => DNC.Invoke(inv.ActionId, new Dictionary<string, string>(args), inv.Path, announce: false, silentFx: true);
            e.Target = ""; // timers don't chase the player; the command's own args decide
            DNC.LocalFx.Add(Stamp(e));
            DNC.SetResult($"{label}: in {(seconds >= 60 ? $"{seconds / 60} min" : $"{seconds} s")}.");
            return;
        }

        if (target == null)
        {
            DNC.SetResult("Pick a target first.");
            return;
        }
        // Only the id is captured, and the player is looked up again on every tick.
        var id = (int)target.playerClientId;
        e.EndTime = float.NegativeInfinity; // payload decides, not the clock
        e.Target = target.playerUsername;
        var whenLabel = Options.FirstOrDefault(o => o.When == when).Label?.ToLowerInvariant();
        e.WaitingText = "waiting: " + whenLabel;

        // Armed so "next time they go inside" can't fire on the very first tick when their
        // current position already matches.
        var aloneSince = -1f;
        var armed = false;
        e.Tick = now =>
        {
            var t = Game.PlayerByIndex(id);
            // A target who left, lost control or died cancels the effect instead of firing.
            if (t == null || !t.isPlayerControlled || t.isPlayerDead)
            {
                e.Done = true;
                DNC.SetResult($"{label}: cancelled (target gone).");
                return;
            }
            bool met;
            switch (when)
            {
                case "inside": met = t.isInsideFactory; break;
                case "outside": met = !t.isInsideFactory; break;
                case "ship": met = NearTheShip(t); break;
                default:
                    met = Alone(t);
                    // Any tick where they are not alone restarts the clock, so firing needs five
                    // continuous seconds. This branch ignores arming.
                    if (!met) { aloneSince = -1f; return; }
                    if (aloneSince < 0) aloneSince = now;
                    if (now - aloneSince < AloneHold) return;
                    DNC.Invoke(inv.ActionId, new Dictionary<string, string>(args), inv.Path, announce: false, silentFx: true);
                    e.Done = true;
                    return;
            }
            // A first tick that already matches only waits. For example, a target inside when
            // "inside" is scheduled must come out (arming) and go back in to fire.
            if (!met) { armed = true; return; }
            if (!armed) return;
            DNC.Invoke(inv.ActionId, new Dictionary<string, string>(args), inv.Path, announce: false, silentFx: true);
            e.Done = true;
        };
        DNC.LocalFx.Add(Stamp(e));
        DNC.SetResult($"{label}: {whenLabel}.");
    }

    private static Effect Stamp(Effect e)
    {
        e.Owner = Game.LocalClientId;
        return e;
    }

    private static bool NearTheShip(PlayerControllerB t)
    {
        // Being inside the factory or inside the ship room never counts as approaching.
        if (t.isInsideFactory || t.isInHangarShipRoom) return false;
        var ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        return ship != null && Vector3.Distance(t.transform.position, ship.position) < NearShip;
    }

    private static bool Alone(PlayerControllerB t)
    {
        var me = Game.Local;
        // With no local player, or a dead one, the target counts as alone.
        if (me == null || me.isPlayerDead) return true;
        if (me.isInsideFactory != t.isInsideFactory) return true; // far apart in and outside
        return Vector3.Distance(me.transform.position, t.transform.position) > AloneDistance;
    }
}
