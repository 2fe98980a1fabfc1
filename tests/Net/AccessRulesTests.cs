/*
 * Checks the access rules without a game: parsing the AllowedUsers text into a list, deciding who
 * may use DNC and which refusal reason is sent, the SteamID range, the byte format of the query
 * and verdict messages, and the limiter that keeps the host's refusal log short.
 */
using Xunit;

namespace DefinitelyNotCheats.Tests.Network;

// The rules under job 38: who may use DNC, its messages, and the host's refusal log.
public class AccessRulesTests
{
    /// <summary>
    /// Describe summarises the parsed list, and Warnings counts the problems found. The last row
    /// has five: a leading sign, a value below the range, a value above it, a word, and the list
    /// ending up empty.
    /// </summary>
    [Theory]
    [InlineData("host", "only the host", 0)]
    [InlineData(" EVERYONE ", "everyone", 0)]
    [InlineData("  ", "only the host", 1)]                                                       // empty: said once
    [InlineData("76561198000000002, 76561198000000003;\r\n76561198000000002", "the host + 2 SteamIDs", 0)]
    [InlineData("host\t76561198000000002", "the host + 1 SteamID", 0)]                          // "host" in a list: skipped
    [InlineData("76561198000000002 everyone", "the host + 1 SteamID", 1)]                      // can't mix
    [InlineData("+76561198000000002 76561197960265728 76561202255233024 abc", "only the host", 5)] // sign, below, above, word, none left
    public void Parse_ReadsKeywordsAndSteamIdLists(string raw, string describe, int warnings)
    {
        var list = AccessRules.Parse(raw);
        Assert.Equal(describe, list.Describe());
        Assert.Equal(warnings, list.Warnings.Count);
    }

    /// <summary>
    /// Arguments: raw config text (null means no list), the asker's SteamID, the host's SteamID,
    /// and whether the asker is the host. The reason is checked only for refusals.
    /// </summary>
    [Theory]
    [InlineData("host", 76561198000000002UL, 0UL, true, true, AccessProto.ReasonNone)]                     // the host itself
    [InlineData(null, 76561198000000002UL, 0UL, false, false, AccessProto.ReasonHostOnly)]
    [InlineData("host", 76561198000000002UL, 76561198000000001UL, false, false, AccessProto.ReasonHostOnly)]
    [InlineData("host", 0UL, 0UL, false, false, AccessProto.ReasonHostOnly)]            // host-only comes before "no SteamID"
    [InlineData("host", 76561198000000001UL, 76561198000000001UL, false, true, AccessProto.ReasonNone)]      // the host's own SteamID
    [InlineData("everyone", 0UL, 0UL, false, true, AccessProto.ReasonNone)]                                  // even one not seen yet
    [InlineData("76561198000000002", 76561198000000002UL, 0UL, false, true, AccessProto.ReasonNone)]
    [InlineData("76561198000000002", 76561198000000003UL, 0UL, false, false, AccessProto.ReasonNotOnList)]
    [InlineData("76561198000000002", 0UL, 0UL, false, false, AccessProto.ReasonNoSteamId)]
    public void Decide_AndTheReasonSent(string raw, ulong steam, ulong hostSteam, bool isHost, bool allowed, byte reason)
    {
        // A null list stands for no parsed config. It refuses a non-host with the host-only
        // reason.
        var list = raw == null ? null : AccessRules.Parse(raw);
        Assert.Equal(allowed, AccessRules.Decide(list, steam, hostSteam, isHost));
        if (!allowed) Assert.Equal(reason, AccessRules.Reason(list, steam));
    }

    [Fact]
    public void SteamIdRange_IsInclusive()
    {
        // Both ends of the range are accepted and one past either end is refused.
        Assert.True(AccessRules.IsPlausibleSteamId(AccessRules.SteamId64Min));
        Assert.True(AccessRules.IsPlausibleSteamId(AccessRules.SteamId64Max));
        Assert.False(AccessRules.IsPlausibleSteamId(AccessRules.SteamId64Min - 1));
        Assert.False(AccessRules.IsPlausibleSteamId(AccessRules.SteamId64Max + 1));
    }

    [Fact]
    public void Proto_RoundTripsAndRefusesOtherOpsAndOldVersions()
    {
        // The query is two bytes, an op byte and a version. Any version of 1 or more is accepted,
        // while version 0, another op or a short message is refused.
        Assert.True(AccessProto.DecodeQuery(AccessProto.EncodeQuery()));
        Assert.True(AccessProto.DecodeQuery(new byte[] { 6, 2 }));                          // a newer asker
        Assert.False(AccessProto.DecodeQuery(new byte[] { 6, 0 }));
        Assert.False(AccessProto.DecodeQuery(new byte[] { 2, 1 }));
        Assert.False(AccessProto.DecodeQuery(new byte[] { 6 }));

        Assert.True(AccessProto.DecodeVerdict(AccessProto.EncodeVerdict(false, AccessProto.ReasonNotOnList), out var ok, out var why));
        Assert.False(ok);
        Assert.Equal(AccessProto.ReasonNotOnList, why);
        // An allowed verdict is written with reason 0 even when a reason is passed, and decoding
        // an allowed verdict ignores the reason byte.
        Assert.Equal(new byte[] { 6, 1, 1, 0 }, AccessProto.EncodeVerdict(true, AccessProto.ReasonHostOnly));
        Assert.True(AccessProto.DecodeVerdict(new byte[] { 6, 1, 1, 3 }, out ok, out why));     // allowed never carries a reason
        Assert.True(ok);
        Assert.Equal(AccessProto.ReasonNone, why);
        // A three-byte verdict decodes with no reason. A wrong op or version 0 is refused, and an
        // unknown reason code has empty text.
        Assert.True(AccessProto.DecodeVerdict(new byte[] { 6, 1, 0 }, out ok, out why));        // three bytes will do
        Assert.Equal(AccessProto.ReasonNone, why);
        Assert.False(AccessProto.DecodeVerdict(new byte[] { 5, 1, 1, 0 }, out _, out _));
        Assert.False(AccessProto.DecodeVerdict(new byte[] { 6, 0, 1, 0 }, out _, out _));
        Assert.Equal("", AccessProto.ReasonText(200));
    }

    [Fact]
    public void LogLimiter_OncePerKeyAndTwentyAWindow()
    {
        // Traced: "1|a" is allowed at 0 and refused at 14.9. At 15 both "1|b" and "1|a" pass, and
        // before reports the one line suppressed since the last allowed one, across keys, then
        // resets to 0.
        var l = new LogLimiter();
        Assert.True(l.Allow("1|a", 0f, out var before));
        Assert.False(l.Allow("1|a", 14.9f, out _));
        Assert.True(l.Allow("1|b", 15f, out before));
        Assert.Equal(1, before);                                 // counted across keys
        Assert.True(l.Allow("1|a", 15f, out before));
        Assert.Equal(0, before);

        // With 17 more lines there are 20 allowed in the window that opened at 0. "late" is
        // refused at 59.9 and allowed at 60 with one suppressed line reported. Reset clears the
        // state.
        for (int i = 0; i < 17; i++) Assert.True(l.Allow("k" + i, 20f, out _));
        Assert.False(l.Allow("late", 59.9f, out _));             // 20 in the window that opened at 0
        Assert.True(l.Allow("late", 60f, out before));
        Assert.Equal(1, before);

        l.Reset();
        Assert.True(l.Allow("late", 61f, out _));
    }
}
