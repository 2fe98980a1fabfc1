// Stand-in for the Unity engine's navigation (UnityEngine.AI): the world is open floor, so every
// point samples to itself and every path is the straight line between its ends. A NavMeshAgent
// with a destination walks straight at its speed each frame (Frames.Step moves it after Update).
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathInvalid = 2 }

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
    }

    public class NavMeshAgent : Behaviour
    {
        internal static readonly List<NavMeshAgent> s_Agents = new List<NavMeshAgent>();
        public NavMeshAgent() { s_Agents.Add(this); }
        internal override void Cloned() { base.Cloned(); s_Agents.Add(this); }

        public float speed = 3.5f, stoppingDistance;
        public bool isStopped, updatePosition = true, updateRotation = true;
        public Vector3 velocity;
        private Vector3 m_Destination;
        private bool m_HasPath;

        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;

        public bool Warp(Vector3 newPosition) { transform.position = newPosition; m_HasPath = false; velocity = Vector3.zero; return true; }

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
}
