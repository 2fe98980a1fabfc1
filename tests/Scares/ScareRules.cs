/*
 * Checks the rules under the scare actions without full menu runs: how Where turns a place name
 * into a spot near the target (distance band, height, whether they can see it, facing) and refuses
 * impossible ones; how EnemyCatalog sorts enemies into vanilla, modded and variants, orders its
 * lists and keeps recent spawns; how SoundCatalog picks clips; what spawn removal takes; and how
 * WorldFx writes and reads vectors as text. Place puts slot 0 inside or outside and makes it the
 * target, so Me is both the target and the viewer in most cases.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;
using BepLogger = BepInEx.Logging.Logger;

namespace DefinitelyNotCheats.Tests.Scares;

public class ScareRules : ScareHarness
{
    /// <summary>
    /// Inside uses the same room spot as AlexInside, outside a point out in the open; either way
    /// slot 0 becomes the target.
    /// </summary>
    void Place(bool inside)
    {
        if (inside) { Run("inside 0"); Run("move 0 30 -200 330"); }
        else Run("move 0 0 0 30");
        DNC.TargetId = 0;
    }

    // seen: 1 in their view, 0 out of it, -1 either.
    [Theory]
    [InlineData("behind", true, 8f, 15f, 0)]
    [InlineData("behind", false, 8f, 15f, 0)]
    [InlineData("near", true, 3f, 10.5f, -1)]
    [InlineData("nextroom", true, 12f, 25f, 0)]
    [InlineData("nextroom", false, 12f, 25f, 0)]
    [InlineData("outside", false, 12f, 40f, 0)]
    [InlineData("vent", true, 0f, 15f, -1)]
    [InlineData("ahead", true, 6f, 12f, 1)]
    [InlineData("me", true, 1.5f, 1.5f, 1)]
    public void Where_PutsEachPlaceOnTheirSideFacingThem(string where, bool inside, float min, float max, int seen)
    {
        Place(inside);
        Assert.Null(Where.Disabled(where));
        var spot = Where.Resolve(where, Me, Me);
        Assert.True(spot.Ok, spot.Error);
        var pos = Me.transform.position;
        // Distance is measured flat, with the spot lifted to the player's height; "me" must be
        // exactly 1.5 m.
        Assert.InRange(Vector3.Distance(new Vector3(spot.Pos.x, pos.y, spot.Pos.z), pos), min - 0.01f, max + 0.01f);
        Assert.InRange(spot.Pos.y - pos.y, -3f, 3f);
        if (seen >= 0) Assert.Equal(seen == 1, Where.CanSee(Me, spot.Pos));
        var facing = Quaternion.Euler(0f, spot.YRot, 0f) * Vector3.forward;
        // Forward turned by YRot must point towards the player, so a positive dot means the spot
        // faces them.
        Assert.True(Vector3.Dot(facing, pos - spot.Pos) > 0f);
    }

    [Theory]
    [InlineData("vent", "out", "they're outside", "they're outside")]
    [InlineData("outside", "in", "they're inside", "they're inside")]
    [InlineData("somewhere", "in", null, "unknown place")]
    [InlineData("behind", "nobody", "pick a target", "no target")]
    public void Where_RefusesWhatCannotBe(string where, string side, string greyed, string error)
    {
        Place(side == "in");
        // An ID no player has, so there is no target.
        if (side == "nobody") DNC.TargetId = ulong.MaxValue;
        // Disabled gives the greyed-out reason or null; an unknown place is not greyed yet still
        // fails to resolve.
        Assert.Equal(greyed, Where.Disabled(where));
        var spot = Where.Resolve(where, Game.Target, Me);
        Assert.False(spot.Ok);
        Assert.Equal(error, spot.Error);
    }

    [Theory]
    [InlineData(5f, 0f, true)]
    [InlineData(-5f, 0f, false)]
    [InlineData(0f, 5f, false)]
    [InlineData(15f, 0f, false)]
    public void Where_CanSeeOnlyInFrontAndNotThroughWalls(float ahead, float side, bool seen)
    {
        Place(true);
        // 5 m straight ahead is seen; 5 m behind, 5 m to the side and 15 m ahead are not.
        var p = Me.transform.position + Me.transform.forward * ahead + Me.transform.right * side;
        Assert.Equal(seen, Where.CanSee(Me, p));
    }

    [Fact]
    public void EnemyCatalog_TellsVanillaModdedAndVariantsByAssembly()
    {
        var bracken = StartOfRound.Instance.levels[0].Enemies.First(s => s.enemyType.enemyName == "Bracken").enemyType;
        var red = ScriptableObject.CreateInstance<EnemyType>();
        red.enemyName = "Bracken_Red";
        // The variant shares Bracken's prefab; its listing under Variants (vanilla AI) is asserted
        // below.
        red.enemyPrefab = bracken.enemyPrefab;
        EnemyCatalog.All = new List<EnemyEntry>();
        Assert.Same(bracken, EnemyCatalog.Vanilla("FlowermanAI").Type);
        Assert.Equal(("Vanilla", "Bracken"), (EnemyCatalog.Find("Bracken").Mod, EnemyCatalog.Find("Bracken").Display));
        Assert.Equal(("OtherMods", "Lurker"), (EnemyCatalog.Find("Lurker").Mod, EnemyCatalog.Find("Lurker").Display));
        // Display turns the underscore in Bracken_Red into a space.
        Assert.Equal(("Variants (vanilla AI)", "Bracken Red"), (EnemyCatalog.Find("Bracken_Red").Mod, EnemyCatalog.Find("Bracken_Red").Display));
        Go("Spawn enemy", "Modded");
        Assert.Equal(new[] { "OtherMods (1) ›", "Variants (vanilla AI) (1) ›" }, Rows.Where(r => r.Contains(") ›")));
    }

    [Theory]
    [InlineData("Inside", 0, "Bracken,Ghost girl,Nutcracker,Coil-head,Jester,Thumper,Masked  (not loaded)")]
    [InlineData("Inside", 1, "Bracken,Coil-head,Ghost girl,Jester,Nutcracker,Thumper,Masked  (not loaded)")]
    [InlineData("Inside", 2, "Bracken,Jester,Thumper,Ghost girl,Nutcracker,Coil-head,Masked  (not loaded)")]
    [InlineData("All", 3, "Bracken,Coil-head,Ghost girl,Jester,Lurker,Nutcracker,Thumper,Eyeless dog,Forest keeper,Circuit bees,Manticoil")]
    public void EnemyCatalog_ListOrders(string list, int deletes, string order)
    {
        Pick("Alex");
        Go("Spawn enemy", list);
        for (int i = 0; i < deletes; i++) Key("delete");
        // Trailing arrows are trimmed, and rows starting "der" or containing "move" are dropped,
        // leaving only enemy rows.
        var rows = Rows.Select(r => r.TrimEnd(' ', '›')).Where(r => !r.StartsWith("der") && !r.Contains("move"));
        // Only the leading rows are compared, as many as the expected order names.
        Assert.Equal(order.Split(','), rows.Take(order.Split(',').Length));
    }

    [Fact]
    public void EnemyCatalog_RecentKeepsEightNewestAndRepeatsOnlyWhereTheyLive()
    {
        // Ten notes with "a" twice: "a" moves to the front, eight are kept and "b", the oldest,
        // drops off.
        foreach (var k in "a b c d e f g h i a".Split()) EnemyCatalog.NoteSpawned(k);
        Assert.Equal("a i h g f e d c".Split(), EnemyCatalog.Recent);
        Pick("Alex");
        Go("Spawn enemy", "Inside", "Bracken", "At me", "1", "Normal");
        // Flies to moon 1 after the Bracken spawn; ctrl+shift+enter repeats it, which is refused
        // there.
        Run("takeoff"); Wait(6f); Run("land 1");
        Key("ctrl+shift+enter");
        Assert.Equal("Not repeating: Bracken isn't on this moon.", Result);
    }

    [Theory]
    [InlineData("FlowermanAI", "\"Found you\" growl", "Growl1")]
    public void SoundCatalog_NamedSoundsTakeThePreferredClip(string ai, string label, string clip)
    {
        Assert.Equal(clip, SoundCatalog.NamedFor(ai).Single(s => s.Label == label).Clip.name);
    }

    [Fact]
    public void SoundCatalog_AllClipsShortestFirstAndWorldSoundsFound()
    {
        Pick("Alex");
        Go("Scare effects", "Sound", "Ghost girl", "All clips (4)");
        // Two Delete presses switch the clip list to shortest first.
        Key("delete"); Key("delete");
        Assert.Equal(new[] { "giggleSFX/Giggle2", "giggleSFX/Giggle1", "skipWalkSFX/SkipWalk", "breathingSFX/Breathing" },
            Rows.Where(r => r.Contains("SFX/")).Select(r => r.TrimEnd(' ', '›')));
        Assert.All(SoundCatalog.World(), s => Assert.NotNull(s.Clip));
        Assert.Equal("Door knock", SoundCatalog.World()[2].Label);
    }

    [Fact]
    public void Sound_MusicBoxIsCutAtFiveSeconds()
    {
        AlexInside();
        Go("Scare effects", "Sound", "Jester", "Music box winding (5 s)", "Near them");
        var box = Source("PopGoesTheWeasel");
        Wait(5f);
        // The music box is still there at 5 s and gone by 5.4 s.
        Assert.True(box != null);
        Wait(0.4f);
        Assert.True(box == null);
    }

    [Fact]
    public void Combos_HuntedRefusesThemOutside()
    {
        Pick("Alex");
        Go("Combos", "Hunted (can kill)");
        // The player was never placed inside, so the combo is refused and nothing starts.
        Assert.Equal("They're outside.", Result);
        Assert.False(DNC.LocalFx.HasKind("combo"));
    }

    [Fact]
    public void Spawns_RemoveTakesOnlyTheKindAskedAndLeavesHeldItems()
    {
        Pick("Alex");
        Go("Spawn enemy", "Remove my spawns", "Everything I spawned");
        // Before any spawn, removal says there is nothing to remove.
        Assert.Equal("You haven't spawned anything this round.", Result);
        Root(); Go("Hazards", "Spawn", "Landmine", "At me");
        var mine = Object.FindObjectsOfType<Landmine>().OrderBy(m => From(m.transform.position)).First();
        Root(); Go("Items", "Spawn item at me", "Tools", "Shovel");
        var shovel = Object.FindObjectsOfType<GrabbableObject>().Single(g => g.itemProperties.itemName == "Shovel");
        // The shovel is held, so removing everything leaves it and says so.
        Me.GrabObject(shovel);
        Root(); Go("Spawn enemy", "Remove my spawns", "Enemies");
        Assert.Equal("Nothing of yours to remove there.", Result);
        Go("Everything I spawned");
        Assert.Equal("Removed 1 hazard. 1 held item left alone.", Result);
        Assert.True(mine == null);
        Assert.True(shovel != null);
    }

    [Theory]
    [InlineData("1.5,-200,2.25", 1.5f, -200f, 2.25f)]
    [InlineData("1,2", 0f, 0f, 0f)]
    public void WorldFx_VecReadsThreePartsElseZero(string s, float x, float y, float z)
    {
        // Fewer than three parts gives the zero vector.
        Assert.Equal(new Vector3(x, y, z), WorldFx.Vec(s));
    }

    [Fact]
    public void WorldFx_VecsRoundTripInACommaCulture()
    {
        var old = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma; the encoding must still use a dot and read back the
        // same.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var s = WorldFx.Vecs(new[] { new Vector3(1.234f, -200f, 0.5f), new Vector3(-3f, 0f, 60.006f) });
            // Two decimals each, rounded: 1.234 becomes 1.23 and 60.006 becomes 60.01; points are
            // joined with '|'.
            Assert.Equal("1.23,-200.00,0.50|-3.00,0.00,60.01", s);
            Assert.Equal(new[] { new Vector3(1.23f, -200f, 0.5f), new Vector3(-3f, 0f, 60.01f) }, WorldFx.Vecs(s));
            // An empty string reads as no points.
            Assert.Empty(WorldFx.Vecs(""));
        }
        finally { CultureInfo.CurrentCulture = old; }
    }

    [Fact]
    public void FxStream_MalformedPointIsLoggedAndNothingRuns()
    {
        Place(true);
        // The point cannot be read as numbers, so the fx is logged as failed on the receiving
        // side.
        FxRunner.FireOn(new[] { 0UL }, "flickernear", new Dictionary<string, string> { ["p"] = "x,y,z" });
        Wait(0.5f);
        Assert.Contains(BepLogger.Lines, l => l.Contains("DNC: fx flickernear failed:"));
        // No light is switched off, so a failed parse runs nothing.
        Assert.All(RoundManager.Instance.allPoweredLights, l => Assert.True(l.enabled));
    }
}
