/*
 * Drives the whole plugin inside a game session through the Harness base class: Key presses keys,
 * Run issues session commands, Go walks menu rows by label, and assertions read the cursor, rows,
 * result line, drawn GUI lines and log. Each test checks a numbered job end to end, from the menu
 * keys to the game state the actions change. Restart leaves the game and starts a new session on
 * the same folder, so anything read back afterwards must have been saved to disk.
 */
using System.IO;
using System.Linq;
using GameStandIn;
using Launcher;
using UnityEngine;
using Xunit;
using BepLogger = BepInEx.Logging.Logger;

namespace DefinitelyNotCheats.Tests.Menu;

// Jobs 1-8 (the menu itself), 37 (start), 40 (cleanup) and 41 (inside/outside fix), driven by keys.
public class MenuJobs : Harness
{
    /// <summary>
    /// The open menu path joined with " › ", which is empty at the root.
    /// </summary>
    static string At => MenuTree.Nav.PathText(" › ");
    /// <summary>
    /// The effective paths of the Move action's arrow-key bindings, plus any bindings emptied to
    /// "". Comparing these before and after shows the menu unbinding the arrows while open and
    /// restoring them on close.
    /// </summary>
    static string[] MoveArrows() => IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move").bindings
        .Select(b => b.effectivePath).Where(p => p.Contains("Arrow") || p == "").ToArray();
    static bool OnScreen(string text) => GUI.Drawn.Any(l => l.Contains(text));

    // Down until the cursor is on the row, without pressing it.
    void To(string label)
    {
        // Presses Down at most 40 times until the cursor row starts with the label. The assertion
        // then fails if the row was never reached.
        for (var i = 0; i < 40 && !(Cursor ?? "").StartsWith(label); i++) Key("down");
        Assert.StartsWith(label, Cursor);
    }

    // Leaves the game and starts it again on the same folder, as a player restarting the game.
    void Restart()
    {
        // Leaves the game, steps the session twice, then starts a new session in the same
        // directory and runs "land 0".
        Moon.LeaveGame();
        S.Step(2);
        Session.Start(new Options { Dir = S.Dir }).Run("land 0");
    }

    [Fact]
    public void Job01_OpensClosesAndTakesTheArrowKeysFromMoving()
    {
        // Before the menu opens, the four keyboard arrow bindings are in place.
        var bound = MoveArrows();
        Assert.Equal(4, bound.Count(p => p.StartsWith("<Keyboard>/")));
        Open();
        Assert.True(Runner.MenuOpen);
        Assert.Contains("Undo all", Rows);
        // While the menu is open, every arrow path is emptied. Closing with Ctrl+Shift+\ brings
        // back exactly the same bindings.
        Assert.All(MoveArrows(), p => Assert.Equal("", p));
        Key("ctrl+shift+backslash");
        Assert.False(Runner.MenuOpen);
        Assert.Equal(bound, MoveArrows());
        Key("ctrl+shift+end");
        Assert.True(Runner.MenuOpen);
        // Ctrl+Shift+End also opens the menu, and "quickmenu on" closes it and restores the arrows
        // too.
        Run("quickmenu on");
        Assert.False(Runner.MenuOpen);
        Assert.Equal(bound, MoveArrows());
    }

    [Fact]
    public void Job01_KeysWalkTheMenu()
    {
        Open();
        // Up from the first root row wraps to the last row, "Undo all".
        Key("up");
        Assert.Equal("Undo all", Cursor);
        Key("down");
        Assert.StartsWith("Target", Cursor);
        Run("hold down 0.6");
        Assert.InRange(MenuTree.Nav.Cursor, 4, 8);          // one at once, then repeats after 0.35 s
        // Right opens the Again row and Left goes back up to the root.
        To("Again");
        Key("right");
        Assert.Equal("Again", At);
        Key("left");
        Assert.Equal("", At);
        To("Active");
        Key("enter");
        // The Active page shows its current order, and Delete switches it. Backspace returns to
        // the root.
        Assert.True(OnScreen("Order: Newest first"));
        Key("delete");
        Assert.True(OnScreen("Order: Ending soonest"));
        Key("backspace");
        Assert.Equal("", At);
        Go("Scare effects");
        To("Footsteps following them");
        // A row that needs a target shows why in its text. Enter on it neither fires nor leaves
        // the page, and no host effect is added.
        Assert.Equal("Footsteps following them (20 s)  (pick a target)", Cursor);
        Key("enter");
        Assert.Equal("Scare effects", At);
        Assert.Empty(DNC.HostFx.All);
    }

