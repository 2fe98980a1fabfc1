using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DefinitelyNotCheats.Core;
using UnityEngine;

namespace DefinitelyNotCheats
{
    // Mimic+ helpers, all opt-in. The whole group only appears when Mimic+ is
    // actually processing on this PC. The coupling is loose: every call goes
    // through the versioned debug API, found by reflection as the type
    // "MimicPlus.Debug". Mimic+ owns all of its rules.
    // METHODS USED (API surface v3):
    //   ApiVersion : int                  (>= 1 required to show anything;
    //                                      >= 2 adds the dead-teammate test;
    //                                      >= 3 adds the responder-test group.
    //                                      Newer members are probed with a
    //                                      version AND a signature check;
    //                                      missing/mismatched = row refused.)
    //   Available : bool                  (false while Mimic+ isn't processing)
    //   Players() -> string[]             ("<key>|<name>")
    //   Groups() -> string[]
    //   Lines(k,group) -> string[]        ("<id>|hint|phrase")
    //   ForceRadioMimic(k,group) -> bool  (play a random line of that clone/group)
    //   PlayLine(k,id) -> bool            (play that exact line of that clone)
    //   SimulateDeadTeammate(on) -> bool
    //   SimulatingDeadTeammate : bool
    //   ResponderState() -> string        ("" = responder module off)
    //   -- ApiVersion >= 3:
    //   SetFrustration(int) -> bool       (0..3)
    //   Frustration : int
    //   FakeQuestion(q) -> string         ("" = no reply)
    //   ForceResponse(k,kind) -> bool     (kind yes/no/impatient/angry)
    //   PreviewDistortion(k,level) -> bool
    //   LayerSounds() -> string[]
    //   PreviewLayerSound(name) -> bool
    //   ResetResponderDay() -> bool
    //   TodayState() -> string[]          (display rows)
    internal static class MimicMenu
    {
        private const string TypeName = "MimicPlus.Debug";
        private const int WantedApi = 1;      // lowest ApiVersion that shows the menu
        private static int _apiVersion = 0;   // actual ApiVersion, >= WantedApi to show
        private static Type _api;
        private static bool _resolved;
        private static PropertyInfo _available;

        internal const string TodayKey = "mimicplus-today";

        // Reflection targets, cached by name in Method().
        private static readonly Dictionary<string, MethodInfo> _methods = new();

        private static Type Api
        {
            get
            {
                // Once resolved, the assemblies are never scanned again this session.
                if (_resolved)
                    return _api;
                Type found = null;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t;
                    // A throw from one assembly skips it instead of ending the scan. The first
                    // assembly that defines the name wins.
                    try { t = assembly.GetType(TypeName); } catch { continue; }
                    if (t != null)
                    {
                        found = t;
                        break;
                    }
                }
                if (found != null)
                {
                    int version = -1;
                    try
                    {
                        FieldInfo versionField = found.GetField("ApiVersion",
                            BindingFlags.Public | BindingFlags.Static);
                        if (versionField != null)
                            version = Convert.ToInt32(versionField.GetValue(null));
                    }
                    catch
                    {
                        version = -1;
                    }
                    _apiVersion = version;
                    if (version < WantedApi)
                    {
                        // Found the class but not its debug API (missing, or an
                        // assembly with that name that isn't Mimic+): no rows.
                        Plugin.Log.LogInfo("DNC: Mimic+ found but its debug API is version " +
                                           version + " (want at least " + WantedApi + "); Mimic+ menu hidden");
                        // Clearing found keeps _api null while _apiVersion still holds the low
                        // value.
                        found = null;
                    }
                    else
                    {
                        // May stay null. Shown then always returns false, so a version without
                        // Available shows nothing.
                        _available = found.GetProperty("Available",
                            BindingFlags.Public | BindingFlags.Static);
                        Plugin.Log.LogInfo("DNC: Mimic+ debug API " + version + " found");
                    }
                }
                _api = found;
                // A negative result is cached only once in game, so an early
                // lookup before Mimic+ has loaded is retried later.
                if (found != null || Game.InGame)
                    _resolved = true;
                return _api;
            }
        }

