/*
 * Keeps an object's up axis opposite a configurable gravity direction. UpdateGravityOrientation
 * turns the transform part of the way on each call, scaled by fixedDeltaTime.
 * AlignImmediatelyToGravity snaps at once, through the Rigidbody when one is attached. The
 * direction is normalized on read and on set, and falls back to straight down when it is near zero
 * length.
 */
using UnityEngine;

namespace TORLERIA
{
    public class TORLERIA_GravityController : MonoBehaviour
    {
        [SerializeField] private bool alignToGravity = true;
        [SerializeField] private float alignmentSpeed = 12f;
        [SerializeField] private Vector3 gravityDirection = Vector3.down;

        /// <summary>
        /// Set in Awake and Reset, and filled in by the methods that use it when it is still null.
        /// </summary>
        private Transform tr;

        public Vector3 UpDirection => tr != null ? tr.up : Vector3.up;
        public Vector3 GravityDirection => GetGravityDirection();

        private void Awake()
        {
            tr = transform;
        }

        private void Reset()
        {
            tr = transform;
        }

        public void UpdateGravityOrientation(TORLERIA_Mover mover)
        {
            if (!alignToGravity) return;
            if (tr == null) tr = transform;

            Vector3 desiredUp = -GetGravityDirection();
            // The squared threshold of 0.0001 treats any vector shorter than 0.01 as zero.
            if (desiredUp.sqrMagnitude <= 0.0001f) return;

            // FromToRotation turns the current up onto the desired up along the shortest arc.
            // Applying it on top of the current rotation keeps the heading around the new up.
            Quaternion targetRotation = Quaternion.FromToRotation(tr.up, desiredUp.normalized) * tr.rotation;
            // The Slerp factor is speed times fixed step. With 12 and 0.02 s, each call covers 24%
            // of the remaining angle. A speed of 0 or less snaps at once.
            tr.rotation = alignmentSpeed <= 0f ? targetRotation : Quaternion.Slerp(tr.rotation, targetRotation, alignmentSpeed * Time.fixedDeltaTime);
        }

        public void AlignImmediatelyToGravity(Vector3 preferredForward)
        {
            if (tr == null) tr = transform;

            Vector3 upDirection = -GetGravityDirection();
            if (upDirection.sqrMagnitude <= 0.0001f) upDirection = Vector3.up;
            upDirection.Normalize();

            // Forward is tried in order: the preferred forward flattened onto the ground plane,
            // then the current forward, then world forward, or world right when up is nearly
            // parallel to world forward. Each fallback is used only when the previous projection
            // collapses to zero length.
            Vector3 forwardDirection = Vector3.ProjectOnPlane(preferredForward, upDirection).normalized;
            if (forwardDirection.sqrMagnitude <= 0.0001f)
            {
                forwardDirection = Vector3.ProjectOnPlane(tr.forward, upDirection).normalized;
            }
            if (forwardDirection.sqrMagnitude <= 0.0001f)
            {
                forwardDirection = Vector3.ProjectOnPlane(Mathf.Abs(Vector3.Dot(upDirection, Vector3.forward)) < 0.99f ? Vector3.forward : Vector3.right, upDirection).normalized;
            }

            Quaternion targetRotation = Quaternion.LookRotation(forwardDirection, upDirection);
            // With a Rigidbody, its rotation is set instead of the transform's, so the physics
            // body takes the new orientation directly.
            Rigidbody rb = GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.rotation = targetRotation;
            }
            else
            {
                tr.rotation = targetRotation;
            }
        }

        public Vector3 GetGravityDirection()
        {
            return gravityDirection.sqrMagnitude > 0.0001f ? gravityDirection.normalized : Vector3.down;
        }

        public void SetRuntimeGravityDirection(Vector3 newGravityDirection)
        {
            gravityDirection = newGravityDirection.sqrMagnitude > 0.0001f ? newGravityDirection.normalized : Vector3.down;
        }

        public void SetAlignToGravity(bool shouldAlign)
        {
            alignToGravity = shouldAlign;
        }

        public void SetAlignmentSpeed(float newAlignmentSpeed)
        {
            // Negative values are clamped to 0, which makes UpdateGravityOrientation snap instead
            // of slerping.
            alignmentSpeed = Mathf.Max(0f, newAlignmentSpeed);
        }
    }
}
