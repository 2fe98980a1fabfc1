/*
 * Drives the in-game menu by key presses through the Testing submenus of four other mods (Mimic+,
 * Isolation, Signal, LeMatrix), and checks each row twice: by the text the menu puts in Result and
 * by that mod's own Debug or Api state. From restarts at the root so a path works wherever the
 * cursor was left, while a bare Go carries on inside the current submenu, which the tests use for
 * neighbouring rows. State such as frustration, answer counts, interference and the LeMatrix event
 * carries over between the steps of one test, so each test's order of steps matters.
 */
using System.Linq;
using Xunit;

namespace DefinitelyNotCheats.Tests.Network;

// Jobs 33-36 on one PC: the other mods' menus under Testing, driven by keys, asserting on the
// stand-in mods' own state.
public class ModMenuJobs : Harness
{
    /// <summary>
    /// Player ID passed to MimicPlus.Debug.Lines; Gen and the clone checks read this player's
    /// "greeting" lines.
    /// </summary>
    const string Alex = "76561198000000001";

    // Back to the top of the menu, then down the path.
    void From(params string[] labels)
    {
        Root();
        Go(labels);
    }

    /// <summary>
    /// First throws when no TodayState row starts with the prefix, so a missing row fails the test
    /// instead of comparing against null.
    /// </summary>
    static string Today(string prefix) => MimicPlus.Debug.TodayState().First(r => r.StartsWith(prefix));
    /// <summary>
    /// Takes the first greeting line and its second '|' field: a line shaped "x|gen 2|y" yields
    /// "gen 2", which tells which clone build the lines came from.
    /// </summary>
    static string Gen => MimicPlus.Debug.Lines(Alex, "greeting")[0].Split('|')[1];

    [Fact]
    public void Job33_MimicRowsChangeMimicsState()
    {
        From("Testing", "Mimic+", "Simulate dead teammate");
        Assert.True(MimicPlus.Debug.SimulatingDeadTeammate);
        Assert.Contains("simulating a dead teammate", Result);

        From("Testing", "Mimic+", "Frustration");
        // One right-arrow on the Frustration row raises it from 0 to 1; the fake answer below
        // depends on this step having run first.
        Key("right");
        Assert.Equal(1, MimicPlus.Debug.Frustration);

        From("Testing", "Mimic+", "Fake question", "\"are you alive?\"");
        Assert.Equal("Alex's mimic answers: \"no\"", Result);       // frustration 1 lies
        // The responder counts each answer for the day, so this reads 1 after the single question
        // above.
        Assert.Contains("1 answer today", MimicPlus.Debug.ResponderState());

        From("Testing", "Mimic+", "Reset responder day");
        // One reset clears both the frustration and the day's answer count.
        Assert.Equal(0, MimicPlus.Debug.Frustration);
        Assert.Contains("0 answers today", MimicPlus.Debug.ResponderState());

        From("Testing", "Mimic+", "Late-night phase now");
        Assert.Equal("Late-night phase: on", Today("Late-night"));

        // Generating 3 lines brings the greeting count to 5, so 2 existed before; the reload at
        // the end returns it to 2.
        From("Testing", "Mimic+", "Clone tools", "Alex", "Generate 3 lines now");
        Assert.Equal(5, MimicPlus.Debug.Lines(Alex, "greeting").Length);
        // Go carries on inside the player's clone-tools submenu; the short wait lets the rebuild
        // finish before the generation is read.
        Go("Rebuild clone");
        Wait(0.1f);
        Assert.Equal("gen 2", Gen);
        // Rolling back is read at once, with no wait, and returns to gen 1.
        Go("Roll back clone");
        Assert.Equal("gen 1", Gen);

        // Each preview adds to the "Lines played" row, so EndsWith checks only the newest entry.
        From("Testing", "Mimic+", "Radio mimic now", "Alex", "greeting", "hey");
        Assert.EndsWith("(last Alex: \"hey\")", Today("Lines played"));
        From("Testing", "Mimic+", "Play response", "Alex", "yes");
        Assert.EndsWith("(last Alex: \"yes\" (response))", Today("Lines played"));
        From("Testing", "Mimic+", "Preview distortion", "Alex", "Level 2");
        Assert.EndsWith("(distortion 2))", Today("Lines played"));
        From("Testing", "Mimic+", "Preview layer sound", "Breathing");
        Assert.EndsWith("(layer Breathing, level 3))", Today("Lines played"));

        From("Testing", "Mimic+", "Reload text files");
        // The reload is logged as the last TodayState row, with a count of how many times it ran.
        Assert.Equal("Text files reloaded 1x", MimicPlus.Debug.TodayState().Last());
        Assert.Equal(2, MimicPlus.Debug.Lines(Alex, "greeting").Length);
    }

