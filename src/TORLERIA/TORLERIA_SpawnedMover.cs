/*
 * Moves its object in a straight line at a fixed speed that Initialize sets once, applied each
 * frame scaled by Time.deltaTime.
 */
using UnityEngine;

namespace TORLERIA
{
    public class TORLERIA_SpawnedMover : MonoBehaviour
    {
        private Vector3 velocity;
        private bool hasVelocity;

        public void Initialize(Vector3 direction, float speed)
        {
            // Example: direction (0, 0, 2) with speed 5 gives a velocity of (0, 0, 5) units per
            // second. A speed of zero or less, or a near-zero direction, leaves the object still.
            if (speed <= 0f || direction.sqrMagnitude <= 0.0001f)
            {
                hasVelocity = false;
                velocity = Vector3.zero;
                return;
            }

            velocity = direction.normalized * speed;
            hasVelocity = true;
        }

        private void Update()
        {
            if (!hasVelocity)
                return;

            transform.position += velocity * Time.deltaTime;
        }
    }
}
