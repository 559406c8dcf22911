// Stand-in for the engine's physics, without simulation: a collider is a box in the world (box: its
// center and size; capsule: its box; mesh: its mesh's bounds) through its transform. Raycasts,
// capsule and box checks test those boxes; Rigidbody and joints keep their values and nothing moves
// by itself.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ConfigurableJointMotion { Locked, Limited, Free }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public class Collision
    {
        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public Collision(Collider collider, Vector3 relativeVelocity) { this.collider = collider; this.relativeVelocity = relativeVelocity; }
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();
        public bool isTrigger;
        public bool enabled = true;
        internal override void Added() => s_all.Add(this);
        internal override void Removed() => s_all.Remove(this);

        internal abstract Bounds LocalBox { get; }

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBox;
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!Physics.Hits(bounds, ray.origin, ray.direction, maxDistance, out float t, out Vector3 n)) return false;
            hit = new RaycastHit { collider = this, point = ray.origin + ray.direction * t, normal = n, distance = t };
            return true;
        }

        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
        internal bool Live => !m_destroyed && enabled && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
        internal override Bounds LocalBox
        {
            get
            {
                float d = radius * 2, h = Math.Max(height, d);
                return new Bounds(center, new Vector3(direction == 0 ? h : d, direction == 1 ? h : d, direction == 2 ? h : d));
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 linearVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public struct SoftJointLimit { public float limit; }
    public struct SoftJointLimitSpring { public float spring, damper; }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor, connectedAnchor;
        public bool autoConfigureConnectedAnchor = true;
        public float breakForce = float.PositiveInfinity;
        /// <summary>
        /// currentForce is always zero in this stub because nothing is simulated; in Unity it
        /// reports the force the joint applies.
        /// </summary>
        public Vector3 currentForce => Vector3.zero;
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion, yMotion, zMotion;
        public SoftJointLimit linearLimit;
        public SoftJointLimitSpring linearLimitSpring;
    }

    public static class Physics
    {
        static readonly HashSet<(int, int)> s_ignored = new HashSet<(int, int)>();

        static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) s_ignored.Add(Pair(a, b)); else s_ignored.Remove(Pair(a, b));
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => s_ignored.Contains(Pair(a, b));

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Collider.s_all.ToArray())
                if (c.Live && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        // The slab test: where a ray from outside enters the box, and through which face.
        internal static bool Hits(Bounds b, Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            t = 0; normal = Vector3.zero;
            if (b.Contains(o)) return false;
            float near = float.MinValue, far = float.MaxValue;
            int axis = 0;
            float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-9f)
                {
                    if (oo[i] < lo[i] || oo[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - oo[i]) / dd[i], t2 = (hi[i] - oo[i]) / dd[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                if (t2 < far) far = t2;
            }
            if (near > far || near < 0 || near > max) return false;
            t = near;
            float s = dd[axis] > 0 ? -1 : 1;
            normal = axis == 0 ? new Vector3(s, 0, 0) : axis == 1 ? new Vector3(0, s, 0) : new Vector3(0, 0, s);
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            var ray = new Ray(origin, direction);
            foreach (Collider c in Candidates(layerMask, q))
                if (c.Raycast(ray, out RaycastHit h, maxDistance)) hits.Add(h);
            // Hits are sorted nearest first here, unlike Unity's RaycastAll, which returns them in
            // no defined order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, q);
            hit = all.Length > 0 ? all[0] : default;
            return all.Length > 0;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, Vector3.zero);
            // The rotated box is widened to the axis-aligned box around its eight corners, so
            // colliders near those corners are found that Unity's exact oriented test would not
            // return.
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * Vector3.Scale(halfExtents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            var l = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q)) if (c.bounds.Intersects(box)) l.Add(c);
            return l.ToArray();
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(start, Vector3.zero);
            box.Encapsulate(end);
            // The capsule is likewise widened to a box around both end points grown by the radius
            // on every side, which covers more than the capsule Unity tests.
            box.size += Vector3.one * radius * 2;
            foreach (Collider c in Candidates(layerMask, q)) if (c.bounds.Intersects(box)) return true;
            return false;
        }
    }
}
