/*
 * Gathers audio clips two ways. For a monster, it walks the enemy prefab's AI script fields, its
 * behaviour states, the type's own clip list and every AudioSource. For the world, each label has
 * a list of getters tried in turn, with name-pattern fallbacks. NamedFor matches the Named table's
 * pipe-separated alternatives against a monster's clip labels as plain case-insensitive
 * substrings, while Aud treats its string as a regex over every loaded clip. Results are cached
 * per enemy key in ByEnemy and per level ID for world rows, and each clip found is recorded by
 * name in ByName, which Resolve reads before searching all loaded clips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace DefinitelyNotCheats
{
    /// <summary>Sounds the EnemyVoice targets can play, plus the world ones people asked for
    /// (footsteps, creaks, knocks, the landmine beep, and so on).</summary>
    internal static class SoundCatalog
    {
        /// <summary>Every clip a monster's prefab can make: walk it once.</summary>
        internal static List<(string, AudioClip)> ClipsOf(EnemyEntry e)
        {
            // A null entry gets a fresh empty list that is not cached.
            if (e == null) return new List<(string, AudioClip)>();
            // A cached list is handed back as is, so every caller shares the same list object.
            if (ByEnemy.TryGetValue(e.Key, out var known)) return known;
            var list = new List<(string, AudioClip)>();
            var seen = new HashSet<AudioClip>();
            // Add drops nulls and clips already seen for this monster, so a clip reachable from
            // two fields keeps only its first label, shaped "fieldName/clipName".
            void Add(string field, AudioClip c)
            {
                if (c == null || !seen.Add(c)) return;
                list.Add((field + "/" + c.name, c));
                ByName[c.name] = c;               // by-name often picks these up later
            }
            try
            {
                var prefab = e.Type.enemyPrefab;
                // Passing true finds the AI script even on an inactive child of the prefab.
                var ai = prefab != null ? prefab.GetComponentInChildren<EnemyAI>(true) : null;
                if (ai != null)
                {
                    // every Audio field on the script and on every class above it
                    for (var t = ai.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                      BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            // The type walk stops before MonoBehaviour, and DeclaredOnly keeps
                            // each level from listing inherited fields again. Only fields typed
                            // exactly AudioClip or AudioClip[] are read.
                            if (f.FieldType == typeof(AudioClip)) Add(f.Name, f.GetValue(ai) as AudioClip);
                            else if (f.FieldType == typeof(AudioClip[]))
                                foreach (var c in (f.GetValue(ai) as AudioClip[]) ?? Array.Empty<AudioClip>())
                                    Add(f.Name, c);
                        }
                    // the state sounds the monster plays for itself
                    foreach (var s in ai.enemyBehaviourStates ?? Array.Empty<EnemyBehaviourState>())
                        if (s != null) { Add("state " + s.name, s.VoiceClip); Add("state " + s.name, s.SFXClip); }
                }
                // The type's own clip list comes after the AI script, and AudioSource clips come
                // last, labelled with the object's name. This order decides which label a
                // duplicate clip keeps.
                foreach (var c in e.Type.audioClips ?? Array.Empty<AudioClip>()) Add("audioClips", c);
                if (prefab != null)
                    foreach (var src in prefab.GetComponentsInChildren<AudioSource>(true))
                        Add(src.name, src.clip);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("DNC: sounds of " + e.Key + ": " + ex.Message); }
            // Reached even after an exception, so a walk that threw partway caches whatever it had
            // gathered by then.
            ByEnemy[e.Key] = list;
            return list;
        }

        /// <summary>The clips a monster's known sounds point at, in our fixed order.</summary>
        internal static List<SoundPick> NamedFor(string aiClass)
        {
            // If Vanilla hands back null, ClipsOf yields an empty list and every row below keeps a
            // null Clip.
            var clips = ClipsOf(EnemyCatalog.Vanilla(aiClass));
            var rows = new List<SoundPick>();
            // Every Named entry for this class yields one row, in table order, whether or not a
            // clip matches.
            foreach (var (_, label, pick) in Named.Where(x => x.ai == aiClass))
            {
                AudioClip clip = null;
                // alternatives are written preferred-first; the first one that matches anything wins
                foreach (var alt in pick.Split('|'))
                {
                    // This is a substring test on the whole "field/clip" label, so an alternative
                    // can match a field name as well as a clip name. For "anger|angry|hiss",
                    // "anger" is tried against every clip before "angry" is tried at all. Within
                    // one alternative, the earliest clip in ClipsOf order wins.
                    clip = clips.Where(c => c.Item1.IndexOf(alt, StringComparison.OrdinalIgnoreCase) >= 0)
                                .Select(c => c.Item2).FirstOrDefault();
                    if (clip != null) break;
                }
                rows.Add(new SoundPick { Label = label, Clip = clip });
            }
            return rows;
        }

        /// <summary>
        /// The world rows built for the level ID held in _worldLevel.
        /// </summary>
        private static List<SoundPick> _world;
        /// <summary>
        /// int.MinValue can never equal the -1 used when no level is loaded.
        /// </summary>
        private static int _worldLevel = int.MinValue;

        /// <summary>The world sounds nobody should have to hunt for, in the dev menu's order.</summary>
        internal static List<SoundPick> World()
        {
            // With no RoundManager or no current level, -1 stands in and is cached like any other
            // level ID.
            var level = RoundManager.Instance?.currentLevel?.levelID ?? -1;
            if (_world != null && level == _worldLevel) return _world;
            _worldLevel = level;
            // The rows read scene objects such as vents, valves and the breaker, so a changed
            // level ID rebuilds them.
            return _world = BuildWorld();
        }

        private static AudioClip[] _allClips;
        /// <summary>
        /// The full scan of loaded clips runs once and is reused until BuildWorld clears it.
        /// </summary>
        private static AudioClip[] AllClips() => _allClips ??= Resources.FindObjectsOfTypeAll<AudioClip>();

        private static List<SoundPick> BuildWorld()
        {
            // Clearing the scan lets the Aud fallbacks see clips loaded with the new level.
            _allClips = null;
            var sor = StartOfRound.Instance;
            // Pick returns the first item in the game's item list whose spawn prefab carries a
            // component of type T, or null.
            Item Pick<T>() where T : Component =>
                sor?.allItemsList?.itemsList?.FirstOrDefault(i => i != null && i.spawnPrefab != null && i.spawnPrefab.GetComponent<T>() != null);
            var walkie = Pick<WalkieTalkie>()?.spawnPrefab?.GetComponent<WalkieTalkie>();
            // If mine, turret or walkie stays null, the lambdas that use it throw, First swallows
            // the exception, and the row falls through to its next try.
            var mine = Hazards.Prefab("mine")?.GetComponentInChildren<Landmine>(true);
            var turret = Hazards.Prefab("turret")?.GetComponentInChildren<Turret>(true);
            // Each row lists its tries in order of preference. An empty array, a null object or a
            // missing clip moves on to the next try, and a row whose tries all fail keeps a null
            // Clip.
            var rows = new List<SoundPick>
            {
                new() { Label = "Footsteps behind", Clip = First(() => sor.footstepSurfaces[0].clips[0]) },
                new() { Label = "Door creak",     Clip = First(() => sor.creakOpenDoorMetal[0],
                                                       () => sor.creakOpenDoorWooden[0],
                                                       () => Aud(@"creak")) },
                new() { Label = "Door knock",     Clip = First(() => Aud(@"knock")) },
                new() { Label = "Vent rattle",    Clip = First(() => RoundManager.Instance.allEnemyVents[0].ventCrawlSFX,
                                                       () => Aud(@"vent")) },
                new() { Label = "Steam valve hiss", Clip = First(() => Game.Valves[0].steamBlowSFX,
                                                       () => Game.Valves[0].valveBurstSFX,
                                                       () => Aud(@"steam|valve")) },
                new() { Label = "Landmine beep",  Clip = First(() => mine.mineTrigger, () => mine.minePress) },
                new() { Label = "Turret wind-up", Clip = First(() => turret.chargingSFX, () => turret.detectPlayerSFX) },
                new() { Label = "Breaker clunk",  Clip = First(() => Game.Breaker.switchPowerSFX, () => Aud(@"breaker")) },
                new() { Label = "Item clatter",   Clip = First(
                    () => sor.allItemsList.itemsList.Where(i => i != null && i.dropSFX != null)
                              .Select(i => i.dropSFX).FirstOrDefault(c => c.name.IndexOf("metal", StringComparison.OrdinalIgnoreCase) >= 0),
                    () => sor.allItemsList.itemsList.First(i => i != null && i.dropSFX != null).dropSFX) },
                new() { Label = "Walkie static burst", Clip = First(() => walkie.startTransmissionSFX[0],
                                                       () => walkie.talkingOnWalkieTalkieNotHeldSFX, () => Aud(@"static")) },
            };
            // Rows with a null Clip stay in the list, so the menu order never shifts.
            return rows;
        }

        /// <summary>The first clip any of the tries hands back; a try that throws is skipped.</summary>
        internal static AudioClip First(params Func<AudioClip>[] tries)
        {
            // Tries run in order and any exception is swallowed. The first non-null clip is
            // recorded in ByName so Resolve finds it later. Example: if creakOpenDoorMetal is
            // empty, indexing [0] throws, so the wooden creak is tried, then Aud("creak").
            foreach (var f in tries)
                try { var c = f(); if (c != null) { ByName[c.name] = c; return c; } }
                catch { }
            // Null when there are no tries or every try throws or yields null.
            return null;
        }

        /// <summary>First clip whose name matches, anywhere (a full scan).</summary>
        internal static AudioClip Aud(string rx) =>
            AllClips().FirstOrDefault(c => c != null && Regex.IsMatch(c.name, rx, RegexOptions.IgnoreCase));

        /// <summary>The order monsters should sit in, both in the Test bar and in the dev menu.</summary>
        internal static readonly (string ai, string label)[] Order = {
            ("FlowermanAI", "Bracken"),
            ("DressGirlAI", "Ghost girl"),
            ("NutcrackerEnemyAI", "Nutcracker"),
            ("CrawlerAI", "Thumper"),
            ("JesterAI", "Jester"),
            ("SpringManAI", "Coil-head"),
            ("MaskedPlayerEnemy", "Masked"),
            ("HoarderBugAI", "Hoarding bug"),
            ("SandSpiderAI", "Bunker spider"),
            ("CentipedeAI", "Snare flea"),
            ("ButlerEnemyAI", "Butler"),
            ("ClaySurgeonAI", "Barber"),
            ("CaveDwellerAI", "Maneater"),
            ("MouthDogAI", "Eyeless dog"),
            ("ForestGiantAI", "Forest keeper"),
            ("RadMechAI", "Old Bird"),
            ("SandWormAI", "Earth leviathan"),
            ("BaboonBirdAI", "Baboon hawk"),
        };

        // memoised by clip name
        private static readonly Dictionary<string, AudioClip> ByName = new();
        /// <summary>
        /// One clip list per enemy key, built on first request by ClipsOf.
        /// </summary>
        private static readonly Dictionary<string, List<(string, AudioClip)>> ByEnemy = new();

        /// <summary>Any live clip, by name: the clips already seen first, then a search of every
        /// loaded clip. Memoised, a miss included.</summary>
        internal static AudioClip Resolve(string name)
        {
            // A null or empty name returns null and nothing is cached.
            if (string.IsNullOrEmpty(name)) return null;
            if (ByName.TryGetValue(name, out var hit)) return hit;
            // A miss costs a scan of every loaded clip. The null result is then cached, so a clip
            // loaded later under this name is only found once Add or First writes it into ByName.
            hit = Resources.FindObjectsOfTypeAll<AudioClip>().FirstOrDefault(x => x != null && x.name == name);
            ByName[name] = hit;
            return hit;   // caching the miss too
        }

        /// <summary>
        /// Each entry holds the AI class, the menu label and alternatives split on '|'. NamedFor
        /// tests them as substrings, not regexes, so "giggl" matches a clip labelled "Giggle"
        /// regardless of case.
        /// </summary>
        private static readonly (string ai, string label, string pick)[] Named = {
            ("FlowermanAI",        "Angry hiss",            @"anger|angry|hiss"),
            ("FlowermanAI",        "\"Found you\" growl",   @"growl|found|stare|creatureangervoice"),
            ("FlowermanAI",        "Neck crack",            @"crackneck"),
            ("DressGirlAI",        "Breathing",             @"breath"),
            ("DressGirlAI",        "Giggle",                @"giggl|laugh"),
            ("DressGirlAI",        "Skipping footsteps",    @"skip"),
            ("NutcrackerEnemyAI",  "Shotgun reload",        @"reload"),
            ("NutcrackerEnemyAI",  "Head-turn whirr",       @"torsofinishturning|turn|whirr"),
            ("NutcrackerEnemyAI",  "The kick",              @"kick"),
            ("CrawlerAI",          "Roar",                  @"longroar|shortroar|roar"),
            ("CrawlerAI",          "Scrabbling run",        @"footstep|scrabbl|run"),
            ("JesterAI",           "Music box winding (5 s)", @"popgoestheweasel|weasel|musicbox|crank"),
            ("JesterAI",           "Pop scream",            @"screaming|scream|popup"),
            ("SpringManAI",        "Spring boing",          @"springnoise|spring|boing"),
            ("SpringManAI",        "Slow footsteps",        @"footstep|step"),
            ("MaskedPlayerEnemy",  "Laugh",                 @"laugh"),
            ("MaskedPlayerEnemy",  "Player-like footstep run", @"footstep|step|run"),
            ("HoarderBugAI",       "Chirp (\"yippee\")",    @"chitter|yippee|chirp"),
            ("SandSpiderAI",       "Skittering",            @"footstep|skitter"),
            ("SandSpiderAI",       "Web snap",              @"breakweb|hitweb|web"),
            ("CentipedeAI",        "Ceiling clicks",        @"click|cling|shriekclips"),
            ("CentipedeAI",        "Drop shriek",           @"fallshriek|shriek"),
            ("ButlerEnemyAI",      "Footsteps",             @"footsteps|footstep"),
            ("ButlerEnemyAI",      "Popping sound",         @"pop|burst|inflat"),
            ("ClaySurgeonAI",      "Scissor snip",          @"snip|scissor"),
            ("ClaySurgeonAI",      "Drum beat",             @"snaredrum|drum|parade"),
            ("CaveDwellerAI",      "Crying baby",           @"fakecry|cry|baby"),
            ("CaveDwellerAI",      "Transform screech",     @"transformation|screech|transform"),
            ("MouthDogAI",         "Breathing",             @"breathing|breath"),
            ("MouthDogAI",         "Howl",                  @"screamsfx|scream|howl"),
            ("ForestGiantAI",      "Distant footsteps",     @"stomp|footstep|step|distant"),
            ("RadMechAI",          "Alarm beep",            @"alarm|beep|spotlightflicker"),
            ("RadMechAI",          "Distant stomp",         @"stomp|step|footstep|distant"),
            ("SandWormAI",         "Rumble",                @"groundrumble|ambientrumble|rumble"),
            ("BaboonBirdAI",       "Caw",                   @"cawscream|cawlaugh|caw"),
        };
    }
}
