// The launcher's session: the host's part of starting the mod (what the game and BepInEx do
// before and around Plugin.Awake), and the commands that stand in for a player's keys and the
// game's own doings. Program feeds it lines; the tests call Start and Run directly.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using GameStandIn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using BepLogger = BepInEx.Logging.Logger;

namespace Launcher
{
    public sealed class Session
    {
        public const float Frame = 1f / 60f;
        const int FramesBetweenCommands = 3;
        const float ConnectTimeout = 10f;

        public static Session Current { get; private set; }

        public Options Options { get; }
        public string Dir { get; }
        // Another PC is (or may be) on the line: frames then run at the real clock's pace.
        public bool Networked => Options.Client || Options.Port != 0;
        public bool Quit { get; private set; }

        int _logShown;
        bool _connected;
        string _screenShown = "";
        readonly StringBuilder _out = new StringBuilder();

        Session(Options options, string dir)
        {
            Options = options;
            Dir = dir;
        }

        // Everything the game and BepInEx do up to a running lobby, in their order.
        public static Session Start(Options options = null)
        {
            options ??= new Options();
            Current?.Stop();
            string dir = options.Dir ?? Path.Combine(Path.GetTempPath(), "dnc-launcher-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            dir = Path.GetFullPath(dir);

            var s = new Session(options, dir);
            Current = s;
            BepLogger.Lines.Clear();
            Frames.Reset();
            Moon.Build();
            var plugins = new List<Assembly>();
            // A lobby whose host lacks the plug-in is a game without it: only the client has DNC.
            if (!options.NoDnc) plugins.Add(Assembly.Load(new AssemblyName("DefinitelyNotCheats")));
            if (!options.NoMods) plugins.Add(LoadMods());
            // The plug-in assemblies are handed straight to Chainloader.Start, with dir as the
            // root. BepInEx's own chainloader instead finds plug-in DLLs by scanning its plugins
            // folder.
            Chainloader.Start(dir, plugins);

            var go = new GameObject("NetworkManager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var nm = go.AddComponent<NetworkManager>();
            nm.Port = options.Port;
            if (!options.Client)
            {
                if (!nm.StartHost())
                {
                    s.Stop();
                    throw new LaunchException("could not host on 127.0.0.1:" + options.Port + " (is another host using that port?)");
                }
                s.Step(FramesBetweenCommands);
                return s;
            }
            if (!nm.StartClient())
            {
                s.Stop();
                throw new LaunchException("could not join a host on 127.0.0.1:" + options.Port + ". Start the host first, with --port " + options.Port);
            }
            // The host tells the client its id at once; the game's side of joining runs in frames.
            var clock = Stopwatch.StartNew();
            while (!nm.IsConnectedClient)
            {
                if (clock.Elapsed.TotalSeconds > ConnectTimeout)
                {
                    s.Stop();
                    throw new LaunchException("the host on 127.0.0.1:" + options.Port + " did not let us in within " + ConnectTimeout + " s");
                }
                s.Step(1);
            }
            s.Step(FramesBetweenCommands);
            return s;
        }

        // Kept out of Start so that --no-mods never loads the OtherMods assembly: the JIT loads
        // an assembly when it compiles a method that calls into it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Assembly LoadMods()
        {
            OtherMods.StandIns.Install();
            return typeof(OtherMods.StandIns).Assembly;
        }

        public void Stop()
        {
            try { if (NetworkManager.Singleton != null) NetworkManager.Singleton.Shutdown(); }
            catch { }
            if (Current == this) Current = null;
        }

        // Runs n frames; with another PC on the line, at the real clock's pace.
        public void Step(int frames)
        {
            var clock = Stopwatch.StartNew();
            for (int i = 1; i <= frames; i++)
            {
                // Each frame advances game time by exactly Frame (1/60 s), however long it really
                // took, unlike a running Unity player, whose Time.deltaTime follows the wall
                // clock. Only when Networked does the loop sleep to keep pace with real time, and
                // it sleeps only while ahead of the real clock. For example, if frame 3 finishes
                // after 20 ms, ahead is 3 × 16.67 − 20 = 30 ms, so the thread sleeps 30 ms.
                Frames.Step(Frame);
                if (!Networked) continue;
                int ahead = (int)(i * Frame * 1000 - clock.ElapsedMilliseconds);
                if (ahead > 0) Thread.Sleep(ahead);
            }
        }

        public void Wait(float seconds) => Step(Math.Max(1, (int)Math.Round(seconds / Frame)));

        public static bool IsBlank(string line)
        {
            var t = line?.Trim();
            return string.IsNullOrEmpty(t) || t.StartsWith("#");
        }

        // One command; returns what it printed, then the new log lines and the screen if it changed.
        public string Run(string command)
        {
            _out.Clear();
            if (IsBlank(command)) return "";
            var words = command.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            bool showScreen = false, steps = true;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "key": Need(words, 2, "key CHORD"); Press(Keys(words[1])); break;
                    case "hold":
                        Need(words, 3, "hold KEY SECONDS");
                        Hold(Keys(words[1]), Seconds(words[2]));
                        break;
                    case "wait": Need(words, 2, "wait SECONDS"); Wait(Seconds(words[1])); steps = false; break;
                    case "screen": showScreen = true; steps = false; break;
                    case "state": Say(State()); steps = false; break;
                    case "quit": case "exit": Quit = true; steps = false; break;
                    case "land": Moon.Land(words.Length > 1 ? Level(words[1]) : -1); break;
                    case "takeoff": Moon.TakeOff(); break;
                    case "leave":
                        // Leaving the game also leaves the lobby, as the game does.
                        Moon.LeaveGame();
                        if (NetworkManager.Singleton != null) NetworkManager.Singleton.Shutdown();
                        break;
                    case "move":
                        Need(words, 5, "move SLOT X Y Z");
                        Moon.MovePlayer(Slot(words[1]), new Vector3(Number(words[2]), Number(words[3]), Number(words[4])));
                        break;
                    case "turn": Need(words, 3, "turn SLOT YAW"); Moon.TurnPlayer(Slot(words[1]), Number(words[2])); break;
                    case "inside":
                    case "outside":
                        Need(words, 2, words[0] + " SLOT [DOOR]");
                        var door = words.Length > 2 ? (int)Number(words[2]) : 0;
                        var why = words[0] == "inside" ? Moon.SendInside(Slot(words[1]), door) : Moon.SendOutside(Slot(words[1]), door);
                        if (why != null) Say("error: " + why);
                        break;
                    case "flag":
                        Need(words, 3, "flag SLOT inside|outside");
                        Moon.SetInsideFlag(Slot(words[1]), OneOf(words[2], "inside", "outside") == "inside");
                        break;
                    case "kill": Need(words, 2, "kill SLOT"); Moon.KillPlayer(Slot(words[1])); break;
                    case "give":
                        Need(words, 3, "give SLOT ITEM");
                        var item = string.Join(" ", words.Skip(2));
                        if (Moon.GiveItem(Slot(words[1]), item) == null) Say("error: no item '" + item + "' given (names: " + ItemNames() + "; the player must be alive)");
                        break;
                    case "flashlight":
                    case "walkie":
                        Need(words, 3, words[0] + " SLOT on|off");
                        bool on = OneOf(words[2], "on", "off") == "on";
                        if (!(words[0] == "flashlight" ? Moon.SwitchFlashlight(Slot(words[1]), on) : Moon.SwitchWalkie(Slot(words[1]), on)))
                            Say("error: they carry no " + (words[0] == "walkie" ? "walkie-talkie" : "flashlight") + " that switches " + words[2]);
                        break;
                    case "grab":
                        Need(words, 3, "grab SLOT SECONDS");
                        var enemy = Moon.Grab(Slot(words[1]), Seconds(words[2]));
                        if (enemy == null) Say("error: nothing can grab them (dead, or no game)");
                        break;
                    case "terminal": Moon.OpenTerminal(words.Length < 2 || OneOf(words[1], "on", "off") == "on"); break;
                    case "quickmenu": Need(words, 2, "quickmenu on|off"); Moon.OpenQuickMenu(OneOf(words[1], "on", "off") == "on"); break;
                    case "config":
                        Need(words, 4, "config SECTION KEY VALUE");
                        Config(words[1], words[2], RestAfter(command, 3));
                        break;
                    default:
                        Say("error: unknown command '" + words[0] + "' (key, hold, wait, screen, state, land, takeoff, leave, move, turn, inside, outside, flag, kill, give, flashlight, walkie, grab, terminal, quickmenu, config, quit)");
                        steps = false;
                        break;
                }
            }
            catch (CommandError e) { Say("error: " + e.Message); steps = false; }
            catch (Exception e) { Say("error: " + words[0] + " failed: " + e.GetType().Name + ": " + e.Message); }
            if (steps) Step(FramesBetweenCommands);
            Append(NewLogLines());
            var screen = Screen();
            if (showScreen || screen != _screenShown) Append(screen.Length == 0 ? "screen: (nothing drawn)" : "screen:\n" + screen);
            _screenShown = screen;
            return _out.ToString().TrimEnd('\n');
        }

