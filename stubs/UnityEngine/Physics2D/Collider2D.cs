// Stand-in for Unity's 2D physics (not Unity itself): 2D colliders as oriented boxes in the XY plane, read live from their transforms.
namespace UnityEngine
{
    public abstract class Collider2D : Behaviour
    {
        [field: SerializeField] public bool isTrigger { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public Bounds bounds { get { Box2 b = Box; return new Bounds(new Vector3(b.c.x, b.c.y, transform.position.z), b.Extents * 2f); } }

        /// <summary>The point itself when inside the collider, else the nearest point on it.</summary>
        public Vector2 ClosestPoint(Vector2 position) => Box.Closest(position);

        internal abstract Box2 Box { get; }

        /// <summary>Takes part in the simulation and queries: enabled, active, and its body (if any) simulated.</summary>
        internal bool Live
        {
            get
            {
                Rigidbody2D body = attachedRigidbody;
                return enabled && gameObject.activeInHierarchy && (body == null || body.simulated);
            }
        }
    }

    public class BoxCollider2D : Collider2D
    {
        [field: SerializeField] public Vector2 size { get; set; } = new Vector2(1f, 1f);

        internal override Box2 Box
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                return new Box2(transform.position, Box2.Axis(transform.eulerAngles.z),
                    new Vector2(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y)) * 0.5f);
            }
        }
    }

    /// <summary>Oriented box: center c, unit axes u and v, half extents h.</summary>
    internal readonly struct Box2
    {
        public readonly Vector2 c, u, v, h;

        public Box2(Vector2 center, Vector2 axisX, Vector2 half) { c = center; u = axisX; v = new Vector2(-axisX.y, axisX.x); h = half; }

        public static Vector2 Axis(float degrees) => new Vector2(System.MathF.Cos(degrees * Mathf.Deg2Rad), System.MathF.Sin(degrees * Mathf.Deg2Rad));
        public Vector2 Extents => new Vector2(h.x * Mathf.Abs(u.x) + h.y * Mathf.Abs(v.x), h.x * Mathf.Abs(u.y) + h.y * Mathf.Abs(v.y));
        public Box2 Grow(float r) => new Box2(c, u, h + new Vector2(r, r));
        Vector2 Local(Vector2 p) => new Vector2(Vector2.Dot(p - c, u), Vector2.Dot(p - c, v));
        float Radius(Vector2 n) => h.x * Mathf.Abs(Vector2.Dot(u, n)) + h.y * Mathf.Abs(Vector2.Dot(v, n));

        public bool Contains(Vector2 p) { Vector2 l = Local(p); return Mathf.Abs(l.x) <= h.x && Mathf.Abs(l.y) <= h.y; }

        public Vector2 Closest(Vector2 p)
        {
            if (Contains(p)) return p;
            Vector2 l = Local(p);
            return c + u * Mathf.Clamp(l.x, -h.x, h.x) + v * Mathf.Clamp(l.y, -h.y, h.y);
        }

        /// <summary>Separating-axis test: the least penetration depth (negative when apart) and its axis, pointing from b to a.</summary>
        public static float Penetration(Box2 a, Box2 b, out Vector2 normal)
        {
            float best = float.PositiveInfinity;
            normal = Vector2.up;
            foreach (Vector2 n in new[] { a.u, a.v, b.u, b.v })
            {
                float s = Vector2.Dot(a.c - b.c, n), depth = a.Radius(n) + b.Radius(n) - Mathf.Abs(s);
                if (depth < best) { best = depth; normal = s < 0f ? -n : n; }
            }
            return best;
        }

        /// <summary>Ray (unit direction d) against the box; a ray starting inside hits at 0 with the normal opposite d.</summary>
        public bool Ray(Vector2 o, Vector2 d, float max, out float t, out Vector2 normal)
        {
            t = 0f;
            normal = -d;
            if (Contains(o)) return true;
            float lo = float.NegativeInfinity, hi = float.PositiveInfinity;
            Vector2 l = Local(o);
            if (!Slab(l.x, Vector2.Dot(d, u), h.x, u, ref lo, ref hi, ref normal)
                || !Slab(l.y, Vector2.Dot(d, v), h.y, v, ref lo, ref hi, ref normal)) return false;
            t = lo;
            return lo <= hi && lo >= 0f && lo <= max;
        }

        static bool Slab(float o, float d, float h, Vector2 axis, ref float lo, ref float hi, ref Vector2 normal)
        {
            if (Mathf.Abs(d) < 1e-8f) return Mathf.Abs(o) <= h;
            float t1 = (-h - o) / d, t2 = (h - o) / d;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > lo) { lo = t1; normal = d > 0f ? -axis : axis; }
            hi = Mathf.Min(hi, t2);
            return true;
        }
    }
}
