/*
 * Registers named actions with DNC. Each action is a lambda over a Ctx that reads string arguments
 * through Core.Args, acts on the chosen target or on the requesting player, and returns a one-line
 * reply. Host-scoped actions mostly pass their work to FxRunner, using FireOn for one-shot effects
 * and StartOn for tracked ones. Recipients are either every client or only the target, through
 * Only. Lasting changes are recorded as Core.Effect entries in the host registry H or in
 * DNC.LocalFx, each with an Undo that reverses it, and several actions first stop older effects of
 * the same kind so only one stays. The private helpers below Register serve the toggles,
 * teleporting and the info line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace DefinitelyNotCheats
{
    /// <summary>
    /// The only state is _lastLine. Every action is a lambda built inside Register, and the private
    /// helpers are called only from those lambdas.
    /// </summary>
    internal static class PlayerActions
    {
        /// <summary>
        /// Host-side effect registry, used to check, record and stop kinds such as blackout,
        /// breaker-off and the force-* kinds.
        /// </summary>
        private static Core.EffectRegistry H => DNC.HostFx;
        /// <summary>
        /// Re-read on every access, so a client that joins later is included in the next FireOn or
        /// StartOn call.
        /// </summary>
        private static IEnumerable<ulong> Everyone => Net.AllClients();
        /// <summary>
        /// Yields the target's actualClientId, or nothing when the target is null, so the call then
        /// reaches no client instead of throwing here.
        /// </summary>
        internal static IEnumerable<ulong> Only(PlayerControllerB p)
        {
            if (p != null)
                yield return p.actualClientId;
        }

        /// <summary>
        /// Each handler validates first and returns an early reply on failure, so a rejected
        /// request fires and records nothing.
        /// </summary>
        internal static void Register()
        {
            // ---- whose side they're there on -----------------------------
            DNC.Register("sound", Scope.Host, c =>
            {
                // With no 'where' this falls back to behind. Any value other than walkie, behind
                // or nextroom takes the random-spot branch below.
                string clip = Core.Args.Get(c.Args, "c");
                string where = Core.Args.Get(c.Args, "where", "behind");
                var p = c.Target;
                // max defaults to "0" and is passed through unchanged. The walkie and positional
                // variants both start from this dictionary.
                var baseArgs = new Dictionary<string, string> { ["c"] = clip, ["max"] = Core.Args.Get(c.Args, "max", "0") };
                // The walkie variant carries no position and goes only to the target, so nobody
                // else gets it.
                if (where == "walkie")
                {
                    baseArgs["w"] = "1";
                    FxRunner.FireOn(Only(p), "sound", baseArgs);
                    return "Played through their walkie.";
                }
                Vector3 pos; string desc;
                Vector3 pp = p.transform.position;
                if (where == "behind")
                {
                    // The camera's back vector is flattened to the horizontal and renormalised, so
                    // looking up or down neither shortens the 4 m offset nor tilts the point into
                    // the air or floor.
                    Vector3 behind = -p.gameplayCamera.transform.forward; behind.y = 0; behind.Normalize();
                    // Snapped to the nav mesh so the sound comes from walkable ground near that
                    // point.
                    pos = RoundManager.Instance.GetNavMeshPosition(pp + behind * 4f);
                    desc = "behind them";
                }
                else if (where == "nextroom")
                {
                    var s = Where.Resolve("nextroom", p, c.RequesterPlayer);
                    // If Where.Resolve finds no next room, a random nav mesh point within 10 m is
                    // used and the reply says so.
                    if (s.Ok) { pos = s.Pos; desc = s.Text; } else { pos = RoundManager.Instance.GetRandomNavMeshPositionInRadius(pp, 10f); desc = "near them (no next room)"; }
                }
                else
                {
                    // Any other 'where' picks a random point within 8 m, and the reply reports its
                    // distance after snapping, such as 5.3 m.
                    pos = RoundManager.Instance.GetRandomNavMeshPositionInRadius(pp, 8f);
                    desc = Game.Metres(Vector3.Distance(pos, pp)) + " from them";
                }
                // Raised 1 m above the ground point, then sent to every client so all players get
                // the same position.
                baseArgs["p"] = WorldFx.Vec(pos + Vector3.up * 1f);
                FxRunner.FireOn(Everyone, "sound", baseArgs);
                return "Sound played " + desc + ".";
            });
            DNC.Register("follow", Scope.Host, c =>
            {
                // Tracked on the target alone. s=20 matches the 20 s duration given to StartOn,
                // and persists is false.
                FxRunner.StartOn(c, Only(c.Target), "follow", new Dictionary<string, string>
                {
                    ["s"] = "20"
                }, "Footsteps following them", 20f, "follow", persists: false);
                return "Footsteps following them for 20 s (stops if they turn round).";
            });
            DNC.Register("lightning", Scope.Host, c =>
            {
                var p = c.Target;
                // Refused when the target is inside, checked before any random roll.
                if (p.isInsideFactory) return "They're inside.";
                // miss=1 draws 6 to 10 m and anything else draws 3 to 4.5 m. Both are float
                // ranges, so the upper bound itself can be drawn.
                float dist = Core.Args.Get(c.Args, "miss") == "1" ? UnityEngine.Random.Range(6f, 10f) : UnityEngine.Random.Range(3f, 4.5f);
                // Rotating forward by a random yaw gives a horizontal heading in any direction.
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                // The point is snapped within 3 m, so the final distance can differ from dist; the
                // reply measures the snapped point.
                Vector3 target = RoundManager.Instance.GetNavMeshPosition(p.transform.position + dir * dist, default, 3f);
                // The seed is drawn once here, from 1 to 99999 since the integer Range excludes
                // its top, and every client is sent the same value.
                FxRunner.FireOn(Everyone, "lightning", new Dictionary<string, string>
                {
                    ["p"] = WorldFx.Vec(target),
                    ["seed"] = UnityEngine.Random.Range(1, 100000).ToString()
                });
                return "Lightning struck " + Game.Metres(Vector3.Distance(target, p.transform.position)) + " from them.";
            });

            // ---- the lights / the power ----------------------------------
            DNC.Register("flickernear", Scope.Host, c =>
            {
                // One-shot, placed where the target stands at this moment.
                FxRunner.FireOn(Everyone, "flickernear", new Dictionary<string, string>
                {
                    ["p"] = WorldFx.Vec(c.Target.transform.position)
                });
                return "Lights flickering around them for 3 s.";
            });
            DNC.Register("blackout", Scope.Host, c =>
            {
                // Checked by kind alone, with no requester, so a second blackout is refused no
                // matter who asks.
                if (H.HasKind("blackout")) return "A rolling blackout is already running.";
                // Duration 0 with persists true, centred on the target's position at request time.
                FxRunner.StartOn(c, Everyone, "blackout", new Dictionary<string, string>
                {
                    ["p"] = WorldFx.Vec(c.Target.transform.position)
                }, "Rolling blackout", 0f, "blackout", persists: true);
                return "Lights going out room by room towards them.";
            });
            DNC.Register("flashlight", Scope.Host, c =>
            {
                // Any mode other than die, including none, means flicker.
                bool die = Core.Args.Get(c.Args, "mode") == "die";
                // die passes 0 as the duration and flicker passes 5, the same 5 s the reply
                // states.
                FxRunner.StartOn(c, Only(c.Target), "flashlight", new Dictionary<string, string>
                {
                    ["mode"] = die ? "die" : "flicker"
                }, die ? "Their flashlight dead" : "Their flashlight flickering", die ? 0 : 5, "flashlight");
                return die ? "Their flashlight died (until they switch it off and on)." : "Their flashlight flickers for 5 s.";
            });
            DNC.Register("apparatus", Scope.Host, c =>
            {
                // A second pull is refused while a breaker-off effect exists, so only one Undo
                // holds the power-on step.
                if (H.HasKind("breaker-off")) return "The power is already off.";
                // With no target, the alarm is placed at the world origin.
                FxRunner.FireOn(Everyone, "apparatus", new Dictionary<string, string>
                {
                    ["p"] = WorldFx.Vec(c.Target != null ? c.Target.transform.position : Vector3.zero)
                });
                // The power cut lands 2.5 s after the alarm starts, unless the effect below was
                // stopped by then; it stays until stopped, and its Undo turns the power back on.
                Runner.Instance.StartCoroutine(WorldActions.After(2.5f, () => { if (H.HasKind("breaker-off")) RoundManager.Instance?.SwitchPower(false); }));
                // Recorded right after the delayed call is scheduled. The 2.5 s check finds this
                // kind unless the effect was stopped in the meantime.
                c.AddEffect(H, new Core.Effect
                {
                    Label = "Fake apparatus pull: power off",
                    Kind = "breaker-off",
                    Target = "facility",
                    EndTime = float.PositiveInfinity,
                    Undo = () => { if (RoundManager.Instance != null) RoundManager.Instance.SwitchPower(true); }
                });
                return "Apparatus alarm, then the power cut (nothing was removed).";
            }, false);

            // ---- the head -------------------------------------------------
            DNC.Register("termline", Scope.Host, c =>
            {
                // Rerolls while the pick equals the previous one, so no line appears twice
                // running. With a single line the loop exits at once.
                int i;
                do { i = UnityEngine.Random.Range(0, TerminalLines.Length); } while (i == _lastLine && TerminalLines.Length > 1);
                // Static, so the no-repeat rule spans all requesters and targets.
                _lastLine = i;
                // Negative infinity as the duration plus a wait message; the reply says the line
                // shows on the target's next terminal open.
                FxRunner.StartOn(c, Only(c.Target), "termline", new Dictionary<string, string>
                {
                    ["line"] = TerminalLines[i]
                }, "Terminal line", float.NegativeInfinity, "termline", waitMessage: "waiting for them to open the terminal");
                return "Next time they open the terminal: \"" + TerminalLines[i] + "\"";
            });
            DNC.Register("radarblip", Scope.Host, c =>
            {
                var p = c.Target;
                // A random nav mesh point within 8 m of the target, fixed at request time.
                Vector3 spot = RoundManager.Instance.GetRandomNavMeshPositionInRadius(p.transform.position, 8f);
                FxRunner.StartOn(c, Only(p), "radarblip", new Dictionary<string, string>
                {
                    ["p"] = WorldFx.Vec(spot)
                }, "Fake radar blip", 15f, "radarblip");
                return "Fake enemy dot on the radar near them for 15 s.";
            });
            DNC.Register("fog", Scope.Host, c =>
            {
                // The reverse of lightning: fog is refused when the target is outside.
                if (!c.Target.isInsideFactory) return "They're outside.";
                // No arguments are sent; null is passed where other effects pass a dictionary.
                FxRunner.StartOn(c, Only(c.Target), "fog", null, "Fog rolling in", 30f, "fog");
                return "Indoor fog thickening around them for 30 s.";
            });

            // ---- the person (stats) ---------------------------------------
            DNC.Register("tgt", Scope.Host, c =>
            {
                // Dispatches on 'what'. A missing or unrecognised value returns "Unknown." and
                // fires nothing.
                switch (Core.Args.Get(c.Args, "what"))
                {
                    case "stamina":
                        FxRunner.FireOn(Only(c.Target), "stamina", null);
                        return "Drained their stamina.";
                    case "drop":
                        FxRunner.FireOn(Only(c.Target), "drop", null);
                        // The reply comes from this side's view of their held item at call time,
                        // not from the outcome of the drop.
                        return c.Target.currentlyHeldObjectServer != null ? "Made them drop what they're holding." : "They aren't holding anything.";
                    case "hit":
                        FxRunner.FireOn(Only(c.Target), "hit", null);
                        // The reply is likewise chosen from current health: a target at 25 gets
                        // the first message and one at 20 gets the second.
                        return c.Target.health > 20 ? "Hit them for up to 10 (never below 20 health)." : "They're at 20 health or less; no hit.";
                    case "drunk":
                        // The only timed case. The s argument and the StartOn duration are both
                        // 15.
                        FxRunner.StartOn(c, Only(c.Target), "drunk", new Dictionary<string, string> { ["s"] = "15" }, "Drunk", 15f, "drunk");
                        return "They're drunk for 15 s.";
                    default:
                        return "Unknown.";
                }
            });

            // ---- things ----------------------------------------------------
            DNC.Register("bait", Scope.Host, c =>
            {
                // Defaults to random. A named item goes through Items.Find, and a null from either
                // path ends the action here.
                string iname = Core.Args.Get(c.Args, "i", "random");
                var it = iname == "random" ? Items.RandomScrap() : Items.Find(iname);
                if (it == null) return "No scrap item to use.";
                // Placed through Where.Resolve with "near"; its Error is shown if that fails.
                var sp = Where.Resolve("near", c.Target, c.RequesterPlayer);
                if (!sp.Ok) return "Couldn't place it: " + sp.Error;
                string valueTier = Core.Args.Get(c.Args, "value", "mid");
                // The integer Range excludes its top, so low gives 10 to 40, high 150 to 300, and
                // mid or any unknown tier 60 to 120.
                int value = valueTier == "low" ? UnityEngine.Random.Range(10, 41)
                          : valueTier == "high" ? UnityEngine.Random.Range(150, 301)
                          : UnityEngine.Random.Range(60, 121);
                // Spawned half a metre above the resolved point, with the requester passed along.
                if (!Items.Spawn(it, sp.Pos + Vector3.up * 0.5f, value, requester: c)) return "It failed to spawn.";
                return it.itemName + " ($" + value + ") placed " + sp.Text + ".";
            });

            // ---- next landing ----------------------------------------------
            DNC.Register("forceinterior", Scope.Host, c =>
            {
                string name = Core.Args.Get(c.Args, "n");
                // ToList copies the matches first, so stopping entries does not change the
                // collection being walked; afterwards only the new interior stays forced.
                foreach (var prev in H.All.Where(x => x.Kind == "force-interior").ToList())
                    H.Stop(prev.Id, prev.Owner);
                // Set before the effect is recorded; the effect's Undo sets it back to null.
                Compat.ForcedInterior = name;
                c.AddEffect(H, new Core.Effect
                {
                    Label = "Next interior: " + name,
                    Kind = "force-interior",
                    KeepTakeoffs = DNC.NextLandingKeep,
                    Target = "next landing",
                    EndTime = float.PositiveInfinity,
                    Undo = () => Compat.ForcedInterior = null
                });
                return "Next landing uses " + name + " (if this moon allows it).";
            }, false);
            DNC.Register("forcesize", Scope.Host, c =>
            {
                // Acts on the current level, which the reply names as the next landing.
                var level = StartOfRound.Instance.currentLevel;
                foreach (var prev in H.All.Where(x => x.Kind == "force-size").ToList())
                    H.Stop(prev.Id, prev.Owner);
                // Read only after older force-size effects are stopped. If their Undo has restored
                // the value, the new scale starts from it instead of compounding.
                float before = level.factorySizeMultiplier;
                float x = Core.Args.GetFloat(c.Args, "x", 1f);
                // ×1 only clears: the old effect is already stopped and nothing new is recorded.
                if (Mathf.Approximately(x, 1f)) return "Interior size back to normal.";
                // Scales the captured value. For example, 1.2 with x 1.5 gives 1.8, and Undo
                // writes 1.2 back.
                level.factorySizeMultiplier = before * x;
                c.AddEffect(H, new Core.Effect
                {
                    Label = "Interior size ×" + x,
                    Kind = "force-size",
                    KeepTakeoffs = DNC.NextLandingKeep,
                    Target = level.PlanetName,
                    EndTime = float.PositiveInfinity,
                    Undo = () => level.factorySizeMultiplier = before
                });
                return "Next landing on " + level.PlanetName + ": interior size ×" + x + ".";
            }, false);
            DNC.Register("forcebcm", Scope.Host, c =>
            {
                string name = Core.Args.Get(c.Args, "e");
                // A null from BcmForce records nothing. Otherwise the returned object is kept for
                // both the label and the Undo.
                object ev = Compat.BcmForce(name);
                if (ev == null) return "BCM couldn't force that event.";
                c.AddEffect(H, new Core.Effect
                {
                    Label = "Forced event: " + Compat.EventName(ev),
                    Kind = "force-bcm",
                    KeepTakeoffs = DNC.NextLandingKeep,
                    Target = "next landing",
                    EndTime = float.PositiveInfinity,
                    Undo = () => Compat.BcmUnforce(ev)
                });
                return Compat.EventName(ev) + " forced for the next landing.";
            }, false);
            DNC.Register("forceweather", Scope.Host, c =>
            {
                // moon defaults to -1, and the reply comes straight from Compat.ChangeWeatherFor.
                return Compat.ChangeWeatherFor(Core.Args.GetInt(c.Args, "moon", -1), Core.Args.Get(c.Args, "w"));
            }, false);

            DNC.Register("skipday", Scope.Host, c =>
            {
                var tod = TimeOfDay.Instance;
                // Checked before tod is used, so nothing is sent when not on a moon.
                if (!Game.OnMoon) return "Land first: this ends today's round.";
                // The leave time is set 0.001 past the current normalized time, and the existing
                // vote count is passed on unchanged.
                tod.SetShipLeaveEarlyClientRpc(tod.normalizedTimeOfDay + 0.001f, tod.votesForShipToLeaveEarly);
                return "The ship is leaving now (vanilla leave path).";
            }, false);

            // ---- a quick read -----------------------------------------------
            DNC.Register("info", Scope.Local, c => InfoLine(), false);

            // ---- make a mess -------------------------------------------------
            DNC.Register("spawnall", Scope.Host, c =>
            {
                // Called first so EnemyCatalog.All is filled before it is counted or walked.
                EnemyCatalog.Ensure();
                var p = c.RequesterPlayer;
                int n = 0;
                var failed = new List<string>();
                int i = 0;
                foreach (var e in EnemyCatalog.All)
                {
                    // Spreads enemies evenly on an 8 m circle around the requester. With 8 types
                    // the angles are 0°, 45°, 90° and so on.
                    float ang = i++ * 360f / Mathf.Max(1, EnemyCatalog.All.Count);
                    // Each point is snapped within 4 m, and each spawn faces ang+180, back towards
                    // the centre.
                    Vector3 at = RoundManager.Instance.GetNavMeshPosition(p.transform.position + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * 8f, default, 4f);
                    // A throw from one spawn is caught and listed so the rest still spawn. Only
                    // successes are tracked and counted.
                    try { Spawns.Track(c, RoundManager.Instance.SpawnEnemyGameObject(at, ang + 180f, -1, e.Type), "enemy"); n++; }
                    catch (Exception ex) { failed.Add(e.Display); DNC.Warn(c, "spawnall " + e.Key + ": " + ex.Message); }
                }
                // For example "12 of 14 spawned; failed: A, B."
                return n + " of " + EnemyCatalog.All.Count + " spawned" + (failed.Count > 0 ? "; failed: " + string.Join(", ", failed) : "") + ".";
            }, false);

            DNC.Register("clearweather", Scope.Host, c =>
            {
                var level = StartOfRound.Instance.currentLevel;
                // Takes the first weather that WeatherIsNone accepts, changes to it by name and
                // returns that reply.
                foreach (object w in Compat.PossibleWeathers(level))
                    if (Compat.WeatherIsNone(w)) return Compat.ChangeWeather(Compat.WeatherNameOf(w));
                return "No clear weather registered.";
            }, false);

            // ---- me ----------------------------------------------------------
            // The Me toggles are local effects on this PC: the rows read them back from
            // DNC.LocalFx, a second press (or Undo) stops them, and the undo switches the patch off.
            // A repeat would only switch them back, so they stay out of Again.
            DNC.Register("god", Scope.Local, c => Toggle(c, "god", "God mode",
                () => PlayerPatches.God = true, () => PlayerPatches.God = false,
                "God mode on: no damage, no death, and a grab lets go of you after 3 s.", "God mode off."), false);
            // Same toggle pattern as god, under its own kind infstamina.
            DNC.Register("stamina", Scope.Local, c => Toggle(c, "infstamina", "Infinite stamina",
                () => PlayerPatches.InfiniteStamina = true, () => PlayerPatches.InfiniteStamina = false,
                "Infinite stamina on (a drain still empties it for a moment).", "Infinite stamina off."), false);
            // Noclip flies while its effect is on; stopping the effect hands the player back.
            DNC.Register("noclip", Scope.Local, c => Toggle(c, "noclip", "Noclip",
                () => { }, () => { },
                "Noclip on: fly with the movement keys (Fly speed sets how fast).", "Noclip off."), false);
            // A local effect in DNC.LocalFx with KeepTakeoffs -1, like the toggles.
            DNC.Register("speed", Scope.Local, c =>
            {
                // x defaults to 1, which only clears.
                float x = Core.Args.GetFloat(c.Args, "x", 1f);
                // A new speed replaces the old one instead of multiplying on top of it, and ×1 only
                // clears it.
                DNC.LocalFx.StopKind("speed", c.Requester);
                if (Mathf.Approximately(x, 1f)) return "Run speed back to normal.";
                // Checked after the old speed is cleared, so a requester not in the game still
                // loses a leftover speed.
                if (c.RequesterPlayer == null) return "You're not in the game.";
                // Set before the effect is recorded; its Undo writes 1 back.
                PlayerPatches.SpeedMultiplier = x;
                c.AddEffect(DNC.LocalFx, new Core.Effect
                {
                    Label = "Run speed ×" + x,
                    Kind = "speed",
                    Target = "you",
                    EndTime = float.PositiveInfinity,
                    KeepTakeoffs = -1,
                    Undo = () => PlayerPatches.SpeedMultiplier = 1f
                });
                return "Run speed ×" + x + " until undone.";
            });
            DNC.Register("invisible", Scope.Host, c =>
            {
                var p = c.RequesterPlayer;
                if (p == null) return "You're not in the game.";
                // The player index in the kind gives each player their own effect.
                var kind = "invisible-" + p.playerClientId;
                // on=0 stops, and the reply depends on whether StopKind found anything.
                if (Core.Args.Get(c.Args, "on") == "0")
                    return H.StopKind(kind, c.Requester) > 0 ? "The others can see you again." : "You weren't invisible to them.";
                // Refused while already invisible, so each player has at most one such effect.
                if (H.Has(kind, c.Requester)) return "You're already invisible to the others.";
                // Every PC but the requester's own hides them; the undo shows them again there.
                var others = Everyone.Where(id => id != p.actualClientId).ToList();
                // Duration 0, with the player's index sent as p.
                var e = FxRunner.StartOn(c, others, "invisible", new Dictionary<string, string>
                {
                    ["p"] = p.playerClientId.ToString()
                }, "Invisible to the others", 0, kind);
                // Set on the effect StartOn returns, so its row shows "you" and it carries
                // KeepTakeoffs -1 like the local toggles.
                e.Target = "you"; e.KeepTakeoffs = -1;
                // An empty list still starts the effect; the reply only notes that nobody else is
                // there.
                return others.Count == 0 ? "Invisible to the others (nobody else is here yet)." : "The others can't see you now (body, held item, footsteps).";
            });
            // Each player moves themselves, so this runs on the requester's own PC.
            DNC.Register("tp", Scope.Local, c =>
            {
                var me = c.RequesterPlayer;
                // Dead players are refused, not just missing ones.
                if (me == null || me.isPlayerDead) return "You're not in the game.";
                var rm = RoundManager.Instance;
                string to = Core.Args.Get(c.Args, "to");
                // them and ship are handled before the moon check, so both work off a moon too.
                if (to == "them")
                {
                    var t = c.Target;
                    // Needs a target other than the requester. The inside flag is copied from the
                    // target so the requester ends up on the same side.
                    if (t == null || t == me) return "Pick another player first.";
                    return TeleportMe(me, t.transform.position, t.isInsideFactory, "to " + t.playerUsername);
                }
                if (to == "ship")
                {
                    // Their own spawn spot on the ship's floor, as at the start of a game.
                    var spot = StartOfRound.Instance.playerSpawnPositions[(int)me.playerClientId].position;
                    // Always lands as outside.
                    return TeleportMe(me, spot, false, "to the ship");
                }
                // Every remaining destination needs a moon; otherwise Game.NotOnMoon's reason is
                // shown.
                var why = Game.NotOnMoon();
                if (why != null) return "Can't teleport there: " + why + ".";
                // Called before Game.Exits is read below.
                Game.EnsureLevelCaches(false);
                switch (to)
                {
                    case "main":
                    {
                        // The main entrance is the outside door with entranceId 0.
                        var door = Game.Exits.FirstOrDefault(x => x != null && x.entranceId == 0 && x.isEntranceToBuilding);
                        // If no door matches, the action ends here with a message.
                        if (door == null) return "This moon has no main entrance.";
                        return TeleportMe(me, DoorSpot(door), false, "to the main entrance");
                    }
                    // isEntranceToBuilding marks outside doors, so comparing it with
                    // !isInsideFactory keeps only exits on the player's side, and entranceId 0
                    // excludes the main entrance.
                    case "fire":
                    {
                        // The nearest fire exit on their own side of the doors, as the info line
                        // picks exits.
                        var door = Game.Exits.Where(x => x != null && x.entranceId != 0 && x.isEntranceToBuilding == !me.isInsideFactory)
                            .OrderBy(x => Vector3.Distance(x.transform.position, me.transform.position)).FirstOrDefault();
                        if (door == null) return "There's no fire exit " + (me.isInsideFactory ? "inside" : "outside") + ".";
                        // The player stays on their own side, so their current inside state is
                        // passed and TeleportMe makes no switch.
                        return TeleportMe(me, DoorSpot(door), me.isInsideFactory,
                            "to the nearest fire exit (" + Game.Metres(Vector3.Distance(door.transform.position, me.transform.position)) + " away)");
                    }
                    case "inside":
                    {
                        // Null nodes are dropped before the count check, so an empty or all-null
                        // list returns the message.
                        var nodes = rm.insideAINodes.Where(n => n != null).ToList();
                        if (nodes.Count == 0) return "There's no inside to go to here.";
                        // Picks a random node (the Range top is exclusive), snaps it to the nav
                        // mesh and marks the player inside.
                        var spot = rm.GetNavMeshPosition(nodes[UnityEngine.Random.Range(0, nodes.Count)].transform.position);
                        return TeleportMe(me, spot, true, "to a random spot inside");
                    }
                    default:
                        return "Unknown place.";
                }
            });

            // ---- my things ---------------------------------------------------
            DNC.Register("item", Scope.Host, c =>
            {
                var p = c.RequesterPlayer;
                // A missing requester and a dead one are both refused.
                if (p == null || p.isPlayerDead) return "You're not in the game.";
                string iname = Core.Args.Get(c.Args, "i");
                var it = Items.Find(iname);
                // A null name shows as "That item".
                if (it == null) return (iname ?? "That item") + " isn't loaded.";
                // Scrap gets a value in its own range at the 0.4 the menu's hints show; tools carry
                // none.
                int value = it.isScrap ? Mathf.RoundToInt(UnityEngine.Random.Range(it.minValue, it.maxValue + 1) * 0.4f) : 0;
                // A metre ahead and half a metre up, so it drops at their feet and not inside them.
                var at = p.transform.position + p.transform.forward * 1f + Vector3.up * 0.5f;
                // For example, a range of 50 to 100 draws 50 to 100 inclusive (the +1 reaches the
                // top) and gives 20 to 40 after ×0.4, rounded.
                if (!Items.Spawn(it, at, value, requester: c)) return it.itemName + " failed to spawn.";
                // Tools show no price, since their value is 0.
                return it.itemName + (it.isScrap ? " ($" + value + ")" : "") + " spawned at you.";
            });
            // The battery drains on the holder's own PC, so it is filled there.
            DNC.Register("charge", Scope.Local, c =>
            {
                // A missing player counts as holding nothing.
                var held = c.RequesterPlayer != null ? c.RequesterPlayer.currentlyHeldObjectServer : null;
                if (held == null) return "You aren't holding anything.";
                string name = held.itemProperties.itemName;
                // Checked before the RPC, so an item without a battery is never sent a charge.
                if (!held.itemProperties.requiresBattery) return "Your " + name + " has no battery.";
                held.SyncBatteryServerRpc(100);
                return "Your " + name + "'s battery is full.";
            });

            // ---- watch their view --------------------------------------------
            DNC.Register("spectate", Scope.Local, c =>
            {
                // on=0 stops watching. Any other value, or none, starts on the current target and
                // returns Start's reply.
                if (Core.Args.Get(c.Args, "on") == "0")
                {
                    if (!Spectate.Active) return "You aren't watching anyone.";
                    Spectate.Stop();
                    return "Stopped watching their view.";
                }
                return Spectate.Start(c.Target);
            });
        }

        /// <summary>
        /// Switches one of my own local effects: on runs <paramref name="on"/> and adds the effect
        /// (kept across takeoffs), a second press stops it and its undo runs <paramref name="off"/>.
        /// </summary>
        private static string Toggle(Ctx c, string kind, string label, Action on, Action off, string onText, string offText)
        {
            // A stop that finds an existing effect means the toggle was on and its Undo has run
            // off; a first press falls through to switching on.
            if (DNC.LocalFx.StopKind(kind, c.Requester) > 0) return offText;
            // Checked only on the switching-on path, so switching off works without a player.
            if (c.RequesterPlayer == null) return "You're not in the game.";
            // on runs before the effect is recorded, and off becomes its Undo.
            on();
            c.AddEffect(DNC.LocalFx, new Core.Effect
            {
                Label = label,
                Kind = kind,
                Target = "you",
                EndTime = float.PositiveInfinity,
                KeepTakeoffs = -1,
                Undo = off
            });
            return onText;
        }

        /// <summary>
        /// Moves the player; landing on the other side of the building's doors switches them over
        /// the way walking through a door would.
        /// </summary>
        private static string TeleportMe(PlayerControllerB me, Vector3 pos, bool inside, string where)
        {
            // Moves first, then changes the inside state only when it differs, so a teleport on
            // the same side leaves it alone.
            me.TeleportPlayer(pos);
            if (me.isInsideFactory != inside) InsideState.Apply(me, inside);
            return "Teleported " + where + ".";
        }

        // Where a player coming out of this door stands.
        private static Vector3 DoorSpot(EntranceTeleport door)
            => door.entrancePoint != null ? door.entrancePoint.position : door.transform.position;


        // ---------------------------------------------------------------

        private static string InfoLine()
        {
            // Builds up to three parts joined by " | ": enemies, the target, and the clock.
            var tod = TimeOfDay.Instance;
            var parts = new List<string>();
            var all = WorldActions.Enemies().ToList();
            // Inside counts enemies whose isOutside is false; outside is the remainder.
            int inside = all.Count(e => !e.isOutside);
            int outside = all.Count - inside;
            // Names are grouped, so two of one kind show as "Name ×2" and single ones by name
            // alone. With no enemies only the counts appear.
            parts.Add(all.Count + " enemies (" + inside + " inside, " + outside + " outside)" +
                (all.Count > 0 ? ": " + string.Join(", ", all.GroupBy(WorldActions.Name).Select(g => g.Count() > 1 ? g.Key + " ×" + g.Count() : g.Key)) : ""));
            var target = Game.Target;
            if (target != null)
            {
                Game.EnsureLevelCaches();
                // Unlike tp's fire case, entranceId is not filtered here, so the main entrance is
                // named when it is the closest.
                var exit = Game.Exits.Where(x => x != null && x.isEntranceToBuilding == !target.isInsideFactory)
                    .OrderBy(x => Vector3.Distance(x.transform.position, target.transform.position)).FirstOrDefault();
                // The ship check comes first, so a player in the ship reads as in the ship before
                // inside or outside are considered.
                parts.Add(target.playerUsername + ": " + (target.isInHangarShipRoom ? "in the ship" : target.isInsideFactory ? "inside" : "outside") +
                    (exit != null ? ", nearest " + (exit.entranceId == 0 ? "main entrance" : "fire exit") + " " + Game.Metres(Vector3.Distance(exit.transform.position, target.transform.position)) : ""));
            }
            // Shown only on a moon with a TimeOfDay instance.
            if (tod != null && Game.OnMoon)
            {
                // Minutes counted from 6:00. For example, normalized 0.5 over 18 hours gives 360 +
                // 540 = 900.
                int mins = 6 * 60 + Mathf.FloorToInt(tod.normalizedTimeOfDay * 60f * tod.numberOfHours);
                // 900 minutes gives h 15 and m 0.
                int h = (mins / 60) % 24, m = mins % 60;
                // (15+11)%12+1 is 3, so "3:00 PM". h 0 gives 12 AM and h 12 gives 12 PM.
                parts.Add("time " + ((h + 11) % 12 + 1) + ":" + m.ToString("00") + (h < 12 ? " AM" : " PM"));
            }
            return string.Join(" | ", parts);
        }

        // ---- what the terminal says -----------------------------------
        internal static readonly string[] TerminalLines =
        {
            "I can see you.", "Don't turn around.", "Behind you.",
            "You left the door open.", "It followed you in.",
            "Count your crew.", "Who is in the ship with you?", "The ship isn't empty.",
            "Your scan missed one.", "That wasn't your friend on the walkie.",
            "Stop running. It can hear you.", "It knows which way you came in.", "Close the doors.", "Don't go back inside.",
            "Lights out in 3.", "It's in the vents now.",
            "Check the cameras.", "You're not alone on the catwalk.",
            "The last crew said the same thing.", "It's wearing your face.",
            "Don't take the main entrance.", "It's standing where you left the scrap.",
            "The fire exit was open when you got here.", "Your footsteps aren't the only ones.",
            "Something is breathing in the vent above you.", "It watched you scan."
        };
        /// <summary>
        /// Starts at -1 so the first pick has no restriction.
        /// </summary>
        private static int _lastLine = -1;
    }
}
