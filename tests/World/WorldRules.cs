/*
 * Checks the rules under the world menus. Doors finds a door's animation and tracks the door last
 * passed. Hidden exits stack. DoorCover sizes and places its wall patch or says why it can't.
 * Hazards are found across moons. InsideState sets lighting and weather on its own. GrabEscape
 * counts grab time per enemy.
 */
using System.Collections.Generic;
using System.Linq;
using DefinitelyNotCheats.World;
using UnityEngine;
using Xunit;

namespace DefinitelyNotCheats.Tests.World;

// The rules the world jobs rest on: Doors, hidden exits, DoorCover, Hazards, InsideState, GrabEscape.
public class WorldRules : WorldTest
{
    [Theory]
    [InlineData("self")]
    [InlineData("trigger")]
    [InlineData("parent")]
    [InlineData("child")]
    [InlineData("none")]
    public void Doors_FindTheAnimationOnTheLockItsTriggerAParentOrAChild(string where)
    {
        var root = new GameObject("Door");
        var child = new GameObject("Part");
        child.transform.SetParent(root.transform, false);
        var door = (where == "parent" ? child : root).AddComponent<DoorLock>();
        if (where == "trigger") door.doorTrigger = child.AddComponent<InteractTrigger>();
        // Decides where the animation goes. With "self" it sits on the root that holds the lock.
        // With "parent" the lock is on the child and the animation on the root. With "trigger" and
        // "child" it goes on the child. With "none" there is no animation.
        var on = where switch { "self" => root, "parent" => root, "none" => null, _ => child };
        if (on != null) on.AddComponent<AnimatedObjectTrigger>().boolValue = true;
        // Finding and closing work only when an animation is found, and afterwards the door reads
        // as closed.
        Assert.Equal(on != null, Doors.IsOpen(door));
        Assert.Equal(on != null, Doors.Close(door));
        Assert.False(Doors.IsOpen(door));
    }

    [Fact]
    public void Doors_TheDoorBehindThemCountsWithin15mFor30s()
    {
        Open();
        Run("inside 0");
        var door = All<DoorLock>().OrderBy(d => Dist(d, Me)).First();
        var at = door.transform.position;
        var dir = (Me.transform.position - at).normalized;
        // Stands on the line from the door toward the side the player came from, m metres out.
        void Stand(float m) => Move(at + dir * m);
        Stand(0f);
        Wait(0.6f);
        Stand(14f);
        // The door counts as the one they passed while they stay within 15 m, and it stops
        // counting at 15.5 m.
        Assert.Same(door, Doors.LastThrough(Me));
        Stand(15.5f);
        Assert.Null(Doors.LastThrough(Me));
        Stand(5f);
        Wait(30f);
        // Even back within range, the door stops counting after 30 s.
        Assert.Null(Doors.LastThrough(Me));
    }

    [Fact]
    public void HiddenExits_HiddenTwiceComeBackWhenBothStop()
    {
        var exit = All<EntranceTeleport>().First(e => e.entranceId != 0);
        // Only renderers that were already on are checked, so the test never expects hidden parts
        // to be shown.
        var shown = exit.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToList();
        var args = new Dictionary<string, string> { ["which"] = "fire" };
        FxRunner.StartHere("hideexits", args, 0);
        FxRunner.StartHere("hideexits", args, 0);
        Assert.True(shown.Count > 0 && shown.All(r => !r.enabled));
        FxRunner.StopHere(0);
        // Two hides on one exit stack, and one stop call shows everything again.
        Assert.All(shown, r => Assert.True(r.enabled));
    }

