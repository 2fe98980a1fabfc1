/*
 * Checks the Testing rows, with each test starting in orbit. Forcing rows are set before landing
 * and checked against the moon that loads. The other tools change credits, quota, skill points and
 * lives, and each message is compared with the new totals.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DefinitelyNotCheats.Tests.World;

// Job 32: the Testing rows, in orbit and on the moon.
public class TestingJobs : WorldTest
{
    /// <summary>
    /// Starts in orbit, because the forcing rows work only there.
    /// </summary>
    public TestingJobs() : base(land: false) { }

    [Fact]
    public void Job32_ForceTheNextLandingAndTomorrowsWeather()
    {
        Do("Testing", "Force next landing", "Interior", "Manor");
        Said("Next landing uses Manor (if this moon allows it).");
        Do("Testing", "Force next landing", "Size", "Bigger");
        Do("Testing", "Force next landing", "BCM events", "Blackout");
        Said("Blackout forced for the next landing.");
        Do("Testing", "Force tomorrow's weather", "1 Experimentation", "Rainy");
        Said("Tomorrow's weather on 1 Experimentation: Rainy.");

        Run("land 0");
        var rm = RoundManager.Instance;
        Assert.Equal("Manor", rm.dungeonFlowTypes[rm.currentDungeonType].dungeonFlow.name);
        // The Bigger size is checked through the width of the first DunGen tile.
        Assert.Equal(30f, All<DunGen.Tile>().First().Bounds.size.x, 2);
        Assert.Equal(new[] { "Blackout" }, Bcm.Api.currentEvents.Select(e => e.Name));
        Assert.Equal(LevelWeatherType.Rainy, TimeOfDay.Instance.currentLevelWeather);
        Do("Testing");
        // Once landed, the forcing rows are greyed.
        Greyed("Force next landing", "in orbit only");

        Go("Skip to the next day");
        Wait(8);
        // Skipping the day returns to the ship phase within 8 s.
        Assert.True(StartOfRound.Instance.inShipPhase);
    }

    [Fact]
    public void Job32_CrewAndCompanyTools()
    {
        Run("land 0");
        Do("Testing");
        Greyed("Revive dead players", "nobody is dead");
        Go("Credits", "+500");
        // Adding 500 brings the group to 560.
        Said("Credits +500: the group has 560 now.");
        Do("Testing", "Quota: mark it as met");
        Assert.Equal(TimeOfDay.Instance.profitQuota, TimeOfDay.Instance.quotaFulfilled);
        Go("Quota");
        // The message reports the fulfilled amount and the quota.
        Said("The quota is already met (130 of 130).");
        Go("Info line");
        // With no enemies present, the info line shows zero counts and a time in the first minutes
        // after 6 AM.
        Assert.Matches(@"^0 enemies \(0 inside, 0 outside\) \| time 6:0\d AM$", Result);
        Go("Give skill points");
        Greyed("Target", "pick a target");
        Go("Me", "5");
        Said("Alex gets 5 skill points (now 5).");
        Pick("Alex");
        Do("Testing", "Give skill points", "Target", "1");
        // The word becomes singular for one point, and the total carries on from 5 to 6.
        Said("Alex gets 1 skill point (now 6).");
        Do("Testing", "Add team lives", "+3");
        Said("Team lives +3 (now 6).");

        Run("inside 0");
        Do("Testing", "Teleport to the ship");
        Assert.False(Me.isInsideFactory);
        Assert.Equal(StartOfRound.Instance.playerSpawnPositions[0].position, Me.transform.position);
        Do("Testing", "Spawn every enemy once at me");
        var n = EnemyCatalog.All.Count;
        Said($"{n} of {n} spawned.");
        // Every catalogued enemy must be standing within 12 m.
        Assert.Equal(n, WorldActions.Enemies().Count(e => Dist(e, Me) < 12f));
        Run("kill 0");
        Do("Testing", "Revive dead players");
        Said("Revived Alex.");
        Assert.False(Me.isPlayerDead);
    }
}