    [Fact]
    public void Job02_TargetLeftRightCycles()
    {
        StartOfRound.Instance.OnClientConnected(1);              // Blair joins
        Open();
        Key("right");
        // With the cursor on the target row, Right and Left cycle the target (Alex id 0, Blair id
        // 1) and wrap. They don't go up a level, so the path stays at the root.
        Assert.Equal("Target: ‹ Alex (you) ›", Cursor);
        Key("right");
        Assert.Equal("Target: ‹ Blair ›", Cursor);
        Assert.Equal(1UL, DNC.TargetId);
        Key("right");
        Assert.Equal(0UL, DNC.TargetId);
        Key("left");
        Assert.Equal(1UL, DNC.TargetId);
        Assert.Equal("", At);
    }

    [Fact]
    public void Job03_ResultLineShowsTheReply()
    {
        // The reply of each action appears on screen after "»". Running the same action again
        // gives its "already off" reply.
        Go("Lights and power", "Ship lights off");
        Assert.False(StartOfRound.Instance.shipRoomLights.areLightsOn);
        Assert.True(OnScreen("» Ship lights off."));
        Go("Ship lights off");
        Assert.True(OnScreen("» Ship lights are already off."));
    }

    [Fact]
    public void Job04_AgainRerunsARecentActionAndCtrlShiftEnterTheLast()
    {
        var hour = TimeOfDay.Instance.hour;
        // Left after an action goes back to the root before the next Go.
        Go("Time and ship", "Skip ahead 1 hour");
        Key("left");
        Go("Lights and power", "Ship lights off");
        // Ctrl+Shift+Enter reruns the last action, ship lights, without navigating.
        Key("ctrl+shift+enter");
        Assert.Equal("Ship lights are already off.", Result);
        Key("left");
        Go("Again");
        // Again lists the newest run first, by its full path.
        Assert.Equal(new[] { "Lights and power › Ship lights off", "Time and ship › Skip ahead 1 hour" }, Rows.Take(2));
        // Rerunning the skip from Again makes it two skips in all: hour + 2.
        Go("Time and ship › Skip ahead 1 hour");
        Assert.Equal(hour + 2, TimeOfDay.Instance.hour);
    }

    [Fact]
    public void Job05_ActiveListsMyEffectsStopsOneAndStopsEverything()
    {
        Go("Doors and exits", "Swap exits (2 min)");
        Key("left");
        Go("Enemies", "Spawning", "Everything off");
        Key("left"); Key("left");
        Go("Doors and exits", "Close the ship doors (20 s)");
        Key("left");
        Go("Active");
        // Rows are read up to the first comma, which drops each effect's time text. The list is
        // newest first after the top row.
        Assert.Equal(new[] { "Stop everything", "Ship doors closed", "Enemy spawning off (all) (all)", "Exits swapped" }, Rows.Skip(1).Take(4).Select(r => r.Split(',')[0]));
        // Delete switches to ending soonest: doors (20 s), then exits (2 min), then spawning,
        // which has no end.
        Key("delete");
        Assert.Equal(new[] { "Ship doors closed", "Exits swapped", "Enemy spawning off (all) (all)" }, Rows.Skip(2).Take(3).Select(r => r.Split(',')[0]));
        Go("Enemy spawning off");
        Assert.Equal("Stopped.", Result);
        Assert.Equal(0, Patches.SpawnOffInside);
        Assert.DoesNotContain(Rows, r => r.StartsWith("Enemy spawning off"));
        // Stopping one effect earlier leaves two for "Stop everything", which reopens the doors
        // and shows the empty-list row.
        Go("Stop everything");
        Assert.Equal("Undid 2 effects.", Result);
        Assert.False(StartOfRound.Instance.hangarDoorsClosed);
        Assert.Contains("(nothing of yours is running)", Rows);
    }

