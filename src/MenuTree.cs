/*
 * Builds the mod's whole menu as a tree of nodes, which a Navigator receives once and keeps.
 * Groups get their children from a function instead of a fixed list. Any node can carry a function
 * that returns a reason string when the node should be unavailable and null when it may be used;
 * reasons are chained with ?? so the first one found wins. Choice nodes record an argument key and
 * value and then open the next list, so a path such as enemy, where, count, extra gathers several
 * arguments before a final action node names the action id. Local nodes run a delegate directly,
 * and Sorted nodes pass the chosen sort index to their builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DefinitelyNotCheats.Core;

namespace DefinitelyNotCheats;

/// <summary>
/// Its only mutable state is the cached navigator; everything else is methods and read-only option
/// tables.
/// </summary>
internal static class MenuTree
{
    internal static Navigator _nav;
    /// <summary>
    /// Created from Root() on first access and reused after that; because _nav is internal,
    /// clearing it elsewhere would make the next read build a fresh tree.
    /// </summary>
    internal static Navigator Nav => _nav ??= new Navigator(Root());

    private static Node Root()
    {
        // The root's children are produced by a lambda, so checks such as Game.NotOnMoon are
        // attached to each group as functions rather than evaluated while the tree is built.
        return Node.Group("root", () =>
        {
            var list = new List<Node>
            {
                Node.Value("Target", Game.TargetLabel, d => Game.CycleTarget(d)),
                Node.Group("Again", Again),
                Node.Sorted("Active", new[] { "Newest first", "Ending soonest" }, Active),
                Node.Group("Combos", () => Combos.List.Select(x => new Node
                {
                    Label = x.Label,
                    ActionId = "combo",
                    ArgKey = "id",
                    ArgValue = x.Id,
                    Hint = Combos.Describe(x.Id),
                    Disabled = () => Game.NotOnMoon() ?? Game.NoTarget(),
                }).ToList(), Game.NotOnMoon),
                Node.Group("Spawn enemy", SpawnGroup, Game.NotOnMoon),
                Node.Group("Scare effects", ScareGroup, Game.NotOnMoon),
                Node.Group("Lights and power", LightsGroup, Game.NotOnMoon),
                Node.Group("Doors and exits", DoorsGroup, Game.NotOnMoon),
                Node.Group("Enemies", EnemiesGroup, Game.NotOnMoon),
                Node.Group("Hazards", HazardsGroup, Game.NotOnMoon),
                Node.Group("Weather", WeatherGroup, Game.NotOnMoon),
                Node.Group("Events (BCM)", EventsGroup, () => Game.NotOnMoon() ?? Compat.BcmMissing()),
                Node.Group("Target player", TargetGroup, Game.NotOnMoon),
                Node.Group("Me", MeGroup, () => Game.InGame ? null : "not in a game"),
                Node.Group("Time and ship", TimeGroup, () => Game.InGame ? null : "not in a game"),
                Node.Group("Items", ItemsGroup, () => Game.InGame ? null : "not in a game"),
                Node.Group("Testing", TestingGroup, () => Game.InGame ? null : "not in a game"),
                Node.Group("Settings", SettingsGroup),
                Node.Local("Undo all", DNC.UndoMine, null),
            };
            // The complete list goes through Access.FilterRoot, and the root shows whatever that
            // call returns.
            return Access.FilterRoot(list);
        });
    }

    /// <summary>
    /// Builds one replay row per entry in DNC.History, in the order the history holds them.
    /// </summary>
    private static List<Node> Again()
    {
        var list = new List<Node>();
        foreach (var entry in DNC.History.Items)
        {
            // Each row replays its saved action id with its stored arguments decoded again, under
            // the entry's original path as label; entry is the loop variable, so each lambda keeps
            // its own entry.
            list.Add(Node.Local(entry.Path, () => DNC.Invoke(entry.ActionId, Args.Decode(entry.Args), entry.Path, true, false), null));
        }
        // An empty history still yields one info row, so the group never opens empty.
        if (list.Count == 0) list.Add(Node.Info("(nothing yet)"));
        return list;
    }

    /// <summary>
    /// Lists the local player's running effects below a fixed first row that undoes all of them;
    /// sort 0 keeps the order DNC.MyActive returns, and sort 1 orders by remaining time.
    /// </summary>
    private static List<Node> Active(int sort)
    {
        var list = new List<Node> { Node.Local("Stop everything", DNC.UndoMine, null) };
        // Example for sort 1: remaining values 12, negative infinity and 3 come out as 3, 12, then
        // the endless one, which is ranked as 1e8.
        var running = DNC.MyActive();
        // the ones without an end go last
        if (sort == 1)
            running = running.OrderBy(x => float.IsNegativeInfinity(x.remaining) ? 1e8f : x.remaining).ToList();
        foreach (var r in running)
        {
            // Stopping passes the effect's id together with the onHost flag read from the same
            // running entry.
            list.Add(Node.Local(r.text, () => DNC.StopActive(r.id, r.onHost), null));
        }
        // The placeholder check uses running, not list, because list already holds the
        // stop-everything row.
        if (running.Count == 0) list.Add(Node.Info("(nothing of yours is running)"));
        return list;
    }

    /// <summary>
    /// Each setting is a Value node: its label function reads the current setting, and its step
    /// function applies the delta and saves straight away.
    /// </summary>
    private static List<Node> SettingsGroup()
    {
        return new()
        {
            Node.Value("Again list length", () => Settings.Data.againLength.ToString(), d =>
            {
                Settings.Data.againLength += d;
                Settings.Save();
            }),
            Node.Value("Menu position", () => Settings.PositionNames[Settings.Data.menuPosition], d =>
            {
                // Adding the count before the modulo keeps the index non-negative for a step of
                // -1: from 0, (0 - 1 + 2) % 2 = 1, so the two positions wrap.
                Settings.Data.menuPosition = (Settings.Data.menuPosition + d + 2) % 2;
                Settings.Save();
            }),
            Node.Value("Spectate size", () => Settings.SizeNames[Settings.Data.spectateSize], d =>
            {
                // The same wrap over three sizes: from 0 with -1, (0 - 1 + 3) % 3 = 2; from 2 with
                // +1, (2 + 1 + 3) % 3 = 0.
                Settings.Data.spectateSize = (Settings.Data.spectateSize + d + 3) % 3;
                Settings.Save();
                // Relayout runs after the save, so the spectate view is laid out again with the
                // new size.
                Spectate.Relayout();
            }),
            Node.Value("Spectate corner", () => Settings.CornerNames[Settings.Data.spectateCorner], d =>
            {
                // Four corners wrap the same way: from 3 with +1, (3 + 1 + 4) % 4 = 0.
                Settings.Data.spectateCorner = (Settings.Data.spectateCorner + d + 4) % 4;
                Settings.Save();
                Spectate.Relayout();
            }),
        };
    }

    /// <summary>
    /// Turns (label, value) pairs into choice nodes that each set argKey to their value and open
    /// next; the optional disabled test receives the value, so one function can reject specific
    /// options.
    /// </summary>
    internal static List<Node> Choices(string argKey, IEnumerable<(string, string)> options,
        Func<List<Node>> next, Func<string, string> disabled = null)
    {
        var list = new List<Node>();
        foreach (var o in options)
        {
            // Copying Item2 into v lets each lambda test the value of its own pair.
            string v = o.Item2;
            list.Add(Node.Choice(o.Item1, argKey, v, next, disabled == null ? null : () => disabled(v)));
        }
        return list;
    }

    /// A small set of final values, each firing right away.
    internal static List<Node> Finals(string actionId, string argKey,
        IEnumerable<(string, string)> options, Func<string, string> disabled = null)
    {
        var list = new List<Node>();
        foreach (var o in options)
        {
            string v = o.Item2;
            // Unlike Choices, each option becomes an action node for actionId, so picking it fires
            // instead of opening another list.
            list.Add(Node.Act(o.Item1, actionId, disabled == null ? null : () => disabled(v), argKey, v));
        }
        return list;
    }

    // ---------- scare effects ----------

    private static List<Node> ScareGroup()
    {
        // Rows that need a target check Game.NoTarget first; lightning additionally requires the
        // target outside, blackout and fog require them inside, and the fake apparatus pull has no
        // check.
        return new()
        {
            Node.Group("Sound", SoundGroup, Game.NoTarget),
            Node.Act("Footsteps following them (20 s)", "follow", Game.NoTarget),
            Node.Group("Lightning strike near them", () => new List<Node>
            {
                Node.Act("Near them", "lightning", null, "miss", "0"),
                Node.Act("Near miss (6–10 m)", "lightning", null, "miss", "1"),
            }, () => Game.NoTarget() ?? OutsideOnly()),
            Node.Act("Lights flicker around them (3 s)", "flickernear", Game.NoTarget),
            Node.Act("Rolling blackout towards them", "blackout", () =>
                Game.NoTarget() ?? InsideOnly()),
            Node.Group("Their flashlight", () => new List<Node>
            {
                Node.Act("Flickers for 5 s", "flashlight", null, "mode", "flicker"),
                Node.Act("Dies until they switch it off and on", "flashlight", null, "mode", "die"),
            }, () => Game.NoTarget() ?? NoFlashlight()),
            Node.Act("Fake apparatus pull", "apparatus"),
            Node.Act("Creepy terminal line", "termline", Game.NoTarget),
            Node.Act("Fake radar blip near them (15 s)", "radarblip", Game.NoTarget),
            Node.Act("Fog rolls in (30 s)", "fog", () => Game.NoTarget() ?? InsideOnly()),
        };
    }

    /// null when their flashlight is on.
    private static string NoFlashlight()
    {
        var p = Game.Target;
        // Any reason is returned unless the target holds at least one FlashlightItem in ItemSlots
        // with isBeingUsed set; a missing target or a missing slot array counts as off.
        if (p == null || p.ItemSlots == null
            || !p.ItemSlots.OfType<FlashlightItem>().Any(f => f != null && f.isBeingUsed))
            return "their flashlight isn't on";
        return null;
    }

    /// null when they hold a switched-on walkie.
    private static string NoWalkie()
    {
        // Availability depends only on whether ScareFx.HeldWalkie returns one for the current
        // target.
        if (ScareFx.HeldWalkie(Game.Target) == null)
            return "no walkie switched on";
        return null;
    }

    /// <summary>
    /// Builds one subgroup per enemy in SoundCatalog.Order, then a sorted list of modded enemies
    /// and a group of world sounds.
    /// </summary>
    private static List<Node> SoundGroup()
    {
        // Called before the first catalog lookup in this method.
        EnemyCatalog.Ensure();
        var list = new List<Node>();
        foreach (var (act, name) in SoundCatalog.Order)
        {
            var entry = EnemyCatalog.Vanilla(act);
            // A listed enemy missing from the catalog becomes an info row marked not loaded, and
            // the loop moves on.
            if (entry == null) { list.Add(Node.Info(name + "  (not loaded)")); continue; }
            list.Add(Node.Group(name, () =>
            {
                // Named picks from SoundCatalog come first, then a sorted entry with every clip,
                // whose label carries the count, for example "All clips (14)".
                var children = SoundCatalog.NamedFor(act).Select(SoundPickNode).ToList();
                children.Add(Node.Sorted("All clips (" + SoundCatalog.ClipsOf(entry).Count + ")", ClipSorts,
                    j => AllClips(entry, j)));
                return children;
            }));
        }
        list.Add(Node.Sorted("Modded enemies", new[] { "A–Z", "By mod" }, i =>
        {
            // Modded means any entry whose Mod isn't "Vanilla"; sort 1 orders by mod name and then
            // display name, sort 0 by display name only.
            var sounds = EnemyCatalog.All.Where(e => e.Mod != "Vanilla");
            sounds = i == 1
                ? sounds.OrderBy(e => e.Mod, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Display)
                : sounds.OrderBy(e => e.Display, StringComparer.OrdinalIgnoreCase);
            var result = sounds.Select(e =>
            {
                // Each modded enemy opens its full clip list and shows its mod as the hint.
                var n = Node.Sorted(e.Display, ClipSorts, j => AllClips(e, j));
                n.Hint = e.Mod;
                return n;
            }).ToList();
            if (result.Count == 0) result.Add(Node.Info("(no modded enemies loaded)"));
            return result;
        }));
        // World sounds go through SoundPickNode as well, so they lead to the same list of where to
        // play.
        list.Add(Node.Group("World", () =>
            SoundCatalog.World().Select(SoundPickNode).ToList()));
        return list;
    }

    /// Every clip an enemy has, sorted how you like.
    private static List<Node> AllClips(EnemyEntry e, int sort = 0)
    {
        // Sort 0 keeps catalog order, sort 1 orders by clip name ignoring case, and sort 2 by clip
        // length, shortest first.
        IEnumerable<(string, AudioClip)> clips = SoundCatalog.ClipsOf(e);
        if (sort == 1) clips = clips.OrderBy(c => c.Item1, StringComparer.OrdinalIgnoreCase);
        else if (sort == 2) clips = clips.OrderBy(c => c.Item2.length);
        var list = clips.Select(c =>
        {
            var n = SoundPickNode(new SoundPick { Label = c.Item1, Clip = c.Item2 });
            // The hint is the clip length to one decimal, for example a 3.46 s clip shows "3.5 s".
            n.Hint = c.Item2.length.ToString("0.0") + " s";
            return n;
        }).ToList();
        if (list.Count == 0) list.Add(Node.Info("(no clips found)"));
        return list;
    }

    private static Node SoundPickNode(SoundPick s)
    {
        // A pick with no loaded clip becomes an info row and opens nothing.
        if (s.Clip == null) return Node.Info(s.Label + "  (not found)");
        // Labels starting with "Music box" send "5" as the max argument; all others send "0".
        string max = s.Label.StartsWith("Music box") ? "5" : "0";
        // Choosing a clip stores its name under "c" and then builds the where list; each where
        // option is turned into a final "sound" action by setting its ActionId, clearing Children
        // and attaching max, and the walkie option is disabled whenever NoWalkie gives a reason.
        return Node.Choice(s.Label, "c", s.Clip.name, () => Choices("where", SoundWhere, null,
                w => w == "walkie" ? NoWalkie() : null)
            .Select(x => { x.ActionId = "sound"; x.Children = null;
                x.Extra = new() { ["max"] = max }; return x; }).ToList());
    }

    private static List<Node> TargetGroup()
    {
        // The first four rows share the action "tgt" and differ only in their "what" argument.
        return new()
        {
            Node.Act("Drain their stamina", "tgt", Game.NoTarget, "what", "stamina"),
            Node.Act("Make them drop what they're holding", "tgt", Game.NoTarget, "what", "drop"),
            Node.Act("Small hit (10, never below 20 health)", "tgt", Game.NoTarget, "what", "hit"),
            Node.Act("Drunk for 15 s", "tgt", Game.NoTarget, "what", "drunk"),
            Node.Act("Watch their view: on", "spectate", () =>
            {
                // Watching needs a target that isn't the local player; the no-target reason takes
                // precedence over the self check.
                var why = Game.NoTarget();
                if (why == null && Game.Target == Game.Local) why = "that's you";
                return why;
            }, "on", "1"),
            Node.Act("Watch their view: off", "spectate", () => Spectate.Active ? null : "not watching",
                "on", "0"),
        };
    }

    /// <summary>
    /// Reports whether DNC.LocalFx holds kind for the local client id, as "on" or "off".
    /// </summary>
    private static string OnOff(string kind) =>
        DNC.LocalFx.Has(kind, Game.LocalClientId) ? "on" : "off";

    /// <summary>
    /// Fly speed moves in steps of 5 and is clamped to 5–60, so 20 with +1 becomes 25, while 60
    /// with +1 stays 60.
    /// </summary>
    private static List<Node> MeGroup()
    {
        // The first three rows set LabelFn rather than Label, so their on/off text comes from
        // OnOff when the label is read, not when this list is built.
        return new()
        {
            new() { LabelFn = () => "God mode (" + OnOff("god") + ")", ActionId = "god" },
            new() { LabelFn = () => "Infinite stamina (" + OnOff("infstamina") + ")", ActionId = "stamina" },
            new() { LabelFn = () => "Noclip / fly (" + OnOff("noclip") + ")", ActionId = "noclip" },
            Node.Value("Fly speed", () => Noclip.Speed.ToString("0"), d =>
                Noclip.Speed = Mathf.Clamp(Noclip.Speed + d * 5f, 5f, 60f)),
            Node.Act("Invisible to enemies: on", "ignoreme", null, "on", "1"),
            Node.Act("Invisible to enemies: off", "ignoreme", null, "on", "0"),
            Node.Act("Invisible to them: on", "invisible", null, "on", "1"),
            Node.Act("Invisible to them: off", "invisible", null, "on", "0"),
            Node.Group("Teleport to", () => new List<Node>
            {
                Node.Act("Them", "tp", () =>
                    Game.Target == null || Game.Target == Game.Local ? "pick another player" : null, "to", "them"),
                Node.Act("The ship", "tp", null, "to", "ship"),
                Node.Act("The main entrance", "tp", Game.NotOnMoon, "to", "main"),
                Node.Act("The nearest fire exit", "tp", Game.NotOnMoon, "to", "fire"),
                Node.Act("A random spot inside", "tp", Game.NotOnMoon, "to", "inside"),
            }),
            Node.Group("Run speed", () => Finals("speed", "x", new[]
                { ("×1.5", "1.5"), ("×2", "2"), ("Normal", "1") })),
        };
    }

    // ---------- items ----------

    private static List<Node> ItemsGroup()
    {
        // The spawn lists split Items.All() three ways: tools are non-scrap items that aren't
        // modded, scrap is scrap that isn't modded, and modded is whatever Items.IsModded accepts.
        return new()
        {
            Node.Group("Spawn item at me", () => new List<Node>
            {
                Node.Sorted("Tools", ItemSorts, j => ItemNodes(i => !i.isScrap && !Items.IsModded(i), j)),
                Node.Sorted("Scrap", ItemSorts, j => ItemNodes(i => i.isScrap && !Items.IsModded(i), j)),
                Node.Sorted("Modded", ItemSorts, j => ItemNodes(Items.IsModded, j)),
            }),
            Node.Sorted("Spawn scrap near them as bait", ItemSorts, j =>
            {
                // a named scrap per value band, or one at random
                var list = new List<Node> { Node.Choice("Random", "i", "random", BaitValues) };
                // Random comes first, then each scrap item in the chosen order; both store
                // "random" or the item name under "i" and lead to the value bands in BaitValues.
                list.AddRange(SortItems(Items.All().Where(i => i.isScrap), j).Select(i =>
                {
                    var n = Node.Choice(i.itemName, "i", i.itemName, BaitValues);
                    n.Hint = ItemHint(i);
                    return n;
                }));
                return list;
            }, () => Game.NotOnMoon() ?? Game.NoTarget()),
            Node.Act("Charge my held item's battery", "charge"),
        };
    }

    /// <summary>
    /// The bands fire the "bait" action with the band under "value".
    /// </summary>
    private static List<Node> BaitValues() => Finals("bait", "value",
        new[] { ("Low ($10–40)", "low"), ("Mid ($60–120)", "mid"), ("High ($150–300)", "high") });

    /// <summary>
    /// Sort 0 orders by name ignoring case; 1 puts the highest Value first, 2 the heaviest, 3 the
    /// lightest, with ties broken by item name.
    /// </summary>
    private static IEnumerable<Item> SortItems(IEnumerable<Item> items, int sort) => sort switch
    {
        1 => items.OrderByDescending(Value).ThenBy(i => i.itemName),
        2 => items.OrderByDescending(i => i.weight).ThenBy(i => i.itemName),
        3 => items.OrderBy(i => i.weight).ThenBy(i => i.itemName),
        _ => items.OrderBy(i => i.itemName, StringComparer.OrdinalIgnoreCase),
    };

    /// <summary>
    /// Scrap ranks by 40% of its maxValue, so 150 gives 60, while other items rank by creditsWorth
    /// unchanged.
    /// </summary>
    private static float Value(Item i) =>
        i.isScrap ? i.maxValue * 0.4f : i.creditsWorth;

    private static string ItemHint(Item i)
    {
        // Pounds come from the weight above 1: a weight of 1.2 gives round(0.2 × 105) = 21 lb, and
        // any weight at or below 1 clamps to 0.
        int lb = Mathf.Max(0, Mathf.RoundToInt((i.weight - 1f) * 105f));
        // Scrap shows a range at 40% of its min and max, so 50 and 100 give "$20–40"; a non-scrap
        // item with no credit worth shows no price.
        string worth = i.isScrap
            ? "$" + Mathf.RoundToInt(i.minValue * 0.4f) + "–" + Mathf.RoundToInt(i.maxValue * 0.4f)
            : i.creditsWorth > 0 ? "$" + i.creditsWorth : "";
        // The separator is added only when a price exists, so an item without one reads just "21
        // lb".
        return (worth.Length > 0 ? worth + " · " : "") + lb + " lb";
    }

    private static List<Node> ItemNodes(Func<Item, bool> pick, int sort = 0)
    {
        // Each item becomes an "item" action carrying its name under "i", with the price and
        // weight hint.
        var list = SortItems(Items.All().Where(pick), sort)
            .Select(i => { var n = Node.Act(i.itemName, "item", null, "i", i.itemName); n.Hint = ItemHint(i); return n; })
            .ToList();
        // An empty selection still yields one "(none)" row.
        if (list.Count == 0) list.Add(Node.Info("(none)"));
        return list;
    }

    // ---------- testing ----------

    private static int RiskRank(string r)
    {
        // Risk labels rank by their position here, so "S+" ranks 6.
        var order = new[] { "Safe", "D", "C", "B", "A", "S", "S+", "S++", "S+++" };
        var i = Array.IndexOf(order, (r ?? "").Trim());
        // Null, unknown or unlisted labels rank 9, after every listed one; whitespace is trimmed
        // first, so " B " ranks 3.
        return i < 0 ? order.Length : i;
    }

    private static List<Node> TestingGroup()
    {
        // A mimic group from MimicMenu goes to the top only when Group() returns one, and
        // ModMenus.AddTo then adds to the same list.
        var list = TestingItems();
        var mimic = MimicMenu.Group();
        if (mimic != null) list.Insert(0, mimic);
        ModMenus.AddTo(list);
        return list;
    }

    private static List<Node> TestingItems()
    {
        var list = new List<Node>();
        // The whole force-landing group is usable only while StartOfRound.Instance exists and is
        // in ship phase; the weather entry below uses the same check.
        list.Add(Node.Group("Force next landing", () =>
        {
            var children = new List<Node>();
            children.Add(Node.Sorted("Interior", new[] { "A–Z", "By mod" }, j =>
            {
                var ints = Compat.Interiors();
                // Compat.Interiors gives (name, mod) pairs; sort 1 orders by mod and then name,
                // sort 0 by name, and each row fires "forceinterior" with the name under "n".
                ints = j == 1
                    ? ints.OrderBy(x => x.Item2, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(x => x.Item1).ToList()
                    : ints.OrderBy(x => x.Item1, StringComparer.OrdinalIgnoreCase).ToList();
                var list = ints.Select(x =>
                {
                    var n = Node.Act(x.Item1, "forceinterior", null, "n", x.Item1);
                    n.Hint = x.Item2;
                    return n;
                }).ToList();
                if (list.Count == 0) list.Add(Node.Info("(no interiors found)"));
                return list;
            }, Compat.LllMissing));
            // Size multipliers are sent under "x" as "forcesize".
            children.Add(Node.Group("Size", () => Finals("forcesize", "x", new[]
                { ("Smaller (×0.7)", "0.7"), ("Bigger (×1.5)", "1.5"), ("Normal", "1") })));
            // Events are sent by their runtime type name under "e", with Compat.EventGoodness as
            // the hint; the group is disabled while Compat.BcmMissing gives a reason.
            children.Add(Node.Sorted("BCM events", EventSorts, i =>
                SortEvents(Compat.BcmAllEvents(), i).Select(ev =>
                {
                    var n = Node.Act(Compat.EventName(ev), "forcebcm", null, "e", ev.GetType().Name);
                    n.Hint = Compat.EventGoodness(ev);
                    return n;
                }).ToList(), Compat.BcmMissing));
            return children;
        }, () => StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase ? null : "in orbit only"));
        list.Add(Node.Sorted("Force tomorrow's weather", new[] { "A–Z", "By risk level" }, i =>
        {
            // With no StartOfRound instance the list starts empty; levels that are null or lack
            // planetHasTime are left out.
            var moons = (StartOfRound.Instance?.levels ?? Array.Empty<SelectableLevel>())
                .Where(l => l != null && l.planetHasTime);
            // Sort 1 orders by RiskRank and then planet name; sort 0 by planet name.
            moons = i == 1
                ? moons.OrderBy(l => RiskRank(l.riskLevel)).ThenBy(l => l.PlanetName)
                : moons.OrderBy(l => l.PlanetName);
            return moons.Select(l =>
            {
                // Choosing a moon stores its levelID under "moon" and lists the distinct names of
                // its possible weathers, each a "forceweather" action with the name under "w".
                var n = Node.Choice(l.PlanetName, "moon",
                    l.levelID.ToString(),
                    () => Compat.PossibleWeathers(l).Select(w => Compat.WeatherNameOf(w)).Distinct()
                        .Select(x => Node.Act(x, "forceweather", null, "w", x)).ToList());
                // Moons without a risk level get an empty hint.
                n.Hint = string.IsNullOrEmpty(l.riskLevel) ? "" : "risk " + l.riskLevel;
                return n;
            }).ToList();
        }, () =>
            Compat.WeatherMissing()
            ?? (StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase ? null : "in orbit only")));
        // Revive is disabled unless Game.Dead() yields at least one player.
        list.Add(Node.Act("Revive dead players", "revive", () =>
            Game.Dead().Any() ? null : "nobody is dead"));
        list.Add(Node.Group("Credits", () => Finals("credits", "n",
            new[] { ("+500", "500"), ("+1,000", "1000"), ("+5,000", "5000") })));
        list.Add(Node.Act("Quota: mark it as met", "quota"));
        list.Add(Node.Act("Skip to the next day (ship leaves now)", "skipday", Game.NotOnMoon));
        list.Add(Node.Act("Info line", "info"));
        list.Add(RemoveSpawnsGroup());
        list.Add(Node.Act("Spawn every enemy once at me", "spawnall", Game.NotOnMoon));
        // Skill points take two steps, who ("me" or "target") and then the amount; the target
        // option also needs a target, and the whole group is disabled while Compat.LpMissing gives
        // a reason.
        list.Add(Node.Group("Give skill points", () => Choices("who", new[] { ("Me", "me"), ("Target", "target") },
            () => Finals("skillpoints", "n", new[] { ("1", "1"), ("5", "5"), ("10", "10") }),
            w => w == "target" ? Game.NoTarget() : null), Compat.LpMissing));
        list.Add(Node.Act("Clear the weather now", "clearweather",
            () => Game.NotOnMoon() ?? Compat.WeatherMissing()));
        list.Add(Node.Act("Teleport to the ship", "tp", null, "to", "ship"));
        // Lives are sent under "n" and the group is disabled while Compat.StlMissing gives a
        // reason.
        list.Add(Node.Group("Add team lives", () => Finals("lives", "n", new[] { ("+1", "1"), ("+3", "3") }),
            Compat.StlMissing));
        return list;
    }

    /// <summary>
    /// Labels for AllClips, matched by index: 0 as found, 1 by name, 2 by length.
    /// </summary>
    private static readonly string[] ClipSorts = { "As found", "A–Z", "Shortest first" };

    // ---------- enemies ----------

    private static List<Node> SpawnGroup()
    {
        EnemyCatalog.Ensure();
        var list = new List<Node>();
        // Recent keys are looked up again with EnemyCatalog.Find and any that return null are
        // dropped, so an enemy no longer in the catalog vanishes from this list.
        list.Add(Node.Group("Recent", () =>
            EnemyNodes(EnemyCatalog.Recent.Select(EnemyCatalog.Find).Where(e => e != null),
                "(nothing spawned yet)")));
        // The three vanilla lists use the fixed tables from EnemyCatalog and the VanillaSorts
        // orders.
        list.Add(Node.Sorted("Inside", VanillaSorts, i => VanillaNodes(EnemyCatalog.Inside, i)));
        list.Add(Node.Sorted("Outside, night", VanillaSorts, i => VanillaNodes(EnemyCatalog.OutsideNight, i)));
        list.Add(Node.Sorted("Outside, day", VanillaSorts, i => VanillaNodes(EnemyCatalog.OutsideDay, i)));
        // grouped by who registered them, so one pack mod is one menu
        list.Add(Node.Sorted("Modded", new[] { "A–Z", "Most enemies" }, i =>
        {
            // Each modded group is listed with its mod name and size; sort 0 orders the groups by
            // mod name, sort 1 by size, largest first, then mod name.
            var mods = EnemyCatalog.Modded().Select(g => g.ToList()).ToList();
            mods = i == 0
                ? mods.OrderBy(g => g[0].Mod, StringComparer.OrdinalIgnoreCase).ToList()
                : mods.OrderByDescending(g => g.Count).ThenBy(g => g[0].Mod).ToList();
            // Each mod's list offers only the first three EnemySorts, so "Inside, then outside"
            // appears only under All; the empty placeholder means no info row when a mod's list is
            // empty.
            var list = mods.Select(grp =>
                Node.Sorted(grp[0].Mod + " (" + grp.Count + ")", EnemySorts.Take(3).ToArray(),
                    i => EnemyNodes(SortEnemies(grp, i), ""))).ToList();
            if (list.Count == 0) list.Add(Node.Info("(no modded enemies loaded)"));
            return list;
        }));
        // All shows every catalog entry with all four sorts.
        list.Add(Node.Sorted("All", EnemySorts,
            i => EnemyNodes(SortEnemies(EnemyCatalog.All, i), "(no enemies loaded)")));
        // The same remove group that also appears under Testing.
        list.Add(RemoveSpawnsGroup());
        return list;
    }

    internal static Node RemoveSpawnsGroup()
    {
        // Each row fires "removespawns" and differs only in its "which" argument.
        return Node.Group("Remove my spawns", () => new List<Node>
        {
            Node.Act("Everything I spawned", "removespawns", null, "which", "all"),
            Node.Act("Enemies", "removespawns", null, "which", "enemys"),
            Node.Act("Hazards", "removespawns", null, "which", "hazards"),
            Node.Act("Items (not ones being held)", "removespawns", null, "which", "items"),
        });
    }

    private static List<Node> VanillaNodes((string, string)[] list, int sort)
    {
        // each row with its place in the list, so the scariest way is still there
        var entries = new List<(EnemyEntry, string, int)>();
        var missing = new List<Node>();
        // place counts every row, missing ones included, so it holds each row's position in the
        // original table.
        int place = 0;
        foreach (var (act, label) in list)
        {
            var entry = EnemyCatalog.Vanilla(act);
            if (entry == null) missing.Add(Node.Info(label + "  (not loaded)"));
            else entries.Add((entry, label, place));
            place++;
        }
        // Sort 0 keeps table order, sort 1 orders by label, and sort 2 by PowerLevel, highest
        // first, with ties kept in table order through place.
        IEnumerable<(EnemyEntry, string, int)> sorted = entries;
        if (sort == 1) sorted = entries.OrderBy(x => x.Item2, StringComparer.OrdinalIgnoreCase);
        else if (sort == 2) sorted = entries.OrderByDescending(x => x.Item1.Type.PowerLevel).ThenBy(x => x.Item3);
        var nodes = sorted.Select(x => EnemyNode(x.Item1, x.Item2)).ToList();
        // Rows for enemies that aren't loaded go after all loaded ones, whatever the sort.
        nodes.AddRange(missing);
        return nodes;
    }

    private static IEnumerable<EnemyEntry> SortEnemies(IEnumerable<EnemyEntry> list, int sort)
    {
        // Sort 2 maps "Vanilla" to the empty string so vanilla entries come before any mod; sort 3
        // ranks inside 0, outside at night 1 and daytime 2, checking Daytime first.
        return sort switch
        {
            1 => list.OrderByDescending(e => e.Type.PowerLevel).ThenBy(e => e.Display, StringComparer.OrdinalIgnoreCase),
            2 => list.OrderBy(e => e.Mod == "Vanilla" ? "" : e.Mod, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Display, StringComparer.OrdinalIgnoreCase),
            3 => list.OrderBy(e => e.Daytime ? 2 : (e.Outside ? 1 : 0))
                .ThenBy(e => e.Display, StringComparer.OrdinalIgnoreCase),
            _ => list.OrderBy(e => e.Display, StringComparer.OrdinalIgnoreCase),
        };
    }

    private static List<Node> EnemyNodes(IEnumerable<EnemyEntry> list, string empty)
    {
        var result = list.Select(e => EnemyNode(e, e.Display)).ToList();
        // Passing an empty placeholder string suppresses the info row; the per-mod lists rely on
        // this.
        if (result.Count == 0 && empty.Length > 0) result.Add(Node.Info(empty));
        return result;
    }

    private static Node EnemyNode(EnemyEntry e, string label)
    {
        // Spawning is a four-step path: the enemy key under "enemy", then "where", then "count",
        // then a "spawn" action with "extra"; where options are filtered through Where.Disabled(w,
        // false).
        var n = Node.Choice(label, "enemy", e.Key, () =>
            Choices("where", Where.SpawnOptions, () =>
                Choices("count", Counts, () =>
                    Finals("spawn", "extra", Extras)),
            w => Where.Disabled(w, false)));
        // Daytime is checked before Outside, so a daytime enemy that is also outside is tagged
        // "day"; with the "0.#" format, a power of 2.5 shows "power 2.5" and a power of 3 shows
        // "power 3".
        string tag = e.Daytime ? "day" : e.Outside ? "outside" : "inside";
        // the hint says where it spawns, and where a mod's came from
        n.Hint = "power " + e.Type.PowerLevel.ToString("0.#") + " · " + tag
            + (e.Mod != "Vanilla" ? " · " + e.Mod : "");
        return n;
    }

    // ---------- maps ----------

    private static List<Node> LightsGroup()
    {
        // None of these rows has an availability check.
        return new()
        {
            Node.Act("Breaker off (facility dark)", "breaker", null, "on", "0"),
            Node.Act("Breaker on", "breaker", null, "on", "1"),
            Node.Act("Flicker the whole facility", "flickerall"),
            Node.Act("Power surge (flash, then off)", "surge"),
            Node.Act("Ship lights off", "shiplights", null, "on", "0"),
            Node.Act("Ship lights on", "shiplights", null, "on", "1"),
        };
    }

    private static List<Node> DoorsGroup()
    {
        // The exit-hiding choices store "fire" or "main" under "which" and then fire "hideexits"
        // with seconds under "s", where "0" is the until-undone option.
        return new()
        {
            Node.Act("Lock doors within 20 m of them", "lockdoors",
                () => Game.NoTarget() ?? InsideOnly()),
            Node.Act("Unlock all doors", "unlockall"),
            Node.Act("Slam the nearest door to them", "slam",
                () => Game.NoTarget() ?? InsideOnly()),
            Node.Act("Close the door behind them", "closebehind",
                () => Game.NoTarget() ?? InsideOnly()),
            Node.Act("Big doors: close all", "bigdoors", null, "open", "0"),
            Node.Act("Big doors: open all", "bigdoors", null, "open", "1"),
            Node.Choice("Hide fire exits", "which", "fire", () =>
                Finals("hideexits", "s", new[] { ("30 s", "30"), ("2 min", "120"), ("Until undone", "0") })),
            Node.Choice("Hide main entrance (30 s)", "which", "main", () =>
                Finals("hideexits", "s", new[] { ("30 s", "30") })),
            Node.Act("Swap exits (2 min)", "swapexits"),
            Node.Act("Close the ship doors (20 s)", "shipdoors"),
        };
    }

    private static string InsideOnly()
    {
        var t = Game.Target;
        // A reason is returned only when a target exists and is outside the factory; with no
        // target it returns null and leaves that case to Game.NoTarget.
        return t != null && !t.isInsideFactory ? "they're outside" : null;
    }

    // ---------- enemy control ----------

    private static List<Node> EnemiesGroup()
    {
        // Rows under Spawning use WithArg to add an "on" argument next to "which".
        return new()
        {
            Node.Group("Spawning", () => new List<Node>
            {
                Node.Act("Inside off", "spawning", null, "which", "inside").WithArg("on", "0"),
                Node.Act("Inside on", "spawning", null, "which", "inside").WithArg("on", "1"),
                Node.Act("Outside off", "spawning", null, "which", "outside").WithArg("on", "0"),
                Node.Act("Outside on", "spawning", null, "which", "outside").WithArg("on", "1"),
                Node.Act("Everything off", "spawning", null, "which", "all").WithArg("on", "0"),
                Node.Act("Everything on", "spawning", null, "which", "all").WithArg("on", "1"),
            }),
            Node.Group("Kill", () => new List<Node>
            {
                Node.Act("All enemies", "kill", null, "which", "all"),
                Node.Act("Nearest to them", "kill", Game.NoTarget, "which", "nearthem"),
                Node.Act("Nearest to me", "kill", null, "which", "nearme"),
            }),
            Node.Group("Freeze", () => Finals("freeze", "s",
                new[] { ("10 s", "10"), ("30 s", "30"), ("Until undone", "0") })),
            Node.Act("All enemies hunt them", "allhunt", Game.NoTarget),
            Node.Act("Enemies ignore me: on", "ignoreme", null, "on", "1"),
            Node.Act("Enemies ignore me: off", "ignoreme", null, "on", "0"),
            Node.Act("Teleport nearest enemy behind them", "tpenemy", Game.NoTarget),
            Node.Act("Make the nearest enemy stare", "stare",
                () => Game.NoTarget() ?? InsideOnly()),
        };
    }

    // ---------- hazards ----------

    private static List<Node> HazardsGroup()
    {
        // Hazard spawning picks what, then where from Where.HazardOptions; a kind for which
        // Hazards.Prefab finds nothing is disabled as not loaded.
        return new()
        {
            Node.Group("Spawn", () => Choices("what",
                    new[] { ("Turret", "turret"), ("Landmine", "mine"), ("Spike trap", "spike") },
                    () => Finals("hazard", "where", Where.HazardOptions, w => Where.Disabled(w, false)),
                    w => Hazards.Prefab(w) != null ? null : "not loaded")),
            Node.Act("Turret berserk (nearest to them)", "berserk", Game.NoTarget),
            Node.Act("Explode nearest landmine to them", "explodemine", Game.NoTarget),
            Node.Act("Fire nearest spike trap to them", "firespike", Game.NoTarget),
            Node.Act("Steam valve burst near them", "valve", Game.NoTarget),
            Node.Act("Quicksand under them", "quicksand", () => Game.NoTarget() ?? OutsideOnly()),
            Node.Act("Beehive near them", "beehive", () => Game.NoTarget() ?? OutsideOnly()),
        };
    }

    private static string OutsideOnly()
    {
        var t = Game.Target;
        // The mirror of InsideOnly: a reason only when a target exists and is inside.
        return t != null && t.isInsideFactory ? "they're inside" : null;
    }

    // ---------- weather ----------

    private static List<Node> WeatherGroup()
    {
        return new()
        {
            Node.Group("Change now", () =>
            {
                // The current level may be null; when no weathers come back, the group shows one
                // info row with the WeatherMissing reason or a not-ready note.
                var level = StartOfRound.Instance?.currentLevel;
                var weathers = Compat.PossibleWeathers(level);
                if (weathers.Count == 0)
                    return new List<Node> { Node.Info(Compat.WeatherMissing() ?? "(WeatherRegistry isn't ready)") };
                string cur = Compat.CurrentWeatherName(level);
                // Names are deduplicated, and the one equal to CurrentWeatherName gets a "(now)"
                // suffix, while the action still sends the bare name under "w".
                return weathers.Select(w => Compat.WeatherNameOf(w)).Distinct()
                    .Select(n => Node.Act(n + (n == cur ? "  (now)" : ""), "weather", null, "w", n))
                    .ToList();
            }, Compat.WeatherMissing),
            Node.Act("Meteor shower in 10 s", "meteor"),
            Node.Act("Flood rises faster", "floodfast", () =>
                TimeOfDay.Instance == null || TimeOfDay.Instance.currentLevelWeather != LevelWeatherType.Flooded
                    ? "not flooded here" : null),
        };
    }

    // ---------- BCM events ----------

    private static List<Node> EventsGroup()
    {
        var list = new List<Node>();
        // Mid-day events fire "bcmevent" with their type name under "e" and are listed in the
        // chosen EventSorts order.
        list.Add(Node.Sorted("Add event now", EventSorts, i =>
        {
            var mid = SortEvents(Compat.BcmMidDay(), i);
            var nodes = mid.Select(ev =>
            {
                var n = Node.Act(Compat.EventName(ev), "bcmevent", null, "e", ev.GetType().Name);
                n.Hint = Compat.EventGoodness(ev);
                return n;
            }).ToList();
            if (nodes.Count == 0) nodes.Add(Node.Info("(no mid-day events found)"));
            return nodes;
        }));
        list.Add(Node.Sorted("Today's events", new[] { "As rolled", "Good first", "Bad first" }, i =>
        {
            // currentEvents is read through Compat.BcmList, and a null list or null elements are
            // skipped; sort 0 keeps the rolled order, sort 1 ascends by EventRank, sort 2
            // descends.
            var now = Compat.BcmList("currentEvents");
            var evs = new List<object>();
            if (now != null) foreach (var e in now) if (e != null) evs.Add(e);
            if (i == 1) evs = evs.OrderBy(Compat.EventRank).ToList();
            else if (i == 2) evs = evs.OrderByDescending(Compat.EventRank).ToList();
            // These rows have no action id and a disabled function that returns a non-null value;
            // each shows the event's name, with its goodness and description in the hint.
            var nodes = evs.Select(ev =>
                new Node
                {
                    Label = Compat.EventName(ev),
                    Hint = Compat.EventGoodness(ev) + " · " + Compat.EventDescription(ev),
                    Disabled = () => "",
                }).ToList();
            if (nodes.Count == 0) nodes.Add(Node.Info("(no events today)"));
            return nodes;
        }));
        return list;
    }

    /// <summary>
    /// Shared by the force-landing BCM list and Add event now.
    /// </summary>
    internal static readonly string[] EventSorts = { "A–Z", "Good first", "Bad first" };

    internal static IEnumerable<object> SortEvents(IEnumerable<object> evs, int sort)
    {
        // Sorts 1 and 2 rank by EventRank in opposite directions and break ties by name; any other
        // value orders by name alone.
        if (sort == 1) return evs.OrderBy(Compat.EventRank).ThenBy(Compat.EventName, StringComparer.OrdinalIgnoreCase);
        if (sort == 2) return evs.OrderByDescending(Compat.EventRank).ThenBy(Compat.EventName, StringComparer.OrdinalIgnoreCase);
        return evs.OrderBy(Compat.EventName, StringComparer.OrdinalIgnoreCase);
    }

    // ---------- time and ship ----------

    private static List<Node> TimeGroup()
    {
        // Freeze sends on=0 and unfreeze sends on=1; leave uses cancel, and neither unfreezing nor
        // cancelling checks that the game is on a moon.
        return new()
        {
            Node.Act("Freeze the clock", "clock", Game.NotOnMoon, "on", "0"),
            Node.Act("Unfreeze the clock", "clock", null, "on", "1"),
            Node.Act("Skip ahead 1 hour", "skiphour", Game.NotOnMoon),
            Node.Act("Set time to evening", "settime", Game.NotOnMoon, "to", "evening"),
            Node.Act("Set time to night", "settime", Game.NotOnMoon, "to", "night"),
            Node.Act("Make the ship leave in 60 s", "leave", Game.NotOnMoon, "cancel", "0"),
            Node.Act("Cancel the early leave", "leave", null, "cancel", "1"),
        };
    }

    /// <summary>
    /// The "walkie" value is the one SoundPickNode checks with NoWalkie.
    /// </summary>
    private static readonly (string, string)[] SoundWhere = {
        ("Behind them", "behind"), ("Near them", "near"),
        ("In the next room", "nextroom"), ("Through their walkie", "walkie"),
    };
    /// <summary>
    /// Indexes match the cases in SortItems.
    /// </summary>
    private static readonly string[] ItemSorts = { "A–Z", "Most valuable", "Heaviest", "Lightest" };

    /// <summary>
    /// Offered as the count step of the spawn path.
    /// </summary>
    private static readonly (string, string)[] Counts = { ("1", "1"), ("2", "2"), ("3", "3"), ("5", "5") };

    /// <summary>
    /// The last step of the spawn path, sent as "extra" with the "spawn" action.
    /// </summary>
    private static readonly (string, string)[] Extras =
    {
        ("Hunting them", "hunt"), ("Already angry", "angry"), ("Normal", "normal"),
    };

    /// <summary>
    /// Indexes match the sorts in VanillaNodes.
    /// </summary>
    private static readonly string[] VanillaSorts = { "Scariest first", "A–Z", "Most powerful" };
    /// <summary>
    /// Indexes match SortEnemies; per-mod lists use only the first three.
    /// </summary>
    private static readonly string[] EnemySorts = { "A–Z", "Most powerful", "By mod", "Inside, then outside" };
}
