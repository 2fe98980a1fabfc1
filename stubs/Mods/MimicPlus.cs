// Stand-in for the Mimic+ mod's debug API (type MimicPlus.Debug, API version 3): voice clones of
// the players, their radio lines by group, the walkie responder (frustration, answers, a
// simulated dead teammate), layer sounds and the day's state. Lines are "played" into the day's
// record and the log; the members are the ones the game-master menu calls.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using OtherMods;

namespace MimicPlus
{
    public static class Debug
    {
        public const int ApiVersion = 3;

        private sealed class Line { public int Id; public string Group; public string Phrase; }

        private sealed class Clone
        {
            public string Name;
            public int Generation = 1;
            public bool RebuildPending;
            public int NextId = 1;
            public List<Line> Lines = new List<Line>();
            public List<Line> Previous;
        }

        // groups.json and lines*.txt, as shipped
        private static readonly Dictionary<string, string[]> Phrases = new Dictionary<string, string[]>
        {
            ["greeting"] = new[] { "hey", "hello?" },
            ["help"] = new[] { "help me", "over here" },
            ["scared"] = new[] { "what was that", "I heard something" },
            ["ship"] = new[] { "going back to the ship", "wait for me" },
            ["yes"] = new[] { "yes" },
            ["no"] = new[] { "no" },
            ["impatient"] = new[] { "I said yes already" },
            ["angry"] = new[] { "stop asking me" },
        };
        private static readonly string[] DayGroups = { "greeting", "help", "scared", "ship" };
        private static readonly string[] Layers = { "Breathing", "Static", "Wet clicks" };

        private static readonly Dictionary<string, Clone> Clones = new Dictionary<string, Clone>();
        private static readonly List<string> Played = new List<string>();
        private static ManualLogSource _log;
        private static int _answers;
        private static bool _lateNight;
        private static int _reloads;

        public static int Frustration { get; private set; }
        public static bool SimulatingDeadTeammate { get; private set; }

        /// <summary>Mimic+ processes while this PC is in a game.</summary>
        public static bool Available => StandIns.Local != null;

        internal static void Reset()
        {
            Clones.Clear();
            Played.Clear();
            _answers = 0;
            _lateNight = false;
            _reloads = 0;
            Frustration = 0;
            SimulatingDeadTeammate = false;
            _log = StandIns.Log("Mimic+");
        }

        // A clone for every player in the lobby, made the first time it is asked for.
        private static Dictionary<string, Clone> Known()
        {
            foreach (var p in StandIns.Players())
            {
                string key = p.playerSteamId.ToString();
                if (!Clones.TryGetValue(key, out var c))
                {
                    c = new Clone();
                    foreach (var g in Phrases.Keys.Where(g => g != "impatient" && g != "angry"))
                        foreach (var phrase in Phrases[g]) Add(c, g, phrase);
                    Clones[key] = c;
                }
                c.Name = p.playerUsername;
            }
            return Clones;
        }

        private static void Add(Clone c, string group, string phrase)
        {
            c.Lines.Add(new Line { Id = c.NextId++, Group = group, Phrase = phrase });
        }

        private static Clone Get(string key) => key != null && Known().TryGetValue(key, out var c) ? c : null;

        private static Clone HostClone()
        {
            var me = StandIns.Local;
            return me == null ? null : Get(me.playerSteamId.ToString());
        }

        private static bool Play(Clone c, Line l, string how)
        {
            if (c == null || l == null) return false;
            string text = c.Name + ": \"" + l.Phrase + "\"" + (how.Length > 0 ? " (" + how + ")" : "");
            Played.Add(text);
            _log.LogInfo("Radio: " + text);
            return true;
        }

        public static string[] Players() => Known().Select(kv => kv.Key + "|" + kv.Value.Name).ToArray();

        public static string[] Groups() => DayGroups.ToArray();

        public static string[] Lines(string key, string group)
        {
            var c = Get(key);
            if (c == null) return new string[0];
            return c.Lines.Where(l => l.Group == group).Select(l => l.Id + "|gen " + c.Generation + "|" + l.Phrase).ToArray();
        }

        /// <summary>A random line of that clone ("" = anyone) in that group ("" = any day group).</summary>
        public static bool ForceRadioMimic(string key, string group)
        {
            var pool = Known().Where(kv => string.IsNullOrEmpty(key) || kv.Key == key)
                .SelectMany(kv => kv.Value.Lines.Where(l => string.IsNullOrEmpty(group) ? DayGroups.Contains(l.Group) : l.Group == group)
                    .Select(l => (kv.Value, l))).ToList();
            if (pool.Count == 0) return false;
            var pick = pool[UnityEngine.Random.Range(0, pool.Count)];
            return Play(pick.Item1, pick.Item2, "");
        }

        public static bool PlayLine(string key, string id)
        {
            var c = Get(key);
            return c != null && Play(c, c.Lines.FirstOrDefault(l => l.Id.ToString() == id), "");
        }

        /// <summary>Only the host runs the responder.</summary>
        public static bool SimulateDeadTeammate(bool on)
        {
            if (!StandIns.IsHost) return false;
            SimulatingDeadTeammate = on;
            return true;
        }