        // Whether Mimic+ is present, supported, and actively processing here.
        internal static bool Shown
        {
            get
            {
                // Reading Api first also fills _available on the first call.
                if (Api == null || _available == null)
                    return false;
                try { return (bool)_available.GetValue(null); }
                catch (Exception ex) { Fail("Available", ex); return false; }
            }
        }

        // Non-null when something is not available right now (for greyed rows
        // and for the action functions). The tree may be cached, so rows re-check
        // at the moment they are used.
        private static string Missing()
        {
            // Every availability check reads Available through reflection, so a row reflects the
            // state at the moment it is used.
            if (!Shown)
                return "Mimic+ isn't processing on this PC";
            return null;
        }

        private static MethodInfo Method(string name)
        {
            if (_methods.TryGetValue(name, out var cached))
                return cached;
            MethodInfo result = Api?.GetMethod(name,
                BindingFlags.Public | BindingFlags.Static);
            // Null is stored as well, so a member that isn't there is looked up only once for the
            // rest of the session.
            _methods[name] = result;
            return result;
        }

        private static object Call(string name, params object[] args)
        {
            MethodInfo method = Method(name);
            if (method == null)
                throw new MissingMethodException(TypeName, name);
            // Static members, so the target is null. Exceptions from inside the member arrive
            // wrapped by reflection.
            return method.Invoke(null, args);
        }

        // String rows from an API query; a failed or bad answer yields an empty array.
        private static string[] Strings(string name, params object[] args)
        {
            try { return Call(name, args) as string[] ?? new string[0]; }
            catch (Exception ex) { Fail(name, ex); return new string[0]; }
        }

        // Fire an action (null = done). A false result or a failed call
        // returns a message instead.
        private static string Do(string name, params object[] args)
        {
            try
            {
                object result = Call(name, args);
                // Only a bool false is a refusal. A void member (null result) or any non-bool
                // result counts as done.
                if (result is bool done && !done)
                    return "Mimic+ couldn't do that right now (" + name + " said no).";
                return null;
            }
            catch (Exception ex)
            {
                Fail(name, ex);
                return "Mimic+ couldn't do that (see the log).";
            }
        }

        private static void Fail(string what, Exception ex)
        {
            // Invoke wraps exceptions thrown inside Mimic+ in TargetInvocationException.
            // Unwrapping logs the real exception type and message.
            Exception inner = ex is TargetInvocationException && ex.InnerException != null
                ? ex.InnerException
                : ex;
            Plugin.Log.LogWarning("DNC: Mimic+ " + what + " failed: " + inner.GetType().Name +
                                  ": " + inner.Message);
        }

        // "<key>|<display>" membered string -> (key, display).
        private static (string key, string display) Split2(string s)
        {
            // Only the first bar splits. "a|b|c" gives ("a", "b|c"), and a string with no bar is
            // used as both key and display.
            int bar = (s ?? "").IndexOf('|');
            return bar < 0
                ? (s ?? "", s ?? "")
                : (s.Substring(0, bar), s.Substring(bar + 1));
        }

        private static string Short(string s, int max = 60)
        {
            // Cuts to max-1 characters plus the ellipsis, so the result is exactly max long. A
            // 75-character phrase becomes 59 characters plus "…", 60 in total.
            return s == null ? "" : (s.Length <= max ? s : s.Substring(0, max - 1) + "…");
        }

        // Display name for a clone key ("" = a group admits anyone).
        private static string Who(string key)
        {
            if (string.IsNullOrEmpty(key))
                return "anyone";
            // Queries Players() on every call, so each message costs one more reflection call.
            foreach (string pair in Strings("Players"))
            {
                (string k, string display) = Split2(pair);
                if (k == key)
                    return display;
            }
            // An unknown key falls back to the raw key.
            return key;
        }

