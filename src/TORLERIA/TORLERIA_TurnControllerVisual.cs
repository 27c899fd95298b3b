/*
 * Sits on the avatar's visual child and turns it about the controller's up, at turnSpeed degrees
 * per second, toward the controller's movement velocity, the camera direction (the facing target's
 * forward when one is set) or the facing target itself, depending on the facing mode. A direction
 * too small to read, such as standing still, keeps the current facing.
 */
using UnityEngine;

namespace TORLERIA
{
    public class TORLERIA_TurnControllerVisual : MonoBehaviour
    {
        [SerializeField] private TORLERIA_ControllerBase controller;
        [SerializeField] private TORLERIA_ThirdPersonCameraController cameraController;
        [SerializeField] private Transform facingTarget;
        [SerializeField] private TORLERIA_VisualFacingMode facingMode = TORLERIA_VisualFacingMode.MovementVelocity;
        [Tooltip("Turn speed in degrees per second.")]
        [SerializeField, Min(0f)] private float turnSpeed = 720f;

        private Transform tr;

        private void Awake()
        {
            tr = transform;

            if (controller == null)
            {
                controller = GetComponentInParent<TORLERIA_ControllerBase>();
            }
        }

        private void LateUpdate()
        {
            if (controller == null)
            {
                return;
            }

            Vector3 up = controller.transform.up;
            Vector3 direction = Vector3.ProjectOnPlane(GetFacingDirection(), up);

            if (direction.sqrMagnitude < 0.0001f)
            {
                return;
            }

            Quaternion targetRotation = Quaternion.LookRotation(direction, up);
            tr.rotation = Quaternion.RotateTowards(tr.rotation, targetRotation, turnSpeed * Time.deltaTime);
        }

        private Vector3 GetFacingDirection()
        {
            switch (facingMode)
            {
                case TORLERIA_VisualFacingMode.CameraDirection:
                    if (facingTarget != null)
                    {
                        return facingTarget.forward;
                    }
                    return cameraController != null ? cameraController.GetFacingDirection() : Vector3.zero;
                case TORLERIA_VisualFacingMode.TargetTransform:
                    return facingTarget != null ? facingTarget.position - tr.position : Vector3.zero;
                default:
                    return controller.GetMovementVelocity();
            }
        }

        public void SetController(TORLERIA_ControllerBase newController)
        {
            controller = newController;
        }

        public void SetCameraController(TORLERIA_ThirdPersonCameraController newCameraController)
        {
            cameraController = newCameraController;
        }

        public void SetFacingTarget(Transform newFacingTarget)
        {
            facingTarget = newFacingTarget;
        }

        public void SetFacingMode(TORLERIA_VisualFacingMode newFacingMode)
        {
            facingMode = newFacingMode;
        }
    }
}