    [Fact]
    public void Job34_IsolationOnThisPc()
    {
        // The level is read first because it need not start at 0; the range allows up to 5 above
        // the 25 added.
        var before = Isolation.Api.Level;
        From("Testing", "Isolation", "Add +25 isolation");
        Assert.StartsWith("Isolation on Alex: +25, now level", Result);
        Assert.InRange(Isolation.Api.Level, before + 25f, before + 30f);
        Go("Whisper");
        Assert.Equal("Isolation on Alex: Whisper fired.", Result);
        Go("Door");
        // The player is never placed inside in this test, so the Door scare refuses with the
        // reason.
        Assert.Equal("Isolation on Alex: Door didn't fire: needs them inside.", Result);
        Go("Reset isolation");
        Assert.Equal("Isolation on Alex: reset, now level 0, tier 0.", Result);
        // After a reset the level reads between 0 and 1, and the tier is 0.
        Assert.InRange(Isolation.Api.Level, 0f, 1f);
    }

    [Fact]
    public void Job35_SignalForcesBurstsAndStops()
    {
        From("Testing", "Signal", "Force Moderate");
        Assert.Equal("Signal: Moderate interference started.", Result);
        // Row 0 of the signal TodayState is always the interference line in these checks.
        Assert.Equal("Interference: Moderate", SignalInterference.Debug.TodayState()[0]);
        Go("Fail next code");
        Assert.Contains("Fail the next code: armed", SignalInterference.Debug.TodayState());
        Go("Burst", "Dropout");
        Assert.Equal("Signal: Dropout burst sent to both PCs.", Result);
        // Bursts are counted per day with the kind in brackets.
        Assert.Contains("Bursts today: 1 (Dropout)", SignalInterference.Debug.TodayState());

        From("Testing", "Signal", "Stop");
        // From restarts at the root, and Stop clears the forced interference back to none.
        Assert.Equal("Interference: none", SignalInterference.Debug.TodayState()[0]);
        Go("Burst", "Garble");                                      // needs an interference day
        // A refusal names the call that said no (here Burst), then the reason.
        Assert.StartsWith("SignalInterference couldn't do that right now (Burst said no). Bursts need", Result);
    }

    [Fact]
    public void Job36_LeMatrixTriggersAndRestores()
    {
        From("Testing", "LeMatrix", "Trigger 3 rooms");
        Assert.Equal("LeMatrix: event started with 3 rooms.", Result);
        // Row 0 of LeMatrix status is the event line, so the trigger is visible through the mod's
        // own API as well as the menu.
        Assert.Equal("Event running: 3 rooms changed.", LeMatrix.Api.Status()[0]);
        Go("Status");
        Assert.StartsWith("Event running: 3 rooms changed.", Result);
        Go("Restore now");
        Assert.Equal("LeMatrix: everything restored now.", Result);
        Assert.Equal("No event running.", LeMatrix.Api.Status()[0]);
        // A second restore with no event running is refused, and the refusal names
        // RestoreImmediately.
        Go("Restore now");
        Assert.Equal("LeMatrix couldn't do that right now (RestoreImmediately said no).", Result);
    }
}