        // What has piled up since the last print: log lines, then the screen if it changed.
        public string Output()
        {
            _out.Clear();
            Append(NewLogLines());
            var screen = Screen();
            if (screen != _screenShown && screen.Length > 0) Append("screen:\n" + screen);
            _screenShown = screen;
            return _out.ToString().TrimEnd('\n');
        }

        public string NewLogLines()
        {
            var lines = BepLogger.Lines;
            if (_logShown > lines.Count) _logShown = 0;
            var text = string.Join("\n", lines.Skip(_logShown));
            _logShown = lines.Count;
            // A client whose host went away is told once.
            bool connected = NetworkManager.Singleton != null && NetworkManager.Singleton.IsConnectedClient;
            if (_connected && !connected && Options.Client)
                text += (text.Length > 0 ? "\n" : "") + "launcher: the host on 127.0.0.1:" + Options.Port + " is gone";
            _connected = connected;
            return text;
        }

        // The last frame's GUI calls, one a line, indented.
        public string Screen() => string.Join("\n", GUI.Drawn.Select(l => "  " + l));

        void Say(string line) => _out.Append(line).Append('\n');
        void Append(string text) { if (!string.IsNullOrEmpty(text)) Say(text); }

        // ---- keys ----

        // Player-friendly names for keys; anything else is tried as the Key enum's own name.
        static readonly Dictionary<string, string> KeyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ctrl"] = "LeftCtrl", ["control"] = "LeftCtrl", ["shift"] = "LeftShift", ["alt"] = "LeftAlt",
            ["up"] = "UpArrow", ["down"] = "DownArrow", ["left"] = "LeftArrow", ["right"] = "RightArrow",
            ["return"] = "Enter", ["del"] = "Delete", ["esc"] = "Escape", ["\\"] = "Backslash",
        };

