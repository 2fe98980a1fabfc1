using System.Collections.Generic;
using UnityEngine;

namespace DefinitelyNotCheats.World
{
    /// <summary>
    /// Builds a panel textured like the wall beside a door, standing in front of that door. Returns
    /// null with a reason in why when the door, its facing, its surface or the wall texture can't
    /// be found.
    /// </summary>
    internal static class DoorCover
    {
        private const float Gap = 0.06f;
        private const float Depth = 0.12f;
        private const float ProbeOut = 1.5f;
        private const float DefaultTexelsPerMetre = 0.5f;

        internal static GameObject Cover(EntranceTeleport e, List<Renderer> hiddenNearDoor, out string why)
        {
            why = null;
            if (e == null) { why = "no door"; return null; }

            var round = StartOfRound.Instance;
            // Without a round instance, every layer is probed.
            int mask = round ? round.collidersAndRoomMaskAndDefault : ~0;

            var pos = e.transform.position;
            var facing = Vector3.zero;
            if (e.entrancePoint != null) facing = e.entrancePoint.position - pos;
            facing.y = 0f;
            // A horizontal offset under 0.2 m (squared 0.04) is too short to trust as a direction,
            // so the door's own forward is used instead.
            if (facing.sqrMagnitude < 0.04f)
            {
                facing = e.transform.forward;
                facing.y = 0f;
            }
            if (facing.sqrMagnitude < 0.0001f) { why = "no facing"; return null; }
            facing.Normalize();
            var right = Vector3.Cross(Vector3.up, facing).normalized;

            float floor = e.entrancePoint != null ? e.entrancePoint.position.y : pos.y;
            // The floor probe starts 0.6 m in front of the door and 1.5 m up, and reaches 6 m
            // down.
            if (Physics.Raycast(pos + facing * 0.6f + Vector3.up * ProbeOut, Vector3.down,
                    out var floorHit, 6f, mask, QueryTriggerInteraction.Ignore))
                floor = floorHit.point.y;

            // The probe starts 1.5 m out and 1.3 m above the floor, and looks back at the door.
            // Its hit distance is the reference that the side probes must match.
            if (!Physics.Raycast(new Vector3(pos.x, floor + 1.3f, pos.z) + facing * ProbeOut, -facing,
                    out var wallHit, 4f, mask, QueryTriggerInteraction.Ignore))
            { why = "couldn't find the door surface"; return null; }

            float surfaceDist = wallHit.distance;

            // Doors with entranceId 0 get the larger default panel.
            bool fireExit = e.entranceId == 0;
            float width = fireExit ? 3.4f : 2.1f;
            float height = fireExit ? 3.6f : 3.1f;

            // The panel grows to cover the renderers being hidden, measured along the wall, with
            // 0.3 m of margin across and 0.15 m above. Width is held to 1.2–5 m and height to 2–5
            // m.
            if (hiddenNearDoor != null && hiddenNearDoor.Count > 0)
            {
                float minR = float.MaxValue, maxR = float.MinValue, maxY = float.MinValue;
                foreach (var r in hiddenNearDoor)
                {
                    if (r == null) continue;
                    foreach (var corner in Corners(r.bounds))
                    {
                        float across = Vector3.Dot(corner - wallHit.point, right);
                        minR = Mathf.Min(minR, across);
                        maxR = Mathf.Max(maxR, across);
                        maxY = Mathf.Max(maxY, corner.y);
                    }
                }
                if (maxR > minR) width = Mathf.Clamp(Mathf.Max(width, maxR - minR + 0.3f), 1.2f, 5f);
                if (maxY > floor) height = Mathf.Clamp(Mathf.Max(height, maxY - floor + 0.15f), 2f, 5f);
            }

            Material material = null;
            Collider materialCollider = null;
            float texels = DefaultTexelsPerMetre;
            var textureSamples = new List<(Vector3, Vector2)>();
            // Six probes, three on each side, land 0.5, 1 and 1.6 m past the panel's edge at 1.5 m
            // above the floor. Each starts as far out from the surface as the door probe did.
            foreach (float side in new[] { 1f, -1f })
                foreach (float past in new[] { 0.5f, 1f, 1.6f })
                {
                    var origin = new Vector3(wallHit.point.x, floor + ProbeOut, wallHit.point.z)
                                 + facing * surfaceDist + right * side * (width / 2 + past);
                    if (!Physics.Raycast(origin, -facing, out var hit, 3f, mask, QueryTriggerInteraction.Ignore)) continue;
                    // Rejects anything more than 0.6 m nearer or farther than the door surface,
                    // such as a pillar or a wall behind.
                    if (Mathf.Abs(hit.distance - surfaceDist) > 0.6f) continue;
                    // The normal must face outward within about 45 degrees (cosine 0.7).
                    if (Vector3.Dot(hit.normal, facing) < 0.7f) continue;
                    var m = MaterialAt(hit);
                    if (m == null) continue;
                    // The first usable hit picks the material. Only hits on that same MeshCollider
                    // feed the texture scale, because Unity fills textureCoord only for mesh
                    // colliders.
                    if (material == null) { material = m; materialCollider = hit.collider; }
                    if (hit.collider == materialCollider && hit.collider is MeshCollider)
                        textureSamples.Add((hit.point, hit.textureCoord));
                }
            if (material == null) { why = "couldn't find the wall texture next to it"; return null; }

            if (textureSamples.Count >= 2)
            {
                // The scale is UV units per metre between the first and last sample. For example,
                // 2 m apart with a UV difference of 1 gives 0.5. Spans under 0.3 m and ratios of
                // 10 or more are ignored.
                float dMetres = Vector3.Distance(textureSamples[0].Item1, textureSamples[textureSamples.Count - 1].Item1);
                float dUv = (textureSamples[0].Item2 - textureSamples[textureSamples.Count - 1].Item2).magnitude;
                if (dMetres > 0.3f && dUv > 0.0001f && dUv / dMetres < 10f)
                    texels = dUv / dMetres;
            }

            var go = new GameObject("DNC_DoorCover")
            {
                layer = materialCollider != null ? materialCollider.gameObject.layer : wallHit.collider.gameObject.layer,
            };
            // The panel sits 6 cm out from the surface so it doesn't flicker against the wall.
            // LookRotation(-facing) points local +z into the wall.
            var panelOrigin = new Vector3(wallHit.point.x, floor, wallHit.point.z) + facing * Gap;
            go.transform.SetPositionAndRotation(panelOrigin, Quaternion.LookRotation(-facing, Vector3.up));

            go.AddComponent<MeshFilter>().sharedMesh = Quad(width, height, texels);
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            var box = go.AddComponent<BoxCollider>();
            // The box spans local z 0 to 0.12, from the panel's face to 6 cm behind the wall
            // surface.
            box.center = new Vector3(0f, height / 2, Gap);
            box.size = new Vector3(width, height, Depth);
            return go;
        }