        internal static void Register()
        {
            DNC.Register("mimicradio", Scope.Local, c =>
            {
                string key = Args.Get(c.Args, "k");
                string group = Args.Get(c.Args, "g");
                // Do returns null on success, so the success text is built only then.
                string problem = Do("ForceRadioMimic", key, group);
                return problem ?? "Radio mimic: " + Who(key) + ", " +
                       (group.Length == 0 ? "any group" : group) + ".";
            });
            DNC.Register("mimicline", Scope.Local, c =>
            {
                string key = Args.Get(c.Args, "k");
                string id = Args.Get(c.Args, "id");
                string problem = Do("PlayLine", key, id);
                return problem ?? "Radio mimic: playing " + Who(key) + "'s line " + id + ".";
            });

            // ---- simulate dead teammate ----
            DNC.Register("mimicsimdead", Scope.Local, _ => ToggleSimDead());

            // ---- API >= 3: responder test ----
            DNC.Register("mimicfrust", Scope.Local, c =>
            {
                // Defaults to 0 and is not clamped here. Only the stepper limits the range, and a
                // refusal from Mimic+ falls through to the message below.
                int level = Args.GetInt(c.Args, "fl", 0);
                return ArcBool("SetFrustration", "Frustration set to " + level + ".",
                               level) ?? "Mimic+ wouldn't set the frustration level.";
            });
            DNC.Register("mimicfakeq", Scope.Local, c =>
            {
                // FakeQuestion returns a string, not a bool, so it is called directly instead of
                // through ArcBool. An empty reply is shown as no reply.
                string unavailable = ArcMissing("FakeQuestion");
                if (unavailable != null)
                    return "Fake question: " + unavailable + ".";
                try
                {
                    string reply = Call("FakeQuestion", Args.Get(c.Args, "q")) as string;
                    return string.IsNullOrEmpty(reply) ? "Fake question: (no reply from Mimic+)" : reply;
                }
                catch (Exception ex)
                {
                    ArcFail("FakeQuestion", ex);
                    return "Mimic+ couldn't do that (see the log).";
                }
            });
            DNC.Register("mimicresp", Scope.Local, c =>
            {
                string key = Args.Get(c.Args, "k");
                // Kind defaults to "yes" when the argument is absent.
                string kind = Args.Get(c.Args, "kind", "yes");
                return ArcBool("ForceResponse", null, key, kind) ??
                       "No checked " + kind + " line for " + Who(key) + " yet.";
            });
            DNC.Register("mimicdistort", Scope.Local, c =>
            {
                string key = Args.Get(c.Args, "k");
                int level = Args.GetInt(c.Args, "dl", 0);
                return ArcBool("PreviewDistortion", "Distortion preview: level " + level +
                               ", " + Who(key) + "'s voice.", key, level) ??
                       "No checked line for " + Who(key) + " to preview yet.";
            });
            DNC.Register("mimiclayer", Scope.Local, c =>
            {
                string sound = Args.Get(c.Args, "s");
                return ArcBool("PreviewLayerSound", "Layer preview: " + sound + " at level 3.",
                               sound) ?? "Mimic+ couldn't play that layer (no checked host line yet?).";
            });
            DNC.Register("mimicresetday", Scope.Local,
                _ => ArcBool("ResetResponderDay", "Responder day reset") ??
                     "Mimic+ couldn't reset the responder day.");

            // ---- late night, clone tools, text files ----
            DNC.Register("mimiclate", Scope.Local, _ => Do("ForceLateNight") ??
                "Mimic+ late-night phase started.");
            DNC.Register("mimicreclone", Scope.Local, c =>
            {
                string key = Args.Get(c.Args, "k");
                string problem = Do("Reclone", key);
                return problem ?? Who(key) + "'s clone will be rebuilt on the next ML pass.";
            });
            DNC.Register("mimicrollback", Scope.Local, c =>
            {
                string key = Args.Get(c.Args, "k");
                string problem = Do("RollbackClone", key);
                return problem ?? Who(key) + "'s clone rolled back to the previous reference.";
            });
            DNC.Register("mimicgen", Scope.Local, c =>
            {
                string key = Args.Get(c.Args, "k");
                // Defaults to 3 lines when n is absent.
                int count = Args.GetInt(c.Args, "n", 3);
                string problem = Do("GenerateLines", key, count);
                return problem ?? "Generating " + count + " more cloned lines per daytime group for " + Who(key) + ".";
            });
            DNC.Register("mimicreload", Scope.Local, _ =>
            {
                try
                {
                    // The return value is ignored; only an exception reports failure.
                    Call("ReloadTextFiles");
                    return "Mimic+ text files reloaded (groups.json, lines*.txt, names.json).";
                }
                catch (Exception ex)
                {
                    Fail("ReloadTextFiles", ex);
                    return "Mimic+ couldn't do that (see the log).";
                }
            });
        }