        static List<Key> Keys(string chord)
        {
            var keys = new List<Key>();
            foreach (var name in chord.Split('+', StringSplitOptions.RemoveEmptyEntries))
            {
                var n = KeyNames.TryGetValue(name, out var known) ? known : name;
                if (n.Length == 1 && char.IsDigit(n[0])) n = "Digit" + n;
                if (!Enum.TryParse(n, true, out Key k) || int.TryParse(n, out _))
                    throw new CommandError("no key '" + name + "' (e.g. ctrl, shift, backslash, end, enter, up, down, left, right, backspace, delete, escape, space, w)");
                keys.Add(k);
            }
            if (keys.Count == 0) throw new CommandError("key wants a key, e.g. key ctrl+shift+backslash");
            return keys;
        }

        // All keys down for one frame, then up for one.
        void Press(List<Key> keys)
        {
            foreach (var k in keys) Keyboard.current.SetKey(k, true);
            Step(1);
            foreach (var k in keys) Keyboard.current.SetKey(k, false);
            Step(1);
        }

        void Hold(List<Key> keys, float seconds)
        {
            foreach (var k in keys) Keyboard.current.SetKey(k, true);
            Wait(seconds);
            foreach (var k in keys) Keyboard.current.SetKey(k, false);
            Step(1);
        }

        // ---- the game's doings ----

        static string RestAfter(string command, int words)
        {
            var rest = command.Trim();
            for (int i = 0; i < words; i++)
            {
                int space = rest.IndexOfAny(new[] { ' ', '\t' });
                rest = rest.Substring(space + 1).TrimStart();
            }
            return rest;
        }

        // Writes the value into the plug-in's .cfg file as a user would, then has BepInEx read it again.
        void Config(string section, string key, string value)
        {
            var info = Chainloader.PluginInfos.Values.FirstOrDefault(p => p.Instance != null && p.Instance.GetType().Assembly.GetName().Name == "DefinitelyNotCheats")
                ?? throw new CommandError("the plug-in isn't loaded");
            var config = ((BaseUnityPlugin)info.Instance).Config;
            var path = config.ConfigFilePath;
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int start = lines.FindIndex(l => l.Trim() == "[" + section + "]");
            if (start < 0)
            {
                lines.Add("");
                lines.Add("[" + section + "]");
                lines.Add(key + " = " + value);
            }
            else
            {
                int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
                if (end < 0) end = lines.Count;
                int at = lines.FindIndex(start + 1, end - start - 1, l => l.Split('=')[0].Trim() == key && !l.TrimStart().StartsWith("#"));
                if (at >= 0) lines[at] = key + " = " + value;
                else lines.Insert(end, key + " = " + value);
            }
            File.WriteAllLines(path, lines);
            Say("config: [" + section + "] " + key + " = " + value + " written to " + path);
            config.Reload();
        }

