/*
 * Checks the facility power, lights and doors, the exits and the ship's lights and doors, through
 * the menus. Each menu result is compared with the live objects: the BreakerBox, powered lights,
 * DoorLocks, entrance teleports and the ship's hangar doors. Later steps use positions and doors
 * found in earlier ones, so the steps must keep their order.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DefinitelyNotCheats.Tests.World;

// Jobs 22 and 23: the facility's power and lights, its doors and exits, the ship's lights and doors.
public class MapJobs : WorldTest
{
    /// <summary>
    /// True only when every powered light is on.
    /// </summary>
    static bool AllLit => RoundManager.Instance.allPoweredLights.All(l => l.enabled);

    [Fact]
    public void Job22_BreakerFlickerSurgeAndShipLights()
    {
        var breaker = All<BreakerBox>().Single();
        Do("Lights and power", "Breaker off (facility dark)");
        Said("Breaker off: the facility is dark.");
        // Breaker off means the breaker is off and not one powered light is on.
        Assert.False(breaker.isPowerOn || RoundManager.Instance.allPoweredLights.Any(l => l.enabled));
        Go("Breaker off");
        Said("The breaker is already off.");
        Go("Breaker on");
        Assert.True(breaker.isPowerOn && AllLit);

        Go("Flicker the whole facility");
        var dark = false;
        // Steps one second at a time for 60 s and records whether any light went out, so the
        // flicker must darken something and still end fully lit.
        for (var i = 0; i < 60; i++) { S.Step(1); dark |= !AllLit; }
        Assert.True(dark && AllLit);

        Go("Power surge");
        Said("Power surge: lights flashed, then went out.");
        Wait(1);
        // A surge leaves the breaker off a second later.
        Assert.False(breaker.isPowerOn);

        var ship = StartOfRound.Instance.shipRoomLights;
        Go("Ship lights off");
        Assert.False(ship.areLightsOn);
        // Turning the ship lights off is also recorded as a host effect of kind "shiplights-off".
        Assert.True(DNC.HostFx.HasKind("shiplights-off"));
        Go("Ship lights on");
        Assert.True(ship.areLightsOn);
    }

    [Fact]
    public void Job23_DoorsNearThemLockUnlockSlamCloseBehindBigDoors()
    {
        Pick("Alex");
        Do("Doors and exits");
        // Locking needs the target inside the facility.
        Greyed("Lock doors within 20 m of them", "they're outside");
        Run("inside 0");
        // Found before acting, sorted nearest first, so near[0] is the door used below, and the
        // count can be checked against the message.
        var near = All<DoorLock>().Where(d => Dist(d, Me) <= 20f).OrderBy(d => Dist(d, Me)).ToList();
        Go("Lock doors within 20 m of them");
        Said($"{near.Count} doors locked within 20 m of them.");
        Wait(1);
        // The locks are checked a second after the action.
        Assert.True(near.Count > 0 && near.All(d => d.isLocked));
        Go("Unlock all doors");
        Said($"{near.Count} doors unlocked.");
        Assert.DoesNotContain(All<DoorLock>(), d => d.isLocked);

        // Walk through the nearest door (it opens) and stop 4 m past it.
        var at = near[0].transform.position;
        // A point 4 m from the door on the player's side.
        var back = at + (Me.transform.position - at).normalized * 4f;
        // Standing in the doorway for 0.6 s opens the door. Stepping back leaves it open and makes
        // it the door they last passed.
        void Through() { Move(at); Wait(0.6f); Move(back); Assert.True(Doors.IsOpen(near[0])); }
        Through();
        Go("Slam the nearest door to them");
        Said("Slammed the door 4 m from them.");
        Assert.False(Doors.IsOpen(near[0]));
        Through();
        Go("Close the door behind them");
        // The "door behind" is the one last walked through, 4 m back.
        Said("Closed the door behind them (4 m back).");
        Assert.False(Doors.IsOpen(near[0]));

        var big = All<TerminalAccessibleObject>().Single();
        Go("Big doors: close all");
        // The message reads "doors" even for one, and this level has a single big door.
        Said("Closed 1 secure doors.");
        Assert.False(big.isDoorOpen);
        Go("Big doors: open all");
        Assert.True(big.isDoorOpen);
    }

    [Fact]
    public void Job23_HideAndSwapExitsCloseShipDoors()
    {
        // The text a hidden exit gives when someone tries to use it.
        const string Hidden = "the door can't be used";
        Do("Doors and exits", "Hide fire exits", "30 s");
        Said("Fire exits hidden (30 s).");
        Assert.Contains(Hidden, Run("inside 0 1"));
        Assert.NotNull(GameObject.Find("DNC_DoorCover"));
        // The 30 s hide removes its cover when it ends.
        Wait(30);
        Assert.Null(GameObject.Find("DNC_DoorCover"));
        Do("Doors and exits", "Hide fire exits", "Until undone");
        // "Until undone" outlasts the timer, and the key chord ends it.
        Wait(31);
        Assert.Contains(Hidden, Run("inside 0 1"));
        Key("ctrl+shift+backspace");
        Assert.DoesNotContain("error", Run("inside 0 1"));
        Run("outside 0 1");
        Do("Doors and exits", "Hide main entrance", "30 s");
        Assert.Contains(Hidden, Run("inside 0"));
        Key("ctrl+shift+backspace");

        // Through the main entrance you come out of the fire exit, and back out of the main one.
        var fireIn = All<EntranceTeleport>().Single(e => e.entranceId == 1 && !e.isEntranceToBuilding);
        Do("Doors and exits", "Swap exits (2 min)");
        Said("Main entrance now leads to a fire exit (2 min).");
        Run("inside 0");
        Assert.True(Dist(Me, fireIn.entrancePoint.position) < 0.1f && Me.isInsideFactory);
        Run("outside 0");
        // Coming back out of the building lands at the far exit point.
        Assert.True(Dist(Me, new Vector3(40f, 0f, 78.5f)) < 0.1f && !Me.isInsideFactory);
        Wait(120);
        Run("inside 0");
        // After 2 minutes the main entrance leads to its own inside point again.
        Assert.True(Dist(Me, new Vector3(10f, -200f, 301.5f)) < 0.1f);

        Do("Doors and exits", "Close the ship doors (20 s)");
        Assert.True(StartOfRound.Instance.hangarDoorsClosed);
        Go("Close the ship doors");
        Said("Ship doors are already closed.");
        Wait(20);
        // The ship doors reopen by themselves after 20 s.
        Assert.False(StartOfRound.Instance.hangarDoorsClosed);
    }
}