        // --- "Simulate dead teammate (my voice)" (Mimic+ API >= 2) ---
        // A Mimic+ responder test where your microphone is used as the
        // teammate's voice.
        // API members used: SimulateDeadTeammate(bool) -> bool, the bool
        // property SimulatingDeadTeammate and ResponderState() -> string
        // ("" = responder module off); Shown/Missing() covers the rest.
        private const string SimDeadTip = "needs a masked alive + your answer lines (made in orbit); ask on walkie: are you alive?";
        /// <summary>
        /// Set once and never cleared, so one failure disables the whole test until restart.
        /// </summary>
        private static bool _simBroken;  // a member call blew up once; stop touching it this session

        private static string SimDeadMissing()
        {
            if (_simBroken)
                return "Mimic+ responder test failed earlier (see the log); off until restart";
            // Both the version and the member's presence are checked, so a version-2 API without
            // the member still greys the row.
            if (_apiVersion < 2 || Method("SimulateDeadTeammate") == null)
                return "needs Mimic+ 1.0.4";
            return Missing();  // not host, not running Mimic+, etc.
        }

        private static bool SimulatingDead()
        {
            if (SimDeadMissing() != null)
                return false;
            try
            {
                PropertyInfo prop = Api.GetProperty("SimulatingDeadTeammate",
                    BindingFlags.Public | BindingFlags.Static);
                // A missing property reads as off.
                return prop != null && (bool)prop.GetValue(null);
            }
            catch (Exception ex)
            {
                SimFail("SimulatingDeadTeammate", ex);
                return false;
            }
        }

        // Cache the responder line briefly: rows are read on every tree refresh
        // (menu opens and drilling in) and the string takes a little building.
        private static string _responder = "";
        /// <summary>
        /// Starts far in the past so the first read always fetches. unscaledTime begins near 0, and
        /// 0 - (-10) is past the 1-second window.
        /// </summary>
        private static float _responderAt = -10f;

        // "" = nothing to show.
        // Bad answers blank the line rather than showing partial garbage.
        private static string ResponderLine()
        {
            if (SimDeadMissing() != null)
                return "";
            // The one-second window uses unscaledTime, so a paused or slowed timeScale does not
            // freeze the cached line.
            if (Time.unscaledTime - _responderAt < 1f)
                return _responder;
            _responderAt = Time.unscaledTime;
            try
            {
                _responder = Call("ResponderState") as string ?? "";
            }
            catch (Exception ex)
            {
                SimFail("ResponderState", ex);
                _responder = "";
            }
            return _responder;
        }