    /// <summary>
    /// The main entrance has no sign and gets 3.4 by 3.6. On the fire exit, a 4.5 m sign beside it
    /// widens the cover to 4.8 and sets the height to 3.1.
    /// </summary>
    [Theory]
    [InlineData(0, 3.4f, 3.6f, 0f)]
    [InlineData(1, 4.8f, 3.1f, 4.5f)]
    public void DoorCover_StandsOnTheWallInItsTextureSizedToTheDoor(int id, float width, float height, float hidden)
    {
        var exit = All<EntranceTeleport>().Single(e => e.entranceId == id && e.isEntranceToBuilding);
        var near = new GameObject("Sign");
        near.transform.position = exit.transform.position + Vector3.up;
        // The mesh bounds give the sign its width, which the cover must reach past.
        near.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(hidden, 1f, 0.1f)) };
        var cover = DoorCover.Cover(exit, hidden > 0f ? new() { near.AddComponent<MeshRenderer>() } : null, out var why);
        Assert.Null(why);
        // The cover sits 0.06 m in front of the exit, which is half its 0.12 m depth.
        Assert.True(Dist(cover.transform, exit.transform.position + new Vector3(0f, 0f, -0.06f)) < 0.001f);
        Assert.Equal(new Vector3(width, height, 0.12f), cover.GetComponent<BoxCollider>().size);
        // It takes the texture of the nearby wall.
        Assert.Equal("ConcreteWall", cover.GetComponent<MeshRenderer>().sharedMaterial.name);
    }

    [Theory]
    [InlineData(false, "couldn't find the door surface")]
    [InlineData(true, "couldn't find the wall texture next to it")]
    public void DoorCover_SaysWhyItCannotCover(bool bareWall, string why)
    {
        var exit = new GameObject("Exit").AddComponent<EntranceTeleport>();
        exit.transform.position = new Vector3(0f, 0f, 20f);
        // A bare collider gives a surface with no texture, which brings the second reason.
        if (bareWall) new GameObject("Wall", typeof(BoxCollider)) { transform = { position = new Vector3(0f, 1.5f, 19.9f) } }
            .GetComponent<BoxCollider>().size = new Vector3(10f, 3f, 0.2f);
        Assert.Null(DoorCover.Cover(exit, null, out var said));
        Assert.Equal(why, said);
        DoorCover.Cover(null, null, out said);
        // A null exit gives its own reason.
        Assert.Equal("no door", said);
    }

    [Fact]
    public void Hazards_FoundOnAnyMoonWhenThisOneHasNone()
    {
        Run("takeoff");
        Wait(6);
        Run("land 1");
        Assert.NotNull(Hazards.Prefab("spike").GetComponentInChildren<SpikeRoofTrap>(true));
        // An unknown hazard name returns null.
        Assert.Null(Hazards.Prefab("fire"));
        Do("Hazards", "Spawn");
        // The moon has no spike trap of its own, yet the row stays open with a submenu arrow
        // because the prefab is found on another moon.
        Assert.Equal("Spike trap ›", Row("Spike trap"));
    }

    [Fact]
    public void InsideState_WithoutAnExitPresetSetsLightingAndWeatherItself()
    {
        // A preset of -1 means no exit preset, so InsideState must set everything itself.
        foreach (var e in All<EntranceTeleport>()) e.audioReverbPreset = -1;
        TimeOfDay.Instance.currentLevelWeather = LevelWeatherType.Rainy;
        var rain = TimeOfDay.Instance.effects[(int)LevelWeatherType.Rainy];
        Run("give 0 Flashlight");
        InsideState.Apply(Me, true);
        Assert.True(TimeOfDay.Instance.insideLighting && Me.currentlyHeldObjectServer.isInFactory && !Me.isInHangarShipRoom);
        // Inside, the rain effect is off and the held item counts as in the factory. Outside, the
        // rain comes back.
        Assert.False(rain.effectEnabled);
        InsideState.Apply(Me, false);
        Assert.False(TimeOfDay.Instance.insideLighting);
        Assert.True(rain.effectEnabled);
    }

    [Fact]
    public void GrabEscape_TheThreeSecondsComeFromOneEnemyThenItIgnoresThemFor10s()
    {
        Do("Me", "God mode");
        Run("grab 0 20");
        var first = Me.inAnimationWithEnemy;
        Wait(2);
        first.CancelSpecialAnimationWithPlayer();
        var second = Enemy<FlowermanAI>(Me.transform.position + Vector3.forward);
        second.GrabPlayer(Me, 20f);
        Wait(2);
        // Two seconds with the first enemy do not count toward the second, which still holds them
        // after 2 s.
        Assert.Same(second, Me.inAnimationWithEnemy);
        Wait(1.5f);
        Assert.Null(Me.inAnimationWithEnemy);
        // Only the enemy holding them at the escape ignores them, and only for 10 s.
        Assert.True(Patches.Ignores(second, Me) && !Patches.Ignores(first, Me));
        Wait(10);
        Assert.False(Patches.Ignores(second, Me));
    }
}
