using System;
using System.Collections.Generic;
using System.Text;

namespace DefinitelyNotCheats.Core
{
    /// <summary>
    /// Keeps applied actions in one place so the Effects screen can stop any of them while
    /// it's running without having to reverse everything.
    ///
    /// `Undo` restores, `Tick` polls per-frame state, and an effect with an endTime removes
    /// itself.
    /// </summary>
    public sealed class Effect
    {
        public int Id;
        public int Tag;                       // 0 = no tag
        public ulong Owner;
        public string Kind;
        public string Label;                  // what the action was
        public string Target;                 // player or item, when there is one
        /// <summary>
        /// Infinity sentinels let Update's single timer comparison skip effects without a deadline.
        /// </summary>
        public const float Until = float.PositiveInfinity;
        public const float Waiting = float.NegativeInfinity;   // no timer yet
        public string WaitingText;            // shown instead of 'until undone'
        public float EndTime = Until;
        public Action Undo;
        public Action<float> Tick;
        /// <summary>Runs once when the timed effect wears off.</summary>
        public Action OnExpire;
        /// <summary>
        /// Zero means the effect is stopped at a takeoff, positive values survive that many, and
        /// negative values survive always.
        /// </summary>
        public int KeepTakeoffs;
        /// <summary>Whether Undo runs when the timer runs out.</summary>
        public bool UndoOnExpire = true;
        /// <summary>
        /// Set once the effect has finished, so its Undo never runs twice.
        /// </summary>
        public bool Done;

        public string Describe(float now)
        {
            var sb = new StringBuilder(Label);
            if (!string.IsNullOrEmpty(Target)) sb.Append(" (").Append(Target).Append(')');
            if (EndTime == Waiting) sb.Append(", ").Append(WaitingText ?? "waiting");
            else if (EndTime == Until) sb.Append(", until undone");
            else sb.Append(", ").Append(Math.Max(0, (int)Math.Ceiling(EndTime - now))).Append(" s left");
            return sb.ToString();
        }
    }

    public sealed class EffectRegistry
    {
        private readonly List<Effect> _list = new List<Effect>();
        private int _nextId = 1;
        public int Version { get; private set; }
        /// <summary>Called when one effect's undo or tick throws, so the rest still get to do theirs.</summary>
        public Action<string> OnError;

        public IReadOnlyList<Effect> All => _list;

        /// <summary>
        /// Ids start at 1 and are never reused. Version lets screens tell when the list changed.
        /// </summary>
        public Effect Add(Effect e) { e.Id = _nextId++; _list.Add(e); Version++; return e; }

        /// <summary>The first effect with this tag.</summary>
        public Effect ByTag(int tag) => tag == 0 ? null : _list.Find(x => x.Tag == tag);

        public bool Has(string kind, ulong owner)
        {
            foreach (var x in _list) if (x.Kind == kind && x.Owner == owner) return true;
            return false;
        }

        /// <summary>Something of this kind is on, whoever it was put on.</summary>
        public bool HasKind(string kind)
        {
            foreach (var x in _list) if (x.Kind == kind) return true;
            return false;
        }

        public List<Effect> ForOwner(ulong owner)
        {
            var result = new List<Effect>();
            // Walks backwards, so the newest comes first.
            for (int i = _list.Count - 1; i >= 0; i--) if (_list[i].Owner == owner) result.Add(_list[i]);
            return result;
        }

        /// <summary>
        /// Only stops an effect whose owner matches.
        /// </summary>
        public bool Stop(int id, ulong owner)
        {
            for (int i = 0; i < _list.Count; i++)
                if (_list[i].Id == id && _list[i].Owner == owner)
                {
                    var e = _list[i];
                    // Removed before Finish, so an Undo that calls back into the registry doesn't
                    // find it still listed.
                    _list.RemoveAt(i);
                    Finish(e);
                    Version++;
                    return true;
                }
            return false;
        }