        /// <summary>
        /// The mesh is made per cover and isn't freed with its GameObject, so it is destroyed here
        /// first.
        /// </summary>
        internal static void Remove(GameObject go)
        {
            if (go == null) return;
            var f = go.GetComponent<MeshFilter>();
            if (f != null && f.sharedMesh != null) Object.Destroy(f.sharedMesh);
            Object.Destroy(go);
        }

        /// <summary>
        /// The origin is the bottom centre, so the panel stands on the floor point. For example,
        /// 2.1 m at 0.5 texels per metre gives U from 0 to 1.05.
        /// </summary>
        private static Mesh Quad(float w, float h, float texels)
        {
            float hw = w / 2;
            var m = new Mesh { name = "DNC_DoorCover" };
            m.vertices = new[]
            {
                new Vector3(-hw, 0, 0), new Vector3(hw, 0, 0),
                new Vector3(hw, h, 0),  new Vector3(-hw, h, 0),
            };
            // UV scale follows the texture density measured on the wall beside the door.
            m.uv = new[]
            {
                new Vector2(0, 0), new Vector2(w * texels, 0),
                new Vector2(w * texels, h * texels), new Vector2(0, h * texels),
            };
            // Clockwise as seen from local -z, so the front face looks out into the room, matching
            // the back-facing normals.
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            m.tangents = new[] { new Vector4(1, 0, 0, -1), new Vector4(1, 0, 0, -1), new Vector4(1, 0, 0, -1), new Vector4(1, 0, 0, -1) };
            m.RecalculateBounds();
            return m;
        }

        private static Material MaterialAt(RaycastHit hit)
        {
            var col = hit.collider;
            if (col == null) return null;
            var r = col.GetComponent<Renderer>();
            // The renderer may sit on the collider, a parent or a child.
            if (r == null) r = col.GetComponentInParent<Renderer>();
            if (r == null) r = col.GetComponentInChildren<Renderer>();
            if (r == null) return null;
            var mats = r.sharedMaterials;
            if (mats == null || mats.Length == 0) return null;
            // A multi-material mesh needs a readable mesh and a real triangle index to map the hit
            // to its submesh. Otherwise the first material is used.
            if (mats.Length > 1 && col is MeshCollider mc && mc.sharedMesh != null && mc.sharedMesh.isReadable && hit.triangleIndex >= 0)
            {
                var mesh = mc.sharedMesh;
                // Counts index offsets, assuming the submeshes lie back to back from index 0.
                int first = hit.triangleIndex * 3, start = 0;
                for (int i = 0; i < mesh.subMeshCount && i < mats.Length; i++)
                {
                    int count = (int)mesh.GetIndexCount(i);
                    if (first >= start && first < start + count) return mats[i];
                    start += count;
                }
            }
            return mats[0];
        }

        private static IEnumerable<Vector3> Corners(Bounds b)
        {
            // Bit 0 picks x, bit 1 picks y and bit 2 picks z, giving all eight combinations.
            for (int i = 0; i < 8; i++)
                yield return new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z);
        }
    }
}
