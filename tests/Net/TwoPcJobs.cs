/*
 * Runs this process as a client joined to a host launcher in another process, and checks that the
 * host's AllowedUsers setting alone decides what the client's DNC may do, that changes reach the
 * client live, and that actions run on the host while their effects show here. Both processes
 * advance on their own, so checks poll with Until (OtherPc.Until on the session S) rather than
 * asserting at once. Host commands go through the other process's input, and its output is
 * searched or counted for log lines. IsolationAcrossPcs swaps roles, hosting here with a client
 * process; each fixture disposes its harness first, then the other process.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace DefinitelyNotCheats.Tests.Network;

// Two PCs: the host is another launcher process, this process is the client (Blair, slot 1).
public sealed class TwoPcJobs : Harness, IDisposable
{
    /// <summary>
    /// The host launcher process, owned by this fixture and ended in its Dispose.
    /// </summary>
    readonly OtherPc _host;

    /// <summary>
    /// OtherPc.Host starts the host and hands back options for joining it; land is false so each
    /// test decides when to land.
    /// </summary>
    public TwoPcJobs() : base(land: false, options: OtherPc.Host(out var host)) { _host = host; }

    void IDisposable.Dispose() { Dispose(); _host.Dispose(); }

    /// <summary>
    /// Polls until done is true or the seconds run out; the default wait is 10 s.
    /// </summary>
    bool Until(Func<bool> done, float seconds = 10) => OtherPc.Until(S, done, seconds);
    /// <summary>
    /// The tests set AllowedUsers to "everyone" or to a single Steam ID; the host's log shows
    /// "host" as the starting value.
    /// </summary>
    void Allow(string who) { _host.Do("config Access AllowedUsers " + who); }

    [Fact]
    public void Job38_AccessIsTheHostsCallAndChangesLive()
    {
        // With the host's starting setting the client gets a Denied verdict; the menu then shows
        // only Settings.
        Assert.True(Until(() => Access.State == ClientAccess.Denied), "no verdict");
        Open();
        Assert.Equal("DNC isn't allowed in this lobby (the host keeps DNC to themselves). Only Settings work.", Rows[0]);
        Assert.Contains("Settings ›", Rows);
        Assert.DoesNotContain("Undo all", Rows);
        Assert.True(Until(() => _host.Output.Contains("access for Blair (SteamID 76561198000000002): not allowed (AllowedUsers = host)")));

        // What a locked client sends anyway is refused on the host, and logged once.
        Net.SendRun("skiphour", null);
        Net.SendRun("skiphour", null);
        // An unknown command is the one that gets a reply, so it marks that the host has handled
        // the earlier sends.
        Net.SendRun("nosuch", null);
        Assert.True(Until(() => (Result ?? "").StartsWith("The host's DNC doesn't know")));
        // Gives the host time to write any further refusal lines before they are counted.
        Wait(0.3f);
        Assert.Equal(1, _host.Count("DNC: refused \"skiphour\" from Blair (SteamID 76561198000000002, client 1): AllowedUsers = host"));
        Assert.DoesNotContain("Blair ran", _host.Output);

        // Changing the setting on the host flips this client to Allowed without rejoining.
        Allow("everyone");
        Assert.True(Until(() => Access.State == ClientAccess.Allowed), "not allowed after everyone");
        Assert.Contains("Undo all", Rows);

        // A list without this client's ID denies it again; the client ends its running effects and
        // the menu header gives the new reason.
        Allow("76561198000000003");
        Assert.True(Until(() => Access.State == ClientAccess.Denied), "still allowed off the list");
        Assert.Equal("DNC isn't allowed in this lobby any more; your DNC effects were ended.", Result);
        Assert.StartsWith("DNC isn't allowed in this lobby (you aren't on the host's list)", Rows[0]);

        Allow("76561198000000002");
        Assert.True(Until(() => Access.State == ClientAccess.Allowed), "not allowed on the list");
        // The "not on AllowedUsers" reason is logged once, for the single time the client was off
        // the list.
        Assert.Equal(1, _host.Count("not allowed (not on AllowedUsers)"));
    }

    [Fact]
    public void Job39_ClientsActionRunsOnTheHostAndComesBack()
    {
        Allow("everyone");
        // Both sides land on moon 0, the host through its input and this client through Run.
        _host.Do("land 0");
        Run("land 0");
        Assert.True(Until(() => Access.State == ClientAccess.Allowed));
        // The client targets its own player; the effect runs on the host and has to come back here
        // to change drunkness.
        Pick("Blair");
        Go("Target player", "Drunk for 15 s");
        Assert.True(Until(() => Result == "They're drunk for 15 s."), "no reply: " + Result);
        Assert.True(Until(() => Me.drunkness >= 0.99f), "the fx didn't reach this PC");
        Assert.True(Until(() => _host.Output.Contains("DNC: Blair ran \"tgt\": They're drunk for 15 s.")));
        // The effect is listed here as running on the host, under the target's name.
        Assert.True(Until(() => DNC.MyActive().Any(a => a.onHost && a.text.StartsWith("Drunk (Blair)"))));

        // Backs out of the current submenu before opening Active.
        Key("backspace");
        Go("Active", "Drunk (Blair)");
        // Stopping an on-host effect goes through the host, whose reply names where it stopped.
        Assert.True(Until(() => Result == "Stopped (on the host)."), Result);
        Assert.True(Until(() => DNC.MyActive().Count == 0));
        Assert.True(Until(() => Me.drunkness < 0.95f), "the fx still runs here");
    }

    [Fact]
    public void Job29_InvisibleToThemHidesTheHostsPlayerHere()
    {
        // Slot 0 is the host's player on this PC.
        var alex = StartOfRound.Instance.allPlayerScripts[0];
        // Hidden only when every renderer, inactive ones included, is off and the movement audio
        // is muted.
        bool Hidden() => !alex.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled) && alex.movementAudio.mute;
        Assert.False(Hidden());
        // On the host: Me (the 14th root row) › Invisible to them: on (Me's 7th row), then off.
        foreach (var key in new[] { "ctrl+shift+backslash" }.Concat(Enumerable.Repeat("down", 13)).Append("enter")
                     .Concat(Enumerable.Repeat("down", 6)).Append("enter"))
            _host.Do("key " + key);
        Assert.True(Until(Hidden), "the host's player is still seen here");
        // A renderer the game switches back on is hidden again by the next sweep.
        alex.GetComponentsInChildren<Renderer>(true)[0].enabled = true;
        Assert.True(Until(Hidden), "a renderer switched back on stays seen here");
        Assert.True(Until(() => _host.Output.Contains("» The others can't see you now (body, held item, footsteps).")));
        // The row below Invisible to them turns it off, and the host's player shows again here.
        _host.Do("key down");
        _host.Do("key enter");
        Assert.True(Until(() => !Hidden()), "the host's player is still hidden here");
        // Entering the same row again, once already visible, only reports that.
        _host.Do("key enter");
        Assert.True(Until(() => _host.Output.Contains("» You weren't invisible to them.")));
    }

    // A host whose DNC never answers: its messages are dropped here, from a fresh join on.
    [Fact]
    public void ClientAccess_SilentHostIsNoHostDncThenOldHostDnc()
    {
        var nm = NetworkManager.Singleton;
        // Restarts this PC as a client, steps one frame so it connects, then drops the FX message
        // handler so the host's answers never arrive.
        nm.Shutdown();
        Assert.True(nm.StartClient());
        Frames.Step(Launcher.Session.Frame);
        nm.CustomMessagingManager.UnregisterNamedMessageHandler(Net.FxChannel);
        Assert.Equal(ClientAccess.Asking, Access.State);

        // 25 steps of 0.5 s give 12.5 s of silence, after which the state has moved from Asking to
        // NoHostDnc.
        for (int i = 0; i < 25; i++) Frames.Step(0.5f);
        Assert.Equal(ClientAccess.NoHostDnc, Access.State);
        Open();
        Assert.Equal("DNC is locked: the host doesn't have DNC. Only Settings work.", Rows[0]);
        // A call made while locked is refused locally with the reason matching the state.
        DNC.Invoke("skiphour", null, "Skip");
        Assert.Equal("DNC isn't allowed in this lobby (the host doesn't have DNC).", Result);

        Net.HostHasDnc = true;            // an old DNC says hello, never a verdict
        Frames.Step(0.5f);
        Assert.Equal(ClientAccess.Asking, Access.State);
        // Counted with the step above, 11 s pass after the hello with no verdict, and the state
        // settles on OldHostDnc.
        for (int i = 0; i < 21; i++) Frames.Step(0.5f);
        Assert.Equal(ClientAccess.OldHostDnc, Access.State);
        DNC.Invoke("skiphour", null, "Skip");
        Assert.Equal("DNC isn't allowed in this lobby (the host's DNC is older than 1.4.4).", Result);
    }
}

// Two PCs: this process is the host, the client (Blair) is another launcher process.
public sealed class IsolationAcrossPcs : Harness, IDisposable
{
    /// <summary>
    /// The client launcher process, owned by this fixture.
    /// </summary>
    readonly OtherPc _client;

    /// <summary>
    /// A free port so the client process can join this host.
    /// </summary>
    public IsolationAcrossPcs() : base(land: false, options: new Launcher.Options { Port = OtherPc.FreePort() })
    {
        // This PC lands first, then the client process is started and told to land.
        Run("land 0");
        _client = OtherPc.Client(S);
        _client.Do("land 0");
    }

    void IDisposable.Dispose() { Dispose(); _client.Dispose(); }

    [Fact]
    public void Job34_IsolationOnThePickedPlayersPc()
    {
        // The client's output reports the interior it landed in; the test waits for that before
        // acting.
        Assert.True(OtherPc.Until(S, () => _client.Output.Contains("interior Facility")), "the client didn't land");
        Pick("Blair");
        Go("Testing", "Isolation", "Add +25 isolation");
        // The isolation is applied on the picked player's PC, and the reply comes back over the
        // network, so it is polled.
        Assert.True(OtherPc.Until(S, () => Result.StartsWith("Isolation on Blair: +25, now level 25")), Result);
        Go("Status");
        Assert.True(OtherPc.Until(S, () => Result.StartsWith("Isolation status for Blair: level 2")), Result);
        Assert.StartsWith("Status: level 2", Rows.First(r => r.StartsWith("Status")));
        Assert.InRange(Isolation.Api.Level, 0f, 20f);                 // this PC's own wasn't touched
    }
}