    [Fact]
    public void Job06_UndoAllRowAndCtrlShiftBackspace()
    {
        Go("Time and ship", "Freeze the clock");
        Key("left");
        Go("Lights and power", "Ship lights off");
        Key("left");
        // "Undo all" ends both effects and restores the lights and a time speed of 1.
        Go("Undo all");
        Assert.Equal("Undid 2 effects.", Result);
        Assert.True(StartOfRound.Instance.shipRoomLights.areLightsOn);
        Assert.Equal(1f, TimeOfDay.Instance.globalTimeSpeedMultiplier);
        Go("Time and ship", "Freeze the clock");
        // Ctrl+Shift+Backspace undoes everything even with the menu closed.
        Key("ctrl+shift+backslash");
        Key("ctrl+shift+backspace");
        Assert.Equal("Undid 1 effect.", Result);
        Assert.Empty(DNC.HostFx.All);
    }

    [Fact]
    public void Job07_HoldEnterSchedulesInTenSecondsAndWhenTheyGoInside()
    {
        var hour = TimeOfDay.Instance.hour;
        Pick("Alex");
        Go("Time and ship");
        To("Skip ahead 1 hour");
        // Holding Enter for 1.6 s on an action opens the "When…" page instead of firing it.
        Run("hold enter 1.6");
        Assert.Equal("Time and ship › When…", At);
        // "In 10 s" schedules the action and returns to the action's list.
        Go("In 10 s");
        Assert.Equal("Skip ahead 1 hour: in 10 s.", Result);
        Assert.Equal("Time and ship", At);
        Run("hold enter 1.6");
        Go("When they next go inside");
        // At 6 s the hour hasn't moved. By 9 s the first skip has run.
        Wait(6);
        Assert.Equal(hour, TimeOfDay.Instance.hour);
        Wait(3);
        Assert.Equal(hour + 1, TimeOfDay.Instance.hour);
        // Going inside triggers the second schedule within 0.2 s. The run is logged with its path,
        // and no local effect is left waiting.
        Run("inside 0");
        Wait(0.2f);
        Assert.Equal(hour + 2, TimeOfDay.Instance.hour);
        Assert.Contains(BepLogger.Lines, l => l.EndsWith("DNC: Time and ship › Skip ahead 1 hour: Skipped ahead 1 hour."));
        Assert.Empty(DNC.LocalFx.All);
    }

    [Fact]
    public void Job08_SettingsAreKeptInSettingsJsonAndReadBack()
    {
        Go("Settings");
        // Traced from the defaults 5, 0, 0 and 1: two Rights take the Again length to 7, Right
        // moves the menu to top-left (1), Right sets spectate size to medium (1), and Left sets
        // the spectate corner to 0.
        Key("right"); Key("right");
        Key("down"); Key("right");
        Key("down"); Key("right");
        Key("down"); Key("left");
        Assert.Equal(new[] { "Again list length: ‹ 7 ›", "Menu position: ‹ top-left ›", "Spectate size: ‹ medium ›" }, Rows.Take(3));
        Assert.Equal(7, DNC.History.Max);
        // The menu box is drawn at the new top-left position.
        Assert.True(OnScreen("Box [12,12,"));
        var file = Path.Combine(S.Dir, "plugins", "settings.json");
        Assert.Contains("\"spectateCorner\": 0", File.ReadAllText(file));
        // Clearing the in-memory settings before the restart proves the values come back from
        // settings.json.
        Settings.Data = new SettingsData();
        Restart();
        Assert.Equal((7, 1, 1, 0), (Settings.Data.againLength, Settings.Data.menuPosition, Settings.Data.spectateSize, Settings.Data.spectateCorner));
        Assert.Equal(7, DNC.History.Max);
    }

