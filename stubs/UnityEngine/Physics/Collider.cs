// Stand-in for Unity's 3D physics (not Unity itself): colliders. A BoxCollider is an oriented box read live
// from its transform; a CharacterController only has what the scripts use (enabled) and no shape.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => Live && Shape is Box b ? b.Bounds : new Bounds(transform.position, Vector3.zero);

        /// <summary>This collider alone, whatever its layer or trigger flag; a ray starting inside misses.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return Live && Shape is Box b && Physics.Hit(this, b, ray.origin, ray.direction, 0f, maxDistance, out hitInfo);
        }

        internal virtual Box? Shape => null;
        internal bool Live => !destroyed && enabled && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;

        internal override Box? Shape
        {
            get
            {
                Transform t = transform;
                Quaternion r = t.rotation;
                Vector3 s = Vector3.Scale(t.lossyScale, size) * 0.5f;
                return new Box
                {
                    c = t.TransformPoint(center),
                    u = new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward },
                    e = new[] { Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z) },
                };
            }
        }
    }

    public class CharacterController : Collider { }

    /// <summary>An oriented box: centre, unit axes, half extents along them.</summary>
    internal struct Box
    {
        internal Vector3 c;
        internal Vector3[] u;
        internal float[] e;

        internal float Radius(Vector3 n) =>
            e[0] * Math.Abs(Vector3.Dot(u[0], n)) + e[1] * Math.Abs(Vector3.Dot(u[1], n)) + e[2] * Math.Abs(Vector3.Dot(u[2], n));

        internal Bounds Bounds => new Bounds(c, new Vector3(Radius(Vector3.right), Radius(Vector3.up), Radius(Vector3.forward)) * 2f);

        internal bool Contains(Vector3 p, float tolerance)
        {
            for (int i = 0; i < 3; i++) if (Math.Abs(Vector3.Dot(p - c, u[i])) > e[i] + tolerance) return false;
            return true;
        }

        internal Vector3 Closest(Vector3 p)
        {
            Vector3 q = c;
            for (int i = 0; i < 3; i++) q += u[i] * Mathf.Clamp(Vector3.Dot(p - c, u[i]), -e[i], e[i]);
            return q;
        }

        internal IEnumerable<Vector3> Corners()
        {
            for (int i = 0; i < 8; i++)
                yield return c + u[0] * ((i & 1) != 0 ? e[0] : -e[0]) + u[1] * ((i & 2) != 0 ? e[1] : -e[1]) + u[2] * ((i & 4) != 0 ? e[2] : -e[2]);
        }

        /// <summary>Ray (unit d) against the box grown by r: entry distance t (negative when o is inside) and the entered face's normal.</summary>
        internal bool Cast(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 n)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            t = 0f; n = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float lo = Vector3.Dot(o - c, u[i]), ld = Vector3.Dot(d, u[i]), ext = e[i] + r;
                if (Math.Abs(ld) < 1e-9f) { if (Math.Abs(lo) > ext) return false; continue; }
                float t1 = (-ext - lo) / ld, t2 = (ext - lo) / ld;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; n = ld > 0f ? -u[i] : u[i]; }
                tmax = Math.Min(tmax, t2);
            }
            if (tmin > tmax || tmax < 0f || tmin > max) return false;
            t = tmin;
            return true;
        }

        /// <summary>Separating axis test (15 axes). False when apart by more than tolerance; else depth of the least
        /// penetration (negative while only within tolerance) and its axis n, pointing from b toward a.</summary>
        internal static bool Overlap(Box a, Box b, float tolerance, out Vector3 n, out float depth)
        {
            n = Vector3.up; depth = float.MaxValue;
            float best = float.MaxValue;
            Vector3 d = a.c - b.c;
            for (int k = 0; k < 15; k++)
            {
                Vector3 axis = k < 3 ? a.u[k] : k < 6 ? b.u[k - 3] : Vector3.Cross(a.u[(k - 6) / 3], b.u[(k - 6) % 3]);
                float m = axis.magnitude;
                if (m < 1e-4f) continue;
                axis /= m;
                float dl = Vector3.Dot(d, axis), o = a.Radius(axis) + b.Radius(axis) - Math.Abs(dl);
                if (o < -tolerance) return false;
                float score = k < 6 ? o : o + 1e-3f; // face axes win ties over edge axes
                if (score < best) { best = score; depth = o; n = dl < 0f ? -axis : axis; }
            }
            return true;
        }
    }
}