        private static string ToggleSimDead()
        {
            string unavailable = SimDeadMissing();
            if (unavailable != null)
                return "Simulate dead teammate: " + unavailable + ".";
            // Reading the state can itself set _simBroken, so that flag is checked again before
            // the toggle call.
            bool on = SimulatingDead();
            if (_simBroken)
                return "Mimic+ couldn't do that (see the log).";
            object result;
            try
            {
                // Asks for the opposite of the state just read. If the read failed it reported
                // false, but that case returns above.
                result = Call("SimulateDeadTeammate", !on);
            }
            catch (Exception ex)
            {
                SimFail("SimulateDeadTeammate", ex);
                return "Mimic+ couldn't do that (see the log).";
            }
            if (result is bool done && !done)
                return "Host only (Mimic+ processing host)";
            // Forces the next ResponderLine to fetch rather than reuse a value less than a second
            // old.
            _responderAt = -10f;  // the readout changed right away
            string line = ResponderLine();
            return line.Length > 0 ? line : "Simulate dead teammate " + (!on ? "on" : "off") + ".";
        }

        private static void SimFail(string what, Exception ex)
        {
            Fail(what, ex);
            // The switch-off warning is logged only on the first failure.
            if (!_simBroken)
                Plugin.Log.LogWarning("DNC: Mimic+ responder test switched off for this session");
            _simBroken = true;
        }

        private static Node SimDeadRow()
        {
            var node = Node.Act("Simulate dead teammate (my voice)", "mimicsimdead",
                                SimDeadMissing);
            // The label is rebuilt on each refresh, so ON/off follows the current state.
            node.LabelFn = () => "Simulate dead teammate (my voice): " +
                                 (SimulatingDead() ? "ON" : "off");
            node.Hint = SimDeadTip;
            return node;
        }

        // Readout under the toggle: responder module state (Mimic+ owns the
        // exact wording; this only displays it, and blanks on any failure).
        private static Node SimDeadStateRow()
        {
            var node = Node.Info("");
            node.LabelFn = () =>
            {
                if (SimDeadMissing() != null)
                    return "   (responder test needs Mimic+ 1.0.4)";
                string line = ResponderLine();
                return "   " + (line.Length > 0 ? line : "Responder: (no state)");
            };
            return node;
        }

        // Canonical shapes (return type + exact parameter types) of the Mimic+
        // test members this file calls. Checked when the API is in use, so a
        // plugin that lacks a member, or has the right name with another shape,
        // greys its row instead of failing partway.
        private static readonly Dictionary<string, (Type ret, Type[] args)> ArcSigs = new()
        {
            { "SetFrustration",    (typeof(bool),     new[] { typeof(int) }) },
            { "FakeQuestion",      (typeof(string),   new[] { typeof(string) }) },
            { "ForceResponse",     (typeof(bool),     new[] { typeof(string), typeof(string) }) },
            { "PreviewDistortion", (typeof(bool),     new[] { typeof(string), typeof(int) }) },
            { "LayerSounds",       (typeof(string[]), new Type[0]) },
            { "PreviewLayerSound", (typeof(bool),     new[] { typeof(string) }) },
            { "ResetResponderDay", (typeof(bool),     new Type[0]) },
        };

        private static readonly Dictionary<string, bool> _sigOk = new();

        private static bool SigOk(string name)
        {
            if (_sigOk.TryGetValue(name, out bool ok))
                return ok;
            ok = false;
            if (Api != null && ArcSigs.TryGetValue(name, out var sig))
            {
                // Passing the exact parameter types means an overload with other types is not
                // matched. The return type must be exactly equal, so a member that returns object
                // fails the check.
                MethodInfo m = Api.GetMethod(name, BindingFlags.Public | BindingFlags.Static,
                                             null, sig.args, null);
                ok = m != null && m.ReturnType == sig.ret;
                if (m != null && !ok)
                    Plugin.Log.LogWarning("DNC: Mimic+ " + name +
                                          " has an unexpected signature; its row stays off");
            }
            // False is cached too, so the unexpected-signature warning is logged at most once per
            // member per session.
            _sigOk[name] = ok;
            return ok;
        }

