using System;
using System.Collections.Generic;
using System.Linq;
using DefinitelyNotCheats.Core;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace DefinitelyNotCheats
{
    // One registered action: what it's called, where it runs, its handler, and how the hub treats it.
    internal sealed class ActionDef
    {
        internal string Id;
        internal Scope Scope;
        internal Func<Ctx, string> Run;
        /// <summary>
        /// Kept in History, so Again and Ctrl+Shift+Enter can run it once more. Off for one-offs
        /// (the testing tools, a forced landing, skipping the day, the info line, the fake
        /// apparatus pull): a stray repeat of those does harm or only pushes a real action out of
        /// the short Again list.
        /// </summary>
        internal bool Repeatable = true;
        /// <summary>
        /// With nobody picked, "them" is the requester: these act on the world around a spot, and
        /// the requester's own spot is a fair one.
        /// </summary>
        internal bool WithMe;
        /// <summary>
        /// When a client runs it, the host sees the reply too (result line and log): it's the
        /// host's lobby. Off for what only concerns the requester's own things.
        /// </summary>
        internal bool Broadcast = true;
        /// <summary>Only the lobby's host runs it; a client is told so.</summary>
        internal bool HostOnly;
    }

    // What a handler gets: the arguments, who asked, and who "them" is.
    internal sealed class Ctx
    {
        internal readonly ActionDef Def;
        internal readonly Dictionary<string, string> Args;
        /// <summary>Network client id of the PC that asked (this PC's own for a Local run).</summary>
        internal readonly ulong Requester;
        /// <summary>The living player named by "t" (a playerClientId), or null.</summary>
        internal readonly PlayerControllerB Target;

        internal Ctx(ActionDef def, ulong requester, Dictionary<string, string> args)
        {
            Def = def;
            Requester = requester;
            Args = args ?? new Dictionary<string, string>();
            int t = Args.GetInt("t", -1);
            if (t >= 0)
            {
                var p = Game.PlayerByIndex(t);
                // Someone who died or left since the pick is nobody: the handler sees no target.
                if (p != null && p.isPlayerControlled && !p.isPlayerDead) Target = p;
            }
            else if (def != null && def.WithMe)
            {
                var me = RequesterPlayer;
                if (me != null && me.isPlayerControlled && !me.isPlayerDead) Target = me;
            }
        }

        internal string TargetName => Target != null ? Target.playerUsername : "nobody";

        internal PlayerControllerB RequesterPlayer => DNC.PlayerOf(Requester);

        /// <summary>Adds an effect owned by the requester, so it's theirs to see and stop.</summary>
        internal Effect AddEffect(EffectRegistry registry, Effect e)
        {
            e.Owner = Requester;
            return registry.Add(e);
        }
    }

    /// <summary>
    /// The action hub. The menu, Again and the scheduler invoke actions by id; a Local action runs
    /// on this PC, a Host action runs here on the host and is otherwise sent to it (Send), and the
    /// host runs what it gets (Handle) behind the access gate and sends the reply back.
    /// </summary>
    internal static class DNC
    {
        /// <summary>First byte of a run request: [byte ReqApply][int id][string action][string args].</summary>
        internal const byte ReqApply = 2;

        /// <summary>
        /// KeepTakeoffs for "next landing" effects, set in orbit. The hub's cleanup runs once per
        /// takeoff, so 0 keeps them through the landing they're for and ends them at the takeoff
        /// after it.
        /// </summary>
        internal const int NextLandingKeep = 0;

        internal static readonly EffectRegistry HostFx = new EffectRegistry { OnError = m => Plugin.Log?.LogWarning("DNC: host effect: " + m) };
        internal static readonly EffectRegistry LocalFx = new EffectRegistry { OnError = m => Plugin.Log?.LogWarning("DNC: effect: " + m) };
        internal static readonly History History = new History();

        /// <summary>The picked player's playerClientId; ulong.MaxValue is nobody.</summary>
        internal static ulong TargetId = ulong.MaxValue;

        /// <summary>The last reply, shown at the bottom of the menu.</summary>
        internal static string ResultLine { get; private set; }

        static readonly Dictionary<string, ActionDef> _actions = new Dictionary<string, ActionDef>();

        // Silent requests sent to the host and not yet answered: their answer goes to the log, under this path.
        static readonly Dictionary<int, string> _silentReplies = new Dictionary<int, string>();

        // A client's own host effects, as the host last reported them, and when: their Remaining
        // counts from then.
        static List<EffectView> _hostViews = new List<EffectView>();
        static float _hostViewsAt;

        // The order effects were first seen in, so the Active list can put the newest first
        // across the two registries.
        static readonly Dictionary<(bool, int), long> _seen = new Dictionary<(bool, int), long>();
        static long _nextSeen;

        internal static void Register(string id, Scope scope, Func<Ctx, string> run, bool repeatable = true,
            bool withMe = false, bool broadcast = true, bool hostOnly = false)
        {
            _actions[id] = new ActionDef
            {
                Id = id, Scope = scope, Run = run, Repeatable = repeatable,
                WithMe = withMe, Broadcast = broadcast, HostOnly = hostOnly,
            };
        }

        internal static int Count => _actions.Count;

        internal static void SetResult(string text)
        {
            ResultLine = text;
            MenuView.Dirty = true;
        }

        internal static void Warn(Ctx c, string line)
        {
            string who = c != null && c.Def != null ? c.Def.Id : "action";
            Plugin.Log.LogWarning("DNC: " + who + ": " + line);
        }

        // ---------------------------------------------------------------------------------- invoking

        /// <summary>
        /// Runs an action from this PC. `again`: a repeat (carries "again"=1, isn't remembered).
        /// `announce`: a fresh press, remembered in History as the latest. `silentFx`: a run in the
        /// background (scheduled, a combo step): its reply goes to the log, not the result line.
        /// </summary>
        internal static void Invoke(string id, Dictionary<string, string> args, string path, bool again = false,
            bool announce = true, bool silentFx = false)
        {
            if (id == null || !_actions.TryGetValue(id, out var def))
            {
                Show("Unknown action \"" + id + "\".", path, silentFx);
                return;
            }
            args = args != null ? new Dictionary<string, string>(args) : new Dictionary<string, string>();
            if (!args.ContainsKey("t"))
            {
                var t = Game.Target ?? (def.WithMe ? Game.Local : null);
                if (t != null) args["t"] = t.playerClientId.ToString();
            }
            if (again) args["again"] = "1";
            else if (announce && def.Repeatable)
            {
                // The level it first ran on, so a repeat can tell it's on another moon now.
                var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
                if (level != null && !args.ContainsKey("lv")) args["lv"] = level.levelID.ToString();
                History.Push(id, Args.Encode(args), path);
            }
            if (id == "spawn" && args.TryGetValue("enemy", out var enemy) && !string.IsNullOrEmpty(enemy)) EnemyCatalog.NoteSpawned(enemy);

            if (def.Scope == Scope.Local || RunsHere())
                Show(Handle(def, Game.LocalClientId, args, out _), path, silentFx);
            else
                Send(def, args, path, silentFx);
        }

        /// <summary>A run nobody pressed: not remembered, its reply logged.</summary>
        internal static void InvokeQuiet(string id, Dictionary<string, string> args)
        {
            Invoke(id, args, id, again: false, announce: false, silentFx: true);
        }

        internal static void RepeatLast()
        {
            var last = History.Last;
            if (last == null) { SetResult("Nothing to run again yet."); return; }
            Invoke(last.ActionId, Args.Decode(last.Args), last.Path, true, false);
        }

        // Outside a lobby, or on the host: host actions run on this PC.
        static bool RunsHere()
        {
            var nm = NetworkManager.Singleton;
            return nm == null || !nm.IsListening || nm.IsServer;
        }

        static void Show(string text, string path, bool silent)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (silent) Plugin.Log.LogInfo("DNC: " + path + ": " + text);
            else SetResult(text);
        }

        // A client: the host runs it. The access lock has its say first.
        static void Send(ActionDef def, Dictionary<string, string> args, string path, bool silent)
        {
            if (Access.GateSend(def.Id)) return;
            int id = Net.SendRun(def.Id, args);
            if (silent) _silentReplies[id] = path;
        }

        // The host's answer to one of this client's requests (id 0: one it didn't ask for).
        internal static void OnResult(int id, string text)
        {
            bool silent = _silentReplies.Remove(id, out var path);
            Show(text, path, silent);
        }

        // ---------------------------------------------------------------------------------- handling

        /// <summary>
        /// The access gate, then the handler. Whatever happens comes back as the reply: a refusal,
        /// the handler's text, or what went wrong. `ran` says whether the handler ran.
        /// </summary>
        static string Handle(ActionDef def, ulong requester, Dictionary<string, string> args, out bool ran)
        {
            ran = false;
            string refusal = Access.GateRun(def, requester, args);
            if (refusal != null) return refusal;
            if (def.HostOnly && !IsHostPc(requester)) return "Only the lobby's host can use that.";
            var c = new Ctx(def, requester, args);
            ran = true;
            try
            {
                return def.Run(c) ?? "";
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("DNC: " + def.Id + " failed: " + e);
                return "Failed: " + e.Message;
            }
        }

        static bool IsHostPc(ulong clientId)
        {
            var nm = NetworkManager.Singleton;
            return nm == null || !nm.IsListening || (nm.IsServer && clientId == nm.LocalClientId);
        }

        /// <summary>The host: a client's run request.</summary>
        internal static void OnRequest(ulong sender, int id, string action, Dictionary<string, string> args)
        {
            string reply;
            bool ran = false;
            if (action == null || !_actions.TryGetValue(action, out var def))
            {
                def = null;
                reply = "The host's DNC doesn't know \"" + action + "\" (a different version?).";
            }
            else reply = Handle(def, sender, args, out ran);
            // An empty reply has nothing to say (the isolation answer is delivered by its handler).
            if (string.IsNullOrEmpty(reply)) return;
            if (sender == Game.LocalClientId) { OnResult(id, reply); return; }
            Net.SendResult(sender, id, reply);
            if (ran && def.Broadcast)
            {
                var p = PlayerOf(sender);
                string who = p != null && !string.IsNullOrEmpty(p.playerUsername) ? p.playerUsername : "client " + sender;
                Plugin.Log.LogInfo("DNC: " + who + " ran \"" + def.Id + "\": " + reply);
                SetResult(who + ": " + reply);
            }
        }

        /// <summary>The player a network client plays, or null.</summary>
        internal static PlayerControllerB PlayerOf(ulong clientId)
        {
            if (clientId == Game.LocalClientId && Game.Local != null) return Game.Local;
            var all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (all == null) return null;
            foreach (var p in all)
                if (p != null && (p.isPlayerControlled || p.isPlayerDead) && p.actualClientId == clientId) return p;
            return null;
        }

        // ---------------------------------------------------------------------------------- undo, the Active list

        /// <summary>Ends this PC's effects, and its effects on the host (here, or by asking it).</summary>
        internal static void UndoMine()
        {
            ulong me = Game.LocalClientId;
            int n = LocalFx.StopOwner(me);
            if (RunsHere())
            {
                n += HostFx.StopOwner(me);
                SetResult(n == 0 ? "Nothing of yours to undo." : "Undid " + n + " effect" + (n == 1 ? "" : "s") + ".");
                return;
            }
            // No answer comes back: the Active list follows once the host has ended them.
            Net.SendReq(w => w.WriteByteSafe(Net.ReqUndo));
            SetResult(n == 0 ? "The host ends your effects there." : "Undid " + n + " effect" + (n == 1 ? "" : "s") + " here; the host ends yours there.");
        }

        /// <summary>The host: a client's Undo all. Not gated: a refused client must still be able to end its effects.</summary>
        internal static void OnUndo(ulong sender) => HostFx.StopOwner(sender);

        internal static List<(string text, int id, bool onHost, float remaining)> MyActive()
        {
            float now = Time.time;
            ulong me = Game.LocalClientId;
            var rows = new List<(long seen, (string, int, bool, float) row)>();
            Collect(rows, LocalFx.Views(me, now), false);
            Collect(rows, RunsHere() ? HostFx.Views(me, now) : HostViewsNow(now), true);
            return rows.OrderByDescending(r => r.seen).Select(r => r.row).ToList();
        }

        static void Collect(List<(long, (string, int, bool, float))> rows, List<EffectView> list, bool onHost)
        {
            // Oldest first, so effects seen for the first time together keep their own order.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var v = list[i];
                if (!_seen.TryGetValue((onHost, v.Id), out long seen)) _seen[(onHost, v.Id)] = seen = _nextSeen++;
                rows.Add((seen, (v.Text, v.Id, onHost, v.Remaining)));
            }
        }

        // The host's views as of now: a timed one has run down since they came, and says so.
        static List<EffectView> HostViewsNow(float now) => _hostViews.Select(v =>
        {
            var e = new Effect { Label = v.Label, Target = v.Target, WaitingText = v.WaitingText,
                EndTime = float.IsInfinity(v.Remaining) ? v.Remaining : _hostViewsAt + v.Remaining };
            v.Text = e.Describe(now);
            if (!float.IsInfinity(v.Remaining)) v.Remaining = e.EndTime - now;
            return v;
        }).ToList();

        internal static void StopActive(int id, bool onHost)
        {
            ulong me = Game.LocalClientId;
            if (!onHost) { SetResult(LocalFx.Stop(id, me) ? "Stopped." : "That has already ended."); return; }
            if (RunsHere()) { SetResult(HostFx.Stop(id, me) ? "Stopped." : "That has already ended."); return; }
            Net.SendReq(w => { w.WriteByteSafe(Net.ReqStop); w.WriteValueSafe(id); });
        }

        /// <summary>The host: a client stops one of its own host effects.</summary>
        internal static void OnStop(ulong sender, int id)
        {
            Net.SendResult(sender, 0, HostFx.Stop(id, sender) ? "Stopped (on the host)." : "That has already ended.");
        }

        /// <summary>A client: its host effects as the host reports them.</summary>
        internal static void SetHostViews(List<EffectView> views)
        {
            _hostViews = views;
            _hostViewsAt = Time.time;
            MenuView.Dirty = true;
        }

        // ---------------------------------------------------------------------------------- cleanup

        /// <summary>
        /// At takeoff, effects end unless kept for later takeoffs; on leaving the game everything
        /// ends and the per-round memories are cleared.
        /// </summary>
        internal static void CleanupAll(string reason, bool announce = true)
        {
            int ended;
            if (Game.InGame)
            {
                ended = LocalFx.StopAllExceptKept() + HostFx.StopAllExceptKept();
            }
            else
            {
                ended = LocalFx.StopAll() + HostFx.StopAll();
                FxRunner.StopAll();
                Spawns.Clear();
                Doors.Clear();
                InsideState.Clear();
                _hostViews = new List<EffectView>();
                _silentReplies.Clear();
                _seen.Clear();
            }
            if (ended == 0) return;
            int kept = LocalFx.All.Count + HostFx.All.Count;
            string line = char.ToUpperInvariant(reason[0]) + reason.Substring(1) + ": " + ended + " effect" + (ended == 1 ? "" : "s") + " ended"
                + (kept > 0 ? ", " + kept + " kept" : "") + ".";
            Plugin.Log.LogInfo("DNC: " + line);
            if (announce) SetResult(line);
        }
    }
}
