/*
 * Stores the pose a player returns to and moves the player there on Respawn. The pose comes from
 * the player's own transform, captured at Start or on demand, or from SetRespawnTransform. Respawn
 * clears Rigidbody and Rigidbody2D velocities before the move. It also briefly disables an enabled
 * CharacterController, since an enabled controller can override a direct transform change.
 */
using UnityEngine;

namespace TORLERIA
{
    public class TORLERIA_RespawnAnchor : MonoBehaviour
    {
        private Vector3 respawnPosition;
        private Quaternion respawnRotation;
        /// <summary>
        /// False until a pose is captured or set; nothing here sets it back to false.
        /// </summary>
        private bool hasRespawnTransform;

        /// <summary>
        /// Start captures the current pose unless a pose was already set, so a checkpoint set in
        /// the same frame the component was added is kept.
        /// </summary>
        private void Start()
        {
            if (!hasRespawnTransform)
            {
                CaptureStartTransform();
            }
        }

        public void CaptureStartTransform()
        {
            respawnPosition = transform.position;
            respawnRotation = transform.rotation;
            hasRespawnTransform = true;
        }

        public void SetRespawnTransform(Vector3 position, Quaternion rotation)
        {
            respawnPosition = position;
            respawnRotation = rotation;
            hasRespawnTransform = true;
        }

        /// <summary>
        /// Outputs the stored fields even when no pose exists, as default values then, so callers
        /// must check the return value.
        /// </summary>
        public bool TryGetRespawnTransform(out Vector3 position, out Quaternion rotation)
        {
            position = respawnPosition;
            rotation = respawnRotation;
            return hasRespawnTransform;
        }

        public void Respawn()
        {
            // With no pose yet, the current one is captured first, so the call moves the player
            // nowhere but still clears velocity.
            if (!hasRespawnTransform)
            {
                CaptureStartTransform();
            }

            ResetPhysicsVelocity();
            SetTransformSafely(respawnPosition, respawnRotation);
        }

        private void ResetPhysicsVelocity()
        {
            // Both 3D and 2D bodies are handled, because the triggers accept either physics
            // system.
            Rigidbody rigidBody = GetComponent<Rigidbody>();
            if (rigidBody != null)
            {
                rigidBody.linearVelocity = Vector3.zero;
                rigidBody.angularVelocity = Vector3.zero;
            }

            Rigidbody2D rigidBody2D = GetComponent<Rigidbody2D>();
            if (rigidBody2D != null)
            {
                rigidBody2D.linearVelocity = Vector2.zero;
                rigidBody2D.angularVelocity = 0f;
            }
        }

        private void SetTransformSafely(Vector3 targetPosition, Quaternion targetRotation)
        {
            CharacterController characterController = GetComponent<CharacterController>();
            // The controller is re-enabled only if this method disabled it, so a controller that
            // was off stays off.
            bool shouldDisableController = characterController != null && characterController.enabled;

            if (shouldDisableController)
            {
                characterController.enabled = false;
            }

            transform.SetPositionAndRotation(targetPosition, targetRotation);

            if (shouldDisableController)
            {
                characterController.enabled = true;
            }
        }
    }
}
