/*
 * Checks ModLink, which finds another mod's static API type by name and calls its bool-returning
 * methods. Fake API types stand in as that other mod. It also checks the run request DNC sends
 * over its named message channel, both through Net's own reader on the host and by reading the raw
 * bytes in the order IsolationMenu writes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DefinitelyNotCheats.Core;
using Unity.Netcode;
using Xunit;

namespace DefinitelyNotCheats.Tests.Network;

// Another mod's API as ModLink finds it by name.
public static class FakeApi
{
    /// <summary>
    /// ModLink reads this ApiVersion to decide whether the API is present. Yes, No and Boom give a
    /// success, a refusal and a throw.
    /// </summary>
    public const int ApiVersion = 2;
    public static bool Yes() => true;
    public static bool No() => false;
    public static bool Boom() => throw new InvalidOperationException("broken");
}

/// <summary>
/// With no ApiVersion, ModLink never treats this type as present.
/// </summary>
public static class FakeApiWithoutVersion
{
    public static bool Yes() => true;
}

// ModLink (the mod menus' door to other mods) and the run request on DNC's wire.
public class LinkAndWireTests : Harness
{
    /// <summary>
    /// The harness starts without landing on a moon.
    /// </summary>
    public LinkAndWireTests() : base(land: false) { }

    const string Fake = "DefinitelyNotCheats.Tests.Network.FakeApi";

    /// <summary>
    /// Without orNewer the version must match exactly. With it, any version at or above the wanted
    /// one will do. A missing ApiVersion or an unknown type means not present.
    /// </summary>
    [Theory]
    [InlineData(Fake, 2, false, true)]
    [InlineData(Fake, 1, false, false)]                  // exactly that version, or nothing
    [InlineData(Fake, 1, true, true)]                    // or newer
    [InlineData(Fake, 3, true, false)]
    [InlineData(Fake + "WithoutVersion", 0, true, false)]
    [InlineData("NoSuch.Api", 1, true, false)]
    public void ModLink_FindsTheApiByVersion(string type, int wanted, bool orNewer, bool present)
    {
        Assert.Equal(present, new ModLink(type, "Fake", wanted, orNewer).Present);
    }

    [Fact]
    public void ModLink_SaysWhyAndTurnsOffAfterThreeFailuresInARow()
    {
        // Do returns null on success and a message naming the method when it returns false. A
        // throw or a missing method gives a generic message, and a throw is logged with its
        // exception.
        var link = new ModLink(Fake, "Fake", 2, false);
        Assert.Null(link.Do("Yes"));
        Assert.Equal("Fake couldn't do that right now (No said no).", link.Do("No"));
        Assert.Equal("Fake couldn't do that (see the log).", link.Do("Boom"));
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.EndsWith("DNC: Fake Boom failed: InvalidOperationException: broken"));
        Assert.Equal("Fake couldn't do that (see the log).", link.Do("Missing"));
        Assert.Null(link.Do("Yes"));                                  // a success ends the run of failures
        // Two failures after the success, followed by Strings on a missing method, make three in a
        // row. Strings returns nothing, and the link turns itself off.
        link.Do("Boom");
        link.Do("Boom");
        Assert.True(link.Present);
        Assert.Empty(link.Strings("Missing"));
        Assert.False(link.Present);
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.EndsWith("Fake failed 3 times in a row; its menu is off until the game restarts"));
    }

    [Fact]
    public void RunRequest_NetWritesWhatIsolationWritesByHand()
    {
        // Net's own reader on the host: the action and its arguments arrive whole.
        Net.SendRun("nosuch", null);
        // The host answers an unknown action with a reply naming it, and an ActReply's "text"
        // becomes the result line.
        Wait(0.05f);
        Assert.Equal("The host's DNC doesn't know \"nosuch\" (a different version?).", Result);
        Net.SendRun(IsolationMenu.ActReply, new Dictionary<string, string> { ["rq"] = "0", ["text"] = "a=b; c|d" });
        Wait(0.05f);
        Assert.Equal("a=b; c|d", Result);

        // Read as IsolationMenu writes it: [byte ReqApply][int id][string action][string args].
        var got = new List<object>();
        // This handler on the request channel reads kind, id, action and args in order, then
        // records whether the whole message was consumed.
        NetworkManager.Singleton.CustomMessagingManager.RegisterNamedMessageHandler(Net.ReqChannel, (sender, r) =>
        {
            r.ReadValueSafe(out byte kind);
            r.ReadValueSafe(out int id);
            r.ReadValueSafe(out string action);
            r.ReadValueSafe(out string args);
            got.AddRange(new object[] { kind, id, action, Args.Decode(args), r.Position == r.Length });
        });
        // SendRun returns the request id, which must come back as the message's id, with the
        // arguments decoding to the same pairs.
        int sent = Net.SendRun("spawn", new Dictionary<string, string> { ["enemy"] = "Bracken", ["n"] = "2" });
        Wait(0.05f);
        Assert.Equal(new object[] { DNC.ReqApply, sent, "spawn" }, got.Take(3));
        Assert.Equal(new Dictionary<string, string> { ["enemy"] = "Bracken", ["n"] = "2" }, (Dictionary<string, string>)got[3]);
        Assert.True((bool)got[4]);
    }
}
