/*
 * Checks how settings.json is loaded, which fills Settings.Data and sets the Again history depth,
 * and how the Scheduler offers and runs "When…" conditions for a held action. Scheduled actions
 * wait as local effects whose WaitingText names the condition. When the condition is met, the
 * action runs and the effect is gone.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DefinitelyNotCheats.Core;
using Xunit;
using BepLogger = BepInEx.Logging.Logger;

namespace DefinitelyNotCheats.Tests.Menu;

// settings.json clamping, and the Scheduler's "When…" conditions.
public class MenuRules : Harness
{
    /// <summary>
    /// A skip-hour request with no arguments, scheduled directly instead of through the menu.
    /// </summary>
    static readonly Invoke SkipHour = new Invoke { ActionId = "skiphour", Args = new Dictionary<string, string>(), Path = "Time and ship › Skip ahead 1 hour" };
    static int Hour => TimeOfDay.Instance.hour;
    /// <summary>
    /// The waiting text of each pending local effect, one per scheduled action.
    /// </summary>
    static string[] Waiting => DNC.LocalFx.All.Select(e => e.WaitingText).ToArray();

    [Theory]
    [InlineData("{\"againLength\": 99, \"menuPosition\": -3, \"spectateSize\": 5, \"spectateCorner\": 7}", 20, 0, 2, 3, false)]
    [InlineData("{not json", 5, 0, 0, 1, true)]
    public void Settings_OutOfRangeAreClampedAndUnreadableGiveDefaults(string json, int again, int position, int size, int corner, bool warned)
    {
        File.WriteAllText(Path.Combine(Plugin.Folder, "settings.json"), json);
        // Non-default values are preset so that a reset to defaults is visible. Traced clamps:
        // 99→20, -3→0, 5→2 and 7→3. Unreadable JSON gives 5, 0, 0 and 1 and a warning, and
        // History.Max always follows againLength.
        Settings.Data = new SettingsData { againLength = 9, spectateSize = 1 };
        Settings.Load();
        var d = Settings.Data;
        Assert.Equal((again, position, size, corner), (d.againLength, d.menuPosition, d.spectateSize, d.spectateCorner));
        Assert.Equal(again, DNC.History.Max);
        Assert.Equal(warned, BepLogger.Lines.Any(l => l.Contains("settings.json unreadable, using defaults")));
    }

    [Fact]
    public void Scheduler_SituationsNeedATargetOnAMoonAndAloneSomeoneElse()
    {
        // The disabled reason of the "When…" row whose label starts with the text, or null when
        // the row can be chosen.
        string Why(string label) => Scheduler.WhenNodes(SkipHour).Single(n => n.Label.StartsWith(label)).Disabled();
        Assert.Null(Why("In 10 s"));
        Assert.Equal("pick a target", Why("When they next go inside"));
        // Scheduling a target condition anyway is refused with a message, and nothing is queued.
        Scheduler.Schedule(SkipHour, "inside");
        Assert.Equal("Pick a target first.", Result);
        Assert.Empty(DNC.LocalFx.All);
        // Target 0 is the local player, so "alone" is refused as "that's you".
        DNC.TargetId = 0;
        Assert.Equal("that's you", Why("When they're alone"));
        Assert.Null(Why("When they're approaching the ship"));
        // Once back in the ship phase, conditions that need a moon are disabled, but timed ones
        // stay available.
        Run("takeoff");
        Wait(6);
        Assert.Equal("not on a moon", Why("When they next come outside"));
        Assert.Null(Why("In 2 min"));
    }

    [Fact]
    public void Scheduler_InsideWaitsForTheirNextGoingInside()
    {
        DNC.TargetId = 0;
        // The target is already inside when scheduling, so only a later outside-then-inside
        // counts.
        Run("inside 0");
        var hour = Hour;
        Scheduler.Schedule(SkipHour, "inside");
        Assert.Equal("Skip ahead 1 hour: when they next go inside.", Result);
        Wait(1);
        Run("outside 0");
        Wait(1);
        Assert.Equal(hour, Hour);
        Run("inside 0");
        Assert.Equal(hour + 1, Hour);
        Assert.Empty(DNC.LocalFx.All);
    }

    [Fact]
    public void Scheduler_ShipAndAloneWaitForTheirSituation()
    {
        StartOfRound.Instance.OnClientConnected(1);              // Blair joins, in the ship
        DNC.TargetId = 1;
        var hour = Hour;
        Scheduler.Schedule(SkipHour, "ship");
        Scheduler.Schedule(SkipHour, "alone");
        Run("move 1 0 0 40");                                      // 40 m from the ship and from me
        Wait(4);
        // At 4 s both schedules are still waiting. At 5.5 s "alone" has fired and only the ship
        // condition remains, which fires on moving to 20 m.
        Assert.Equal((hour, 2), (Hour, Waiting.Length));
        Wait(1.5f);                                                // alone for 5 s
        Assert.Equal(hour + 1, Hour);
        Assert.Equal(new[] { "waiting: when they're approaching the ship" }, Waiting);
        Run("move 1 0 0 20");
        Assert.Equal(hour + 2, Hour);
        Assert.Empty(DNC.LocalFx.All);
    }

    [Fact]
    public void Scheduler_TargetGoneCancels()
    {
        StartOfRound.Instance.OnClientConnected(1);
        DNC.TargetId = 1;
        var hour = Hour;
        Scheduler.Schedule(SkipHour, "outside");
        // Killing the target cancels the schedule with a message and never runs it.
        Run("kill 1");
        Assert.Equal("Skip ahead 1 hour: cancelled (target gone).", Result);
        Assert.Empty(DNC.LocalFx.All);
        Assert.Equal(hour, Hour);
    }
}
