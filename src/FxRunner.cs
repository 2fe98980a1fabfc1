using System;
using System.Collections.Generic;
using System.Linq;
using DefinitelyNotCheats.Core;
using UnityEngine;

namespace DefinitelyNotCheats
{
    // Something an fx kind keeps doing on this PC after it started: Update each frame until it
    // says it's done, Stop to put things back.
    internal abstract class LocalFx
    {
        /// <summary>False once it's done.</summary>
        public abstract bool Update(float now);
        public abstract void Stop();
    }

    /// <summary>
    /// Fx kinds: the part of an action that has to happen on a player's own PC (their sound,
    /// their flashlight, their view of the world). The host fires a kind on the PCs it concerns;
    /// this PC runs it itself, the others get it through Net. A host effect started with StartOn
    /// stops its fxs when undone, and (unless it persists) ends once its fxs have ended everywhere.
    /// </summary>
    internal static class FxRunner
    {
        /// <summary>Kind name to factory; a factory may return null for a one-shot.</summary>
        internal static readonly Dictionary<string, Func<Dictionary<string, string>, LocalFx>> Kinds =
            new Dictionary<string, Func<Dictionary<string, string>, LocalFx>>();

        sealed class Running
        {
            public string Kind;
            public int Id;      // the host effect's id, 0 for fire-and-forget
            public LocalFx Fx;
        }

        static readonly List<Running> _running = new List<Running>();
        // This PC's share of a kind fired here: it starts at the next Update, as a message from
        // the host would, so a handler still reads the world as it was when the command ran.
        static readonly List<(string Kind, Dictionary<string, string> Args, int Id)> _pending =
            new List<(string Kind, Dictionary<string, string> Args, int Id)>();
        // The host: for each non-persisting effect, the PCs whose fx hasn't ended yet.
        static readonly Dictionary<int, HashSet<ulong>> _waiting = new Dictionary<int, HashSet<ulong>>();
        static readonly HashSet<string> _unknown = new HashSet<string>();

        /// <summary>Runs a kind once on those PCs; whatever it starts ends by itself.</summary>
        internal static void FireOn(IEnumerable<ulong> clients, string kind, Dictionary<string, string> args)
        {
            Fire(clients == null ? new List<ulong>() : clients.Distinct().ToList(), kind, args, 0);
        }

        /// <summary>
        /// A host effect (seconds &gt; 0: timed; 0: until undone; -Infinity: waiting, with
        /// waitMessage) that runs a kind on those PCs and stops it there when undone. The kind
        /// gets the effect's id as "_id". Unless it persists, the effect also ends once the kind
        /// has ended on every PC with DNC it went to.
        /// </summary>
        internal static Effect StartOn(Ctx c, IEnumerable<ulong> clients, string kind, Dictionary<string, string> args,
            string label, float seconds, string effectKind, bool persists = false, string waitMessage = null)
        {
            var pcs = clients == null ? new List<ulong>() : clients.Distinct().ToList();
            var e = new Effect
            {
                Label = label,
                Kind = effectKind,
                // Named only when it's on them alone; a world effect is on nobody in particular.
                Target = c.Target != null && pcs.Count == 1 && pcs[0] == c.Target.actualClientId ? c.Target.playerUsername : null,
                EndTime = float.IsNegativeInfinity(seconds) ? Effect.Waiting : seconds > 0f ? Time.time + seconds : Effect.Until,
                WaitingText = waitMessage,
            };
            c.AddEffect(DNC.HostFx, e);
            int id = e.Id;
            e.Undo = () => { _waiting.Remove(id); StopOn(pcs, id); };
            if (!persists)
            {
                // Only PCs with DNC will ever say their fx ended.
                var wait = new HashSet<ulong>(pcs.Where(pc => pc == Game.LocalClientId || Net.ClientsWithDnc.Contains(pc)));
                if (wait.Count > 0) _waiting[id] = wait;
            }
            var a = args != null ? new Dictionary<string, string>(args) : new Dictionary<string, string>();
            a["_id"] = id.ToString();
            Fire(pcs, kind, a, id);
            return e;
        }

