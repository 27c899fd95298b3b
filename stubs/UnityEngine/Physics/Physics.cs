// Stand-in for Unity's 3D physics (not Unity itself): queries against the enabled box colliders of active
// objects, layer masks, trigger handling (UseGlobal hits triggers, the engine's default), ignored pairs.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        /// <summary>The normal of the face hit, in world space.</summary>
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        /// <summary>The body's transform when the collider has a Rigidbody, else the collider's.</summary>
        public Transform transform
        {
            get
            {
                if (collider == null) return null;
                Rigidbody body = collider.attachedRigidbody;
                return body != null ? body.transform : collider.transform;
            }
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        /// <summary>
        /// Unity exposes gravity as the settable Physics.gravity with this same default; here it is
        /// a fixed internal value that scripts cannot change.
        /// </summary>
        internal static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);
        internal static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignoredPairs.Add((collider1, collider2)); ignoredPairs.Add((collider2, collider1)); }
            else { ignoredPairs.Remove((collider1, collider2)); ignoredPairs.Remove((collider2, collider1)); }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignoredPairs.Contains((collider1, collider2));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (var hit in Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction))
                if (!found || hit.distance < hitInfo.distance) { hitInfo = hit; found = true; }
            return found;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (var hit in Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (count == results.Length) break;
                results[count++] = hit;
            }
            return count;
        }

        /// <summary>The sphere's centre as a ray against each box grown by the radius; a box the sphere starts in
        /// is hit at distance 0 with point zero and normal -direction, as the engine reports it.</summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        static IEnumerable<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            foreach (var c in UnityHost.All<Collider>(false))
                if (c.Live && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore)
                    && c.Shape is Box b && Hit(c, b, origin, direction, radius, maxDistance, out RaycastHit hit))
                    yield return hit;
        }

        internal static bool Hit(Collider c, Box b, Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 d = direction.normalized;
            // Growing the box by the radius on every face keeps square corners, so a sphere
            // passing an edge or corner inside that corner region is reported as a hit even while
            // it stays farther than radius from the box, where Unity's exact sweep misses.
            if (d == Vector3.zero || !b.Cast(origin, d, radius, maxDistance, out float t, out Vector3 n)) return false;
            if (t < 0f)
            {
                if (radius <= 0f) return false;
                hit = new RaycastHit { point = Vector3.zero, normal = -d, distance = 0f, collider = c };
                return true;
            }
            Vector3 centre = origin + d * t, point = b.Closest(centre);
            // A sphere touching an edge or a corner has its normal from the touched point to its centre.
            if (radius > 0f && (centre - point).sqrMagnitude > 1e-8f) n = (centre - point).normalized;
            hit = new RaycastHit { point = point, normal = n, distance = t, collider = c };
            return true;
        }
    }
}