        private static readonly Dictionary<string, string> _arcBroken = new();

        // Non-null = that arc member can't be used right now (greyed/blanked row).
        private static string ArcMissing(string member)
        {
            string problem = Missing();
            if (problem != null)
                return problem;
            // A recorded failure wins over the version check, and entries are never removed, so a
            // member that threw stays off until restart.
            if (_arcBroken.TryGetValue(member, out var broken))
                return broken;
            if (_apiVersion < 3 || !SigOk(member))
                return "needs Mimic+ 1.0.5";
            return null;
        }

        private static void ArcFail(string member, Exception ex)
        {
            Fail(member, ex);
            Exception inner = ex is TargetInvocationException && ex.InnerException != null
                ? ex.InnerException
                : ex;
            _arcBroken[member] = "failed earlier: " + inner.GetType().Name +
                                 " (off until restart)";
        }

        // Calls a bool-returning arc member; null = it said no. A successful
        // change zeroes the readout cache so the row updates at once, and the
        // note from done (null = state line / "Done.") is returned.
        private static string ArcBool(string member, string done, params object[] args)
        {
            string problem = ArcMissing(member);
            if (problem != null)
                return member + ": " + problem + ".";
            object result;
            try
            {
                result = Call(member, args);
            }
            catch (Exception ex)
            {
                ArcFail(member, ex);
                return "Mimic+ couldn't do that (see the log).";
            }
            // Only an explicit false counts as a refusal, returned as null so each command can add
            // its own `??` wording. Any other result, including null from a void member, counts as
            // success.
            if (result is bool accepted && !accepted)
                return null;
            _responderAt = -10f;
            string line = ResponderLine();
            // With no done note, the row shows the fresh responder line or "Done.". Otherwise it
            // shows the note plus the line, as in "Frustration set to 2.  |  <state>".
            return done == null ? (line.Length > 0 ? line : "Done.")
                                : done + (line.Length > 0 ? "  |  " + line : "");
        }

        // --- Frustration (arc API) ---
        // "Frustration: < 2 >" stepper over 0..3; each step invokes mimicfrust
        // with the new level. Greyed when the member is missing; "?" on a
        // failed read.
        private static PropertyInfo _frustration;
        private static bool _frustrationLooked;

        private static int? Frustration()
        {
            if (ArcMissing("SetFrustration") != null)
                return null;
            try
            {
                if (!_frustrationLooked)
                {
                    _frustrationLooked = true;
                    PropertyInfo prop = Api.GetProperty("Frustration",
                        BindingFlags.Public | BindingFlags.Static);
                    // The property is looked up once and accepted only if it is int-typed.
                    // Otherwise every read gives null and the row shows "?".
                    _frustration = prop != null && prop.PropertyType == typeof(int) ? prop : null;
                }
                return _frustration != null ? (int?)_frustration.GetValue(null) : null;
            }
            catch (Exception ex)
            {
                // A failed read marks SetFrustration itself as broken, which greys both the
                // readout and the stepper.
                ArcFail("SetFrustration", ex);
                return null;
            }
        }

        private static Node FrustrationRow()
        {
            var node = Node.Value("Frustration", () =>
            {
                string unavailable = ArcMissing("SetFrustration");
                if (unavailable != null)
                    return "(" + unavailable + ")";
                int? level = Frustration();
                return level.HasValue ? "< " + level.Value + " >" : "?";  // "< 2 >", or "?" on a failed read
            }, delta =>
            {
                if (ArcMissing("SetFrustration") != null)
                    return;
                int? level = Frustration();
                if (level == null)
                    return;
                // Clamps to 0..3 before comparing. At level 3 with delta +1, next stays 3 and no
                // command is sent. At level 1 with delta -1, next is 0.
                int next = Math.Max(0, Math.Min(3, level.Value + delta));
                if (next == level)
                    return;
                // Goes through the registered command, so stepping takes the same checks and
                // messages as calling mimicfrust directly.
                DNC.Invoke("mimicfrust", new Dictionary<string, string> { ["fl"] = next.ToString() },
                    "Testing › Mimic+ › Frustration", false);
            });
            node.Hint = "0 clean, 1 lies, 2 impatient, 3 angry (today only)";
            return node;
        }

