/*
 * Stand-in for the engine's physics queries: colliders with world bounds and closest points, a box
 * collider (oriented by its object's heading) and a flat terrain collider, and Physics.Raycast /
 * RaycastAll, which cast against every live, enabled collider on a layer of the mask, skipping
 * triggers when told to.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public bool Contains(Vector3 p) =>
            Mathf.Abs(p.x - center.x) <= extents.x && Mathf.Abs(p.y - center.y) <= extents.y && Mathf.Abs(p.z - center.z) <= extents.z;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        public abstract Bounds bounds { get; }
        public abstract Vector3 ClosestPoint(Vector3 position);
        /// <summary>Distance along a unit direction to where the ray enters the collider, if it does within max.</summary>
        internal abstract bool Cast(Vector3 origin, Vector3 direction, float max, out float distance);
    }

    /// <summary>A box of the given size around a centre in its object's frame (heading, right, up).</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1, 1, 1);

        Vector3 WorldCenter => transform.position + Local(center);
        /// <summary>
        /// The box turns only with its object's heading and keeps world up, and its size ignores
        /// the transform's scale. Unity's BoxCollider follows the object's full rotation and lossy
        /// scale.
        /// </summary>
        Vector3 Local(Vector3 v) => transform.right * v.x + new Vector3(0, v.y, 0) + transform.forward * v.z;
        Vector3 Inverse(Vector3 w) => new Vector3(Vector3.Dot(w, transform.right), w.y, Vector3.Dot(w, transform.forward));

        public override Bounds bounds
        {
            get
            {
                Vector3 r = transform.right, f = transform.forward;
                var span = new Vector3(Mathf.Abs(r.x) * size.x + Mathf.Abs(f.x) * size.z, size.y,
                                          Mathf.Abs(r.z) * size.x + Mathf.Abs(f.z) * size.z);
                return new Bounds(WorldCenter, span);
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 q = Inverse(position - WorldCenter), h = size * 0.5f;
            return WorldCenter + Local(new Vector3(Mathf.Clamp(q.x, -h.x, h.x), Mathf.Clamp(q.y, -h.y, h.y), Mathf.Clamp(q.z, -h.z, h.z)));
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float max, out float distance)
        {
            Vector3 o = Inverse(origin - WorldCenter), d = Inverse(direction), h = size * 0.5f;
            float near = 0f, far = max;
            distance = 0f;
            // Slab test on the three local axes.
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                float da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float ha = axis == 0 ? h.x : axis == 1 ? h.y : h.z;
                if (Mathf.Abs(da) < 1e-8f)
                {
                    if (Mathf.Abs(oa) > ha) return false;
                    continue;
                }
                float t1 = (-ha - oa) / da, t2 = (ha - oa) / da;
                near = Mathf.Max(near, Mathf.Min(t1, t2));
                far = Mathf.Min(far, Mathf.Max(t1, t2));
                if (near > far) return false;
            }
            // In this stub, a ray that starts inside the box hits at distance 0. Unity's raycasts
            // do not detect a collider when the ray's origin lies inside it.
            distance = near;
            return true;
        }
    }

    /// <summary>A flat terrain: its surface lies at its object's height over size.x by size.z from its position.</summary>
    public sealed class TerrainCollider : Collider
    {
        public Vector3 size;

        public override Bounds bounds
        {
            get
            {
                var p = transform.position;
                return new Bounds(new Vector3(p.x + size.x * 0.5f, p.y, p.z + size.z * 0.5f), new Vector3(size.x, 0f, size.z));
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var p = transform.position;
            return new Vector3(Mathf.Clamp(position.x, p.x, p.x + size.x), p.y, Mathf.Clamp(position.z, p.z, p.z + size.z));
        }

        internal override bool Cast(Vector3 origin, Vector3 direction, float max, out float distance)
        {
            var p = transform.position;
            // The surface here is a flat plane at the object's height, unlike Unity's
            // TerrainCollider, which follows the terrain's heightmap.
            distance = Mathf.Abs(direction.y) < 1e-8f ? -1f : (p.y - origin.y) / direction.y;
            if (distance < 0f || distance > max) return false;
            var at = origin + direction * distance;
            return at.x >= p.x && at.x <= p.x + size.x && at.z >= p.z && at.z <= p.z + size.z;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
                                   int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            foreach (var hit in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || hit.distance < hitInfo.distance) { hitInfo = hit; any = true; }
            return any;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance,
                                              int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var col in Object.FindObjectsOfType<Collider>())
            {
                if (!col.enabled || (layerMask & (1 << col.gameObject.layer)) == 0
                    || col.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                    continue;
                if (col.Cast(origin, dir, maxDistance, out float distance))
                    hits.Add(new RaycastHit { point = origin + dir * distance, distance = distance, collider = col });
            }
            return hits.ToArray();
        }
    }
}
