/*
 * Tests the scare actions run from this PC on Alex (slot 0): each walks a menu path, then checks
 * the world directly, through the AudioSource play log, spawned enemies and items, lights, fog,
 * flashlight, radar and terminal. ScareHarness supplies the shared pieces: placing and picking the
 * target, finding an active host effect by kind, measuring distance from this PC's player, and
 * finding a playing source by clip name. Many tests advance time with Wait to check an effect
 * before and after it ends, and several end with ctrl+shift+backspace, which puts back what the
 * effect changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Launcher;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace DefinitelyNotCheats.Tests.Scares;

// What the scare tests share: Alex (slot 0, this PC) is the target.
public abstract class ScareHarness : Harness
{
    // Alex inside, in the middle of a room away from the walls, picked as the target.
    protected void AlexInside() { Run("inside 0"); Run("move 0 30 -200 330"); Pick("Alex"); }

    /// <summary>
    /// Null when no active host effect has that kind, which is how the tests show an effect has
    /// ended.
    /// </summary>
    protected static Core.Effect HostEffect(string kind) => DNC.HostFx.All.FirstOrDefault(e => e.Kind == kind);
    /// <summary>
    /// Distance from this PC's player, the target in these tests.
    /// </summary>
    protected static float From(Vector3 p) => Vector3.Distance(p, Me.transform.position);
    /// <summary>
    /// Null when no AudioSource in the scene has a clip of that name.
    /// </summary>
    protected static AudioSource Source(string clip) => Object.FindObjectsOfType<AudioSource>().FirstOrDefault(a => a.clip != null && a.clip.name == clip);
}

public class ScareJobs : ScareHarness
{
    [Fact]
    public void Job09_ComboRunsItsStepsOverTime()
    {
        // The combo has a flashlight step, so the target gets a lit flashlight first.
        Run("give 0 Flashlight"); Run("flashlight 0 on");
        AlexInside();
        // Cleared so only the plays started by this combo are checked.
        AudioSource.Log.Clear();
        Go("Combos", "Not alone");
        Assert.Equal("Not alone started on Alex.", Result);
        Assert.Contains("Play Breathing on DNCSound", AudioSource.Log);
        Assert.DoesNotContain(AudioSource.Log, l => l.Contains("Giggle"));
        // The giggle comes later in the combo, not at its start.
        Wait(5.2f);
        Assert.Contains(AudioSource.Log, l => l.StartsWith("Play Giggle"));
        // The flashlight effect starts between about 5.2 s and 9.2 s, by which time the combo
        // itself has finished.
        Assert.Null(HostEffect("flashlight"));
        Assert.True(DNC.LocalFx.HasKind("combo"));
        Wait(4f);
        Assert.NotNull(HostEffect("flashlight"));
        Assert.False(DNC.LocalFx.HasKind("combo"));
    }

    // Two PCs: a host launcher in its own process lets everyone in; this process joins it as Blair.
    [Fact]
    public void Job09_CombosAreForTheHostOnly()
    {
        // Binding to port 0 picks a free port; stopping the listener frees it for the host to use.
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        // Input and output are redirected so config commands can be written to the host process.
        using var host = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Launcher.dll")}\" --port {port}")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
        try
        {
            // Letting everyone in makes the refusal below come from the host-only rule, not from
            // access.
            host.StandardInput.WriteLine("config Access AllowedUsers everyone");
            host.StandardInput.Flush();
            Session client = null;
            // Retries every 200 ms while the host starts; after 50 tries the LaunchException is no
            // longer caught and fails the test.
            for (int i = 0; client == null; i++)
                try { client = Session.Start(new Options { Client = true, Port = port }); }
                catch (LaunchException) when (i < 50) { System.Threading.Thread.Sleep(200); }
            client.Run("land 0");
            // Polls for up to about 10 s of session time for the host's verdict.
            for (int i = 0; i < 50 && Access.State != ClientAccess.Allowed; i++) client.Wait(0.2f);
            Assert.Equal(ClientAccess.Allowed, Access.State);
            Pick("Blair");
            Go("Combos", "Something's in here");
            Assert.Equal("Only the lobby's host can use that.", Result);
            Assert.False(DNC.LocalFx.HasKind("combo"));
        }
        finally { host.Kill(); host.WaitForExit(); }
    }

    [Fact]
    public void Job10_SpawnEnemyBehindThemCountedAndHunting()
    {
        AlexInside();
        Go("Spawn enemy", "Inside", "Bracken", "Behind them", "2", "Hunting them");
        Assert.Matches(@"^2 Brackens spawned \d+ m behind them, out of sight, hunting them\.$", Result);
        Wait(0.5f);
        var fwd = Me.gameplayCamera.transform.forward;
        // Only Brackens within 16 m are counted, which leaves out any the level spawned itself.
        var mine = Object.FindObjectsOfType<FlowermanAI>().Where(e => From(e.transform.position) < 16f).ToList();
        Assert.Equal(2, mine.Count);
        Assert.All(mine, e => Assert.Same(Me, e.targetPlayer));
        // A negative dot with the camera's forward means the spawn is behind where the target is
        // looking.
        Assert.All(mine, e => Assert.True(Vector3.Dot(e.transform.position - Me.transform.position, fwd) < 0f));
        Root();
        // Recent puts the newest spawn first, so the cursor lands on Bracken.
        Go("Spawn enemy", "Recent");
        Assert.Equal("Bracken ›", Cursor);
    }

    [Fact]
    public void Job11_RemoveMySpawnsByKind()
    {
        Pick("Alex");
        Go("Spawn enemy", "Outside, night", "Eyeless dog", "At me", "1", "Normal");
        // The dog nearest the player is the one just spawned at them.
        var dog = Object.FindObjectsOfType<MouthDogAI>().OrderBy(e => From(e.transform.position)).First();
        Root();
        Go("Items", "Spawn item at me", "Scrap", "Gold bar");
        var bar = Object.FindObjectsOfType<GrabbableObject>().First(g => g.itemProperties.itemName == "Gold bar" && From(g.transform.position) < 3f);
        Root();
        // Removing only enemies takes the dog and leaves the item spawned by the same player.
        Go("Spawn enemy", "Remove my spawns", "Enemies");
        Assert.Equal("Removed 1 enemy.", Result);
        // A destroyed Unity object compares equal to null, which is how removal is checked.
        Assert.True(dog == null);
        Assert.True(bar != null);
        Go("Everything I spawned");
        Assert.Equal("Removed 1 item.", Result);
        Assert.True(bar == null);
    }

    [Theory]
    [InlineData("Ghost girl|Breathing|Behind them", "Play Breathing on DNCSound", 4f, 4.2f)]
    [InlineData("Ghost girl|All clips (4)|skipWalkSFX/SkipWalk|Near them", "Play SkipWalk on DNCSound", 1f, 9.1f)]
    [InlineData("Modded enemies|Lurker|clickSFX/LurkerClick2|In the next room", "Play LurkerClick2 on DNCSound", 12f, 25.1f)]
    [InlineData("World|Walkie static burst|Through their walkie", "PlayOneShot ", 0f, 2f)]
    public void Job12_SoundPlaysTheClipWhereAsked(string path, string played, float min, float max)
    {
        // Every case gives the target a switched-on walkie, which the walkie case needs to play
        // through.
        Run("give 0 Walkie-talkie"); Run("walkie 0 on");
        AlexInside();
        AudioSource.Log.Clear();
        Go(new[] { "Scare effects", "Sound" }.Concat(path.Split('|')).ToArray());
        Assert.StartsWith(path.EndsWith("walkie") ? "Played through their walkie." : "Sound played ", Result);
        var line = Assert.Single(AudioSource.Log);
        Assert.StartsWith(played, line);
        // The clip name is the second word of a log line shaped "Play <clip> on DNCSound".
        var clip = line.Split(' ')[1];
        // A one-shot play leaves no source holding the clip, so the walkie's position is measured
        // instead.
        var at = From(Source(clip)?.transform.position ?? Me.ItemSlots.OfType<WalkieTalkie>().First().transform.position);
        Assert.InRange(at, min, max);
    }

    [Fact]
    public void Job13_FootstepsFollowUntilTheyTurnRound()
    {
        Pick("Alex");
        AudioSource.Log.Clear();
        Go("Scare effects", "Footsteps following them (20 s)");
        Assert.Equal("Footsteps following them for 20 s (stops if they turn round).", Result);
        // Stepping 2 m forward makes a footstep play behind them.
        var p = Me.transform.position + Me.transform.forward * 2f;
        Run($"move 0 {p.x} {p.y} {p.z}");
        var step = Assert.Single(AudioSource.Log, l => l.StartsWith("Play FootstepConcrete"));
        var behind = Source(step.Split(' ')[1]).transform.position - Me.transform.position;
        // The step is heard 3.4 to 3.6 m behind, measured along the direction opposite their
        // facing.
        Assert.InRange(Vector3.Dot(behind, -Me.transform.forward), 3.4f, 3.6f);
        Assert.NotNull(HostEffect("follow"));
        // Turning 180 degrees ends the follow effect at once.
        Run("turn 0 " + (Me.transform.eulerAngles.y + 180f));
        Assert.Null(HostEffect("follow"));
    }

    [Theory]
    [InlineData("Near them", 3f, 4.5f)]
    [InlineData("Near miss (6–10 m)", 6f, 10f)]
    public void Job14_LightningStrikesNearThem(string row, float min, float max)
    {
        // Places the player outside, away from the building.
        Run("move 0 0 0 30");
        Pick("Alex");
        Go("Scare effects", "Lightning strike near them", row);
        Assert.Matches(@"^Lightning struck \d+ m from them\.$", Result);
        // Only the storm in a loaded scene, leaving out loaded assets that are not in a scene.
        var storm = Resources.FindObjectsOfTypeAll<StormyWeather>().Single(s => s.gameObject.scene.IsValid());
        Assert.Equal(1, storm.strikes);
        Assert.InRange(From(storm.lastStrikePosition), min - 0.01f, max + 0.01f);
    }

    [Fact]
    public void Job15_LightsFlickerAroundThemThenComeBack()
    {
        AlexInside();
        var lights = RoundManager.Instance.allPoweredLights;
        var near = lights.Where(l => From(l.transform.position) < 18f).ToList();
        Assert.NotEmpty(near);
        Go("Scare effects", "Lights flicker around them (3 s)");
        Assert.Equal("Lights flickering around them for 3 s.", Result);
        bool wentOff = false;
        // Runs 60 single frames and records whether any nearby light went off at any point.
        for (int i = 0; i < 60; i++) { S.Step(1); wentOff |= near.Any(l => !l.enabled); }
        Assert.True(wentOff);
        // Lights 18 m or more away are never switched during the flicker.
        Assert.All(lights.Except(near), l => Assert.True(l.enabled));
        Wait(2.5f);
        Assert.All(lights, l => Assert.True(l.enabled));
    }

    [Fact]
    public void Job16_RollingBlackoutComesTowardsThem()
    {
        AlexInside();
        // Sorted nearest first, so the last animator is the farthest room.
        var rooms = RoundManager.Instance.allPoweredLightsAnimators.OrderBy(a => From(a.transform.position)).ToList();
        Go("Scare effects", "Rolling blackout towards them");
        Assert.Equal("Lights going out room by room towards them.", Result);
        Wait(1f);
        var off = rooms.Where(a => !a.GetBool("on")).ToList();
        Assert.NotEmpty(off);
        // After 1 s only the rooms as far as the farthest one, to two decimals, are dark, while
        // the nearest is still lit.
        Assert.All(off, a => Assert.Equal(From(rooms.Last().transform.position), From(a.transform.position), 2));
        Assert.True(rooms.First().GetBool("on"));
        Wait(8f);
        Assert.All(rooms, a => Assert.False(a.GetBool("on")));
        // The restore key turns every room's lights back on.
        Key("ctrl+shift+backspace");
        Assert.All(rooms, a => Assert.True(a.GetBool("on")));
    }

    [Fact]
    public void Job17_TheirFlashlightDiesUntilSwitchedOffAndOn()
    {
        Run("give 0 Flashlight"); Run("flashlight 0 on");
        var fl = Me.ItemSlots.OfType<FlashlightItem>().Single();
        Pick("Alex");
        Go("Scare effects", "Their flashlight", "Dies until they switch it off and on");
        Assert.Equal("Their flashlight died (until they switch it off and on).", Result);
        // After 6 s the flashlight still counts as on but its bulb is dark.
        Wait(6f);
        Assert.True(fl.isBeingUsed);
        Assert.False(fl.flashlightBulb.enabled);
        // Switching off and on brings the bulb back and ends the effect.
        Run("flashlight 0 off"); Run("flashlight 0 on");
        Assert.True(fl.flashlightBulb.enabled);
        Assert.Null(HostEffect("flashlight"));
    }

    [Fact]
    public void Job18_FakeApparatusPullSoundsThenCutsThePower()
    {
        AudioSource.Log.Clear();
        Go("Scare effects", "Fake apparatus pull");
        Assert.Equal("Apparatus alarm, then the power cut (nothing was removed).", Result);
        Assert.Contains("Play ApparatusRemove on DNCSound", AudioSource.Log);
        Assert.True(Object.FindObjectOfType<BreakerBox>().isPowerOn);
        // The power cut follows the alarm after about 2.6 s; the apparatus stays and nothing is
        // added to history.
        Wait(2.6f);
        Assert.False(Object.FindObjectOfType<BreakerBox>().isPowerOn);
        Assert.NotNull(Object.FindObjectOfType<LungProp>());
        Assert.DoesNotContain(DNC.History.Items, h => h.ActionId == "apparatus");
        // Enter repeats the same row, which is refused while the power is off.
        Key("enter");
        Assert.Equal("The power is already off.", Result);
        Key("ctrl+shift+backspace");
        Assert.True(Object.FindObjectOfType<BreakerBox>().isPowerOn);
    }

    [Fact]
    public void Job19_CreepyLineShowsWhenTheyOpenTheTerminal()
    {
        Pick("Alex");
        Go("Scare effects", "Creepy terminal line");
        Assert.StartsWith("Next time they open the terminal: \"", Result);
        // The quoted line sits between the first pair of double quotes in the result.
        var line = Result.Split('"')[1];
        Assert.Equal("Terminal line (Alex), waiting for them to open the terminal", DNC.MyActive().Single().text);
        // Opening the terminal shows the line and ends the waiting effect.
        Run("terminal on");
        Assert.Contains(line, GameStandIn.Moon.Terminal.currentText);
        Assert.Null(HostEffect("termline"));
    }

    [Fact]
    public void Job20_FakeRadarBlipNearThemFor15s()
    {
        Pick("Alex");
        Go("Scare effects", "Fake radar blip near them (15 s)");
        Assert.Equal("Fake enemy dot on the radar near them for 15 s.", Result);
        // The fake dot is the one root-level renderer on the MapRadar layer.
        var dot = Object.FindObjectsOfType<Renderer>().Single(r => r.transform.parent == null && r.gameObject.layer == LayerMask.NameToLayer("MapRadar"));
        Assert.InRange(From(dot.transform.position), 0f, 9.1f);
        // After 15.2 s the dot is destroyed and its effect gone.
        Wait(15.2f);
        Assert.True(dot == null);
        Assert.Null(HostEffect("radarblip"));
    }

    [Fact]
    public void Job21_FogRollsInAroundThemAndClears()
    {
        AlexInside();
        var fog = RoundManager.Instance.indoorFog;
        bool was = fog.gameObject.activeSelf;
        var before = fog.parameters;
        Go("Scare effects", "Fog rolls in (30 s)");
        Assert.Equal("Indoor fog thickening around them for 30 s.", Result);
        // Moving the target 5 m checks that the fog follows them.
        Run("move 0 35 -200 335");
        Assert.True(fog.gameObject.activeSelf);
        Assert.True(fog.parameters.meanFreePath <= 4f);
        Assert.Equal(Me.transform.position, fog.transform.position);
        // Restoring puts back both the fog's active state and its meanFreePath as they were
        // before.
        Key("ctrl+shift+backspace");
        Assert.Equal(was, fog.gameObject.activeSelf);
        Assert.Equal(before.meanFreePath, fog.parameters.meanFreePath);
    }
}
