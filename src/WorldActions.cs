/*
 * Registers host-scope commands with DNC that change the level around players: power and lights,
 * doors and exits, enemy spawning and behaviour, traps and hazards, weather, the clock, the ship's
 * departure, and crew resources. Each handler reads its options from c.Args and acts in one of two
 * ways: it calls game singletons and their rpcs directly, or it fires a named effect on every
 * client through FxRunner. Either way it returns the reply text. Lasting changes are recorded in
 * the shared host registry H, through Hold or FxRunner.StartOn, under a Kind string. Later calls
 * look up those kinds to refuse duplicates or to stop them, and stopping one runs its Undo. The
 * helpers at the end find, name, kill, steer and move enemies, and run delayed actions as
 * coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DefinitelyNotCheats.Core;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace DefinitelyNotCheats
{
    // Everything that changes the level around a player instead of them.
    internal static class WorldActions
    {
        /// <summary>
        /// Read through DNC.HostFx on every use. Every HasKind, Has, Stop, StopKind and Forget in
        /// this class goes to this one registry, so kinds recorded by one command are visible to
        /// all the others.
        /// </summary>
        static EffectRegistry H => DNC.HostFx;

        /// <summary>
        /// Records an effect on H through c.AddEffect and returns it, so callers can still change
        /// UndoOnExpire, OnExpire or KeepTakeoffs. A positive duration ends at Time.time plus
        /// seconds; for example, 60 s at Time.time 100 gives EndTime 160. Zero or less gives an
        /// infinite EndTime, so the effect lasts until something stops it.
        /// </summary>
        static Effect Hold(Ctx c, string label, float seconds, Action undo, string kind = null, string target = null) => c.AddEffect(H,
            new Effect { Label = label, Kind = kind, Target = target, EndTime = seconds > 0f ? Time.time + seconds : float.PositiveInfinity, Undo = undo });

        // Level effects reach everyone.
        static IEnumerable<ulong> Everyone => Net.AllClients();

        /// <summary>
        /// Formats a duration with the same meaning Hold uses, so zero or less reads "until
        /// undone". Below 60 the value is shown in seconds, so 30 gives "30 s". From 60 up it is
        /// shown in minutes, so 120 gives "2 min" and 90 gives "1.5 min".
        /// </summary>
        static string Dur(float s) => s <= 0f ? "until undone" : s < 60f ? $"{s} s" : $"{s / 60f} min";

        /// <summary>
        /// Adds every command in this class to DNC. It also installs the client-side "revive"
        /// handler in FxRunner.Kinds.
        /// </summary>
        internal static void Register()
        {
            DNC.Register("spawn", Scope.Host, Spawn);

            // Off stays off until turned back on. On undoes whatever switched it off,
            // or switches the power back on when nothing did.
            DNC.Register("breaker", Scope.Host, c =>
            {
                var rm = RoundManager.Instance;
                // Only "on=1" turns the power back on; any other value, or none, means off.
                if (Args.Get(c.Args, "on", null) == "1")
                {
                    var undone = 0;
                    // Stopping runs each effect's undo, which switches the power on. The list is
                    // copied first so the loop isn't enumerating H.All while effects are being
                    // stopped.
                    foreach (var e in H.All.Where(e => e.Kind == "breaker-off").ToList()) { H.Stop(e.Id, e.Owner); undone++; }
                    // With no recorded effect there is nothing to undo, so the power is switched
                    // on directly.
                    if (undone == 0) rm.SwitchPower(true);            // main breaker was thrown by hand
                    return "Breaker on.";
                }
                // The surge command records the same "breaker-off" kind. Either command therefore
                // blocks the other, and "breaker on=1" ends both.
                if (H.HasKind("breaker-off")) return "The breaker is already off.";
                rm.SwitchPower(false);
                // Duration 0 keeps the effect until undone. The undo checks RoundManager.Instance
                // because it may run after the round's manager is gone.
                Hold(c, "Breaker off", 0, () => { if (RoundManager.Instance != null) RoundManager.Instance.SwitchPower(true); }, "breaker-off", "facility");
                return "Breaker off: the facility is dark.";
            });

            DNC.Register("flickerall", Scope.Host, c =>
            {
                // A one-shot client effect. Nothing is recorded in H, so there is nothing to undo.
                FxRunner.FireOn(Everyone, "flicker", new Dictionary<string, string> { ["fl"] = "1" });
                return "Facility lights flickering.";
            });

            // A flash on every client, then the power goes off half a second later.
            DNC.Register("surge", Scope.Host, c =>
            {
                // Checks the same kind the breaker command uses, so a surge is refused while the
                // power is already held off.
                if (H.HasKind("breaker-off")) return "The power is already off.";
                FxRunner.FireOn(Everyone, "surgeflash", null);
                // The actual switch-off waits half a second behind the flash. The effect below is
                // recorded immediately, without waiting for it.
                Runner.Instance.StartCoroutine(After(0.5f, () => RoundManager.Instance?.SwitchPower(false)));
                Hold(c, "Power surge: lights off", 0, () => { if (RoundManager.Instance != null) RoundManager.Instance.SwitchPower(true); }, "breaker-off", "facility");
                return "Power surge: lights flashed, then went out.";
            });

            DNC.Register("shiplights", Scope.Host, c =>
            {
                var sl = StartOfRound.Instance.shipRoomLights;
                // Any value but "1" turns the lights off.
                var on = Args.Get(c.Args, "on", null) == "1";
                // Off stays off until turned back on.
                if (!on && H.HasKind("shiplights-off")) return "Ship lights are already off.";
                // The rpc is sent for both states. Only the bookkeeping below differs.
                sl.SetShipLightsServerRpc(on);
                // Turning off records an effect that lasts until undone, and its undo turns the
                // lights back on.
                if (!on) Hold(c, "Ship lights off", 0, () => { if (StartOfRound.Instance != null) StartOfRound.Instance.shipRoomLights.SetShipLightsServerRpc(true); }, "shiplights-off", "ship");
                else H.All.Where(e => e.Kind == "shiplights-off").ToList().ForEach(e => H.Forget(e));
                return on ? "Ship lights on." : "Ship lights off.";
            });

            DNC.Register("lockdoors", Scope.Host, c =>
            {
                // Refreshes Game's level caches before Game.Doors is read. The hazard command
                // passes true after it spawns a new object.
                Game.EnsureLevelCaches(false);
                var p = c.Target.transform.position;
                // Only unlocked, non-null doors within 20 m of the target count. Locking a second
                // time near the same spot finds no new doors.
                var d = Game.Doors.Where(x => x != null && !x.isLocked && Vector3.Distance(x.transform.position, p) <= 20f).ToList();
                if (d.Count == 0) return "No unlocked doors within 20 m of them.";
                // Open doors are closed first.
                foreach (var x in d) { if (Doors.IsOpen(x)) Doors.Close(x); }
                // Positions are stored instead of door references. The undo looks the doors up
                // again within 1 m of each spot through UnlockAt.
                var pos = d.Select(x => x.transform.position).ToList();
                // The client "lockdoors" effect fires 0.6 s later, after the closing has begun. It
                // receives the positions encoded by WorldFx.Vecs.
                Runner.Instance.StartCoroutine(After(0.6f, () => FxRunner.FireOn(Everyone, "lockdoors", new Dictionary<string, string> { ["p"] = WorldFx.Vecs(pos) })));
                // There is no duplicate check, so each call records its own effect that lasts
                // until undone. Stopping one unlocks only its own doors.
                Hold(c, $"{d.Count} doors locked near them", 0, () => UnlockAt(pos), "doors-locked");
                return $"{d.Count} doors locked within 20 m of them.";
            }, withMe: true);

            DNC.Register("unlockall", Scope.Host, c =>
            {
                Game.EnsureLevelCaches(false);
                int n = 0;
                // Unlocks every locked door in the cache, not only the ones locked by lockdoors.
                foreach (var d in Game.Doors) if (d != null && d.isLocked) { d.UnlockDoorServerRpc(); n++; }
                // The doors are already unlocked, so the lockdoors effects are forgotten without
                // running their undo.
                foreach (var e in H.All.Where(e => e.Kind == "doors-locked").ToList()) H.Forget(e);
                return $"{n} doors unlocked.";
            });

            DNC.Register("slam", Scope.Host, c =>
            {
                Game.EnsureLevelCaches(false);
                var tp = c.Target.transform.position;
                // Picks the nearest open door at any distance. The 15 m limit is checked on the
                // next line.
                var d = Game.Doors.Where(x => x != null && Doors.IsOpen(x)).OrderBy(x => Vector3.Distance(x.transform.position, tp)).FirstOrDefault();
                if (d == null || Vector3.Distance(d.transform.position, tp) > 15f) return "No open door within 15 m of them.";
                // Doors.Close returning false means the door could not be closed, and the message
                // reports it as having no animation.
                if (!Doors.Close(d)) return "That door has no animation to close it with.";
                return $"Slammed the door {Game.Metres(Vector3.Distance(d.transform.position, tp))} from them.";
            }, withMe: true);

            DNC.Register("closebehind", Scope.Host, c =>
            {
                Game.EnsureLevelCaches(false);
                var p = c.Target; var tp = p.transform.position;
                // The door they came through, when their position history names it.
                var d = Doors.LastThrough(p);
                // Falls back to a search when the history gives no door, or gives one that is
                // already shut.
                if (d == null || !Doors.IsOpen(d))
                {
                    // Flattens the view direction so that looking up or down doesn't change which
                    // side counts as behind.
                    var fwd = p.gameplayCamera.transform.forward; fwd.y = 0;
                    // A door counts as behind when its flat offset has a negative dot product with
                    // the flat view direction and lies within 12 m. For example, facing +z, a door
                    // 5 m back at offset (0, 0, -5) gives a negative dot product and a length of
                    // 5, so it qualifies.
                    d = Game.Doors.Where(x => x != null && Doors.IsOpen(x))
                        .Where(x => { var v = x.transform.position - tp; v.y = 0; return Vector3.Dot(v, fwd) < 0 && v.magnitude < 12f; })
                        .OrderBy(x => Vector3.Distance(x.transform.position, tp)).FirstOrDefault();
                }
                if (d == null) return "No open door behind them.";
                if (!Doors.Close(d)) return "That door has no animation to close it with.";
                return $"Closed the door behind them ({Game.Metres(Vector3.Distance(d.transform.position, tp))} back).";
            }, withMe: true);

            DNC.Register("bigdoors", Scope.Host, c =>
            {
                Game.EnsureLevelCaches(false);
                // Only "open=1" opens; anything else closes.
                var open = Args.Get(c.Args, "open", null) == "1";
                int n = 0;
                foreach (var d in Game.BigDoors)
                    if (d != null && d.isBigDoor) { d.SetDoorOpenServerRpc(open); n++; }
                return n == 0 ? "No secure doors here." : $"{(open ? "Opened" : "Closed")} {n} secure doors.";
            });

            DNC.Register("hideexits", Scope.Host, c =>
            {
                // Defaults are 30 s and "fire". Any value other than "main" is labelled as fire
                // exits, but the kind uses the raw value.
                float s = Args.GetFloat(c.Args, "s", 30f);
                var which = Args.Get(c.Args, "which", "fire");
                var label = which == "main" ? "Main entrance hidden" : "Fire exits hidden";
                // Calling again restarts the effect: the running one of the same kind is stopped,
                // which runs its undo, before a new one starts.
                foreach (var e in H.All.Where(e => e.Kind == "hide-" + which).ToList()) H.Stop(e.Id, e.Owner);
                FxRunner.StartOn(c, Everyone, "hideexits", new Dictionary<string, string> { ["which"] = which }, label, s, "hide-" + which);
                return $"{label} ({Dur(s)}).";
            });

            DNC.Register("swapexits", Scope.Host, c =>
            {
                Game.EnsureLevelCaches(false);
                // Requires an entrance flagged as leading into the building with a nonzero
                // entranceId. The message treats such an entrance as a fire exit.
                if (!Game.Exits.Any(e => e != null && e.isEntranceToBuilding && e.entranceId != 0)) return "This interior has no fire exit to swap with.";
                if (H.HasKind("swapexits")) return "Exits are already swapped.";
                // Fixed at 120 s, which matches the "2 min" in the reply.
                FxRunner.StartOn(c, Everyone, "swapexits", null, "Exits swapped", 120, "swapexits");
                return "Main entrance now leads to a fire exit (2 min).";
            });

            DNC.Register("shipdoors", Scope.Host, c =>
            {
                if (H.HasKind("shipdoors")) return "Ship doors are already closed.";
                // A fixed 20 s effect. While it runs, repeat calls are refused.
                FxRunner.StartOn(c, Everyone, "shipdoors", null, "Ship doors closed", 20, "shipdoors");
                return "Ship doors closed for 20 s.";
            });

            DNC.Register("spawning", Scope.Host, c =>
            {
                // "which" defaults to "all". Any value other than "inside" or "outside" sets both
                // flags.
                var which = Args.Get(c.Args, "which", "all");
                // "on=1" is the request to turn it back on.
                var off = Args.Get(c.Args, "on", null) != "1";
                // "inside" sets only inside, "outside" sets only outside, and "all" sets both.
                bool inside = which != "outside", outside = which != "inside";
                string kind = "spawnoff-" + which;
                if (!off)
                {
                    var n = 0;
                    // With "all", every spawnoff-* effect is stopped. Otherwise only the one with
                    // the matching kind is stopped. Stopping runs the undo, which lowers the
                    // counters.
                    foreach (var e in H.All.Where(e => e.Kind != null && e.Kind.StartsWith("spawnoff-")).ToList())
                        if (which == "all" || e.Kind == kind) { H.Stop(e.Id, e.Owner); n++; }
                    return (which == "all" ? "Enemy spawning" : "Spawning " + which) + " back on.";
                }
                // The duplicate check is per requester, so different requesters can each hold the
                // same kind at once.
                if (H.Has(kind, c.Requester)) return "Already off (" + which + ").";
                // These are counters rather than flags: each hold adds one and its undo subtracts
                // one. Two overlapping holds therefore need two undos to bring a counter back to
                // where it started.
                if (inside) Patches.SpawnOffInside++;
                if (outside) Patches.SpawnOffOutside++;
                Hold(c, "Enemy spawning off (" + which + ")", 0, () => { if (inside) Patches.SpawnOffInside--; if (outside) Patches.SpawnOffOutside--; }, kind, which).KeepTakeoffs = -1;
                return "Enemy spawning off (" + which + "), vanilla and BCM.";
            });

            // Removes enemies from the round.
            DNC.Register("kill", Scope.Host, c =>
            {
                // "which" is "all", "nearme" for the enemy nearest the requester, or anything else
                // for the enemy nearest the target.
                var which = Args.Get(c.Args, "which", "all");
                var es = Enemies().ToList();
                if (which != "all")
                {
                    var from = which == "nearme" ? c.RequesterPlayer : c.Target;
                    if (from == null) return "Pick a target first.";
                    // Narrows the list to the single nearest living enemy, or to an empty list.
                    var one = es.OrderBy(e => Vector3.Distance(e.transform.position, from.transform.position)).FirstOrDefault();
                    es = one != null ? new List<EnemyAI> { one } : new List<EnemyAI>();
                }
                foreach (var e in es) KillEnemy(e);
                // The reply depends on the count: none, one enemy named through Name, or a number.
                return es.Count == 0 ? "No enemies to kill." : es.Count == 1 ? $"Killed {Name(es[0])}." : $"Killed {es.Count} enemies.";
            });

            DNC.Register("freeze", Scope.Host, c =>
            {
                // The freeze lasts 10 s unless "s" is given. n is counted once, and Enemies()
                // takes a fresh snapshot for the loop below.
                float s = Args.GetFloat(c.Args, "s", 10f);
                int n = Enemies().Count();
                if (n == 0) return "No enemies to freeze.";
                foreach (var e in Enemies())
                    if (e.agent != null && e.agent.isOnNavMesh) e.agent.Warp(e.transform.position);
                // No kind is passed, so this effect can't be found by kind and repeat calls are
                // not refused.
                FxRunner.StartOn(c, Everyone, "freezeenemies", null, "Enemies frozen", s, null, false);
                return $"{n} enemies frozen ({Dur(s)}).";
            });

            DNC.Register("allhunt", Scope.Host, c =>
            {
                int n = 0;
                // Hunt fails only for a null enemy or player, so n is normally the number of
                // living enemies.
                foreach (var e in Enemies()) if (Hunt(e, c.Target)) n++;
                return $"{n} enemies now hunting {c.TargetName}.";
            }, withMe: true);

            DNC.Register("ignoreme", Scope.Host, c =>
            {
                var p = c.RequesterPlayer;
                if (p == null) return "You're not in the game.";
                // The kind includes the player's id, so each player has a separate hold.
                var kind = "ignore-" + p.playerClientId;
                // "on=0" ends the hold; any other value turns it on.
                if (Args.Get(c.Args, "on", null) == "0") { H.StopKind(kind, c.Requester); return "Enemies can see you again."; }
                if (H.Has(kind, c.Requester)) return "Enemies already ignore you.";
                var e = FxRunner.StartOn(c, Everyone, "ignoreplayer", new Dictionary<string, string> { ["p"] = p.playerClientId.ToString() },
                    "Enemies ignore you", 0, kind);
                // The duration is 0, so the effect runs until undone. The effect's Target is
                // replaced with "you" for display.
                e.Target = "you"; e.KeepTakeoffs = -1;
                return "Enemies now ignore you.";
            });

            DNC.Register("tpenemy", Scope.Host, c =>
            {
                // Chooses the living enemy nearest the target, at any distance.
                var e = Enemies().OrderBy(x => Vector3.Distance(x.transform.position, c.Target.transform.position)).FirstOrDefault();
                if (e == null) return "No enemies to move.";
                // Where.Resolve gives a spot behind the target, with a position, a yaw and a text
                // description, or else an error.
                var spot = Where.Resolve("behind", c.Target, c.RequesterPlayer);
                if (!spot.Ok) return "Couldn't find a spot: " + spot.Error;
                Warp(e, spot.Pos, spot.YRot);
                return $"{Name(e)} moved {spot.Text}.";
            }, withMe: true);

            DNC.Register("stare", Scope.Host, Stare, withMe: true);

            DNC.Register("hazard", Scope.Host, c =>
            {
                var kind = Args.Get(c.Args, "what", null);
                // Prefab returns null for an unknown or unloaded kind, and that ends the command
                // here.
                var prefab = Hazards.Prefab(kind);
                if (prefab == null) return $"No {Hazards.Name(kind)} prefab is loaded.";
                var spot = Where.Resolve(Args.Get(c.Args, "where", "near"), c.Target, c.RequesterPlayer);
                if (!spot.Ok) return "Couldn't place it: " + spot.Error;
                var rm = RoundManager.Instance;
                // The yaw is turned by 180 degrees from the spot's rotation. The object is
                // parented under mapPropsContainer when it exists, and otherwise placed at the
                // scene root.
                var go = UnityEngine.Object.Instantiate(prefab, spot.Pos, Quaternion.Euler(0, spot.YRot + 180f, 0),
                    rm.mapPropsContainer != null ? rm.mapPropsContainer.transform : null);
                var nob = go.GetComponent<NetworkObject>() ?? go.GetComponentInChildren<NetworkObject>();
                // Without a NetworkObject the instance could not be spawned for clients, so the
                // local copy is destroyed.
                if (nob == null) { UnityEngine.Object.Destroy(go); return "That prefab has no NetworkObject."; }
                // Spawn(true) marks the network object to be destroyed along with its scene.
                nob.Spawn(true);
                Spawns.Track(c, nob, "hazard");
                // The caches are refreshed with true after the new object exists.
                Game.EnsureLevelCaches(true);
                return $"{Hazards.Name(kind)} placed {spot.Text}.";
            });

            DNC.Register("berserk", Scope.Host, c =>
            {
                Game.EnsureLevelCaches(false);
                // Only a turret within 40 m is chosen. The firespike command passes float.MaxValue
                // for an unlimited search.
                var t = Game.Nearest(Game.Turrets, c.Target.transform.position, 40f);
                if (t == null) return "No turret within 40 m of them.";
                // The player's client id is cast to int for the rpc argument.
                int id = (int)c.Target.playerClientId;
                t.EnterBerserkModeServerRpc(id);
                return $"Turret {Game.Metres(Vector3.Distance(t.transform.position, c.Target.transform.position))} from them gone berserk.";
            }, withMe: true);

            DNC.Register("explodemine", Scope.Host, c =>
            {
                Game.EnsureLevelCaches(false);
                // Mines that have already exploded are skipped. There is no distance limit.
                var m = Game.Mines.Where(x => x != null && !x.hasExploded).OrderBy(x => Vector3.Distance(x.transform.position, c.Target.transform.position)).FirstOrDefault();
                if (m == null) return "No landmines left.";
                float d = Vector3.Distance(m.transform.position, c.Target.transform.position);
                m.ExplodeMineServerRpc();
                return $"Landmine {Game.Metres(d)} from them exploded.";
            }, withMe: true);

            DNC.Register("firespike", Scope.Host, c =>
            {
                Game.EnsureLevelCaches(false);
                var s = Game.Nearest(Game.Spikes, c.Target.transform.position, float.MaxValue);
                if (s == null) return "No spike traps here.";
                float d = Vector3.Distance(s.transform.position, c.Target.transform.position);
                s.SpikeTrapSlamServerRpc((int)c.Target.playerClientId);
                return $"Spike trap {Game.Metres(d)} from them fired.";
            }, withMe: true);

            DNC.Register("valve", Scope.Host, c =>
            {
                Game.EnsureLevelCaches(false);
                var v = Game.Nearest(Game.Valves, c.Target.transform.position, 30f);
                if (v == null) return "No steam valve within 30 m of them.";
                // Only the client effect runs, at the valve's position. The server-side valve
                // object is not called.
                FxRunner.FireOn(Everyone, "valveburst", new Dictionary<string, string> { ["p"] = WorldFx.Vec(v.transform.position) });
                return $"Steam valve {Game.Metres(Vector3.Distance(v.transform.position, c.Target.transform.position))} from them burst.";
            }, withMe: true);

            DNC.Register("quicksand", Scope.Host, c =>
            {
                // Only works outdoors.
                if (c.Target.isInsideFactory) return "They're inside.";
                // Snaps the target's position to the nearest navmesh point within 3 m. That point
                // is sent to clients as the quicksand spot.
                var p = RoundManager.Instance.GetNavMeshPosition(c.Target.transform.position, default, 3f);
                FxRunner.FireOn(Everyone, "quicksand", new Dictionary<string, string> { ["p"] = WorldFx.Vec(p) });
                return "Quicksand under them.";
            }, withMe: true);

            DNC.Register("beehive", Scope.Host, c =>
            {
                if (c.Target.isInsideFactory) return "They're inside.";
                var e = EnemyCatalog.Vanilla("RedLocustBees");
                if (e == null) return "Circuit bees aren't loaded.";
                var spot = Where.Resolve("near", c.Target, c.RequesterPlayer);
                if (!spot.Ok) return "Couldn't place it: " + spot.Error;
                // The hive is spawned as an enemy through the RedLocustBees type and tracked under
                // "enemy".
                var h = RoundManager.Instance.SpawnEnemyGameObject(spot.Pos, spot.YRot, -1, e.Type);
                Spawns.Track(c, h, "enemy");
                return $"Beehive placed {spot.Text}.";
            }, withMe: true);

            // Sets the level's weather type.
            DNC.Register("weather", Scope.Host, c => Compat.ChangeWeather(Args.Get(c.Args, "w", null)));

            // The meteor shower starts when the effect expires, ten seconds from now.
            DNC.Register("meteor", Scope.Host, c =>
            {
                var t = TimeOfDay.Instance;
                if (t == null || t.MeteorWeather == null) return "This moon has no meteor shower set up.";
                bool fired = false;
                // A 10 s hold with an empty undo. UndoOnExpire is false, and the shower is started
                // from OnExpire.
                var e = Hold(c, "Meteor shower", 10f, () => { }, "meteor");
                e.UndoOnExpire = false;
                // The fired flag makes sure the rpc runs at most once, even if OnExpire is called
                // more than once.
                e.OnExpire = () => { if (!fired && TimeOfDay.Instance != null) { fired = true; TimeOfDay.Instance.SetBeginMeteorShowerClientRpc(); } };
                return "Meteor shower in 10 s.";
            });

            DNC.Register("floodfast", Scope.Host, c =>
            {
                // Refused unless the current level weather is Flooded.
                if (TimeOfDay.Instance.currentLevelWeather != LevelWeatherType.Flooded) return "It isn't flooded here.";
                if (H.HasKind("floodfast")) return "The flood is already rising faster.";
                // Duration 0, so the effect runs until "breaker"-style undo through the registry
                // ends it.
                FxRunner.StartOn(c, Everyone, "floodfast", null, "Flood rising faster", 0, "floodfast");
                return "The flood is rising three times faster.";
            });

            DNC.Register("bcmevent", Scope.Host, c => Compat.BcmRunNow(Args.Get(c.Args, "e", null)));

            DNC.Register("clock", Scope.Host, c =>
            {
                if (Args.Get(c.Args, "on", null) == "1")
                {
                    // Stopping runs each clockfreeze effect's undo. The list is copied first for
                    // the same reason as in the breaker command.
                    foreach (var e in H.All.Where(e => e.Kind == "clockfreeze").ToList()) H.Stop(e.Id, e.Owner);
                    return "Clock running.";
                }
                if (H.HasKind("clockfreeze")) return "The clock is already frozen.";
                FxRunner.StartOn(c, Everyone, "clockfreeze", null, "Clock frozen", 0, "clockfreeze");
                return "Clock frozen.";
            });

            // Moves the clock forward by one in-game hour, measured as TimeOfDay.lengthOfHours
            // seconds.
            DNC.Register("skiphour", Scope.Host, c => MoveClock(TimeOfDay.Instance.lengthOfHours, "Skipped ahead 1 hour."));
            DNC.Register("settime", Scope.Host, c =>
            {
                var t = TimeOfDay.Instance;
                // Normalized targets are 0.83 for night and 0.67 otherwise.
                float target = Args.Get(c.Args, "to", null) == "night" ? 0.83f : 0.67f;
                // The clock is only ever moved forward.
                if (t.normalizedTimeOfDay >= target) return "It's already later than that.";
                // The multiplier is clamped to at least 0.01 so the division below can't blow up.
                float mult = Mathf.Max(0.01f, StartOfRound.Instance.currentLevel.DaySpeedMultiplier);
                // For example, at normalized 0.5 with totalTime 1000 and multiplier 1, "night"
                // adds (0.83 - 0.5) × 1000 = 330 seconds.
                return MoveClock((target - t.normalizedTimeOfDay) * t.totalTime / mult,
                    "Time set to " + (Args.Get(c.Args, "to", null) == "night" ? "night." : "evening."));
            });

            // The rpc sets the client flag and shows the vanilla leave-early warning for everyone.
            DNC.Register("leave", Scope.Host, c =>
            {
                var t = TimeOfDay.Instance;
                if (Args.Get(c.Args, "cancel", null) == "1")
                {
                    // Only the first leave-early effect is stopped. The check further down allows
                    // only one at a time.
                    var e = H.All.FirstOrDefault(x => x.Kind == "leave-early");
                    if (e == null) return "The ship isn't leaving early.";
                    H.Stop(e.Id, e.Owner);   // undo puts the deadline back
                    return "Early leave cancelled.";
                }
                if (H.All.Any(x => x.Kind == "leave-early")) return "Already leaving early.";
                // The old leave time is saved before it changes, so the undo can send it back.
                float old = t.shipLeaveAutomaticallyTime;
                // Both speed factors are clamped to at least 0.01 before the product is clamped
                // again.
                float mult = Mathf.Max(0.01f, StartOfRound.Instance.currentLevel.DaySpeedMultiplier * Mathf.Max(0.01f, t.globalTimeSpeedMultiplier));
                // Adds 60 seconds expressed as a fraction of the day. For example, with totalTime
                // 900 and mult 1, norm rises by 60 / 900 ≈ 0.067.
                float norm = t.normalizedTimeOfDay + 60f * mult / t.totalTime;
                t.SetShipLeaveEarlyClientRpc(norm, t.votesForShipToLeaveEarly);
                // The old time is sent as an invariant-culture string so the decimal separator
                // doesn't depend on the host's locale. UndoOnExpire is false, so when the 60 s
                // hold runs out the early departure stands; only a cancel restores the old time.
                Hold(c, "Ship leaving early", 60, () => FxRunner.FireOn(Everyone, "cancelleave", new Dictionary<string, string> { ["at"] = old.ToString(CultureInfo.InvariantCulture) }),
                    "leave-early", "ship").UndoOnExpire = false;
                return "The ship leaves in 60 s (vanilla leave-early warning shown).";
            });

            // ---- the crew and the company ---------------------------------
            // Testing tools: one-offs, kept out of Again like the other testing rows.
            // Every PC brings its dead back, as the game does for everyone between rounds.
            DNC.Register("revive", Scope.Host, c =>
            {
                // The dead list is used only for the reply. The revive itself runs on each client.
                var dead = Game.Dead().ToList();
                if (dead.Count == 0) return "Nobody is dead.";
                FxRunner.FireOn(Everyone, "revive", null);
                return "Revived " + string.Join(", ", dead.Select(p => p.playerUsername)) + ".";
            }, false);
            // The client-side handler for "revive". It calls ReviveDeadPlayers when a StartOfRound
            // exists.
            FxRunner.Kinds["revive"] = a =>
            {
                StartOfRound.Instance?.ReviveDeadPlayers();
                return null;
            };

            DNC.Register("credits", Scope.Host, c =>
            {
                // Uses the first Terminal found in the scene.
                var term = UnityEngine.Object.FindObjectOfType<Terminal>();
                if (term == null) return "There's no terminal to credit.";
                // n defaults to 0, and a negative n lowers the credits. The item count is passed
                // through unchanged.
                int n = Args.GetInt(c.Args, "n", 0);
                term.SyncGroupCreditsServerRpc(term.groupCredits + n, term.numberOfItemsInDropship);
                return $"Credits +{n}: the group has {term.groupCredits} now.";
            }, false);

            DNC.Register("quota", Scope.Host, c =>
            {
                var t = TimeOfDay.Instance;
                if (t == null) return "There's no quota running.";
                // An already met quota is left as it is.
                if (t.quotaFulfilled >= t.profitQuota) return $"The quota is already met ({t.quotaFulfilled} of {t.profitQuota}).";
                // Sets the field directly on the host. No rpc is sent here.
                t.quotaFulfilled = t.profitQuota;
                return $"Quota marked as met ({t.profitQuota} of {t.profitQuota}).";
            }, false);

            // Skill points and team lives belong to other mods; Compat answers for them.
            DNC.Register("skillpoints", Scope.Host, c =>
            {
                // "who=target" uses the target; any other value, including the default "me", uses
                // the requester.
                var p = Args.Get(c.Args, "who", "me") == "target" ? c.Target : c.RequesterPlayer;
                if (p == null) return "Pick a target first.";
                return Compat.GiveSkillPoints(p, Args.GetInt(c.Args, "n", 1));
            }, false);
            DNC.Register("lives", Scope.Host, c => Compat.AddTeamLives(Args.GetInt(c.Args, "n", 1)), false);
        }

        /// <summary>
        /// Waits s seconds, then runs a. An exception is caught and logged as a warning, so a
        /// failing delayed action only produces a log line.
        /// </summary>
        internal static IEnumerator After(float s, Action a)
        {
            yield return new WaitForSeconds(s);
            try { a(); } catch (Exception e) { Plugin.Log.LogWarning($"DNC: {e.Message}"); }
        }

        // Unlocks the doors found at the stored spots.
        static void UnlockAt(List<Vector3> pos)
        {
            // Runs as the lockdoors undo, possibly long after the lock, so the caches are
            // refreshed first. Doors are matched within 1 m of each stored spot, and ones that are
            // missing or already unlocked are skipped.
            Game.EnsureLevelCaches(false);
            foreach (var p in pos)
            {
                var d = WorldFx.At(Game.Doors, p, 1f);
                if (d != null && d.isLocked) d.UnlockDoorServerRpc();
            }
        }

        /// <summary>
        /// Refuses when there is no TimeOfDay or the day hasn't started. Otherwise it adds seconds
        /// to globalTime and takes them off timeUntilDeadline, clamped at zero.
        /// </summary>
        static string MoveClock(float seconds, string ok)
        {
            var t = TimeOfDay.Instance;
            if (t == null || !t.currentDayTimeStarted) return "The day hasn't started.";
            t.globalTime += seconds;
            t.timeUntilDeadline = Mathf.Max(0f, t.timeUntilDeadline - seconds);
            // The deadline is truncated to int for the rpc. For example, 100.7 - 30 = 70.7 is sent
            // as 70.
            t.SyncTimeClientRpc(t.globalTime, (int)t.timeUntilDeadline);
            return ok;
        }

        /// <summary>
        /// Lazily yields living, non-null enemies from a ToList snapshot, so callers can kill or
        /// despawn enemies while iterating. Each enumeration takes a new snapshot. The result is
        /// empty when no RoundManager exists.
        /// </summary>
        internal static IEnumerable<EnemyAI> Enemies()
        {
            var rm = RoundManager.Instance; if (rm == null) yield break;
            foreach (var e in rm.SpawnedEnemies.ToList())
                if (e != null && !e.isEnemyDead) yield return e;
        }

        /// <summary>
        /// Uses the enemy type's name, or the object's name when there is no type. That name is
        /// replaced by the catalog's display name when the catalog knows it.
        /// </summary>
        internal static string Name(EnemyAI e)
        {
            var name = e.enemyType != null ? e.enemyType.enemyName : e.name;
            var entry = EnemyCatalog.Find(name);
            return entry != null ? entry.Display : name;
        }

        // Enemies that can die are killed through the server rpc; the rest are despawned.
        internal static void KillEnemy(EnemyAI e)
        {
            // A null enemy is ignored. An enemy whose type can die is killed through the rpc. Any
            // other enemy is despawned only if its network object is spawned; otherwise nothing
            // happens.
            if (e == null) return;
            if (e.enemyType != null && e.enemyType.canDie)
                e.KillEnemyServerRpc(false);
            else if (e.thisNetworkObject != null && e.thisNetworkObject.IsSpawned)
                RoundManager.Instance.DespawnEnemyOnServer(e.thisNetworkObject);
        }

        // Points the enemy at them, with a nudge into the chasing state for the
        // enemies that have one.
        internal static bool Hunt(EnemyAI e, PlayerControllerB p)
        {
            // Returns false only for a null enemy or player. The host takes ownership first when
            // it isn't the owner, then sets the target and movement.
            if (e == null || p == null) return false;
            if (!e.IsOwner) e.ChangeOwnershipOfEnemy(NetworkManager.ServerClientId);
            e.targetPlayer = p;
            e.SetMovingTowardsTargetPlayer(p);
            // Crawler, Flowerman and Nutcracker get an extra push into their chasing behaviour.
            // Other types get only the target and movement above.
            switch (e)
            {
                case CrawlerAI c: c.BeginChasingPlayerServerRpc((int)p.playerClientId); break;
                case FlowermanAI f: f.EnterAngerModeServerRpc(20f); break;
                case NutcrackerEnemyAI n:
                    n.SwitchToBehaviourState(2);
                    // lastSeenPlayerPos is set by reflection through Harmony's Traverse.
                    Traverse.Create(n).Field("lastSeenPlayerPos").SetValue(p.transform.position);
                    break;
            }
            return true;
        }

        internal static void Warp(EnemyAI e, Vector3 pos, float yRot)
        {
            // Takes ownership when needed, then moves the enemy through its NavMeshAgent when one
            // is enabled, or through its transform otherwise.
            if (!e.IsOwner) e.ChangeOwnershipOfEnemy(NetworkManager.ServerClientId);
            if (e.agent != null && e.agent.enabled) e.agent.Warp(pos);
            else e.transform.position = pos;
            e.transform.rotation = Quaternion.Euler(0, yRot, 0);
            // serverPosition is set before SyncPositionToClients so clients receive the new spot.
            e.serverPosition = pos;
            e.SyncPositionToClients();
        }

        static string Spawn(Ctx c)
        {
            var e = EnemyCatalog.Find(Args.Get(c.Args, "enemy", null));
            if (e == null) return "That enemy isn't loaded.";
            // A repeat ("again=1") from a different level is refused when the enemy isn't on this
            // moon. A repeat on the same level ("lv" equal to the current levelID) always goes
            // ahead.
            if (Args.Get(c.Args, "again", null) == "1" && Args.GetInt(c.Args, "lv", -1) != StartOfRound.Instance.currentLevel.levelID && !EnemyCatalog.OnThisMoon(e.Type))
                return $"Not repeating: {e.Display} isn't on this moon.";

            var spot = Where.Resolve(Args.Get(c.Args, "where", "behind"), c.Target, c.RequesterPlayer);
            if (!spot.Ok) return $"Couldn't spawn {e.Display}: {spot.Error}.";

            // The count is clamped to between 1 and 10, so 0 becomes 1 and 50 becomes 10.
            int count = Mathf.Clamp(Args.GetInt(c.Args, "count", 1), 1, 10);
            string extra = Args.Get(c.Args, "extra", "normal");
            var rm = RoundManager.Instance;
            int n = 0; string failure = null;
            for (int i = 0; i < count; i++)
            {
                // The first enemy goes on the resolved spot. Each later one goes at a random
                // navmesh point within 2.5 m of it.
                var pos = i == 0 ? spot.Pos : rm.GetRandomNavMeshPositionInRadius(spot.Pos, 2.5f);
                try
                {
                    var r = rm.SpawnEnemyGameObject(pos, spot.YRot, -1, e.Type);
                    Spawns.Track(c, r, "enemy"); n++;
                    if (extra != "normal" && c.Target != null) Runner.Instance.StartCoroutine(Extra(r, extra, c.Target));
                }
                catch (Exception ex) { failure = ex.GetType().Name + ": " + ex.Message; DNC.Warn(c, $"spawn {e.Key} failed: {ex}"); }
            }
            if (n == 0) return $"{e.Display} failed to spawn: {failure}";
            var what = n > 1 ? $"{n} {e.Display}s" : e.Display;
            // For example, with count 3 and two successes the reply reads "2 <name>s spawned ...
            // (1 failed: ...)".
            return $"{what} spawned {spot.Text}" + (extra == "hunt" ? ", hunting them" : extra == "angry" ? ", already angry" : "") + "."
                + (failure != null ? $" ({count - n} failed: {failure})" : "");
        }

        // Some networking settles a few frames after spawn, so wait for it.
        static IEnumerator Extra(NetworkObjectReference r, string extra, PlayerControllerB target)
        {
            // After the 0.4 s wait the enemy is resolved from the network reference. The coroutine
            // ends quietly if the enemy or the target is gone.
            yield return new WaitForSeconds(0.4f);
            if (!r.TryGet(out var no) || no == null) yield break;
            var e = no.GetComponentInChildren<EnemyAI>();
            if (e == null || target == null) yield break;
            try
            {
                if (extra == "hunt") Hunt(e, target);
                else if (extra == "angry")
                {
                    // An angry Jester is put into behaviour state 1. Every other enemy is hunted
                    // instead.
                    if (e is JesterAI j) j.SwitchToBehaviourState(1);
                    else Hunt(e, target);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"DNC: {ex.Message}"); }
            // This step sits outside the try because C# does not allow a yield return inside a try
            // block that has a catch clause.
            if (extra == "angry" && e is JesterAI jester)
            {
                yield return new WaitForSeconds(0.3f);
                // The timer is only ever lowered, to at most 5.
                if (jester != null) jester.popUpTimer = Mathf.Min(jester.popUpTimer, 5f);
            }
        }

        static string Stare(Ctx c)
        {
            var p = c.Target; var tp = p.transform.position;
            // Picks the nearest living SpringManAI or FlowermanAI at any distance, or null when
            // there is none.
            var e = Enemies().Where(x => x is SpringManAI || x is FlowermanAI).OrderBy(x => Vector3.Distance(x.transform.position, tp)).FirstOrDefault();
            var cam = p.gameplayCamera.transform;
            Vector3 pos = default; bool ok = false;
            // Directions are tried in this order, alternating sides: ±32, ±38, ±26 and ±44 degrees
            // of yaw from the flattened view direction.
            foreach (var off in new float[] { 32f, -32f, 38f, -38f, 26f, -26f, 44f, -44f })
            {
                var d = Quaternion.Euler(0, off, 0) * new Vector3(cam.forward.x, 0, cam.forward.z).normalized;
                // Distances of 10, 12, 14, 16 and 18 m are tried along each direction. The !ok
                // condition stops the loop at the first spot that passes.
                for (float r = 10f; r <= 18f && !ok; r += 2f)
                {
                    var w = RoundManager.Instance.GetNavMeshPosition(tp + d * r, default, 2f);
                    // The navmesh snap can move a point, so a spot more than 3 m above or below
                    // the target, or nearer than 8 m, is rejected.
                    if (Mathf.Abs(w.y - tp.y) > 3f || Vector3.Distance(w, tp) < 8f) continue;
                    if (!Where.CanSee(p, w, 0f)) continue;
                    pos = w; ok = true;
                }
                if (ok) break;
            }
            if (!ok) return "No spot at the edge of their view.";
            // The yaw that faces the target from the chosen spot.
            float yRot = Quaternion.LookRotation(new Vector3(tp.x - pos.x, 0, tp.z - pos.z)).eulerAngles.y;
            // When the level has no Coil-head or Bracken, a new Coil-head is spawned at the spot
            // instead of moving an existing enemy.
            if (e == null)
            {
                // No Coil-head or Bracken in the level, so spawn a Coil-head.
                var entry = EnemyCatalog.Vanilla("SpringManAI");
                if (entry == null) return "No Coil-head or Bracken to use.";
                var r = RoundManager.Instance.SpawnEnemyGameObject(pos, yRot, -1, entry.Type);
                Spawns.Track(c, r, "enemy");
                return $"Coil-head placed at the edge of their view, {Game.Metres(Vector3.Distance(pos, tp))} away.";
            }
            Warp(e, pos, yRot);
            return $"{Name(e)} moved to the edge of their view, {Game.Metres(Vector3.Distance(pos, tp))} away.";
        }
    }
}
