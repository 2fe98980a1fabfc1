/*
 * While god mode is on and the local player is alive, polls every 0.25 s for the enemy holding
 * that player and frees them once the same enemy has held on for 3 s. Escape cancels the grab
 * locally, moves the player 3 m away onto the nav mesh and invokes "escape" with the enemy's
 * network id. That host action broadcasts "deaggro" to all clients, and each one releases the
 * pair, drops the enemy's chase if it owns it, and has the enemy ignore the player for 10 s. The
 * hold clock and the current grabber are static fields shared across polls.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using DefinitelyNotCheats.Core;

namespace DefinitelyNotCheats
{
    // God mode escape: once an enemy has held the local player for 3 s, the grab is released and the player
    // is moved 3 m away; the host then has every client make that enemy ignore the player for 10 s.
    internal static class GrabEscape
    {
        private const float HoldSeconds = 3f;
        private const float IgnoreSeconds = 10f;

        /// <summary>
        /// _grabbedSince is -1 when no hold is being timed; _next is the unscaled time of the next
        /// poll.
        /// </summary>
        private static float _grabbedSince = -1f, _next;
        private static EnemyAI _grabber;
        private static Transform _players;

        internal static void Tick()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;
            var lp = Game.Local;
            // Leaving god mode or dying resets the clock, so a later grab starts from zero.
            if (!PlayerPatches.God || lp == null || lp.isPlayerDead) { _grabbedSince = -1f; _grabber = null; return; }
            var e = Grabber(lp);
            // The first poll that sees a grabber only starts the clock, a different enemy restarts
            // it, and no grabber clears it.
            if (e == null || e != _grabber) // new grab (or switched enemies): start the clock
            {
                _grabber = e; _grabbedSince = e == null ? -1f : Time.time;
                return;
            }
            if (Time.time - _grabbedSince < HoldSeconds) return;
            // Cleared before escaping; if the player is still held at the next poll, timing starts
            // over.
            _grabbedSince = -1f;
            _grabber = null;
            Escape(lp, e);
        }

        // who has this player in a grab right now
        private static EnemyAI Grabber(PlayerControllerB p)
        {
            // Checks run in order and the first match wins.
            if (p.inAnimationWithEnemy != null) return p.inAnimationWithEnemy; // enemy animation the player is locked in
            var rm = RoundManager.Instance;
            if (rm != null) // enemies in a special animation with this player
                foreach (var e in rm.SpawnedEnemies)
                    if (e != null && !e.isEnemyDead && e.inSpecialAnimationWithPlayer == p) return e;
            var parent = p.transform.parent; // body parented under an enemy
            if (parent != null && parent != PlayersContainer())
            {
                var e = parent.GetComponentInParent<EnemyAI>();
                if (e != null) return e;
            }
            // Fallback for any other special animation: the nearest live enemy within 3 m, or null
            // if none is that close.
            if (p.inSpecialInteractAnimation && rm != null) // any other special animation: the nearest enemy within 3 m
                return rm.SpawnedEnemies.Where(x => x != null && !x.isEnemyDead && Vector3.Distance(x.transform.position, p.transform.position) < 3f)
                                        .OrderBy(x => Vector3.Distance(x.transform.position, p.transform.position)).FirstOrDefault();
            return null;
        }

        private static void Escape(PlayerControllerB p, EnemyAI e)
        {
            Release(p, e);
            // Horizontal direction from enemy to player; when they nearly overlap, the player is
            // pushed backwards from their facing instead.
            var away = p.transform.position - e.transform.position; away.y = 0;
            if (away.sqrMagnitude < 0.01f) away = -p.transform.forward;
            // Without a RoundManager the player stays where they are.
            var spot = RoundManager.Instance != null ? RoundManager.Instance.GetNavMeshPosition(p.transform.position + away.normalized * 3f) : p.transform.position;
            p.TeleportPlayer(spot);
            // tell everyone (the local release + the ignore window), including us
            var no = e.thisNetworkObject != null ? e.thisNetworkObject : e.GetComponent<NetworkObject>();
            // An enemy with no NetworkObject is still released and escaped, but gets no ignore
            // window.
            if (no != null) DNC.InvokeQuiet("escape", new System.Collections.Generic.Dictionary<string, string>
                { ["e"] = no.NetworkObjectId.ToString(), ["p"] = p.playerClientId.ToString(), ["n"] = WorldActions.Name(e) });
            Plugin.Log.LogInfo("DNC: god mode released a grab");
        }

        /// <summary>
        /// Used both by Escape and by each client's deaggro; it only clears links joining this
        /// player and this enemy.
        /// </summary>
        internal static void Release(PlayerControllerB p, EnemyAI e)
        {
            if (e != null && e.inSpecialAnimationWithPlayer == p)
                try { e.CancelSpecialAnimationWithPlayer(); } catch (Exception ex) { Plugin.Log.LogWarning("DNC: cancel grab: " + ex.Message); }
            if (e != null)
            {
                e.inSpecialAnimation = false;
                if (e.inSpecialAnimationWithPlayer == p) e.inSpecialAnimationWithPlayer = null;
            }
            if (p == null) return;
            // Clears the link when it points at this enemy or is already empty.
            if (p.inAnimationWithEnemy == e || p.inAnimationWithEnemy == null) p.inAnimationWithEnemy = null;
            if (p == Game.Local)
            {
                p.inSpecialInteractAnimation = false;
                p.snapToServerPosition = false;
                p.disableMoveInput = false;
                p.disableLookInput = false;
                var pc = PlayersContainer();
                // Reparents under the players container, keeping world position, only when the
                // player sits under an enemy.
                if (pc != null && p.transform.parent != null && p.transform.parent.GetComponentInParent<EnemyAI>() != null) p.transform.SetParent(pc, true);
                if (p.thisController != null) p.thisController.enabled = true;
            }
        }

        private static Transform PlayersContainer()
        {
            // Read by reflection from StartOfRound's playersContainer field and cached; retried on
            // each call while still null.
            if (_players == null && StartOfRound.Instance != null)
                _players = HarmonyLib.Traverse.Create(StartOfRound.Instance).Field("playersContainer").GetValue<Transform>();
            return _players;
        }

        internal static void Register()
        {
            DNC.Register("escape", Scope.Host, c =>
            {
                // Runs on the host and fans out to every client, the host included.
                FxRunner.FireOn(Net.AllClients(), "deaggro", new System.Collections.Generic.Dictionary<string, string>
                    { ["e"] = c.Args.Get("e"), ["p"] = c.Args.Get("p"), ["s"] = IgnoreSeconds.ToString() });
                return "God mode: got you out of " + c.Args.Get("n", "an enemy") + "'s grab; it ignores you for " + IgnoreSeconds + " s.";
            });
            FxRunner.Kinds["deaggro"] = a =>
            {
                var nm = NetworkManager.Singleton;
                // Does nothing when there is no network manager, the id does not parse or the
                // object is not spawned on this client.
                if (nm == null || !ulong.TryParse(a.Get("e"), out ulong id) || !nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) || no == null) return null;
                var e = no.GetComponentInChildren<EnemyAI>();
                var p = Game.PlayerByIndex(a.GetInt("p", -1));
                if (e == null || p == null) return null;
                Release(p, e);
                // Only the enemy's owner clears its target and chase.
                if (e.IsOwner && e.targetPlayer == p) { e.targetPlayer = null; e.movingTowardsTargetPlayer = false; }
                Patches.IgnoreFor(e, (int)p.playerClientId, a.GetFloat("s", IgnoreSeconds));
                return null;
            };
        }
    }
}
