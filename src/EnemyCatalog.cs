/*
 * Builds and caches the list of enemy types offered for spawning, keyed by enemy name. Ensure
 * rebuilds it whenever the number of loaded levels changes; Build walks vanilla moons, then other
 * moons, then every loaded EnemyType asset. After that it names each entry, either with the
 * vanilla display name from the tables at the bottom or with a group taken from the AI class's
 * assembly. Find and Vanilla call Ensure first, so callers never see an unbuilt catalog; Recent is
 * a separate newest-first list of up to eight keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DefinitelyNotCheats;

/// <summary>One enemy type, as the host knows it.</summary>
internal sealed class EnemyEntry
{
    public EnemyType Type;
    public string Key;        // enemyName
    public string Display;
    public string Mod;        // "Vanilla", a mod name, or "Variants (vanilla AI)"
    /// <summary>
    /// Set when the first level list that named the type was an outside or daytime list, or when
    /// the asset's own flags say so; later sightings never change it.
    /// </summary>
    public bool Outside;
    public bool Daytime;
    public Type AiType;       // concrete EnemyAI class (variants share vanilla classes)
}

/// <summary>
/// Where enemy spawning gets its list from: every EnemyType named by the loaded levels, plus
/// any other loaded EnemyType asset. Vanilla AI classes found on vanilla moons get their
/// vanilla display names; everything else is grouped by the mod assembly it comes from.
/// </summary>
internal static class EnemyCatalog
{
    /// <summary>
    /// Replaced by a new list on every build and re-sorted by display name, so callers should not
    /// hold on to an old reference.
    /// </summary>
    internal static List<EnemyEntry> All = new List<EnemyEntry>();
    internal static readonly Dictionary<string, EnemyEntry> ByKey = new Dictionary<string, EnemyEntry>();
    internal static readonly Dictionary<string, EnemyEntry> VanillaByAi = new Dictionary<string, EnemyEntry>();

    /// <summary>Recent spawns (keys), newest-first.</summary>
    internal static readonly List<string> Recent = new List<string>();

    /// <summary>
    /// Level count the catalog was last built for; -1 forces the first build.
    /// </summary>
    private static int _builtFor = -1;

    private static readonly HashSet<string> VanillaScenes = new HashSet<string>
    {
        "Level1Experimentation", "Level2Assurance", "Level3Vow", "Level4March", "Level5Rend", "Level6Dine",
        "Level7Offense", "Level8Titan", "Level9Artifice", "Level10Adamance", "Level11Embrion", "CompanyBuilding",
    };

    /// <summary>
    /// Skips the build when there are no levels yet, or when the count is unchanged and entries
    /// exist. For example, built for 13 levels, then a 14th moon loads, and the catalog rebuilds.
    /// </summary>
    internal static void Ensure()
    {
        var n = StartOfRound.Instance?.levels?.Length ?? 0;
        if (n == 0 || (n == _builtFor && All.Count > 0)) return;
        _builtFor = n;
        Build();
    }

    private static void Build()
    {
        All = new List<EnemyEntry>();
        ByKey.Clear();
        VanillaByAi.Clear();

        var levels = StartOfRound.Instance?.levels ?? new SelectableLevel[0];
        var vanillaNames = new HashSet<string>();

        // The first sighting of an enemy name creates the entry and wins, so order matters. Every
        // sighting on a vanilla level still marks the name as vanilla-listed.
        void Add(EnemyType t, bool outside, bool day, bool vanillaLevel)
        {
            if (t == null || t.enemyPrefab == null || string.IsNullOrEmpty(t.enemyName)) return;
            var ai = t.enemyPrefab.GetComponentInChildren<EnemyAI>(true);
            if (!ByKey.TryGetValue(t.enemyName, out var e))
            {
                e = new EnemyEntry
                {
                    Type = t,
                    Key = t.enemyName,
                    AiType = ai != null ? ai.GetType() : null,
                    Outside = outside || t.isOutsideEnemy,
                    Daytime = day || t.isDaytimeEnemy,
                };
                ByKey[t.enemyName] = e;
                All.Add(e);
            }
            if (vanillaLevel) vanillaNames.Add(t.enemyName);
        }

        // Vanilla moons first, so a shared EnemyType prefers their lists; then all other moons.
        foreach (var vanillaLevel in new[] { true, false })
            foreach (var level in levels)
            {
                if (level == null) continue;
                if (VanillaScenes.Contains(level.sceneName) != vanillaLevel) continue;
                foreach (var s in level.Enemies ?? new List<SpawnableEnemyWithRarity>()) Add(s?.enemyType, false, false, vanillaLevel);
                foreach (var s in level.OutsideEnemies ?? new List<SpawnableEnemyWithRarity>()) Add(s?.enemyType, true, false, vanillaLevel);
                foreach (var s in level.DaytimeEnemies ?? new List<SpawnableEnemyWithRarity>()) Add(s?.enemyType, true, true, vanillaLevel);
            }

        // Then every loaded EnemyType asset no level names.
        foreach (var t in Resources.FindObjectsOfTypeAll<EnemyType>()) Add(t, false, false, false);

        // Vanilla AI classes get their vanilla name (preferring an entry seen on a vanilla moon);
        // everything else is named after its assembly.
        var vanilla = typeof(EnemyAI).Assembly;
        // Maps AI class name to display name across all three tables; ToDictionary needs the class
        // names to be distinct.
        var vanillaAi = Inside.Concat(OutsideNight)
            .Concat(OutsideDay).ToDictionary(x => x.Class, x => x.Display);

        foreach (var e in All)
        {
            var aiName = e.AiType?.Name;
            // Claims the vanilla name for an entry whose AI class is a known vanilla class not yet
            // claimed, if it was listed on a vanilla moon or no other entry with that class was.
            // Because All is in insertion order, vanilla-moon entries come first. Remaining
            // entries sharing the class become "Variants (vanilla AI)".
            if (e.AiType != null && e.AiType.Assembly == vanilla && aiName != null && vanillaAi.ContainsKey(aiName) && !VanillaByAi.ContainsKey(aiName)
                && (vanillaNames.Contains(e.Key) || !All.Any(o => !ReferenceEquals(o, e) && o.AiType == e.AiType && vanillaNames.Contains(o.Key))))
            {
                VanillaByAi[aiName] = e;
                e.Mod = "Vanilla";
                e.Display = vanillaAi[aiName];
                continue;
            }
            e.Mod = ModName(e);
            e.Display = Pretty(e.Key);
        }

        // Alphabetical by display name.
        All = All.OrderBy(e => e.Display, StringComparer.OrdinalIgnoreCase).ToList();

        Plugin.Log.LogInfo($"DNC: {All.Count} enemy types ({All.Count(e => e.Mod == "Vanilla")} vanilla)");
        // Vanilla classes in the tables that no loaded entry claimed, logged for diagnosis only.
        var missing = vanillaAi.Keys.Where(k => !VanillaByAi.ContainsKey(k)).ToList();
        if (missing.Count > 0)
            Plugin.Log.LogInfo("DNC: no vanilla enemy found for " + string.Join(", ", missing));
    }

    /// <summary>
    /// An entry without an AI component goes to "Other". Otherwise "com.github." is stripped from
    /// the assembly name, so "com.github.foo.Bar" gives "foo.Bar". Any assembly containing
    /// "biodiversity" in any case is grouped as "Biodiversity".
    /// </summary>
    private static string ModName(EnemyEntry e)
    {
        if (e.AiType == null) return "Other";
        var asm = e.AiType.Assembly.GetName().Name;
        if (e.AiType.Assembly == typeof(EnemyAI).Assembly) return "Variants (vanilla AI)";
        if (asm.StartsWith("com.github.")) asm = asm.Substring("com.github.".Length);
        if (asm.IndexOf("biodiversity", StringComparison.OrdinalIgnoreCase) >= 0) return "Biodiversity";
        return asm;
    }

    /// <summary>
    /// Only underscores change, for example "Big_Bug" becomes "Big Bug".
    /// </summary>
    private static string Pretty(string s) => s.Replace('_', ' ');

    /// <summary>Modded entries grouped by mod, ordered by mod name.</summary>
    internal static IEnumerable<IGrouping<string, EnemyEntry>> Modded() =>
        All.Where(e => e.Mod != "Vanilla").GroupBy(e => e.Mod).OrderBy(g => g.Key);

    /// <summary>
    /// Returns null when no loaded entry claimed that AI class name.
    /// </summary>
    internal static EnemyEntry Vanilla(string aiClass) { Ensure(); return VanillaByAi.TryGetValue(aiClass, out var e) ? e : null; }

    /// <summary>
    /// Moves an existing key to the front instead of duplicating it, then caps the list at eight.
    /// For example, [A, B, C] after noting B becomes [B, A, C].
    /// </summary>
    internal static void NoteSpawned(string key)
    {
        Recent.Remove(key);
        Recent.Insert(0, key);
        while (Recent.Count > 8) Recent.RemoveAt(Recent.Count - 1);
    }

    /// <summary>
    /// A null or unknown key gives null instead of throwing.
    /// </summary>
    internal static EnemyEntry Find(string key) { Ensure(); return key != null && ByKey.TryGetValue(key, out var e) ? e : null; }

    /// <summary>Whether the current level lists this enemy type inside, outside or in the daytime.</summary>
    internal static bool OnThisMoon(EnemyType t)
    {
        // Compares EnemyType references against the current level's three lists and does not
        // consult the catalog; no current level gives false.
        var level = RoundManager.Instance?.currentLevel;
        if (level == null || t == null) return false;
        bool Lists(List<SpawnableEnemyWithRarity> list) => list != null && list.Any(s => s != null && s.enemyType == t);
        return Lists(level.Enemies) || Lists(level.OutsideEnemies) || Lists(level.DaytimeEnemies);
    }

    /// <summary>
    /// Keys are AI class names as returned by Type.Name, and values are the display names given to
    /// the claiming entry.
    /// </summary>
    internal static readonly (string Class, string Display)[] Inside =
    {
        ("FlowermanAI", "Bracken"), ("DressGirlAI", "Ghost girl"), ("NutcrackerEnemyAI", "Nutcracker"),
        ("SpringManAI", "Coil-head"), ("JesterAI", "Jester"), ("MaskedPlayerEnemy", "Masked"),
        ("CrawlerAI", "Thumper"), ("SandSpiderAI", "Bunker spider"), ("ButlerEnemyAI", "Butler"),
        ("ClaySurgeonAI", "Barber"), ("CentipedeAI", "Snare flea"), ("HoarderBugAI", "Hoarding bug"),
        ("PufferAI", "Spore lizard"), ("BlobAI", "Hygrodere"), ("CaveDwellerAI", "Maneater"),
    };

    internal static readonly (string Class, string Display)[] OutsideNight =
    {
        ("MouthDogAI", "Eyeless dog"), ("ForestGiantAI", "Forest keeper"), ("RadMechAI", "Old Bird"),
        ("SandWormAI", "Earth leviathan"), ("BaboonBirdAI", "Baboon hawk"), ("BushWolfEnemy", "Kidnapper fox"),
    };

    internal static readonly (string Class, string Display)[] OutsideDay =
    {
        ("DoublewingAI", "Manticoil"), ("FlowerSnakeEnemy", "Tulip snake"),
        ("RedLocustBees", "Circuit bees"), ("DocileLocustBeesAI", "Roaming locusts"),
    };
}
