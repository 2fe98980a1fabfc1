/*
 * Picks spots near a chosen player where something can be placed, each snapped onto the navmesh
 * and returned as a Spot with a position, a yaw facing the player and a label, or an error.
 * Disabled answers up front whether an option string can be used, and Resolve maps the same
 * strings to a Spot through helpers that sample the navmesh, test line of sight with CanSee and
 * measure walking paths. Every result is built by Ok or Fail, so callers check Spot.Ok before
 * reading Pos, YRot and Text, or Error. SpawnOptions and HazardOptions pair menu labels with the
 * strings Resolve accepts. "randomvent", "near" and "nextroom" use UnityEngine.Random, so repeated
 * calls can give different spots.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace DefinitelyNotCheats
{
    /// <summary>
    /// Where something can go.
    ///
    /// Everything here is relative to the person you're dealing with, and
    /// every spot is snapped onto the navmesh.
    /// </summary>
    internal static class Where
    {
        // ---- the questions, asked before an enemy EXISTS ----

        /// <summary>Why a "where" option is unavailable right now, or null if it can be used.</summary>
        internal static string Disabled(string where, bool needsInside = false)
        {
            // Game.Target is read once, so every case below tests the same player.
            var t = Game.Target;
            switch (where)
            {
                case "me": return Game.Local == null ? "not in a game" : null;
                case "randomvent":
                    return RoundManager.Instance != null && RoundManager.Instance.allEnemyVents != null && RoundManager.Instance.allEnemyVents.Length > 0
                        ? null : "no vents here";
                case "vent": return t == null ? "pick a target" : t.isInsideFactory ? null : "they're outside";
                case "outside": return t == null ? "pick a target" : t.isInsideFactory ? "they're inside" : null;
                // The default case covers "behind", "near", "nextroom", "ahead" and any unknown
                // string: they only need a target, plus being inside the factory when needsInside
                // is set.
                default: return t == null ? "pick a target" : (needsInside && !t.isInsideFactory) ? "they're outside" : null;
            }
        }

        /// <summary>
        /// When StartOfRound is not available, ~0 selects every layer, so any collider blocks the
        /// line of sight.
        /// </summary>
        private static int LosMask => StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;

        /// <summary>Is a point within their field of view and not behind something solid.</summary>
        internal static bool CanSee(PlayerControllerB p, Vector3 pos, float margin = 10f)
        {
            if (p == null || p.gameplayCamera == null)
                return false;
            var cam = p.gameplayCamera;
            var from = cam.transform.position;
            var to = pos + Vector3.up * 1.2f; // chest height
            var toTarget = to - from;

            // Camera fieldOfView is vertical, so the horizontal half angle is derived from it:
            // with 60° and aspect 16/9, tan 30° ≈ 0.577, times 1.778 ≈ 1.026, and atan gives about
            // 45.7°. Max(1, aspect) keeps a tall, narrow screen from shrinking the cone below the
            // vertical half angle.
            var halfVert = cam.fieldOfView * 0.5f * Mathf.Deg2Rad;
            var halfHoriz = Mathf.Atan(Mathf.Tan(halfVert) * Mathf.Max(1f, cam.aspect)) * Mathf.Rad2Deg;

            // The full 3D angle is compared with the horizontal half angle plus margin, so with
            // the numbers above and margin 10 anything more than about 55.7° off their look
            // direction counts as unseen, whether it is to the side or above or below.
            if (Vector3.Angle(cam.transform.forward, toTarget) > halfHoriz + margin)
                return false; // outside their view

            // Anything solid in between.
            return !Physics.Linecast(from, to, LosMask, QueryTriggerInteraction.Ignore);
        }

        // ---- the surface ----

        private static bool OnMesh(Vector3 near, out Vector3 snapped, float radius = 3f)
        {
            // SamplePosition finds the closest navmesh point within radius. On failure snapped
            // keeps the unsnapped input, so callers must check the return value.
            if (NavMesh.SamplePosition(near, out var hit, radius, NavMesh.AllAreas))
            {
                snapped = hit.position;
                return true;
            }
            snapped = near;
            return false;
        }

        private static float Face(Vector3 from, Vector3 to)
        {
            var d = to - from;
            d.y = 0;
            // Under 0.1 m of horizontal separation the yaw is 0, which avoids LookRotation on a
            // zero vector.
            return d.sqrMagnitude < 0.01f ? 0 : Quaternion.LookRotation(d).eulerAngles.y;
        }

        // ---- the map ----

        internal static Spot Resolve(string where, PlayerControllerB target, PlayerControllerB me)
        {
            var rm = RoundManager.Instance;

            // This first switch handles the options that work without a target; everything else
            // falls through to the target check.
            switch (where)
            {
                case "me":
                    if (me == null) return Fail("you're not in the game");
                    // The spot is 1.5 m in front of the local player and is turned to face back
                    // towards them.
                    return Ok(me.transform.position + me.transform.forward * 1.5f, me.transform.position, "at you");

                case "randomvent":
                    if (rm == null || rm.allEnemyVents == null || rm.allEnemyVents.Length == 0)
                        return Fail("there are no vents here");
                    var v = rm.allEnemyVents[Random.Range(0, rm.allEnemyVents.Length)];
                    // With no target it faces a point one metre along world +Z, which gives a yaw
                    // of 0.
                    return Ok(VentPos(v), target != null ? target.transform.position : VentPos(v) + Vector3.forward, "at a random vent");
            }

            if (target == null)
                return Fail("no target");

            var pos = target.transform.position;

            switch (where)
            {
                case "behind": return Behind(target);
                case "vent": return NearestVent(target, "at the nearest vent to them");
                case "near":
                {
                    // Up to 20 random samples are tried. A sample is accepted only if it is 3 to
                    // 10.5 m away in a straight line and within 3 m of their height, which keeps
                    // it off other floors.
                    for (var i = 0; i < 20; i++)
                    {
                        var p = rm.GetRandomNavMeshPositionInRadius(pos, 10f);
                        var d = Vector3.Distance(p, pos);
                        if (d >= 3f && d <= 10.5f && Mathf.Abs(p.y - pos.y) < 3f)
                            return Ok(p, pos, Game.Metres(d) + " from them");
                    }
                    return Fail("couldn't find a spot near them");
                }
                case "nextroom": return NextRoom(target);
                case "outside":
                {
                    if (target.isInsideFactory) return Fail("they're inside");
                    // A node 12-40 m off, best about 20 m away and out of their view.
                    var best = Vector3.zero;
                    var bestScore = float.MaxValue;
                    var found = false;
                    if (rm.outsideAINodes != null)
                        foreach (var n in rm.outsideAINodes)
                        {
                            if (n == null) continue;
                            var nodePos = n.transform.position;
                            var d = Vector3.Distance(nodePos, pos);
                            if (d < 12f || d > 40f) continue;
                            // Not on top of them, and not in their face either.
                            var score = Mathf.Abs(d - 20f) + (CanSee(target, nodePos, 10f) ? 15f : 0);
                            if (score < bestScore)
                            {
                                bestScore = score;
                                best = nodePos;
                                found = true;
                            }
                        }
                    if (!found)
                    {
                        // Used when no node lies 12 to 40 m away: one random navmesh point within
                        // 20 m, kept only if it is more than 6 m from them.
                        best = rm.GetRandomNavMeshPositionInRadius(pos, 20f);
                        found = Vector3.Distance(best, pos) > 6f;
                    }
                    return found ? Ok(best, pos, Game.Metres(Vector3.Distance(best, pos)) + " from them, outside") : Fail("no outside spot near them");
                }
                case "ahead":
                {
                    // 6-12 m ahead of them, along where they're facing, on open walkable ground.
                    var fwd = target.transform.forward;
                    // Flattening means looking up or down does not shorten the step ahead along
                    // the floor.
                    fwd.y = 0;
                    fwd.Normalize();

                    // Tries 6, 7.5, 9, 10.5 and 12 m in turn, so the closest spot that passes
                    // every check wins.
                    for (var at = 6f; at <= 12f; at += 1.5f)
                    {
                        if (!OnMesh(pos + fwd * at, out var p, 2f)) continue;
                        if (Mathf.Abs(p.y - pos.y) >= 2.5f) continue;
                        // The ray runs from 1 m above their feet to 1 m above the candidate, so
                        // low steps and floor bumps do not count as walls.
                        if (Physics.Linecast(pos + Vector3.up, p + Vector3.up, LosMask, QueryTriggerInteraction.Ignore)) continue; // a wall in the way
                        return Ok(p, pos, Game.Metres(Vector3.Distance(p, pos)) + " ahead of them");
                    }
                    return Fail("nothing walkable ahead of them");
                }
                default:
                    return Fail("unknown place");
            }
        }

        /// <summary>
        /// 8-15 m behind them, on the mesh, out of their sight and reachable on foot.
        /// Falls back to the nearest vent when they're inside.
        /// </summary>
        internal static Spot Behind(PlayerControllerB target)
        {
            var pos = target.transform.position;
            // Opposite to where the camera looks, flattened onto the floor.
            var back = -target.gameplayCamera.transform.forward;
            back.y = 0;
            if (back.sqrMagnitude < 0.01f)
                back = -target.transform.forward;
            back.Normalize();

            // Directly behind is tried first, then alternately right and left in 20° steps up to
            // 100° off, so the result stays as close to straight behind as the map allows.
            var offsets = new[] { 0f, 20f, -20f, 40f, -40f, 60f, -60f, 80f, -80f, 100f, -100f };
            foreach (var deg in offsets)
            {
                var dir = Quaternion.Euler(0, deg, 0) * back;
                // The nearest spot in this direction that is out of sight.
                for (var at = 9f; at <= 15f; at += 1.5f)
                {
                    if (!OnMesh(pos + dir * at, out var p, 2f)) continue;
                    // Distance is measured on the horizontal plane. The 8 to 15 m band rejects
                    // samples whose snap moved them too near or too far.
                    var d = Vector3.Distance(new Vector3(p.x, pos.y, p.z), pos);
                    if (d < 8f || d > 15f) continue;
                    if (Mathf.Abs(p.y - pos.y) > 3f) continue;
                    if (CanSee(target, p, 10f)) continue;
                    if (!Reachable(pos, p)) continue;
                    return Ok(p, pos, Game.Metres(d) + " behind them, out of sight");
                }
            }

            // The vent fallback is used only when they are inside the factory; outside, the call
            // fails.
            if (target.isInsideFactory)
            {
                var vent = NearestVent(target, "at the nearest vent (no hidden spot behind them)");
                if (vent.Ok) return vent;
            }
            return Fail("no hidden spot behind them");
        }

        /// <summary>Is there an actual path between the two, not a line through a wall.</summary>
        private static bool Reachable(Vector3 from, Vector3 to)
        {
            var path = new NavMeshPath();
            if (!NavMesh.CalculatePath(from, to, NavMesh.AllAreas, path))
                return false;
            if (path.status != NavMeshPathStatus.PathComplete)
                return false;
            var length = 0f;
            var corners = path.corners;
            for (var i = 1; i < corners.Length; i++)
                length += Vector3.Distance(corners[i - 1], corners[i]);
            // The path must be complete and its summed corner-to-corner length under 40 m, so a
            // spot just behind a thick wall but far around on foot is rejected.
            return length < 40f;
        }

        private static Vector3 VentPos(EnemyVent v)
        {
            // A vent's floorNode is preferred when it has one; otherwise the vent's own transform
            // position is used.
            return v.floorNode != null ? v.floorNode.position : v.transform.position;
        }

        /// <summary>
        /// The nearest vent to a point.
        /// </summary>
        internal static EnemyVent NearestVentTo(Vector3 pos)
        {
            var rm = RoundManager.Instance;
            if (rm == null || rm.allEnemyVents == null) return null;
            EnemyVent best = null;
            var bestD = float.MaxValue;
            foreach (var v in rm.allEnemyVents)
            {
                if (v == null) continue;
                // Squared distance orders vents the same as distance without a square root. The
                // result is null when there are no vents or every entry is null.
                var d = (VentPos(v) - pos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = v; }
            }
            return best;
        }

        private static Spot NearestVent(PlayerControllerB target, string text)
        {
            // This refuses players outside, so "vent" and the fallback in Behind only give vent
            // spots indoors.
            if (!target.isInsideFactory) return Fail("they're outside");
            var best = NearestVentTo(target.transform.position);
            if (best == null) return Fail("no vents here");
            var vp = VentPos(best);
            return Ok(vp, target.transform.position, text + " (" + Game.Metres(Vector3.Distance(vp, target.transform.position)) + ")");
        }

        /// <summary>A walkable spot 15-30 m of walking away that they can't see.</summary>
        private static Spot NextRoom(PlayerControllerB target)
        {
            var rm = RoundManager.Instance;
            var pos = target.transform.position;
            // Candidate nodes come from the same area they are in: inside nodes in the factory,
            // outside nodes otherwise.
            var rooms = target.isInsideFactory ? rm.insideAINodes : rm.outsideAINodes;
            var candidates = new List<Vector3>();
            if (rooms != null)
            {
                foreach (var n in rooms)
                {
                    if (n == null) continue;
                    var d = Vector3.Distance(n.transform.position, pos);
                    // A cheap straight-line filter, 12 to 25 m away and within 4 m of height, runs
                    // before any pathfinding.
                    if (d < 12f || d > 25f) continue;
                    if (Mathf.Abs(n.transform.position.y - pos.y) >= 4f) continue;
                    candidates.Add(n.transform.position);
                }
            }

            // Shuffling means repeated calls can pick different rooms instead of always the first
            // node that passes.
            Shuffle(candidates);

            foreach (var candidate in candidates)
            {
                if (!OnMesh(candidate, out var spot, 2f)) continue;
                if (CanSee(target, spot, 10f)) continue;
                var path = new NavMeshPath();
                // The distance along the path, NOT the straight line through the wall.
                if (!NavMesh.CalculatePath(pos, spot, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete)
                    continue;
                var walk = 0f;
                var corners = path.corners;
                for (var i = 1; i < corners.Length; i++)
                    walk += Vector3.Distance(corners[i - 1], corners[i]);
                // The walk must be 15 to 30 m. A node 20 m away in a straight line that needs a 50
                // m walk around is skipped.
                if (walk < 15f || walk > 30f) continue;
                return Ok(spot, pos, "in the next room (" + Game.Metres(walk) + " walk from them)");
            }

            return Fail("no room 15-25 m from them");
        }

        private static void Shuffle<T>(List<T> l)
        {
            // A Fisher-Yates shuffle. The integer Random.Range excludes its upper bound, so i + 1
            // lets an element stay where it is.
            for (var i = l.Count - 1; i > 0; i--)
            {
                var j = Random.Range(0, i + 1);
                var t = l[i]; l[i] = l[j]; l[j] = t;
            }
        }

        private static Spot Ok(Vector3 p, Vector3 faceTo, string text)
        {
            // YRot is the yaw from the spot towards faceTo, so whatever is placed there faces the
            // given point.
            return new Spot { Ok = true, Pos = p, YRot = Face(p, faceTo), Text = text };
        }

        private static Spot Fail(string why)
        {
            // Pos, YRot and Text keep their default values on failure, so only Error carries
            // meaning.
            return new Spot { Ok = false, Error = why };
        }

        /// <summary>For the "spawn where" list in the menu.</summary>
        internal static readonly (string text, string value)[] SpawnOptions =
        {
            ("Behind them", "behind"),
            ("Nearest vent to them", "vent"),
            ("Near them", "near"),
            ("In the next room", "nextroom"),
            ("At me", "me"),
            ("Random vent", "randomvent"),
            ("Outside near them", "outside"),
        };

        /// <summary>For the "put it where" list for hazards.</summary>
        internal static readonly (string text, string value)[] HazardOptions =
        {
            ("In their path ahead", "ahead"),
            ("Near them", "near"),
            ("At me", "me"),
        };
    }
}
