// Stand-in for the Unity engine's physics queries: colliders (box, sphere, capsule, mesh,
// character controller), Rigidbody, LayerMask with the project's layer names, and Physics
// Raycast / Linecast / OverlapSphere, which test the enabled colliders' world bounding boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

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

        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static int NameToLayer(string layerName) => Array.IndexOf(s_Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] ?? "" : "";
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
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Material sharedMaterial;
        /// <summary>Local-space box of the shape.</summary>
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds => Physics.WorldBox(transform, LocalBox);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Physics.Test(this, ray, maxDistance, out hitInfo);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Bounds LocalBox
        {
            get { var s = Vector3.one * radius * 2f; s[direction] = Mathf.Max(height, radius * 2f); return new Bounds(center, s); }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public class CharacterController : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f, slopeLimit = 45f, stepOffset = 0.3f, skinWidth = 0.08f;
        public Vector3 velocity { get; private set; }
        public bool isGrounded { get; private set; } = true;
        internal override Bounds LocalBox => new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
        // Moves straight; walls are not in the way (the stand-in has no collision solver).
        public void Move(Vector3 motion)
        {
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
        }
        public bool SimpleMove(Vector3 speed) { Move(speed * Time.deltaTime); return true; }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public float mass = 1f, drag, angularDrag = 0.05f;
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.VelocityChange: velocity += force; break;
                case ForceMode.Acceleration: velocity += force * Time.fixedDeltaTime; break;
                default: velocity += force / mass * Time.fixedDeltaTime; break;
            }
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;   // everything but Ignore Raycast
        public const int AllLayers = -1;
        public static bool queriesHitTriggers = true;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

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
            if (!box.IntersectRay(ray, out float d, out Vector3 n) || d > maxDistance) return false;
            hit = new RaycastHit { m_Collider = c, distance = d, point = ray.GetPoint(d), normal = n, triangleIndex = -1 };
            return true;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q)) if (Test(c, ray, maxDistance, out var h)) hits.Add(h);
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(new Ray(origin, direction), maxDistance, layerMask, q);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (var h in RaycastAll(ray, maxDistance, layerMask, q))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray, out _, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var d = end - start;
            if (d.sqrMagnitude < 1e-12f) { hitInfo = default; return false; }
            return Raycast(new Ray(start, d), out hitInfo, d.magnitude, layerMask, q);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, q).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, q).Length > 0;
    }
}