        // A short summary of the world.
        string State()
        {
            var sb = new StringBuilder();
            var sor = StartOfRound.Instance;
            var nm = NetworkManager.Singleton;
            if (nm != null)
                sb.Append("net: ").Append(nm.IsHost ? "host" : nm.IsConnectedClient ? "client " + nm.LocalClientId : "offline")
                  .Append(", clients ").Append(string.Join(",", nm.ConnectedClientsIds)).Append('\n');
            if (sor == null) return sb.Append("no game").ToString();
            sb.Append(sor.inShipPhase ? "in orbit over" : sor.shipIsLeaving ? "taking off from" : "landed on").Append(' ').Append(sor.currentLevel != null ? sor.currentLevel.PlanetName : "?");
            var tod = TimeOfDay.Instance;
            if (tod != null)
            {
                int mins = 6 * 60 + Mathf.FloorToInt(tod.normalizedTimeOfDay * 60f * tod.numberOfHours);
                sb.Append(", time ").Append((mins / 60).ToString("00")).Append(':').Append((mins % 60).ToString("00"));
            }
            if (tod != null)
                sb.Append(", weather ").Append(tod.currentLevelWeather)
                  .Append(", quota ").Append(tod.quotaFulfilled).Append('/').Append(tod.profitQuota)
                  .Append(", ").Append(tod.daysUntilDeadline).Append(" days left");
            var terminal = Moon.Terminal;
            if (terminal != null) sb.Append(", credits ").Append(terminal.groupCredits);
            sb.Append('\n');
            foreach (PlayerControllerB p in sor.allPlayerScripts)
            {
                if (p == null || (!p.isPlayerControlled && !p.isPlayerDead)) continue;
                sb.Append("player ").Append(p.playerClientId).Append(' ').Append(p.playerUsername).Append(p == sor.localPlayerController ? " (this PC)" : "")
                  .Append(" at ").Append(Pos(p.transform.position))
                  .Append(p.isInsideFactory ? " inside" : " outside")
                  .Append(p.isPlayerDead ? " dead" : " health " + p.health).Append('\n');
            }
            var rm = RoundManager.Instance;
            if (rm != null)
                foreach (var e in rm.SpawnedEnemies)
                    if (e != null)
                        sb.Append("enemy ").Append(e.enemyType != null ? e.enemyType.enemyName : e.name)
                          .Append(" at ").Append(Pos(e.transform.position)).Append(e.isEnemyDead ? " dead" : "").Append('\n');
            return sb.ToString().TrimEnd('\n');
        }

        static string ItemNames() => string.Join(", ", StartOfRound.Instance.allItemsList.itemsList.Select(i => i.itemName));

        static int Level(string s)
        {
            var levels = StartOfRound.Instance.levels;
            if (int.TryParse(s, out var id) && id >= 0 && id < levels.Length) return id;
            for (int i = 0; i < levels.Length; i++)
                if (levels[i].PlanetName.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) return i;
            throw new CommandError("no moon '" + s + "' (" + string.Join(", ", levels.Select(l => l.PlanetName)) + ")");
        }

        static string Pos(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#}, {2:0.#})", v.x, v.y, v.z);

        // ---- arguments ----

        sealed class CommandError : Exception
        {
            public CommandError(string message) : base(message) { }
        }

        static void Need(string[] words, int count, string usage)
        {
            if (words.Length < count) throw new CommandError("usage: " + usage);
        }

        static float Number(string s)
        {
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) throw new CommandError("'" + s + "' is not a number");
            return f;
        }

        static float Seconds(string s)
        {
            var f = Number(s);
            if (f < 0) throw new CommandError("seconds can't be negative");
            return f;
        }

        static int Slot(string s)
        {
            if (!int.TryParse(s, out var i) || i < 0 || i > 3) throw new CommandError("player slot is 0 to 3, not '" + s + "'");
            return i;
        }

        static string OneOf(string s, params string[] allowed)
        {
            var l = s.ToLowerInvariant();
            if (!allowed.Contains(l)) throw new CommandError("'" + s + "' should be " + string.Join(" or ", allowed));
            return l;
        }
    }
}
