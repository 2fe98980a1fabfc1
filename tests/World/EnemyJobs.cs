/*
 * Checks the enemy and hazard menus on the moon, measuring each result against real enemy and
 * hazard objects. Living counts enemies through WorldActions. Picking the player called Alex makes
 * the local player the target, so effects "on them" are measured against Me.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DefinitelyNotCheats.Tests.World;

// Jobs 24 and 25: the enemies on the moon, and the hazards.
public class EnemyJobs : WorldTest
{
    /// <summary>
    /// Counts through WorldActions.Enemies, the same view of enemies that the menu actions use.
    /// </summary>
    static int Living => WorldActions.Enemies().Count();

    [Fact]
    public void Job24_SpawningOffStopsNewEnemiesUntilOn()
    {
        Do("Enemies", "Spawning", "Everything off");
        Said("Enemy spawning off (all), vanilla and BCM.");
        var before = Living;
        Wait(90);
        Assert.Equal(before, Living);
        // No vent is occupied after 90 s, so no spawn is waiting either.
        Assert.DoesNotContain(RoundManager.Instance.allEnemyVents, v => v.occupied);
        Go("Everything on");
        Said("Enemy spawning back on.");
        Wait(60);
        Assert.True(Living > before);
    }

    [Fact]
    public void Job24_KillNearestAndAll()
    {
        // The crawler is 6 m away and the other enemy is much farther, so "nearest" has one clear
        // answer.
        var near = Enemy<CrawlerAI>(new Vector3(0f, 0f, 6f));
        var far = Enemy<FlowermanAI>(new Vector3(30f, 0f, 45f));
        Do("Enemies", "Kill");
        // "Nearest to them" needs a picked target and is greyed until there is one.
        Greyed("Nearest to them", "pick a target");
        Go("Nearest to me");
        Said("Killed Thumper.");
        Assert.True(near.isEnemyDead && !far.isEnemyDead);
        Go("All enemies");
        // Killing all enemies leaves the count at zero, so the second try has nothing to kill.
        Assert.Equal(0, Living);
        Go("All enemies");
        Said("No enemies to kill.");
    }

    [Fact]
    public void Job24_FreezeHuntIgnoreTeleportStare()
    {
        var e = Enemy<CrawlerAI>(new Vector3(30f, 0f, 40f));
        Do("Enemies", "Freeze", "10 s");
        // The message uses "enemies" even when the count is one.
        Said("1 enemies frozen (10 s).");
        var at = e.transform.position;
        Wait(9);
        // The enemy does not move at 9 s and is moving again by 11 s, so the freeze ends on time.
        Assert.Equal(at, e.transform.position);
        Wait(2);
        Assert.NotEqual(at, e.transform.position);

        Pick("Alex");
        Do("Enemies", "All enemies hunt them");
        Said("1 enemies now hunting Alex.");
        // The picked player here is the local one, so the hunt target must be Me.
        Assert.Same(Me, e.targetPlayer);
        Go("Enemies ignore me: on");
        Wait(1);
        Assert.Null(e.targetPlayer);
        Go("Enemies ignore me: on");
        Said("Enemies already ignore you.");
        Go("Enemies ignore me: off");
        // Turning the option off removes client 0 from the ignored set.
        Assert.DoesNotContain(0, Patches.IgnoredPlayers);

        Go("Teleport nearest enemy behind them");
        Assert.StartsWith("Thumper moved ", Result);
        var v = e.transform.position - Me.transform.position;
        // It must land within 15.5 m and behind the camera, where the dot product with the view
        // direction is negative.
        Assert.True(v.magnitude < 15.5f && Vector3.Dot(v, Me.gameplayCamera.transform.forward) < 0f);

        // This row only works when the target is inside the facility.
        Greyed("Make the nearest enemy stare", "they're outside");
        Run("inside 0");
        Go("Make the nearest enemy stare");
        Assert.StartsWith("Coil-head placed at the edge of their view", Result);
        Assert.InRange(Dist(RoundManager.Instance.SpawnedEnemies.OfType<SpringManAI>().Single(), Me), 8f, 18.5f);
    }

    [Fact]
    public void Job25_SpawnHazardsAheadNearAndAtMe()
    {
        Pick("Alex");
        Do("Hazards", "Spawn", "Turret", "In their path ahead");
        Assert.StartsWith("Turret placed ", Result);
        // The facility lies below y = -100, so this picks the turret placed on the surface ahead
        // of them.
        var turret = All<Turret>().Single(t => t.transform.position.y > -100f);
        Assert.True(Vector3.Dot(turret.transform.position - Me.transform.position, Me.transform.forward) > 0f);
        Do("Hazards", "Spawn", "Spike trap", "Near them");
        Assert.InRange(All<SpikeRoofTrap>().Min(s => Dist(s, Me)), 3f, 10.5f);
        Do("Hazards", "Spawn", "Landmine", "At me");
        // "At me" puts the mine between 1.4 and 1.6 m away.
        Assert.InRange(All<Landmine>().Min(m => Dist(m, Me)), 1.4f, 1.6f);
    }

    [Fact]
    public void Job25_SetHazardsOffNearThem()
    {
        Pick("Alex");
        Do("Hazards", "Explode nearest landmine to them");
        Assert.StartsWith("Landmine ", Result);
        // Only the nearest mine goes off, and no other mine does.
        Assert.Single(All<Landmine>(), m => m.hasExploded);
        Go("Fire nearest spike trap to them");
        Assert.Equal(1, All<SpikeRoofTrap>().Single().timesSlammed);
        Go("Steam valve burst near them");
        // On the surface no steam valve is within 30 m, so the burst is refused with the distance
        // in the message.
        Said("No steam valve within 30 m of them.");
        Go("Quicksand under them");
        Assert.True(Dist(All<QuicksandTrigger>().Single(), Me) < 1f);
        Go("Beehive near them");
        Assert.InRange(Dist(RoundManager.Instance.SpawnedEnemies.OfType<RedLocustBees>().Single(), Me), 3f, 10.5f);

        Run("inside 0");
        // Quicksand is offered only while the target is outside.
        Greyed("Quicksand under them", "they're inside");
        var valve = All<SteamValveHazard>().OrderBy(x => Dist(x, Me)).First();
        // The player is moved next to a valve inside so one is within range.
        Move(valve.transform.position + new Vector3(2f, -1.5f, 0f));
        Go("Steam valve burst near them");
        Assert.True(valve.steamCloud.activeSelf);
        var turret = All<Turret>().Single();
        // The turret is 3 m away, so it is the nearest to them.
        Move(turret.transform.position + Vector3.right * 3f);
        Go("Turret berserk (nearest to them)");
        Assert.Equal(TurretMode.Berserk, turret.turretMode);
    }
}
