/*
 * Builds the named world effects as factories stored in FxRunner.Kinds. Each factory takes an
 * argument set and returns either null, when there is nothing to undo or nothing to act on, or a
 * SimpleFx whose OnStop reverses the change. World objects are passed as positions written to two
 * decimals in invariant culture and parsed back, then matched to the nearest cached object within
 * a tolerance. Several effects share static state: the exit-hiding dictionaries here, and the
 * ExitSwap, Frozen and IgnoredPlayers collections in Patches, which each stop handler takes its
 * own entries back out of.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DefinitelyNotCheats.Core;
using HarmonyLib;
using UnityEngine;

namespace DefinitelyNotCheats;

// A LocalFx built from delegates: it runs while OnUpdate returns true, and OnStop undoes it.
internal sealed class SimpleFx : LocalFx
{
    public Action OnStop;
    public Func<float, bool> OnUpdate;
    /// <summary>
    /// With OnUpdate left null, Update always returns true; effects that only need OnStop rely on
    /// this.
    /// </summary>
    public override bool Update(float now) => OnUpdate == null || OnUpdate(now);
    public override void Stop() => OnStop?.Invoke();
}

// Registers the world FX kinds.
internal static class WorldFx
{
    // World addressing: instances are identified by position "x,y,z", formatted the same way
    // wherever they're produced, so equality matches.
    internal static string Vec(Vector3 v)
        => v.x.ToString("F2", CultureInfo.InvariantCulture) + "," + v.y.ToString("F2", CultureInfo.InvariantCulture)
           + "," + v.z.ToString("F2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Anything that doesn't split into exactly three parts, null included, gives Vector3.zero, and
    /// a non-numeric part makes float.Parse throw. For example, "1.50,2.00,-3.25" gives (1.5, 2,
    /// -3.25); because of the two-decimal rounding a parsed position can be off by up to 0.005 per
    /// axis, which is why lookups use a tolerance.
    /// </summary>
    internal static Vector3 Vec(string s)
    {
        static float F(string x) => float.Parse(x, CultureInfo.InvariantCulture);
        var a = (s ?? "").Split(',');
        return a.Length == 3 ? new Vector3(F(a[0]), F(a[1]), F(a[2])) : Vector3.zero;
    }

    /// <summary>
    /// Lists use '|' because ',' already separates coordinates, e.g. two doors give
    /// "1.00,0.00,2.00|5.00,0.00,2.00"; null or empty text gives no positions.
    /// </summary>
    internal static string Vecs(IEnumerable<Vector3> v) => string.Join("|", v.Select(p => Vec(p)));
    internal static IEnumerable<Vector3> Vecs(string s)
        => string.IsNullOrEmpty(s) ? Enumerable.Empty<Vector3>() : s.Split('|').Select(p => Vec(p));

    // Nearest component of a list to a position, within a tolerance (null if none close enough).
    internal static T At<T>(IEnumerable<T> list, Vector3 pos, float tol = 1f) where T : Component
        => Game.Nearest(list, pos, tol);

    internal static void Register()
    {
        var k = FxRunner.Kinds;

        k["flicker"] = a =>
        {
            // Only an "fl" value of exactly "1" passes true; a missing or any other value passes
            // false, and a missing RoundManager does nothing.
            RoundManager.Instance?.FlickerLights(Args.Get(a, "fl") == "1", false);
            return null;
        };

        k["surgeflash"] = a =>
        {
            var rm = RoundManager.Instance;
            if (rm == null || rm.allPoweredLights == null) return null;
            var lights = rm.allPoweredLights.Where(l => l != null).ToList();
            // Intensities are captured in the same order as lights, so index i restores light i.
            var orig = lights.Select(l => l.intensity).ToList();
            foreach (var l in lights) l.intensity *= 4f;
            // End is taken from Time.time once, so the flash ends as soon as the now passed to
            // Update reaches half a second later.
            float end = Time.time + 0.5f;
            return new SimpleFx
            {
                OnUpdate = now => now < end,
                OnStop = () =>
                {
                    // Restores the saved values instead of dividing by 4, and skips lights
                    // destroyed in the meantime.
                    for (int i = 0; i < lights.Count; i++)
                        if (lights[i] != null) lights[i].intensity = orig[i];
                },
            };
        };

        k["lockdoors"] = a =>
        {
            Game.EnsureLevelCaches();
            // "p" holds '|'-joined door positions, each matched to the nearest door within 1 unit;
            // doors already locked are left alone.
            foreach (var p in Vecs(Args.Get(a, "p")))
            {
                var d = At(Game.Doors, p);
                if (d != null && !d.isLocked) d.LockDoor(30f);
            }
            return null;
        };

        k["hideexits"] = a =>
        {
            Game.EnsureLevelCaches();
            // "which" of "main" hides entrance id 0; any other or missing value hides every exit
            // with a nonzero id.
            bool fire = Args.Get(a, "which") != "main";
            var hidden = new List<EntranceTeleport>();
            foreach (var e in Game.Exits)
                if (e != null && (fire ? e.entranceId != 0 : e.entranceId == 0)) { SetExitVisible(e, false); hidden.Add(e); }
            // Only the exits this call hid are shown again on stop.
            return new SimpleFx { OnStop = () => { foreach (var e in hidden) if (e != null) SetExitVisible(e, true); } };
        };

        k["swapexits"] = a =>
        {
            // "through one door you come out of another": the main entrance and the first fire
            // exit lead to each other's counterparts. Client-side only.
            Game.EnsureLevelCaches();
            var mainIn = Game.Exits.FirstOrDefault(e => e != null && e.isEntranceToBuilding && e.entranceId == 0);
            var mainOut = Game.Exits.FirstOrDefault(e => e != null && !e.isEntranceToBuilding && e.entranceId == 0);
            // With several fire exits, the one with the lowest nonzero id is used, and its
            // counterpart is found by the same id with the opposite isEntranceToBuilding.
            var fireOut = Game.Exits.Where(e => e != null && e.isEntranceToBuilding && e.entranceId != 0)
                                    .OrderBy(e => e.entranceId).FirstOrDefault();
            var fireIn = fireOut == null ? null
                : Game.Exits.FirstOrDefault(e => e != null && !e.isEntranceToBuilding && e.entranceId == fireOut.entranceId);
            // A level with no fire exit, or any missing half, returns null and leaves ExitSwap
            // untouched.
            if (mainIn == null || mainOut == null || fireOut == null || fireIn == null) return null;
            // Pair each exit with the other door's counterpart in Patches.ExitSwap.
            Patches.ExitSwap[mainIn] = fireIn;
            Patches.ExitSwap[fireIn] = mainIn;
            Patches.ExitSwap[fireOut] = mainOut;
            Patches.ExitSwap[mainOut] = fireOut;
            return new SimpleFx
            {
                OnStop = () => { Patches.ExitSwap.Clear(); ResetExits(); },
            };
        };

        k["shipdoors"] = a =>
        {
            // Doors close when the effect starts and open when it stops.
            SetShipDoors(true);
            return new SimpleFx { OnStop = () => SetShipDoors(false) };
        };

        k["freezeenemies"] = a =>
        {
            var rm = RoundManager.Instance;
            if (rm == null) return null;
            var frozen = new List<(EnemyAI e, float spd)>();
            foreach (var e in rm.SpawnedEnemies)
            {
                // Enemies already frozen are skipped, so an overlapping freeze doesn't record
                // speed 0 as the original and leave them stuck after it ends.
                if (e == null || e.isEnemyDead || Patches.Frozen.Contains(e)) continue;
                Patches.EnsureFreezePatched(e.GetType());
                Patches.Frozen.Add(e);
                var anim = e.creatureAnimator;
                // A speed of 1 is recorded when there is no animator.
                frozen.Add((e, anim != null ? anim.speed : 1f));
                if (anim != null) anim.speed = 0f;
                // The agent is only touched while on the NavMesh, since Unity reports an error
                // when isStopped is set on an agent that isn't.
                if (e.agent != null && e.agent.isOnNavMesh) { e.agent.isStopped = true; e.agent.velocity = Vector3.zero; }
            }
            return new SimpleFx
            {
                OnStop = () =>
                {
                    // Only enemies this instance froze are released; destroyed ones are skipped,
                    // and velocity isn't restored.
                    foreach (var (e, spd) in frozen)
                    {
                        if (e == null) continue;
                        Patches.Frozen.Remove(e);
                        if (e.creatureAnimator != null) e.creatureAnimator.speed = spd;
                        if (e.agent != null && e.agent.isOnNavMesh) e.agent.isStopped = false;
                    }
                },
            };
        };

        k["ignoreplayer"] = a =>
        {
            // "p" is a player client id; a missing or negative value returns null and changes
            // nothing.
            int cid = Args.GetInt(a, "p", -1);
            if (cid < 0) return null;
            Patches.IgnoredPlayers.Add(cid);
            var rm = RoundManager.Instance;
            // Only enemies owned by this client have their current target cleared here.
            if (rm != null)
                foreach (var e in rm.SpawnedEnemies)
                    if (e != null && e.IsOwner && e.targetPlayer != null && (int)e.targetPlayer.playerClientId == cid)
                    { e.targetPlayer = null; e.movingTowardsTargetPlayer = false; }
            return new SimpleFx { OnStop = () => Patches.IgnoredPlayers.Remove(cid) };
        };

        k["clockfreeze"] = a =>
        {
            var tod = TimeOfDay.Instance;
            if (tod == null) return null;
            float old = tod.globalTimeSpeedMultiplier;
            tod.globalTimeSpeedMultiplier = 0f;
            // A saved value of zero or less, as when another clock freeze was already running, is
            // replaced by 1 so the clock doesn't stay stopped.
            return new SimpleFx { OnStop = () => { if (TimeOfDay.Instance != null) TimeOfDay.Instance.globalTimeSpeedMultiplier = old > 0 ? old : 1f; } };
        };

        // Cancels a pending early departure: moves the automatic leave time, clears the
        // votes and the alert, and hides the leaving-early icon.
        k["cancelleave"] = a =>
        {
            var tod = TimeOfDay.Instance;
            if (tod == null) return null;
            // A missing "at" uses 0.996.
            tod.shipLeaveAutomaticallyTime = Args.GetFloat(a, "at", 0.996f);
            tod.votesForShipToLeaveEarly = 0;
            tod.shipLeavingAlertCalled = false;
            // A HUD failure is swallowed so the time changes above still stand.
            try
            {
                var icon = HUDManager.Instance?.shipLeavingEarlyIcon;
                if (icon != null) icon.enabled = false;
            }
            catch { }
            return null;
        };

        // Triples TimeOfDay.currentWeatherVariable2 so flooding rises faster; restored on stop.
        k["floodfast"] = a =>
        {
            var tod = TimeOfDay.Instance;
            if (tod == null) return null;
            // Stop writes back the value saved here, so a change made to it during the effect is
            // overwritten; e.g. 2 becomes 6, then 2 again.
            float old = tod.currentWeatherVariable2;
            tod.currentWeatherVariable2 = old * 3f;
            return new SimpleFx { OnStop = () => { if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentWeatherVariable2 = old; } };
        };

        // Bursts the steam valve at the given position, cracking it first if it isn't yet.
        k["valveburst"] = a =>
        {
            Game.EnsureLevelCaches();
            // The tolerance is 1.5 rather than the default 1.
            var v = At(Game.Valves, Vec(Args.Get(a, "p")), 1.5f);
            if (v == null) return null;
            var tr = Traverse.Create(v);
            // Private members are reached through Traverse; BurstValve runs whether or not the
            // valve was cracked before.
            if (!tr.Field("valveHasCracked").GetValue<bool>()) tr.Method("CrackValve").GetValue();
            tr.Method("BurstValve").GetValue();
            return null;
        };

        // One-shot: a quicksand patch spawned at the position under the map props container.
        k["quicksand"] = a =>
        {
            var rm = RoundManager.Instance;
            if (rm == null || rm.quicksandPrefab == null) return null;
            // With no props container, the patch is placed at the scene root; nothing removes it
            // later.
            var parent = rm.mapPropsContainer != null ? rm.mapPropsContainer.transform : null;
            UnityEngine.Object.Instantiate(rm.quicksandPrefab, Vec(Args.Get(a, "p")), Quaternion.identity, parent);
            return null;
        };
    }

    // Hiding an exit disables its renderers (and small renderers close to it), its interact
    // triggers and trigger/interactable colliders, and puts a cover over it; showing it again
    // restores all of that.
    static void SetExitVisible(EntranceTeleport e, bool on)
    {
        // Nearby renderers are searched under the exit's grandparent, or its parent or itself if
        // there isn't one; a renderer joins when its bounds diagonal is at most 6 and its centre
        // lies within 2.5 of the exit.
        if (!on)
        {
            // A second hide while the first is on adds to the lists the first recorded, so
            // showing the exit still turns those back on.
            var rs = _hiddenRenderers.TryGetValue(e, out var hiddenBefore) ? hiddenBefore : new List<Renderer>();
            // Only renderers enabled now are recorded, so ones already off stay off when the exit
            // is shown again.
            foreach (var r in e.GetComponentsInChildren<Renderer>(true)) if (r.enabled) rs.Add(r);
            var group = (e.transform.parent != null ? e.transform.parent : e.transform);
            if (group.parent != null) group = group.parent;
            foreach (var r in group.GetComponentsInChildren<Renderer>(true))
                if (r.enabled && !rs.Contains(r) && r.bounds.size.magnitude <= 6f && Vector3.Distance(r.bounds.center, e.transform.position) <= 2.5f) rs.Add(r);
            foreach (var r in rs) r.enabled = false;
            _hiddenRenderers[e] = rs;
            int layer = LayerMask.NameToLayer("InteractableObject");
            var cols = _hiddenColliders.TryGetValue(e, out var disabledBefore) ? disabledBefore : new List<Collider>();
            foreach (var t in e.GetComponentsInChildren<InteractTrigger>(true)) t.interactable = false;
            // The private triggerScript may sit outside the exit's children, so it is handled
            // separately.
            var ts = Traverse.Create(e).Field("triggerScript").GetValue<InteractTrigger>();
            if (ts != null) ts.interactable = false;
            foreach (var c in e.GetComponentsInChildren<Collider>(true))
                if (c.enabled && (c.isTrigger || c.gameObject.layer == layer)) { c.enabled = false; cols.Add(c); }
            if (ts != null)
                foreach (var c in ts.GetComponents<Collider>())
                    if (c.enabled && !cols.Contains(c) && (c.isTrigger || c.gameObject.layer == layer)) { c.enabled = false; cols.Add(c); }
            _hiddenColliders[e] = cols;
            // One cover per exit: a null result logs the reason and leaves the exit uncovered, and
            // an exception is logged as a warning without undoing the hide.
            if (!_covers.ContainsKey(e))
            {
                try
                {
                    string why;
                    var cover = World.DoorCover.Cover(e, rs, out why);
                    if (cover != null) _covers[e] = cover;
                    else Plugin.Log.LogInfo("DNC: left door " + e.entranceId + (e.isEntranceToBuilding ? " (outside)" : " (inside)") + " uncovered: " + why);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("DNC: door cover failed: " + ex.Message); }
            }
        }
        else
        {
            if (_hiddenRenderers.TryGetValue(e, out var rs)) foreach (var r in rs) if (r != null) r.enabled = true;
            if (_hiddenColliders.TryGetValue(e, out var cs)) foreach (var c in cs) if (c != null) c.enabled = true;
            // Entries are removed so a later hide starts from fresh lists.
            _hiddenRenderers.Remove(e);
            _hiddenColliders.Remove(e);
            if (_covers.TryGetValue(e, out var cov)) { World.DoorCover.Remove(cov); _covers.Remove(e); }
            // Every interact trigger becomes interactable, including any that weren't before
            // hiding.
            foreach (var t in e.GetComponentsInChildren<InteractTrigger>(true)) t.interactable = true;
            var ts = Traverse.Create(e).Field("triggerScript").GetValue<InteractTrigger>();
            if (ts != null) ts.interactable = true;
        }
    }

    /// <summary>
    /// Runs when the exit swap stops, over every cached exit, not only the four swapped ones.
    /// </summary>
    static void ResetExits()
    {
        foreach (var e in Game.Exits)
        {
            if (e == null) continue;
            // Clear the resolved exit point so it is looked up again.
            e.exitScript = null;
            var t = Traverse.Create(e);
            t.Field("gotExitPoint").SetValue(false);
            t.Field("exitPointDoesntExist").SetValue(false);
        }
    }

    /// <summary>
    /// Each dictionary is keyed by exit and holds an entry only while that exit is hidden.
    /// </summary>
    static readonly Dictionary<EntranceTeleport, List<Renderer>> _hiddenRenderers = new();
    static readonly Dictionary<EntranceTeleport, List<Collider>> _hiddenColliders = new();
    static readonly Dictionary<EntranceTeleport, GameObject> _covers = new();

    // Closes or opens the ship doors locally.
    static void SetShipDoors(bool closed)
    {
        var r = StartOfRound.Instance;
        if (r == null) return;
        // With no HangarShipDoor found, only the StartOfRound state is set.
        var door = UnityEngine.Object.FindObjectOfType<HangarShipDoor>();
        if (door != null) door.PlayDoorAnimation(closed);
        r.SetShipDoorsClosed(closed);
    }
}
