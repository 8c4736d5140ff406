// Stand-in for the engine (UnityEngine): plain physics. Rigidbody stores its state (no simulation runs),
// colliders give world bounds from their shape, and queries test those bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Position and rotation are the transform's; the rest is stored as set.
    public class Rigidbody : Component
    {
        /// <summary>
        /// Writing this moves the transform at once; Unity instead moves the body and updates the
        /// transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }

        // World-space AABB of the shape; empty while inactive.
        public Bounds bounds
        {
            get
            {
                if ((object)m_gameObject == null || !m_gameObject.activeInHierarchy) return new Bounds(Vector3.zero, Vector3.zero);
                return WorldBounds();
            }
        }

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        // The Rigidbody on this GameObject or the nearest parent that has one.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; (object)t != null; t = t.m_parent)
                {
                    Rigidbody rb = t.m_gameObject.GetComponent<Rigidbody>();
                    if ((object)rb != null) return rb;
                }
                return null;
            }
        }

        // World AABB of a local box through the transform.
        internal Bounds BoxToWorld(Vector3 center, Vector3 size)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 e = size * 0.5f;
            var b = new Bounds(m.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds WorldBounds() => BoxToWorld(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds WorldBounds() => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        internal override Bounds WorldBounds()
        {
            Vector3 axis = Vector3.zero;
            axis[Mathf.Clamp(direction, 0, 2)] = 1f;
            float half = Math.Max(0f, height * 0.5f - radius);
            Vector3 c = transform.TransformPoint(center);
            Vector3 d = transform.rotation * axis * half;
            var b = new Bounds(c + d, Vector3.one * (2f * radius));
            b.Encapsulate(new Bounds(c - d, Vector3.one * (2f * radius)));
            return b;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds WorldBounds()
        {
            if (IsNull(sharedMesh)) return new Bounds(transform.position, Vector3.zero);
            Bounds lb = sharedMesh.bounds;
            return BoxToWorld(lb.center, lb.size);
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    // Queries test the colliders of active GameObjects by their world bounds; results nearest first.
    public static class Physics
    {
        // Slab test against the collider's bounds; a ray starting inside a collider doesn't hit it.
        private static bool HitBounds(Collider c, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 d = dir.normalized;
            if (d.sqrMagnitude < 0.5f) return false;
            Bounds b = c.bounds;
            if (!b.Slab(origin, d, out float tmin, out int axis) || tmin < 0f || tmin > maxDistance || axis < 0) return false;
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            hit = new RaycastHit { m_Collider = c, point = origin + d * tmin, normal = n, distance = tmin };
            return true;
        }

        /// <summary>
        /// Tests each collider's world AABB rather than its exact shape as Unity does, and sorts
        /// the hits nearest first, where Unity gives them in no set order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Engine.Find<Collider>())
                if (HitBounds(c, origin, direction, maxDistance, out RaycastHit h)) hits.Add(h);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        /// <summary>
        /// Measures the point's distance to each collider's world AABB, not to its exact shape as
        /// Unity does, and sorts by that distance, where Unity's result has no set order.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            var l = new List<(Collider c, float d)>();
            foreach (Collider c in Engine.Find<Collider>())
            {
                float d = c.bounds.SqrDistance(position);
                if (d <= radius * radius) l.Add((c, d));
            }
            l.Sort((a, b) => a.d.CompareTo(b.d));
            return l.ConvertAll(x => x.c).ToArray();
        }
    }
}