        public static string ResponderState()
        {
            string[] moods = { "clean", "lies", "impatient", "angry" };
            return "Responder: frustration " + Frustration + " (" + moods[Frustration] + "), " + _answers + " answer" + (_answers == 1 ? "" : "s") + " today"
                + (SimulatingDeadTeammate ? ", simulating a dead teammate with your voice" : "");
        }

        public static bool SetFrustration(int level)
        {
            if (level < 0 || level > 3) return false;
            Frustration = level;
            return true;
        }

        /// <summary>What the clone answering the walkie says to that question ("" = no reply).</summary>
        public static string FakeQuestion(string question)
        {
            var c = SimulatingDeadTeammate ? HostClone() : Known().Values.FirstOrDefault(x => x.Lines.Count > 0);
            if (c == null) return "";
            string q = (question ?? "").Trim().ToLowerInvariant();
            string kind;
            if (q == "are you alive?" || q == "can you hear me?") kind = "yes";
            else if (q == "are you dead?") kind = "no";
            else if (q.Contains("ship")) kind = "ship";
            else return "";
            // 1 lies, 2 and 3 answer in their mood when the clone has such a line.
            if (Frustration == 1 && kind != "ship") kind = kind == "yes" ? "no" : "yes";
            else if (Frustration >= 2 && c.Lines.Any(l => l.Group == (Frustration == 2 ? "impatient" : "angry")))
                kind = Frustration == 2 ? "impatient" : "angry";
            var line = c.Lines.FirstOrDefault(l => l.Group == kind);
            if (line == null) return "";
            _answers++;
            // every third answer in a day wears its patience down
            if (_answers % 3 == 0 && Frustration < 3) Frustration++;
            Play(c, line, "answer");
            return c.Name + "'s mimic answers: \"" + line.Phrase + "\"";
        }

        public static bool ForceResponse(string key, string kind)
        {
            var c = Get(key);
            return c != null && Play(c, c.Lines.FirstOrDefault(l => l.Group == kind), "response");
        }

        public static bool PreviewDistortion(string key, int level)
        {
            var c = Get(key);
            if (c == null || level < 0 || level > 3) return false;
            return Play(c, c.Lines.FirstOrDefault(), "distortion " + level);
        }

        public static string[] LayerSounds() => Layers.ToArray();

        public static bool PreviewLayerSound(string name)
        {
            var c = HostClone();
            if (!Layers.Contains(name) || c == null) return false;
            return Play(c, c.Lines.FirstOrDefault(), "layer " + name + ", level 3");
        }

        public static bool ResetResponderDay()
        {
            _answers = 0;
            Frustration = 0;
            return true;
        }

        public static bool ForceLateNight()
        {
            if (!StandIns.Landed || _lateNight) return false;
            _lateNight = true;
            _log.LogInfo("Late-night phase started");
            return true;
        }

        /// <summary>The clone is rebuilt on the next pass (the next frame here).</summary>
        public static bool Reclone(string key)
        {
            var c = Get(key);
            if (c == null) return false;
            c.RebuildPending = true;
            return true;
        }

        public static bool RollbackClone(string key)
        {
            var c = Get(key);
            if (c == null || c.Previous == null) return false;
            c.Lines = c.Previous;
            c.Previous = null;
            c.Generation--;
            return true;
        }

        /// <summary>n more lines in each day group, plus an answer line in the current mood.</summary>
        public static bool GenerateLines(string key, int count)
        {
            var c = Get(key);
            if (c == null || count < 1) return false;
            string[] endings = { "?", "!", "...", " please" };
            foreach (var g in DayGroups)
                for (int i = 0; i < count; i++)
                {
                    int n = c.Lines.Count(l => l.Group == g);
                    Add(c, g, Phrases[g][n % Phrases[g].Length] + endings[n % endings.Length]);
                }
            if (Frustration >= 2)
            {
                string mood = Frustration == 2 ? "impatient" : "angry";
                if (!c.Lines.Any(l => l.Group == mood)) Add(c, mood, Phrases[mood][0]);
            }
            return true;
        }

        /// <summary>Re-reads the shipped groups and lines: every clone starts again from them.</summary>
        public static void ReloadTextFiles()
        {
            Clones.Clear();
            _reloads++;
            Known();
        }

        public static string[] TodayState()
        {
            var rows = new List<string>
            {
                StandIns.Landed ? "Landed on " + StartOfRound.Instance.currentLevel.PlanetName : "In orbit",
                "Late-night phase: " + (_lateNight ? "on" : "off"),
                ResponderState(),
                "Lines played today: " + Played.Count + (Played.Count > 0 ? " (last " + Played[Played.Count - 1] + ")" : ""),
            };
            foreach (var c in Known().Values) rows.Add("Clone " + c.Name + ": gen " + c.Generation + ", " + c.Lines.Count + " lines");
            if (_reloads > 0) rows.Add("Text files reloaded " + _reloads + "x");
            return rows.ToArray();
        }

        internal static void Tick()
        {
            foreach (var c in Clones.Values.Where(c => c.RebuildPending))
            {
                c.RebuildPending = false;
                c.Previous = c.Lines;
                c.Lines = new List<Line>();
                foreach (var l in c.Previous) Add(c, l.Group, l.Phrase);
                c.Generation++;
                _log.LogInfo("Clone of " + c.Name + " rebuilt (gen " + c.Generation + ")");
            }
        }

        internal static void OnTakeoff()
        {
            Played.Clear();
            _lateNight = false;
            ResetResponderDay();
        }
    }
}