    [Fact]
    public void Job37_StartRegistersPatchesWritesConfigAndReadsSettings()
    {
        // Only againLength is written. After the restart it must set the history depth to 3, while
        // the start log, config file and patch registration are checked as well.
        File.WriteAllText(Path.Combine(S.Dir, "plugins", "settings.json"), "{\"againLength\": 3}");
        Restart();
        Assert.Contains(BepLogger.Lines, l => l.EndsWith($"DefinitelyNotCheats 1.4.4 loaded: {DNC.Count} actions, {FxRunner.Kinds.Count} fx kinds. Menu: Ctrl+Shift+\\ (or Ctrl+Shift+End)."));
        Assert.Contains(BepLogger.Lines, l => l.EndsWith("DNC can be used by only the host."));
        Assert.True(DNC.Count > 80);
        Assert.All(new[] { "follow", "shipdoors", "deaggro", "revive" }, k => Assert.Contains(k, FxRunner.Kinds.Keys));
        // The plugin's Guid must be among the Harmony owners of the SpawnEnemyFromVent patch.
        var patched = HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnEnemyFromVent)));
        Assert.Contains(Plugin.Guid, patched.Owners);
        var cfg = File.ReadAllText(Path.Combine(S.Dir, "config", "DefinitelyNotCheats.cfg"));
        Assert.Contains("[Access]", cfg);
        Assert.Contains("AllowedUsers = host", cfg);
        Assert.Equal(3, DNC.History.Max);
    }

    [Fact]
    public void Job40_TakeoffEndsEffectsButKeptOnesAndLeavingEndsAll()
    {
        // Spawning-off is kept across a takeoff, while the frozen clock ends and time speed
        // returns to 1.
        Go("Enemies", "Spawning", "Everything off");
        Key("left"); Key("left");
        Go("Time and ship", "Freeze the clock");
        Run("takeoff");
        Assert.Equal("Takeoff: 1 effect ended, 1 kept.", Result);
        Assert.Equal(1f, TimeOfDay.Instance.globalTimeSpeedMultiplier);
        Assert.Equal(1, Patches.SpawnOffInside);
        // After 6 s the ship is back in its ship phase, where the next landing can be forced
        // bigger.
        Wait(6);
        Assert.True(StartOfRound.Instance.inShipPhase);
        var size = StartOfRound.Instance.currentLevel.factorySizeMultiplier;
        Key("left");
        Go("Testing", "Force next landing", "Size", "Bigger");
        Run("land 0");
        // The forced size multiplies the factory size by 1.5 on landing. The two host effects are
        // spawning-off and the size.
        Assert.Equal(size * 1.5f, StartOfRound.Instance.currentLevel.factorySizeMultiplier);
        Assert.Equal(2, DNC.HostFx.All.Count);
        // A second takeoff ends the size effect but still keeps spawning-off. Leaving the game
        // ends it and logs the count.
        Run("takeoff");
        Assert.Equal(size, StartOfRound.Instance.currentLevel.factorySizeMultiplier);
        Assert.Equal(1, Patches.SpawnOffInside);
        Run("leave");
        Assert.Equal(0, Patches.SpawnOffInside);
        Assert.Empty(DNC.HostFx.All);
        Assert.Contains("[Info   : DefinitelyNotCheats] DNC: Left the game: 1 effect ended.", BepLogger.Lines);
    }

    [Fact]
    public void Job41_WrongInsideFlagIsFixedAfterAMomentAtMostTwiceIn20s()
    {
        // The flag is wrong on purpose. It is still wrong at 0.5 s and fixed by 1.1 s.
        Run("flag 0 inside");                                  // standing outside by the ship
        Wait(0.5f);
        Assert.True(Me.isInsideFactory);
        Wait(0.6f);
        Assert.False(Me.isInsideFactory);
        Run("inside 0");
        // A second wrong flag, set while inside, is fixed within 1.2 s.
        Run("flag 0 outside");
        Wait(1.2f);
        Assert.True(Me.isInsideFactory);
        // A third wrong flag within 20 s is left as it is, and the log says fixing has stopped.
        Run("flag 0 outside");
        Wait(3);
        Assert.False(Me.isInsideFactory);
        Assert.Contains(BepLogger.Lines, l => l.Contains("stopped fixing Alex's inside/outside state"));
    }
}
