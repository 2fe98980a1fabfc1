/*
 * Checks what the menus do to the picked player and to the local player, by reading health,
 * stamina, held items, position and enemy links straight from the player object. Walked measures
 * movement speed by holding keys for one second. A second player slot is filled by calling the
 * game's client-connected handler, so a test can target someone other than itself.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DefinitelyNotCheats.Tests.World;

// Jobs 28 and 29: what is done to the picked player, and to me.
public class PlayerJobs : WorldTest
{
    // Blair joins: the game gives a connecting client its slot (no second PC in one process).
    static void BlairJoins() => StartOfRound.Instance.OnClientConnected(1);

    /// <summary>
    /// Holds the key chord for one second and returns the straight-line distance covered.
    /// </summary>
    float Walked(string chord)
    {
        var from = Me.transform.position;
        Run("hold " + chord + " 1");
        return Dist(Me, from);
    }

    [Fact]
    public void Job28_StaminaDropHitDrunkAndWatchTheirView()
    {
        Do("Target player");
        Greyed("Drain their stamina", "pick a target");
        Pick("Alex");
        Run("give 0 Flashlight");
        Do("Target player", "Drain their stamina");
        Wait(0.5f);
        // Draining stamina empties the sprint meter and leaves them exhausted within half a
        // second.
        Assert.True(Me.sprintMeter == 0f && Me.isExhausted);
        Go("Make them drop");
        Said("Made them drop what they're holding.");
        Assert.Null(Me.currentlyHeldObjectServer);
        Go("Make them drop");
        Said("They aren't holding anything.");
        Me.health = 30;
        Go("Small hit");
        Said("Hit them for up to 10 (never below 20 health).");
        // From 30 health a hit takes up to 10 but never goes below 20, so 30 becomes 20.
        Assert.Equal(20, Me.health);
        Go("Small hit");
        // At 20 health or less no hit is made at all.
        Said("They're at 20 health or less; no hit.");
        Go("Drunk for 15 s");
        Wait(1);
        Assert.True(Me.drunkness >= 1f);

        // Watching their view is greyed when the target is yourself.
        Greyed("Watch their view: on", "that's you");
        BlairJoins();
        Pick("Blair");
        Do("Target player", "Watch their view: on");
        Said("Watching Blair's view.");
        // The view is drawn each frame as the DNCSpectate texture.
        Assert.Contains(GUI.Drawn, l => l.StartsWith("DrawTexture") && l.EndsWith("DNCSpectate"));
        Go("Watch their view: off");
        Assert.False(Spectate.Active);
    }

    [Fact]
    public void Job29_GodModeEscapesAThreeSecondGrab()
    {
        Do("Me", "God mode (off)");
        Assert.Equal("God mode (on)", Row("God mode"));
        Run("grab 0 3");
        var bracken = Me.inAnimationWithEnemy;
        var held = Me.transform.position;
        Wait(4);
        Assert.False(Me.isPlayerDead || Me.inSpecialInteractAnimation);
        // The god-mode escape leaves them about 3 m from where they were held.
        Assert.InRange(Dist(Me, held), 2.9f, 3.1f);
        // The enemy that grabbed them then ignores them.
        Assert.True(Patches.Ignores(bracken, Me));
        Go("God mode");
        Said("God mode off.");
        Run("grab 0 3");
        Wait(4);
        // Without god mode the same 3 s grab kills.
        Assert.True(Me.isPlayerDead);
    }

    [Fact]
    public void Job29_StaminaNoclipAndRunSpeed()
    {
        Do("Me", "Infinite stamina (off)");
        Run("hold shift+w 3");
        // With infinite stamina a 3 s sprint leaves the meter full, and the later run shows the
        // meter drains again once it is off.
        Assert.Equal(1f, Me.sprintMeter);
        Go("Infinite stamina");
        Run("hold shift+w 3");
        Assert.True(Me.sprintMeter < 0.8f);

        var walk = Walked("w");
        Go("Run speed", "×2");
        // ×2 doubles the distance of a one-second walk, within 5 percent.
        Assert.InRange(Walked("w"), walk * 1.9f, walk * 2.1f);
        Go("Normal");
        Said("Run speed back to normal.");

        Do("Me", "Noclip / fly (off)");
        Go("Fly speed");
        // The right key raises fly speed, so one second forward or up covers about 20 m.
        Key("right");
        Assert.InRange(Walked("w"), 19.5f, 20.5f);
        Assert.InRange(Walked("space"), 19.5f, 20.5f);
        Key("left");
        Do("Me", "Noclip / fly (on)");
        // With noclip off again, walking is back to normal speed.
        Assert.InRange(Walked("w"), walk * 0.9f, walk * 1.1f);
    }

    [Fact]
    public void Job29_TeleportAcrossTheDoors()
    {
        Do("Me", "Teleport to");
        Greyed("Them", "pick another player");
        Go("The main entrance");
        Assert.True(Dist(Me, new Vector3(0f, 0f, 58.5f)) < 0.01f);
        Go("A random spot inside");
        // "Inside" means in the factory, with inside lighting, below y = -100.
        Assert.True(Me.isInsideFactory && TimeOfDay.Instance.insideLighting && Me.transform.position.y < -100f);
        Go("The nearest fire exit");
        Assert.Equal(All<EntranceTeleport>().Single(e => e.entranceId == 1 && !e.isEntranceToBuilding).entrancePoint.position, Me.transform.position);
        Go("The ship");
        Assert.False(Me.isInsideFactory || TimeOfDay.Instance.insideLighting);
        // The ship is spawn position 0.
        Assert.Equal(StartOfRound.Instance.playerSpawnPositions[0].position, Me.transform.position);

        BlairJoins();
        Run("inside 1");
        Pick("Blair");
        Do("Me", "Teleport to", "Them");
        Said("Teleported to Blair.");
        // Teleporting to them copies their exact position and their inside state.
        Assert.True(Me.isInsideFactory && Dist(Me, StartOfRound.Instance.allPlayerScripts[1]) == 0f);
    }
}