        // --- Preview layer sound (arc API) ---
        // A group only when the API has the layer members; each child plays a
        // self-stopping Mimic+ preview (no Stop row - Mimic+ owns the cleanup).
        private static Node LayerGroup()
        {
            // Uses Method rather than SigOk. The group is left out only when a member name is absent,
            // while a wrong shape still shows it greyed through ArcMissing.
            if (Api == null || Method("LayerSounds") == null || Method("PreviewLayerSound") == null)
                return null;
            return Node.Group("Preview layer sound", LayerRows,
                () => ArcMissing("PreviewLayerSound"));
        }

        private static List<Node> LayerRows()
        {
            var layers = new List<Node>();
            if (ArcMissing("LayerSounds") == null)
            {
                string[] names;
                try { names = Call("LayerSounds") as string[] ?? new string[0]; }
                catch (Exception ex)
                {
                    ArcFail("LayerSounds", ex);
                    names = new string[0];
                }
                // Null or empty names are skipped rather than shown as blank rows.
                foreach (string item in names)
                    if (!string.IsNullOrEmpty(item))
                        layers.Add(Node.Act(item, "mimiclayer",
                            () => ArcMissing("PreviewLayerSound"), "s", item));
            }
            // Keeps the group from opening empty when Mimic+ reports nothing or the call failed.
            if (layers.Count == 0)
                layers.Add(Node.Info("(no layer sounds reported)"));
            return layers;
        }

        // --- Fake question / forced answer / distortion preview (arc API) ---
        // Fake question keeps its own fixed list; forced answers and distortion
        // previews go through the player chooser first.
        private static readonly (string label, string arg)[] FakeQuestions =
        {
            ("\"are you alive?\"", "are you alive?"),
            ("\"can you hear me?\"", "can you hear me?"),
            ("\"are you dead?\"", "are you dead?"),
            ("\"where are you?\" (normally no answer)", "where are you?"),
            ("\"we're going to the ship\"", "we're going to the ship"),
        };

        private static List<Node> Finals(string actionId, string argKey,
                                         (string label, string arg)[] options,
                                         string member = null)
        {
            // With no member, rows carry no availability check of their own; the fake-question
            // rows rely on their group's check and on the command's own ArcMissing.
            return options.Select(o => Node.Act(o.label, actionId,
                member == null ? null : () => ArcMissing(member), argKey, o.arg)).ToList();
        }

        internal static Node Group()
        {
            // Returns null while Mimic+ isn't processing, so the caller can leave the group out.
            if (!Shown)
                return null;
            // The Where filter drops LayerGroup() when it returns null.
            return Node.Group("Mimic+", () => new List<Node>
            {
                Node.Group("Radio mimic now", () => PlayerChoices(true, RadioGroups), Missing),
                SimDeadRow(),
                SimDeadStateRow(),
                FrustrationRow(),
                Node.Group("Fake question", () => Finals("mimicfakeq", "q", FakeQuestions), () => ArcMissing("FakeQuestion")),
                Node.Group("Play response", () => PlayerChoices(false, () => Finals("mimicresp", "kind",
                    new[] { ("yes", "yes"), ("no", "no"), ("impatient", "impatient"), ("angry", "angry") },
                    "ForceResponse")), () => ArcMissing("ForceResponse")),
                Node.Group("Preview distortion", () => PlayerChoices(false, () => Finals("mimicdistort", "dl",
                    new[] { ("Level 0 (clean)", "0"), ("Level 1", "1"), ("Level 2", "2"), ("Level 3 (final)", "3") },
                    "PreviewDistortion")), () => ArcMissing("PreviewDistortion")),
                LayerGroup(),
                Node.Act("Reset responder day", "mimicresetday", () => ArcMissing("ResetResponderDay")),
                Node.Act("Late-night phase now", "mimiclate", Missing),
                Node.Group("Today's state", TodayRows, Missing, TodayKey),
                Node.Group("Clone tools", () => PlayerChoices(false, () => new List<Node>
                {
                    Node.Act("Rebuild clone", "mimicreclone", Missing),
                    Node.Act("Roll back clone", "mimicrollback", Missing),
                    Node.Act("Generate 3 lines now", "mimicgen", Missing, "n", "3"),
                }), Missing),
                Node.Act("Reload text files", "mimicreload", Missing),
            }.Where(x => x != null).ToList());
        }

