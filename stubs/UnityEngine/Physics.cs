// Stand-in for the Unity engine's physics queries: colliders (box, mesh,
// character controller), LayerMask with the project's layer names, and Physics
// Raycast / Linecast, which test the enabled colliders' world bounding boxes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct LayerMask
    {
        // The project's layers (Unity's built-in ones and the game's own).
        private static readonly string[] s_Names = new string[32];
        static LayerMask()
        {
            var names = new Dictionary<int, string>
            {
                [0] = "Default", [1] = "TransparentFX", [2] = "Ignore Raycast", [3] = "Player", [4] = "Water", [5] = "UI",
                [6] = "Props", [7] = "HelmetVisor", [8] = "Room", [9] = "InteractableObject", [10] = "Foliage",
                [11] = "Colliders", [12] = "PhysicsObject", [13] = "Triggers", [14] = "MapRadar", [15] = "NavigationSurface",
                [16] = "RoomLight", [17] = "Anomaly", [18] = "LineOfSight", [19] = "Enemies", [20] = "PlayerRagdoll",
                [21] = "MapHazards", [22] = "ScanNode", [23] = "EnemiesNotRendered", [24] = "MiscLevelGeometry", [25] = "Terrain",
                [26] = "PlaceableShipObjects", [27] = "PlacementBlocker", [28] = "Railing", [29] = "DecalStickableSurface", [30] = "Vehicle",
            };
            foreach (var kv in names) s_Names[kv.Key] = kv.Value;
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(s_Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Vector2 textureCoord;
        public int triangleIndex;
        public Vector3 barycentricCoordinate;
        internal Collider m_Collider;
        public Collider collider => m_Collider;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        /// <summary>Local-space box of the shape.</summary>
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds => Physics.WorldBox(transform, LocalBox);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        internal override Bounds LocalBox => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;   // everything but Ignore Raycast
        public static bool queriesHitTriggers = true;

        // World axis-aligned box around a local box seen through a transform.
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Vector3 mn = local.min, mx = local.max;
            Bounds b = default;
            for (int i = 0; i < 8; i++)
            {
                var c = t.TransformPoint(new Vector3((i & 1) == 0 ? mn.x : mx.x, (i & 2) == 0 ? mn.y : mx.y, (i & 4) == 0 ? mn.z : mx.z));
                if (i == 0) b = new Bounds(c, Vector3.zero); else b.Encapsulate(c);
            }
            return b;
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var live = Object.Live;
            for (int i = 0; i < live.Count; i++)
                if (live[i] is Collider c && !c.m_Destroyed && c.enabled && c.gameObject.activeInHierarchy
                    && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger))
                    yield return c;
        }

        // A ray that starts inside a collider does not hit it, as in Unity.
        internal static bool Test(Collider c, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var box = c.bounds;
            if (box.Contains(ray.origin)) return false;
            // Only the collider's world axis-aligned bounding box is tested, unlike Unity, which
            // tests the actual shape, so a mesh collider or a character controller's capsule is
            // hit wherever its enclosing box is, and a rotated box collider grows to the box
            // around its corners.
            if (!box.IntersectRay(ray, out float d, out Vector3 n) || d > maxDistance) return false;
            // The triangle index is always -1 here, and the texture and barycentric coordinates
            // stay zero, unlike Unity, which fills them in for mesh collider hits.
            hit = new RaycastHit { m_Collider = c, distance = d, point = ray.GetPoint(d), normal = n, triangleIndex = -1 };
            return true;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q)) if (Test(c, ray, maxDistance, out var h)) hits.Add(h);
            return hits.ToArray();
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in RaycastAll(ray, maxDistance, layerMask, q))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var d = end - start;
            if (d.sqrMagnitude < 1e-12f) { hitInfo = default; return false; }
            return Raycast(new Ray(start, d), out hitInfo, d.magnitude, layerMask, q);
        }
    }
}
