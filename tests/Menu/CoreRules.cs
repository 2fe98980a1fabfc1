/*
 * Checks the engine-free core under the menu: how argument dictionaries become strings and back,
 * how the Again history keeps and drops entries, how the Navigator moves through a tree of nodes,
 * and how the EffectRegistry stops, expires and lists effects. The Navigator tests share one tree
 * built by Tree(). That tree reads the _volume and _rootRows fields through closures, so changing
 * a field shows up the next time a list is rebuilt. xUnit makes a new CoreRules instance for every
 * test, so each test starts with volume 0 and one extra root row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DefinitelyNotCheats.Core;
using static DefinitelyNotCheats.Core.MenuKey;
using Xunit;

namespace DefinitelyNotCheats.Tests.Menu;

// The engine-free rules under the menu: argument strings, the Again history, navigation, effects.
public class CoreRules
{
    /// <summary>
    /// Renders a dictionary as ordinal-sorted "key:value" pairs joined by '|', so assertions don't
    /// depend on insertion order. A null value concatenates as nothing, so it prints the same as an
    /// empty one.
    /// </summary>
    static string Show(Dictionary<string, string> d) =>
        string.Join("|", d.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + ":" + kv.Value));

    // ---- Args ----

    [Fact]
    public void Args_EncodeSortsAndEscapesSoDecodeGivesItBack()
    {
        // Keys and values hold '=', ';' and '\', the three characters Encode must escape, plus a
        // null value and an empty key.
        var d = new Dictionary<string, string> { ["z"] = "x=y;z\\", ["a;b=\\"] = null, [""] = "" };
        var s = Args.Encode(d);
        // Encoding the same pairs in reverse order must give the same string, which shows Encode
        // sorts by key before joining.
        Assert.Equal(s, Args.Encode(d.Reverse().ToDictionary(kv => kv.Key, kv => kv.Value)));
        // Traced: the empty key sorts first and gives "="; "a;b=\" with its null value gives
        // "a\;b\=\\="; "z" gives "z=x\=y\;z\\". The pairs are joined by ';'.
        Assert.Equal("=;a\\;b\\=\\\\=;z=x\\=y\\;z\\\\", s);
        // Decoding restores every key and value, but the null value comes back as an empty string.
        Assert.Equal(":|a;b=\\:|z:x=y;z\\", Show(Args.Decode(s)));
        // A null dictionary encodes to the empty string rather than failing.
        Assert.Equal("", Args.Encode(null));
    }

    /// <summary>
    /// Each row's comment states the decode rule it pins. The expected text uses Show's
    /// "key:value|..." form.
    /// </summary>
    [Theory]
    [InlineData("a=1;b", "a:1|b:")]             // a key without '=' has an empty value
    [InlineData("a=1=2;", "a:1=2")]             // later '=' belong to the value; a trailing ';' adds nothing
    [InlineData("a=1;a=2", "a:2")]              // the last of a duplicate key wins
    [InlineData("a\\;b=c\\", "a;b:c\\")]        // an escaped ';' is text; a trailing lone '\' is kept
    public void Args_DecodeRules(string s, string expected) => Assert.Equal(expected, Show(Args.Decode(s)));

    // ---- History ----

    [Fact]
    public void History_ARepeatMovesToTheFrontWhateverItsPathAndOldestFallOff()
    {
        // With a depth of 2, pushing "a" again with the same arguments moves it to the front and
        // takes the new path, and the list still holds only two entries.
        var h = new History { Max = 2 };
        h.Push("a", "x=1", "A");
        h.Push("b", "", "B");
        h.Push("a", "x=1", "A again");
        Assert.Equal(new[] { "A again", "B" }, h.Items.Select(e => e.Path));
        h.Push("a", "x=2", "A2");                  // other arguments: another entry
        Assert.Equal(new[] { "x=2", "x=1" }, h.Items.Select(e => e.Args));
        // Last is the newest entry, the first one in Items.
        Assert.Equal("A2", h.Last.Path);
    }

    /// <summary>
    /// Max is clamped to 1..20: 0 keeps one entry and 50 keeps twenty. After 25 distinct pushes,
    /// the newest, a24, is always among the kept entries.
    /// </summary>
    [Theory]
    [InlineData(0, 1)]
    [InlineData(50, 20)]
    public void History_DepthIsHeldTo1To20(int max, int kept)
    {
        var h = new History { Max = max };
        for (var i = 0; i < 25; i++) h.Push("a" + i, "", "");
        Assert.Equal(kept, h.Items.Count);
        Assert.Equal("a24", h.Last.ActionId);
    }

    // ---- Navigator ----

    int _volume;
    /// <summary>
    /// These rows are appended after the fixed root rows. One test clears the list so that a
    /// rebuilt root loses its last row.
    /// </summary>
    List<string> _rootRows = new List<string> { "Extra" };

    /// <summary>
    /// The root rows in order are Volume, Group, Sorted, One order, Broken and Extra (cursor 0..5).
    /// Volume throws when a change would take it above 1. Off is disabled with a reason, and Throws
    /// is disabled because its check throws. Pick is a choice with "k" defaulting to "picked".
    /// Broken's list builder throws.
    /// </summary>
    Navigator Tree() => new Navigator(Node.Group("root", () => new List<Node>
    {
        Node.Value("Volume", () => _volume.ToString(), d => { if (_volume + d > 1) throw new Exception("top"); _volume += d; }),
        Node.Group("Group", () => new List<Node>
        {
            Node.Act("Fire", "fire", null, "row", "1"),
            Node.Act("Off", "off", () => "not now"),
            Node.Act("Throws", "bad", () => throw new Exception("x")),
            Node.Choice("Pick", "k", "picked", () => new List<Node>
            {
                Node.Act("Own", "go", null, "k", "own"),
                new Node { Label = "Extra", ActionId = "go", ArgKey = "k", ArgValue = "own", Extra = new Dictionary<string, string> { ["k"] = "extra" } },
                Node.Act("Inherits", "go"),
            }),
        }),
        Node.Sorted("Sorted", new[] { "A–Z", "Z–A" }, i => (i == 0 ? new[] { "a", "b", "c" } : new[] { "c", "b", "a" }).Select(x => Node.Act(x, "s")).ToList()),
        Node.Sorted("One order", new[] { "only" }, i => new List<Node> { Node.Act("x", "x") }),
        Node.Group("Broken", () => throw new Exception("boom")),
    }.Concat(_rootRows.Select(r => Node.Act(r, "r"))).ToList()));

    /// <summary>
    /// Presses each key and asserts it fired nothing. Keys that should fire are pressed directly so
    /// the returned Invoke can be inspected.
    /// </summary>
    static void Press(Navigator n, params MenuKey[] keys) { foreach (var k in keys) Assert.Null(n.Press(k)); }

    [Fact]
    public void Navigator_UpDownWrapAndBackStopsAtTheRoot()
    {
        // Up from Volume wraps to the last row, Extra, and Down wraps back. Then Down reaches
        // Group, and Left and Back at the root change nothing, leaving depth 1 and cursor 1.
        var n = Tree();
        Press(n, Up);
        Assert.Equal("Extra", n.Current.Text);
        Press(n, Down);
        Assert.Equal("Volume", n.Current.Text);
        Press(n, Down, Left, Back);
        Assert.Equal((1, 1), (n.Depth, n.Cursor));
    }

    [Fact]
    public void Navigator_RightOpensGroupsButOnlyEnterFiresWithTheCollectedArguments()
    {
        // Right opens Group, but Right on the Fire action does nothing. Only Enter fires it, and
        // the Invoke's path joins the labels with " › ".
        var n = Tree();
        Press(n, Down, Right, Right);
        Assert.Equal(("Group", "Fire"), (n.PathText(), n.Current.Text));
        var fire = n.Press(Enter);
        Assert.Equal(("fire", "row:1", "Group › Fire"), (fire.ActionId, Show(fire.Args), fire.Path));
        // Up from Fire wraps to Pick, and Enter opens the choice.
        Press(n, Up, Enter);
        Assert.Equal("Group › Pick", n.PathText());
        // Own supplies its own k=own. On the next row, Extra's dictionary overrides its ArgValue
        // and gives k=extra.
        Assert.Equal("k:own", Show(n.Press(Enter).Args));
        Press(n, Down);
        Assert.Equal("k:extra", Show(n.Press(Enter).Args));
        Press(n, Down);
        // A row with no argument of its own inherits the choice's default k=picked.
        var inherited = n.Press(Enter);
        Assert.Equal(("k:picked", "Group › Pick › Inherits"), (Show(inherited.Args), inherited.Path));
        // Left on a non-value row and then Back each go up a level. Enter reopens Group with its
        // cursor still on Pick.
        Press(n, Left, Back, Enter);
        Assert.Equal(("Group", "Pick"), (n.PathText(), n.Current.Text));   // the cursor is kept per group
    }

    [Fact]
    public void Navigator_DisabledRowsNeitherOpenNorFire()
    {
        var n = Tree();
        // Peek returns the Invoke that Enter would fire without firing it.
        Press(n, Down, Enter);
        Assert.True(n.OnRunnableAction);
        Assert.Equal("fire", n.Peek().ActionId);
        Assert.Equal("Fire", n.Current.Text);
        // A disabled reason and a throwing Disabled check both make a row unrunnable. Enter on
        // either leaves the navigator inside Group at depth 2.
        foreach (var row in new[] { "Off", "Throws" })
        {
            Press(n, Down);
            Assert.Equal(row, n.Current.Text);
            Assert.False(n.OnRunnableAction);
            Assert.Null(n.Peek());
            Press(n, Enter);
        }
        Assert.Equal(2, n.Depth);
    }

    [Fact]
    public void Navigator_ValueRowsChangeWithLeftAndRightNotEnter()
    {
        var n = Tree();
        // Right sets volume to 1. The second Right throws "top", and Press swallows it, returning
        // null. Left takes volume to 0, Right back to 1, and Enter on a value row does nothing:
        // volume 1, depth 1.
        Press(n, Right, Right, Left, Right, Enter);   // the second Right throws
        Assert.Equal((1, 1), (_volume, n.Depth));
    }

    [Fact]
    public void Navigator_DeleteReordersKeepingTheCursorOnItsRowAndRemembersTheOrder()
    {
        var n = Tree();
        // Down, Down, Enter opens Sorted in its first order, A–Z, with the cursor on "a".
        Press(n, Down, Down, Enter);
        Assert.Equal(("A–Z", "a"), (n.SortName, n.Current.Text));
        // The Sort key switches to Z–A (c, b, a), and the cursor follows "a" to index 2 instead of
        // staying at index 0.
        Press(n, Sort);
        Assert.Equal(("Z–A", "a", 2), (n.SortName, n.Current.Text, n.Cursor));
        // Leaving and reopening keeps Z–A, so the chosen order is remembered per list.
        Press(n, Back, Enter);
        Assert.Equal(("Z–A", "a"), (n.SortName, n.Current.Text));
        Press(n, Back, Down, Enter, Sort);
        Assert.Null(n.SortName);                   // a single order is none
        Assert.Equal("x", n.Current.Text);
    }

    [Fact]
    public void Navigator_FailingListShowsWhyAndATempPageGoesBackToARebuiltList()
    {
        var n = Tree();
        // Up twice from Volume wraps to Extra and then to Broken. Enter runs its throwing builder,
        // which yields one disabled row carrying the exception message.
        Press(n, Up, Up, Enter);
        Assert.Equal("(couldn't build list: boom)", n.Current.Text);
        Assert.NotNull(n.Current.Disabled());
        // Back returns to the root with the cursor on Broken (4), and Down moves it to Extra (5).
        Press(n, Back, Down);
        Assert.Equal("Extra", n.Current.Text);
        // A temporary page is pushed on top and shows its own label in the path.
        n.PushTemp("When…", new List<Node> { Node.Local("Now", () => { }) });
        Assert.Equal(("When…", "Now"), (n.PathText(), n.Current.Text));
        // With _rootRows emptied, Pop rebuilds the root with only five rows. The old cursor 5 is
        // out of range and lands on the last row, Broken.
        _rootRows.Clear();
        n.Pop();
        Assert.Equal((1, "Broken"), (n.Depth, n.Current.Text));   // the row went: the cursor stays in the list
    }

    // ---- EffectRegistry ----

    [Fact]
    public void Effects_StopAndStopKindTouchOnlyTheOwnersAndUndoOnce()
    {
        // Records the label of each Undo in the order the Undo runs.
        var undone = new List<string>();
        var r = new EffectRegistry();
        // Add returns the registered effect with its Id set. Ids count from 1 in add order: mine
        // 1, theirs 2, mine 2 3, other kind 4.
        Effect Add(ulong owner, string kind, string label) => r.Add(new Effect { Owner = owner, Kind = kind, Label = label, Undo = () => undone.Add(label) });
        var mine = Add(1, "k", "mine");
        Add(2, "k", "theirs");
        // Stopping someone else's effect fails. The owner's stop runs Undo and succeeds, and a
        // second stop fails because the effect is already gone.
        Assert.False(r.Stop(mine.Id, 2));
        Assert.True(r.Stop(mine.Id, 1));
        Assert.False(r.Stop(mine.Id, 1));
        Add(1, "k", "mine 2");
        Add(1, "j", "other kind");
        // Only owner 1's kind-"k" effects are stopped. "mine" is already gone, so the count is 1
        // ("mine 2"), and "theirs" and "other kind" survive.
        Assert.Equal(1, r.StopKind("k", 1));
        Assert.Equal(new[] { "mine", "mine 2" }, undone);
        Assert.Equal(new[] { (2, "theirs"), (4, "other kind") }, r.All.Select(e => (e.Id, e.Label)));
    }

    [Fact]
    public void Effects_TakeoffStopsAllButTheKeptOnesAndCountsDownTheirTakeoffs()
    {
        var r = new EffectRegistry();
        // KeepTakeoffs 0 ends at the first takeoff, 1 survives one takeoff and ends at the next,
        // and -1 is never ended. That gives counts 1, 1 and 0.
        foreach (var keep in new[] { 0, 1, -1 }) r.Add(new Effect { Label = "keep " + keep, KeepTakeoffs = keep });
        Assert.Equal(new[] { 1, 1, 0 }, new[] { r.StopAllExceptKept(), r.StopAllExceptKept(), r.StopAllExceptKept() });
        Assert.Equal("keep -1", r.All.Single().Label);
    }

    [Fact]
    public void Effects_UpdateEndsTimedOnesOnceAndDropsFinishedOnes()
    {
        var log = new List<string>();
        var r = new EffectRegistry { OnError = m => log.Add(m) };
        // This effect ends at time 5 by running both Undo and OnExpire. The next one has
        // UndoOnExpire false, so at time 5 only its OnExpire runs.
        r.Add(new Effect { Label = "timed", EndTime = 5, Undo = () => log.Add("undo"), OnExpire = () => log.Add("expired") });
        r.Add(new Effect { Label = "scheduled", EndTime = 5, UndoOnExpire = false, Undo = () => log.Add("never"), OnExpire = () => log.Add("ran") });
        var done = r.Add(new Effect { Label = "done", Undo = () => log.Add("never") });
        // "done" finishes through its own Tick rather than an EndTime. Its Undo is never logged,
        // so a finished effect is dropped without being undone.
        done.Tick = now => done.Done = now >= 5;
        r.Add(new Effect { Label = "bad", Tick = now => throw new Exception("tick") });
        r.Add(new Effect { Label = "waiting", EndTime = Effect.Waiting });
        // Traced: at 4.9 only bad's Tick throws and is logged as "bad: tick". At 5 the scheduled
        // effect runs OnExpire, then the timed one undoes and expires, and "done" is dropped. At
        // 100 nothing further is logged.
        r.Update(4.9f);
        r.Update(5f);
        r.Update(100f);
        Assert.Equal(new[] { "bad: tick", "ran", "undo", "expired" }, log);
        // The throwing effect stays registered and is reported only once over three updates. An
        // effect with EndTime Waiting never expires.
        Assert.Equal(new[] { "bad", "waiting" }, r.All.Select(e => e.Label));
    }

    [Fact]
    public void Effects_ViewsAreTheOwnersNewestFirstWithTimeLeft()
    {
        var r = new EffectRegistry();
        // Views(1, 7f) lists only owner 1's effects, newest first. Traced: C has no end, so it
        // shows "until undone" with +∞ remaining. B is Waiting and shows its WaitingText with -∞.
        // A ends at 10.2, leaving 3.2 s, which shows rounded up as "4 s" with its target in
        // parentheses.
        r.Add(new Effect { Owner = 1, Label = "A", Target = "Blair", EndTime = 10.2f });
        r.Add(new Effect { Owner = 2, Label = "not mine" });
        r.Add(new Effect { Owner = 1, Label = "B", EndTime = Effect.Waiting, WaitingText = "waiting: x" });
        r.Add(new Effect { Owner = 1, Label = "C" });
        var views = r.Views(1, 7f);
        Assert.Equal(new[] { "C, until undone", "B, waiting: x", "A (Blair), 4 s left" }, views.Select(v => v.Text));
        Assert.Equal(new[] { float.PositiveInfinity, float.NegativeInfinity, 3.2f }, views.Select(v => (float)Math.Round(v.Remaining, 3)));
    }

    [Fact]
    public void Effects_AThrowingUndoIsReportedAndTheRestStillEnd()
    {
        var log = new List<string>();
        var r = new EffectRegistry { OnError = m => log.Add(m) };
        r.Add(new Effect { Label = "A", Undo = () => log.Add("A") });
        r.Add(new Effect { Label = "B", Undo = () => throw new Exception("boom") });
        r.Add(new Effect { Label = "C", Undo = () => log.Add("C") });
        // StopAll walks newest first: C undoes, B's throwing Undo is reported as "undo B: boom",
        // and A still undoes. The count of 3 includes B, and the registry ends empty.
        Assert.Equal(3, r.StopAll());
        Assert.Equal(new[] { "C", "undo B: boom", "A" }, log);
        Assert.Empty(r.All);
    }
}
