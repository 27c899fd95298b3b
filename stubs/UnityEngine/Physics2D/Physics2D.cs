// Stand-in for Unity's 2D physics (not Unity itself): queries against the live box colliders, ignore rules, gravity.
// Queries hit triggers and report a ray that starts inside a collider (distance 0), as the engine does by default.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics2D
    {
        const int DefaultRaycastLayers = ~(1 << 2); // every layer but Ignore Raycast

        internal static readonly HashSet<(Collider2D, Collider2D)> ignoredPairs = new HashSet<(Collider2D, Collider2D)>();
        internal static readonly bool[,] ignoredLayers = new bool[32, 32];

        public static Vector2 gravity { get; } = new Vector2(0f, -9.81f);

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore)
        {
            if (ignore) { ignoredPairs.Add((collider1, collider2)); ignoredPairs.Add((collider2, collider1)); }
            else { ignoredPairs.Remove((collider1, collider2)); ignoredPairs.Remove((collider2, collider1)); }
        }

        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2) => ignoredPairs.Contains((collider1, collider2));

        /// <summary>Sets the layer collision matrix (all layers collide by default).</summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore) => ignoredLayers[layer1, layer2] = ignoredLayers[layer2, layer1] = ignore;

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignoredLayers[layer1, layer2];

        /// <summary>Nothing to do: the stand-in reads transforms live.</summary>
        public static void SyncTransforms() { }

        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle)
        {
            Box2 box = new Box2(point, Box2.Axis(angle), new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y)) * 0.5f);
            return Colliders(DefaultRaycastLayers).Where(c => Box2.Penetration(c.Box, box, out _) > 0f).ToArray();
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance)
            => Cast(origin, 0f, direction, distance, DefaultRaycastLayers).FirstOrDefault();

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance, int layerMask)
            => Cast(origin, 0f, direction, distance, layerMask);

        /// <summary>The circle is swept as a ray against each box grown by the radius.</summary>
        public static RaycastHit2D[] CircleCastAll(Vector2 origin, float radius, Vector2 direction, float distance, int layerMask)
            => Cast(origin, radius, direction, distance, layerMask);

        /// <summary>The 3D ray against each collider's box in the plane z = the collider's z.</summary>
        public static RaycastHit2D[] GetRayIntersectionAll(Ray ray, float distance, int layerMask)
        {
            var hits = new List<RaycastHit2D>();
            Vector3 d = ray.direction;
            if (Mathf.Abs(d.z) < 1e-6f) return hits.ToArray();
            foreach (Collider2D c in Colliders(layerMask))
            {
                float t = (c.transform.position.z - ray.origin.z) / d.z;
                Vector3 p = ray.origin + d * t;
                if (t >= 0f && t <= distance && c.Box.Contains(p))
                    hits.Add(new RaycastHit2D { collider = c, point = p, distance = t });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        static IEnumerable<Collider2D> Colliders(int layerMask)
            => UnityHost.All<Collider2D>(false).Where(c => c.Live && (layerMask & (1 << c.gameObject.layer)) != 0).ToList();

        static RaycastHit2D[] Cast(Vector2 origin, float radius, Vector2 direction, float distance, int layerMask)
        {
            Vector2 d = direction.normalized;
            var hits = new List<RaycastHit2D>();
            foreach (Collider2D c in Colliders(layerMask))
            {
                Box2 box = c.Box;
                if (box.Grow(radius).Ray(origin, d, distance, out float t, out Vector2 normal))
                    hits.Add(new RaycastHit2D { collider = c, point = box.Closest(origin + d * t), normal = normal, distance = t });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; internal set; }
    }
}
