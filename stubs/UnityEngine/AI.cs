// Stand-in for the Unity engine's navigation (UnityEngine.AI): the world is open floor, so every
// point samples to itself and every path is the straight line between its ends. A NavMeshAgent
// with a destination walks straight at its speed each frame (Frames.Step moves it after Update).
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance = 0, LowQualityObstacleAvoidance = 1, MedQualityObstacleAvoidance = 2, GoodQualityObstacleAvoidance = 3, HighQualityObstacleAvoidance = 4 }

    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public int mask;
        public bool hit;
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];
        public Vector3[] corners => (Vector3[])m_Corners.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { m_Corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = System.Math.Min(results.Length, m_Corners.Length);
            System.Array.Copy(m_Corners, results, n);
            return n;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, mask = 1, hit = true };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.m_Corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            // Open floor: nothing blocks; the hit is the end point, as Unity reports it.
            hit = new NavMeshHit { position = targetPosition, normal = Vector3.zero, distance = Vector3.Distance(sourcePosition, targetPosition), mask = 1, hit = false };
            return false;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        internal static readonly List<NavMeshAgent> s_Agents = new List<NavMeshAgent>();
        public NavMeshAgent() { s_Agents.Add(this); }
        internal override void Cloned() { base.Cloned(); s_Agents.Add(this); }

        public float speed = 3.5f, angularSpeed = 120f, acceleration = 8f, stoppingDistance, radius = 0.5f, height = 2f, baseOffset;
        public bool isStopped, autoBraking = true, autoRepath = true, updatePosition = true, updateRotation = true;
        public int areaMask = NavMesh.AllAreas, avoidancePriority = 50, agentTypeID;
        public ObstacleAvoidanceType obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public Vector3 velocity;
        private Vector3 m_Destination;
        private bool m_HasPath;

        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public bool isOnOffMeshLink => false;
        public bool pathPending => false;
        public bool hasPath => m_HasPath;
        public Vector3 destination { get => m_HasPath ? m_Destination : transform.position; set => SetDestination(value); }
        public Vector3 nextPosition { get => transform.position; set => transform.position = value; }
        public float remainingDistance => m_HasPath ? Vector3.Distance(transform.position, m_Destination) : 0f;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public NavMeshPath path
        {
            get { var p = new NavMeshPath(); if (m_HasPath) NavMesh.CalculatePath(transform.position, m_Destination, areaMask, p); return p; }
            set { if (value.m_Corners.Length > 0) SetDestination(value.m_Corners[value.m_Corners.Length - 1]); }
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) { Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh."); return false; }
            m_Destination = target; m_HasPath = true; return true;
        }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath p) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, p);
        public bool SetPath(NavMeshPath p) { path = p; return true; }
        public void ResetPath() { m_HasPath = false; velocity = Vector3.zero; }
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; m_HasPath = false; velocity = Vector3.zero; return true; }
        public void Move(Vector3 offset) => transform.position += offset;

        // Straight walk toward the destination at speed (run once a frame by Frames.Step).
        internal static void TickAll(float dt)
        {
            foreach (var a in s_Agents.ToArray())
            {
                if (a.m_Destroyed) { s_Agents.Remove(a); continue; }
                if (!a.m_HasPath || a.isStopped || !a.isOnNavMesh || !a.updatePosition || dt <= 0f) continue;
                var pos = a.transform.position;
                var to = a.m_Destination - pos;
                float dist = to.magnitude;
                if (dist <= Mathf.Max(a.stoppingDistance, 0.001f)) { a.velocity = Vector3.zero; continue; }
                float step = Mathf.Min(a.speed * dt, dist - a.stoppingDistance);
                var dir = to / dist;
                a.transform.position = pos + dir * step;
                a.velocity = dir * (step / dt);
                if (a.updateRotation && (dir.x != 0f || dir.z != 0f)) a.transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z));
            }
        }
    }

    public class OffMeshLink : Behaviour { }
    public class NavMeshObstacle : Behaviour { public bool carving; public Vector3 center, size = Vector3.one; }
}
