/*
 * Drives the weather, BCM event, clock and ship, and item menus the way a player would, then
 * checks both the message an action reports and the game state it changed. Each test runs as one
 * chain: Do starts a menu path, Go acts inside the menu already open, and Said or Result reads
 * what the last action reported. Moving or dropping a step changes which menu later steps act in,
 * so the order of calls matters.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace DefinitelyNotCheats.Tests.World;

// Jobs 26, 27, 30 and 31: the weather, BCM's events, the clock and the ship, and items.
public class DayJobs : WorldTest
{
    /// <summary>
    /// Read on every use, so each check sees the TimeOfDay of the moon that is loaded now.
    /// </summary>
    static TimeOfDay Tod => TimeOfDay.Instance;

    [Fact]
    public void Job26_WeatherChangeFloodMeteorAndClear()
    {
        Do("Weather");
        // The speed-up row stays greyed, with this reason, until the weather is Flooded.
        Greyed("Flood rises faster", "not flooded here");
        Go("Change now");
        // Before any change the moon has no weather, and the list marks it as the current one.
        Assert.Contains("None  (now)", Rows);
        Go("Flooded");
        Said("Weather on 1 Experimentation is now Flooded.");
        Assert.Equal(LevelWeatherType.Flooded, Tod.currentLevelWeather);
        // The rise speed is kept so the boost can be checked relative to it. For example, 0.5 must
        // become 1.5.
        var rise = Tod.currentWeatherVariable2;
        Do("Weather", "Flood rises faster");
        Assert.Equal(rise * 3f, Tod.currentWeatherVariable2);
        Go("Meteor shower in 10 s");
        // Timing is checked from both sides: meteors are still off at 9.5 s and on by 10.5 s.
        Wait(9.5f);
        Assert.False(Tod.MeteorWeather.meteorsEnabled);
        Wait(1);
        Assert.True(Tod.MeteorWeather.meteorsEnabled);
        Do("Testing", "Clear the weather now");
        Assert.Equal(LevelWeatherType.None, Tod.currentLevelWeather);
    }

    [Fact]
    public void Job27_AddEventNowInOrderAndTodaysEvents()
    {
        Do("Events (BCM)", "Add event now");
        // Keeps only rows that name a BCM event and drops the other menu rows, so the event order
        // can be compared on its own.
        string[] Events() => Rows.Where(r => Bcm.Api.allEvents.Any(e => e.Name == r)).ToArray();
        Assert.Equal(new[] { "Blackout", "Clear skies", "Lurkers", "Meteor shower" }, Events());
        // The delete key re-sorts the list. Clear skies moves ahead of Blackout, and the other
        // events keep their places.
        Key("delete");
        Assert.Equal(new[] { "Clear skies", "Blackout", "Lurkers", "Meteor shower" }, Events());
        Go("Lurkers");
        Said("Lurkers started now.");
        Assert.Equal(2, RoundManager.Instance.SpawnedEnemies.Count(e => e is OtherMods.LurkerAI));
        Go("Lurkers");
        // A second start of a running event is refused, and the message passes on RunEvent's
        // refusal.
        Said("BCM couldn't do that right now (RunEvent said no).");
        Do("Events (BCM)", "Today's events");
        // Today's events lists the day's events in order, ending with the one started above.
        Assert.Equal(new[] { "Quiet day", "Lurkers" }, Events());
    }

    [Fact]
    public void Job30_FreezeClockEveningNightAndLeaveEarly()
    {
        Do("Time and ship", "Freeze the clock");
        var t = Tod.globalTime;
        Wait(5);
        // While frozen, globalTime does not move at all in 5 s.
        Assert.Equal(t, Tod.globalTime);
        Go("Freeze the clock");
        Said("The clock is already frozen.");
        Go("Unfreeze the clock");
        Wait(1);
        Assert.True(Tod.globalTime > t);

        Go("Set time to evening");
        Wait(0.1f);
        // The short wait lets the new time take effect, and the narrow window allows for that
        // tenth of a second of play.
        Assert.InRange(Tod.normalizedTimeOfDay, 0.669f, 0.675f);
        Go("Set time to night");
        Wait(0.1f);
        Assert.InRange(Tod.normalizedTimeOfDay, 0.829f, 0.835f);
        Go("Set time to evening");
        // Setting an earlier time than the current one is refused, so the clock never runs
        // backwards.
        Said("It's already later than that.");

        var icon = HUDManager.Instance.shipLeavingEarlyIcon;
        Go("Make the ship leave in 60 s");
        // Leaving early shows the HUD icon and pulls the automatic leave time below 0.996.
        Assert.True(icon.enabled && Tod.shipLeaveAutomaticallyTime < 0.996f);
        Go("Cancel the early leave");
        // Cancelling restores both the icon state and the 0.996 leave time.
        Assert.False(icon.enabled || Tod.shipLeaveAutomaticallyTime != 0.996f);
        Go("Cancel the early leave");
        Said("The ship isn't leaving early.");
        Go("Make the ship leave in 60 s");
        // At 58 s the ship has not left. By 62 s it is leaving, or it has already left and is back
        // in the ship phase.
        Wait(58);
        Assert.False(StartOfRound.Instance.shipIsLeaving);
        Wait(4);
        Assert.True(StartOfRound.Instance.shipIsLeaving || StartOfRound.Instance.inShipPhase);
    }

    [Fact]
    public void Job31_SpawnAtMeInOrderBaitAndCharge()
    {
        Do("Items", "Spawn item at me", "Tools", "Shovel");
        Said("Shovel spawned at you.");
        Assert.Contains(All<GrabbableObject>(), g => g.itemProperties.itemName == "Shovel" && Dist(g, Me) < 2f);
        // The modded Lantern is not listed under Tools.
        Assert.DoesNotContain(Rows, r => r.StartsWith("Lantern"));
        Do("Items", "Spawn item at me", "Scrap");
        Key("delete");
        // After delete, the scrap rows must follow maxValue from high to low, with ties sorted by
        // name.
        var scrap = Items.All().Where(i => i.isScrap).OrderByDescending(i => i.maxValue).ThenBy(i => i.itemName).Select(i => i.itemName).ToArray();
        Assert.Equal(scrap, Rows.Where(scrap.Contains));
        Assert.DoesNotContain(Rows, r => r.StartsWith("Lantern"));
        Go("Gold bar");
        // The message for scrap includes its dollar value.
        Assert.Matches(@"^Gold bar \(\$\d+\) spawned at you\.$", Result);
        // The content mod's own item is the one modded row.
        Do("Items", "Spawn item at me", "Modded", "Lantern");
        Said("Lantern spawned at you.");
        // Removing the spawned items removes the Lantern spawned above.
        Do("Spawn enemy", "Remove my spawns", "Items");
        Assert.Empty(All<OtherMods.LanternItem>());

        Do("Items");
        Greyed("Spawn scrap near them as bait", "pick a target");
        Pick("Alex");
        Do("Items", "Spawn scrap near them as bait", "Random", "High");
        // The value is read back out of the message so it can be matched against a real object.
        var value = int.Parse(Regex.Match(Result, @"\(\$(\d+)\) placed \d+ m from them\.$").Groups[1].Value);
        // The High tier puts the bait's value between 150 and 300.
        Assert.InRange(value, 150, 300);
        Assert.Contains(All<GrabbableObject>(), g => g.scrapValue == value && g.itemProperties.isScrap);

        Do("Items", "Charge my held item's battery");
        Said("You aren't holding anything.");
        Run("give 0 Shovel");
        Go("Charge");
        Said("Your Shovel has no battery.");
        Run("give 0 Flashlight");
        var light = Me.currentlyHeldObjectServer;
        Run("flashlight 0 on");
        Wait(15);
        // After 15 s with the light on, the charge has fallen below 0.95, so the later rise shows
        // that charging worked.
        Assert.True(light.insertedBattery.charge < 0.95f);
        Go("Charge");
        Assert.True(light.insertedBattery.charge > 0.99f);
    }
}
