/*
 * Drives a first-person look rig. Each LateUpdate, while local control is allowed, it reads a 2D
 * look input and turns it into yaw and pitch on two pivot transforms, and a Cinemachine camera is
 * parented under the pitch pivot and follows it. Setup finds a parent movement controller, fills
 * in any unassigned pivots and camera, and seeds pitch from the rig. The controller's mode picks
 * the behaviour: no look in ZeroG or when Look is disabled, bounded yaw and pitch in Ladder and
 * SpiderG, and free yaw with clamped pitch otherwise.
 */
using Unity.Cinemachine;
using UnityEngine;

namespace TORLERIA
{
    public class TORLERIA_FPVCameraController : TORLERIA_CameraControllerBase
    {
        [Header("Look")]
        [SerializeField] private string lookActionName = "Look";
        /// <summary>
        /// Look input is multiplied per axis, so an x input of 20 gives 2 degrees of yaw in that
        /// frame.
        /// </summary>
        [SerializeField] private Vector2 lookSensitivity = new Vector2(0.1f, 0.1f);
        [SerializeField] private float minPitch = -85f;
        [SerializeField] private float maxPitch = 85f;
        [SerializeField] private bool invertY = false;

        [Header("Rig")]
        [SerializeField] private Transform yawPivot;
        [SerializeField] private Transform pitchPivot;
        [SerializeField] private CinemachineCamera cinemachineCamera;

        private float pitch;
        /// <summary>
        /// Yaw offset is used only in Ladder and SpiderG modes. In other modes yaw goes onto
        /// yawPivot and this value is left unchanged.
        /// </summary>
        private float constrainedYaw;
        private TORLERIA_FPVController fpvController;

        /// <summary>
        /// Falls back from the pitch pivot to the yaw pivot to tr, so callers get a transform even
        /// before the rig is resolved.
        /// </summary>
        public Transform PlanarMovementReference =>
            pitchPivot != null ? pitchPivot : (yawPivot != null ? yawPivot : tr);
        public Transform CameraPivot => pitchPivot;

        /// <summary>
        /// yawPivot keeps its rotation, and the next UpdateLook starts from level pitch.
        /// </summary>
        public void ResetLookRotation()
        {
            pitch = 0f;
            constrainedYaw = 0f;

            // Reset the camera's current rotation as well so the player looks straight ahead instantly
            if (pitchPivot != null) pitchPivot.localRotation = Quaternion.identity;
        }

        protected override void Setup()
        {
            fpvController = GetComponentInParent<TORLERIA_FPVController>();
            EnsureRig();
            SyncAnglesFromRig();
        }

        private void LateUpdate()
        {
            if (!CanProcessLocalControl)
                return;

            UpdateLook();
        }

        private void OnValidate()
        {
            // Only objects in a valid scene get their rig wired and the camera reparented.
            if (!gameObject.scene.IsValid())
                return;

            if (tr == null)
                tr = transform;

            EnsureRig();
            ApplyCameraBinding();
        }

        private void EnsureRig()
        {
            // By default the parent turns for yaw and this transform pitches. With no parent, both
            // pivots are this transform.
            if (yawPivot == null)
                yawPivot = tr.parent != null ? tr.parent : tr;

            if (pitchPivot == null)
                pitchPivot = tr;

            if (cinemachineCamera == null)
                cinemachineCamera = GetComponentInChildren<CinemachineCamera>(true);

            if (cinemachineCamera == null)
                return;

            Transform cameraTransform = cinemachineCamera.transform;
            // Reparenting without keeping world position, then zeroing the local pose, places the
            // camera exactly on the pitch pivot.
            if (cameraTransform.parent != pitchPivot)
                cameraTransform.SetParent(pitchPivot, false);

            cameraTransform.localPosition = Vector3.zero;
            cameraTransform.localRotation = Quaternion.identity;
            ApplyCameraBinding();
        }

        private void ApplyCameraBinding()
        {
            if (cinemachineCamera == null || pitchPivot == null)
                return;

            cinemachineCamera.Follow = pitchPivot;
            cinemachineCamera.LookAt = pitchPivot;
        }

        private void SyncAnglesFromRig()
        {
            if (pitchPivot != null)
            {
                // localEulerAngles reports 0 to 360, so 350 becomes -10 to fit the signed ranges
                // used by the clamps.
                pitch = pitchPivot.localEulerAngles.x;
                if (pitch > 180f)
                    pitch -= 360f;
            }
        }

        private void UpdateLook()
        {
            if (inputReader == null || yawPivot == null || pitchPivot == null) return;

            if (fpvController != null)
            {
                if (fpvController.CurrentMovementMode == TORLERIA_MovementMode.ZeroG)
                    return;

                if (!fpvController.IsMovementActionEnabled(TORLERIA_MovementAction.Look))
                    return;
            }

            var lookAction = inputReader.FindAction(lookActionName);
            if (lookAction == null) return;

            var look = lookAction.ReadValue<Vector2>();
            float yawDelta = look.x * lookSensitivity.x;

            // Positive y lowers the pitch value unless invertY is set, so pushing up tilts the
            // view upward.
            pitch += look.y * lookSensitivity.y * (invertY ? 1f : -1f);

            if (fpvController != null && fpvController.CurrentMovementMode == TORLERIA_MovementMode.Ladder)
            {
                // Both angles build up on the pitch pivot only, each clamped to plus or minus the
                // controller's limit, so yawPivot is not turned.
                constrainedYaw = Mathf.Clamp(constrainedYaw + yawDelta, -fpvController.LadderLookYawLimit, fpvController.LadderLookYawLimit);
                pitch = Mathf.Clamp(pitch, -fpvController.LadderLookPitchLimit, fpvController.LadderLookPitchLimit);
                pitchPivot.localRotation = Quaternion.Euler(pitch, constrainedYaw, 0f);
            }
            else if (fpvController != null && fpvController.CurrentMovementMode == TORLERIA_MovementMode.SpiderG)
            {
                constrainedYaw = Mathf.Clamp(constrainedYaw + yawDelta, -fpvController.SpiderGLookYawLimit, fpvController.SpiderGLookYawLimit);
                pitch = Mathf.Clamp(pitch, -fpvController.SpiderGLookPitchLimit, fpvController.SpiderGLookPitchLimit);
                pitchPivot.localRotation = Quaternion.Euler(pitch, constrainedYaw, 0f);
            }
            else
            {
                pitch = Mathf.Clamp(pitch, minPitch, maxPitch);

                // Yaw is added each frame around the pivot's own up axis, while pitch is set
                // absolutely after clamping.
                if (yawPivot != null)
                    yawPivot.rotation = Quaternion.AngleAxis(yawDelta, yawPivot.up) * yawPivot.rotation;

                if (pitchPivot != null)
                    pitchPivot.localRotation = Quaternion.Euler(pitch, 0f, 0f);
            }
        }
    }
}