        // One row per player Mimic+ reports ("Anyone" first when withAnyone is set).
        private static List<Node> PlayerChoices(bool withAnyone,
                                                Func<List<Node>> next)
        {
            var children = new List<Node>();
            if (withAnyone)
                children.Add(Node.Choice("Anyone (pick as normal)", "k", "", next));
            foreach (string entry in Strings("Players"))
            {
                (string key, string display) = Split2(entry);
                children.Add(Node.Choice(display, "k", key, next));
            }
            // The placeholder is added only when no player rows were added beyond the optional
            // "Anyone" row.
            if (children.Count == (withAnyone ? 1 : 0))
                children.Add(Node.Info("(no players with voices yet)"));
            return children;
        }

        // "Radio mimic now" goes through two levels: pick the player, then the
        // group ("Any group" plus every group Mimic+ reports).
        private static List<Node> RadioGroups()
        {
            var rows = new List<Node>
            {
                Node.Act("Any group", "mimicradio", Missing, "g", ""),
            };
            foreach (string group in Strings("Groups"))
            {
                rows.Add(Node.Choice(group, "g", group, () => RadioLines(group)));
            }
            return rows;
        }

        // One row per line of the chosen clone and group, from Lines(k,group).
        // The clone key comes from the chooser one level up.
        private static List<Node> RadioLines(string group)
        {
            var rows = new List<Node>
            {
                Node.Act("Any line in " + group, "mimicradio", Missing),
            };
            // The clone key was set by the player chooser one level up. An empty key is the
            // "Anyone" choice, which has no per-clone lines.
            string key = Args.Get(MenuTree.Nav.CollectArgs(), "k");
            if (key.Length == 0)
                return rows;  // "Anyone": no per-clone lines
            foreach (string entry in Strings("Lines", key, group))
            {
                // Splitting into at most 3 parts keeps any further bars inside the phrase.
                // "7|calm|yes|no" gives id "7", hint "calm" and phrase "yes|no". Entries with
                // fewer than three parts are dropped.
                string[] bits = entry.Split(new[] { '|' }, 3);
                if (bits.Length < 3)
                    continue;
                string id = bits[0];
                string hint = bits[1];
                string phrase = bits[2];
                var row = Node.Act(Short(phrase), "mimicline", Missing, "id", id);
                row.Hint = hint;
                rows.Add(row);
            }
            // Count 1 means only the "Any line" row was added.
            if (rows.Count == 1)
                rows.Add(Node.Info("(no usable lines for this group yet)"));
            return rows;
        }

        // Display rows from Mimic+'s TodayState() (Mimic+ owns the wording).
        private static List<Node> TodayRows()
        {
            // An empty or failed answer gives no rows, so a placeholder is added.
            var rows = Strings("TodayState").Select(r => Node.Info(r)).ToList();
            if (rows.Count == 0)
                rows.Add(Node.Info("(nothing reported)"));
            return rows;
        }
    }
}