        /// <summary>Drops an effect without running its undo.</summary>
        public void Forget(Effect e)
        {
            if (_list.Remove(e)) { e.Done = true; Version++; }
        }

        public int StopKind(string kind, ulong owner)
        {
            int n = 0;
            // Backwards, so RemoveAt doesn't skip the next entry.
            for (int i = _list.Count - 1; i >= 0; i--)
                if (_list[i].Kind == kind && _list[i].Owner == owner)
                {
                    var e = _list[i];
                    _list.RemoveAt(i);
                    Finish(e);
                    n++;
                }
            if (n > 0) Version++;
            return n;
        }

        /// <summary>Everything belonging to one owner.</summary>
        public int StopOwner(ulong owner)
        {
            int n = 0;
            for (int i = _list.Count - 1; i >= 0; i--)
                if (_list[i].Owner == owner)
                {
                    var e = _list[i];
                    _list.RemoveAt(i);
                    Finish(e);
                    n++;
                }
            if (n > 0) Version++;
            return n;
        }

        public int StopAll()
        {
            int n = _list.Count;
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                var e = _list[i];
                _list.RemoveAt(i);
                Finish(e);
            }
            if (n > 0) Version++;
            return n;
        }

        /// <summary>
        /// Stops everything except effects kept across takeoffs. A positive KeepTakeoffs
        /// counts down by one on each call; a negative one keeps the effect for good.
        /// </summary>
        public int StopAllExceptKept()
        {
            int stopped = 0;
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                var e = _list[i];
                if (e.KeepTakeoffs != 0)
                {
                    if (e.KeepTakeoffs > 0) e.KeepTakeoffs--;
                    continue;
                }
                _list.RemoveAt(i);
                Finish(e);
                stopped++;
            }
            if (stopped > 0) Version++;
            return stopped;
        }

        public void Update(float now)
        {
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                // A Tick, Undo or OnExpire may stop other effects and shrink the list under this
                // loop.
                if (i >= _list.Count) continue;
                var e = _list[i];
                // A throwing Tick is detached, but the effect stays until it is stopped or
                // expires.
                if (e.Tick != null)
                    try { e.Tick(now); }
                    catch (Exception ex) { OnError?.Invoke(e.Label + ": " + ex.Message); e.Tick = null; }
                // A Tick that sets Done drops the effect without Undo, since Finish skips finished
                // effects.
                if (e.Done) { _list.Remove(e); Version++; continue; }
                if (e.EndTime != Effect.Until && e.EndTime != Effect.Waiting && now >= e.EndTime)
                {
                    _list.Remove(e);
                    // OnExpire runs after Undo, or after the effect is just marked done when
                    // UndoOnExpire is false.
                    if (e.UndoOnExpire) Finish(e); else e.Done = true;
                    try { e.OnExpire?.Invoke(); }
                    catch (Exception ex) { OnError?.Invoke(e.Label + ": " + ex.Message); }
                    Version++;
                }
            }
        }

        /// <summary>
        /// One way to pull an effect out, however it went: its undo runs once, and an undo
        /// that throws is reported rather than stopping the rest of a batch.
        /// </summary>
        private void Finish(Effect e)
        {
            if (e.Done) return;
            e.Done = true;
            try { e.Undo?.Invoke(); }
            catch (Exception ex) { OnError?.Invoke("undo " + e.Label + ": " + ex.Message); }
        }

        public List<EffectView> Views(ulong owner, float now)
        {
            var list = new List<EffectView>();
            foreach (var e in ForOwner(owner))
                list.Add(new EffectView
                {
                    Id = e.Id, Text = e.Describe(now), Label = e.Label, Target = e.Target,
                    WaitingText = e.WaitingText,
                    Remaining = e.EndTime == Effect.Until || e.EndTime == Effect.Waiting ? e.EndTime : e.EndTime - now,
                });
            return list;
        }
    }
}