        static void Fire(List<ulong> pcs, string kind, Dictionary<string, string> args, int id)
        {
            string encoded = Args.Encode(args);
            bool here = false;
            // The other PCs first: a kind that ends at once here may end the effect, and its stop
            // must not overtake the start on the way to them.
            foreach (ulong pc in pcs)
            {
                if (pc == Game.LocalClientId) { here = true; continue; }
                Net.SendFx(pc, w =>
                {
                    w.WriteByteSafe(Net.FxRun);
                    w.WriteValueSafe(id);
                    w.WriteValueSafe(kind);
                    w.WriteValueSafe(encoded);
                });
            }
            if (here) _pending.Add((kind, args != null ? new Dictionary<string, string>(args) : new Dictionary<string, string>(), id));
        }

        static void StopOn(List<ulong> pcs, int id)
        {
            foreach (ulong pc in pcs)
            {
                if (pc == Game.LocalClientId) StopHere(id);
                else Net.SendFx(pc, w => { w.WriteByteSafe(Net.FxStop); w.WriteValueSafe(id); });
            }
        }

        /// <summary>Starts a kind on this PC (fired here, at the next Update, or from the host).</summary>
        internal static void StartHere(string kind, Dictionary<string, string> args, int id)
        {
            if (kind == null || !Kinds.TryGetValue(kind, out var make))
            {
                if (_unknown.Add(kind ?? "")) Plugin.Log.LogWarning("DNC: unknown fx kind \"" + kind + "\" (a different DNC version?)");
                if (id != 0) Ended(id);
                return;
            }
            LocalFx fx;
            try { fx = make(args ?? new Dictionary<string, string>()); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("DNC: fx " + kind + " failed: " + e.Message);
                if (id != 0) Ended(id);
                return;
            }
            ModMenus.OnLocalFxStarted(kind);
            if (fx == null) { if (id != 0) Ended(id); return; }
            _running.Add(new Running { Kind = kind, Id = id, Fx = fx });
        }

        /// <summary>Stops the fx of that host effect on this PC (the host undid it).</summary>
        internal static void StopHere(int id)
        {
            _pending.RemoveAll(p => p.Id == id);
            for (int i = _running.Count - 1; i >= 0; i--)
                if (_running[i].Id == id)
                {
                    var r = _running[i];
                    _running.RemoveAt(i);
                    Stop(r);
                }
        }

        /// <summary>
        /// The fx that got "_id" = id has done its job here (the terminal line was shown): it
        /// stops, and its host effect ends on the host.
        /// </summary>
        internal static void Finished(int id)
        {
            if (id <= 0) return;
            StopHere(id);
            Ended(id);
        }

        /// <summary>Per frame: runs the fxs on this PC and drops the ones that are done.</summary>
        internal static void Update()
        {
            var starting = _pending.ToList();
            _pending.Clear();
            foreach (var p in starting) StartHere(p.Kind, p.Args, p.Id);
            if (_running.Count == 0) return;
            float now = Time.time;
            foreach (var r in _running.ToList())
            {
                if (!_running.Contains(r)) continue;   // stopped by another one's update
                bool on;
                try { on = r.Fx.Update(now); }
                catch (Exception e) { Plugin.Log.LogWarning("DNC: fx " + r.Kind + ": " + e.Message); on = false; }
                if (on) continue;
                _running.Remove(r);
                Stop(r);
                if (r.Id != 0) Ended(r.Id);
            }
        }

        /// <summary>Leaving the game: everything running here stops.</summary>
        internal static void StopAll()
        {
            var all = _running.ToList();
            _running.Clear();
            _pending.Clear();
            _waiting.Clear();
            foreach (var r in all) Stop(r);
        }

        static void Stop(Running r)
        {
            try { r.Fx.Stop(); }
            catch (Exception e) { Plugin.Log.LogWarning("DNC: fx " + r.Kind + " stop: " + e.Message); }
        }

        // This PC's fx of a host effect ended by itself: the host hears of it.
        static void Ended(int id)
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.IsServer) OnEnded(Game.LocalClientId, id);
            else Net.SendReq(w => { w.WriteByteSafe(Net.ReqFxDone); w.WriteValueSafe(id); });
        }

        /// <summary>The host: a PC's fx of effect `id` ended; once all have, a non-persisting effect ends.</summary>
        internal static void OnEnded(ulong pc, int id)
        {
            if (!_waiting.TryGetValue(id, out var left)) return;
            left.Remove(pc);
            if (left.Count > 0) return;
            _waiting.Remove(id);
            var e = DNC.HostFx.All.FirstOrDefault(x => x.Id == id);
            if (e != null) DNC.HostFx.Stop(e.Id, e.Owner);
        }
    }
}
