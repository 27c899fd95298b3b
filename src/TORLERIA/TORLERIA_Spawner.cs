/*
 * Instantiates a prefab at a spawn point, or at this object when none is set, with a cooldown
 * between spawns, then sets the new copy moving along a chosen direction. Spawn works in a fixed
 * order: it checks the cooldown, picks the origin, resolves the direction, builds the rotation
 * from that direction, instantiates the prefab, and then passes the instance to physics setup and
 * lifetime setup. nextSpawnTime is the only state kept between calls. SpawnWithoutReturn is a void
 * wrapper around Spawn.
 */
using UnityEngine;

namespace TORLERIA
{
    public class TORLERIA_Spawner : MonoBehaviour
    {
        [Header("Spawn")]
        [SerializeField] private GameObject prefab;
        [SerializeField] private Transform spawnPoint;
        [SerializeField] private bool parentToSpawnPoint;

        [Header("Direction")]
        [SerializeField] private TORLERIA_SpawnDirectionMode directionMode;
        [SerializeField] private Vector3 worldDirection = Vector3.forward;
        [SerializeField] private Vector3 localDirection = Vector3.forward;
        [SerializeField] private bool alignRotationToDirection = true;

        [Header("Movement")]
        [SerializeField] private float speed;
        [SerializeField] private bool useGravity;
        [SerializeField] private bool applyMovement = true;

        [Header("Timing")]
        [SerializeField] private float cooldown = 0.25f;
        [SerializeField] private bool destroyAfterLifetime = true;
        [SerializeField] private float lifetime = 4f;

        /// <summary>
        /// Earliest Time.time at which Spawn will create another instance. It starts at 0, so the
        /// first call is never held back by the cooldown.
        /// </summary>
        private float nextSpawnTime;

        public GameObject Spawn()
        {
            // Returns null both when no prefab is set and while the cooldown is running, so
            // callers of Spawn must check the result for null.
            if (prefab == null || Time.time < nextSpawnTime)
                return null;

            // The cooldown is stamped before instantiation. A negative cooldown counts as zero.
            // For example, cooldown 0.25 at time 10.0 blocks further spawns until 10.25.
            nextSpawnTime = Time.time + Mathf.Max(0f, cooldown);

            Transform origin = spawnPoint != null ? spawnPoint : transform;
            Vector3 direction = ResolveDirection(origin);
            Quaternion rotation = ResolveRotation(origin, direction);
            // With a null parent the instance is created at the scene root and does not follow the
            // origin after it spawns.
            Transform parent = parentToSpawnPoint ? origin : null;

            GameObject instance = Instantiate(prefab, origin.position, rotation, parent);
            ConfigurePhysics(instance, direction);
            ConfigureLifetime(instance);
            return instance;
        }

        public void SpawnWithoutReturn()
        {
            Spawn();
        }

        private Vector3 ResolveDirection(Transform origin)
        {
            Vector3 result;
            switch (directionMode)
            {
                case TORLERIA_SpawnDirectionMode.OwnerForward:
                    // Uses this component's own transform and not origin, so it differs from the
                    // default case only when spawnPoint is a separate object.
                    result = transform.forward;
                    break;
                case TORLERIA_SpawnDirectionMode.WorldDirection:
                    result = worldDirection;
                    break;
                case TORLERIA_SpawnDirectionMode.LocalDirection:
                    result = origin.TransformDirection(localDirection);
                    break;
                default:
                    result = origin.forward;
                    break;
            }

            // A vector whose squared length is 0.0001 or less (length 0.01 or less) falls back to
            // origin.forward. For example, worldDirection (0,0,0) gives origin.forward, and every
            // other vector is returned at unit length.
            return result.sqrMagnitude > 0.0001f ? result.normalized : origin.forward;
        }

        private Quaternion ResolveRotation(Transform origin, Vector3 direction)
        {
            return alignRotationToDirection && direction.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(direction.normalized, origin.up)
                : origin.rotation;
        }

        private void ConfigurePhysics(GameObject instance, Vector3 direction)
        {
            if (instance == null)
                return;

            if (instance.TryGetComponent(out Rigidbody2D body2D))
            {
                // With useGravity off, gravityScale is set to zero. With it on, the prefab's own
                // gravityScale is kept rather than forced to 1.
                body2D.gravityScale = useGravity ? body2D.gravityScale : 0f;
                if (applyMovement && speed > 0f)
                    body2D.linearVelocity = new Vector2(direction.x, direction.y).normalized * speed;
                // Returning here gives a Rigidbody2D priority, so the 3D branch and the mover
                // fallback are skipped for that instance.
                return;
            }

            if (instance.TryGetComponent(out Rigidbody body3D))
            {
                body3D.useGravity = useGravity;
                if (applyMovement && speed > 0f)
                    body3D.linearVelocity = direction.normalized * speed;
                return;
            }

            // Objects with neither rigidbody type move only through TORLERIA_SpawnedMover. An existing
            // mover on the prefab is reused instead of adding a second one.
            if (!applyMovement || speed <= 0f)
                return;

            TORLERIA_SpawnedMover mover = instance.GetComponent<TORLERIA_SpawnedMover>();
            if (mover == null)
                mover = instance.AddComponent<TORLERIA_SpawnedMover>();
            mover.Initialize(direction, speed);
        }

        private void ConfigureLifetime(GameObject instance)
        {
            // Lifetime is applied only when it is enabled and positive. A lifetime of 0 or less
            // leaves the instance alive indefinitely.
            if (instance == null || !destroyAfterLifetime || lifetime <= 0f)
                return;

            Destroy(instance, lifetime);
        }
    }
}
