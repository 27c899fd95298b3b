/*
 * Rotates a third-person camera transform from the Look input action every LateUpdate while local
 * control is allowed. The default mode accumulates yaw and clamped pitch angles, optionally
 * smooths the per-frame deltas, and optionally turns yaw toward the controller's velocity. Three
 * override modes keep their own world-space rotation instead: zero-G, Spider-G (which follows the
 * controller's changing up) and constrained-world (yaw about world up with clamped pitch). The
 * Set*Steering toggles capture the current rotation when a mode is entered, and they rebuild the
 * default angles from the transform's local euler angles only when no other mode is left active.
 * Callers read the cached facing and up directions through the public getters.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace TORLERIA
{
    // =========================================================
    // THIRD PERSON CAMERA CONTROLLER - TORLERIA
    // ---------------------------------------------------------
    //
    // ROLE:
    // - Handles third-person camera
    // - Rotates camera using mouse input
    // - Optionally aligns camera with movement direction
    //
    // DESIGN:
    // - Stores facing/up direction
    // - Smooth camera movement
    //
    // =========================================================
    public class TORLERIA_ThirdPersonCameraController : TORLERIA_CameraControllerBase
    {
        // =====================================================
        // FIELDS
        // =====================================================

        [Header("Look")]
        [SerializeField] private string lookActionName = "Look";
        /// <summary>
        /// Multiplies the raw Look value, and the product is used directly as degrees per frame
        /// without Time.deltaTime scaling.
        /// </summary>
        [SerializeField] private Vector2 lookSensitivity = new Vector2(0.1f, 0.1f);
        /// <summary>
        /// When false, look input is negated, so pushing up lowers the pitch angle and tilts the
        /// camera up.
        /// </summary>
        [SerializeField] private bool invertY = false;

        /// <summary>
        /// Pitch is clamped to the range from -upperVerticalLimit to lowerVerticalLimit; negative
        /// pitch looks up.
        /// </summary>
        [Range(0f, 90f)]
        [SerializeField] private float upperVerticalLimit = 60f;

        [Range(0f, 90f)]
        [SerializeField] private float lowerVerticalLimit = 60f;

        [Header("Smoothing")]
        [SerializeField] private bool smoothCameraRotation;

        /// <summary>
        /// Lerp factor per frame is deltaTime × this value; at 60 fps with 25 it is about 0.42, and
        /// at 1 or more the delta is reached at once.
        /// </summary>
        [Range(1f, 50f)]
        [SerializeField] private float cameraSmoothingFactor = 25f;

        [Header("Auto Align")]
        [SerializeField] private bool autoAlignToMovement = true;

        /// <summary>
        /// Speed at which auto-align turns at full rate; slower velocities scale the turn down
        /// linearly.
        /// </summary>
        [SerializeField] private float maximumMovementSpeed = 7f;
        [SerializeField] private float cameraTurnSpeed = 120f;
        /// <summary>
        /// Found among parents in Setup when left empty; it supplies Look gating, velocity for
        /// auto-align, zero-G roll and the Spider-G up direction.
        /// </summary>
        [SerializeField] private TORLERIA_ControllerBase controller;

        /// <summary>
        /// Pitch and yaw in degrees for the default mode, applied to localRotation; yaw is never
        /// wrapped.
        /// </summary>
        private float currentXAngle;
        private float currentYAngle;

        /// <summary>
        /// Last applied per-frame deltas; they hold the smoothing state and are cleared whenever a
        /// steering mode is toggled.
        /// </summary>
        private float oldHorizontalInput;
        private float oldVerticalInput;

        /// <summary>
        /// In the default mode facingDirection is the yaw-only forward; the override modes store
        /// the full forward, pitch included.
        /// </summary>
        private Vector3 facingDirection;
        private Vector3 upwardsDirection;

        private bool zeroGSteering;
        private Quaternion zeroGWorldRotation;
        private bool constrainedWorldSteering;
        private Quaternion constrainedWorldRotation;
        private float constrainedWorldVerticalAngle;
        /// <summary>
        /// spiderGReferenceUp is the controller up from the previous frame, used to carry the
        /// stored rotation along when that up changes.
        /// </summary>
        private bool spiderGSteering;
        private Quaternion spiderGWorldRotation;
        private Vector3 spiderGReferenceUp;

        // =====================================================
        // PROPERTIES
        // =====================================================
        public Transform PlanarMovementReference => tr;
        public bool AutoAlignToMovement => autoAlignToMovement;

        // =====================================================
        // SETUP
        // =====================================================
        protected override void Setup()
        {
            // Auto-detect controller
            if (controller == null)
            {
                controller = GetComponentInParent<TORLERIA_ControllerBase>();
            }

            // Convert initial rotation to angles
            currentXAngle = tr.localRotation.eulerAngles.x;
            currentYAngle = tr.localRotation.eulerAngles.y;

            // Normalize angles
            if (currentXAngle > 180) currentXAngle -= 360;
            // Euler angles arrive in the 0–360 range, so 350 becomes -10; later clamping then
            // keeps it instead of pinning it to the lower limit.
            if (currentYAngle > 180) currentYAngle -= 360;

            // Fills the cached facing and up directions before the first frame.
            UpdateRotation();
        }

        private void LateUpdate()
        {
            // While local control is not allowed, the rotation and cached directions keep their
            // last values.
            if (!CanProcessLocalControl)
            {
                return;
            }

            HandleCameraRotation();
        }

        // =====================================================
        // ROTATION
        // =====================================================
        private void HandleCameraRotation()
        {
            // Zero-G takes precedence over Spider-G, which takes precedence over
            // constrained-world, when several flags are set.
            if (zeroGSteering)
            {
                HandleZeroGCameraRotation();
                return;
            }

            if (spiderGSteering)
            {
                HandleSpiderGCameraRotation();
                return;
            }

            if (constrainedWorldSteering)
            {
                HandleConstrainedWorldCameraRotation();
                return;
            }

            Vector2 lookInput = Vector2.zero;
            // Look is gated only when the controller implements IVE3_MovementController; a null or
            // other controller always allows it.
            bool lookAllowed = !(controller is IVE3_MovementController lookMovementController)
                || lookMovementController.IsMovementActionEnabled(TORLERIA_MovementAction.Look);

            if (inputReader != null && lookAllowed)
            {
                // The action is looked up by name every frame; a missing action or input reader
                // yields zero input.
                InputAction lookAction = inputReader.FindAction(lookActionName);

                if (lookAction != null)
                {
                    lookInput = lookAction.ReadValue<Vector2>();
                }
            }

            float horizontal = lookInput.x * lookSensitivity.x;
            // Example: invertY false, input y = 10 and sensitivity 0.1 give -1° of pitch this
            // frame, tilting the camera up.
            float vertical = lookInput.y * lookSensitivity.y * (invertY ? 1 : -1);

            RotateCamera(horizontal, vertical);

            // Runs after the input rotation of the same frame, so both offsets stack.
            if (autoAlignToMovement && controller != null)
            {
                RotateTowardsVelocity(
                    controller.GetVelocity(),
                    cameraTurnSpeed
                );
            }
        }

        /// <summary>
        /// Zero-G has no smoothing and no pitch clamp. Right-multiplying the Euler delta applies
        /// pitch, yaw and roll about the camera's own axes. Roll is read only when the controller
        /// is a TORLERIA_ThirdPersonController, and it is the only term scaled by deltaTime.
        /// </summary>
        private void HandleZeroGCameraRotation()
        {
            Vector2 lookInput = Vector2.zero;
            bool lookAllowed = !(controller is IVE3_MovementController lookMovementController)
                || lookMovementController.IsMovementActionEnabled(TORLERIA_MovementAction.Look);

            if (inputReader != null && lookAllowed)
            {
                InputAction lookAction = inputReader.FindAction(lookActionName);

                if (lookAction != null)
                {
                    lookInput = lookAction.ReadValue<Vector2>();
                }
            }

            float horizontal = lookInput.x * lookSensitivity.x;
            float vertical = lookInput.y * lookSensitivity.y * (invertY ? 1 : -1);

            // Stored so the deltas are reset rather than reused when another mode takes over.
            oldHorizontalInput = horizontal;
            oldVerticalInput = vertical;

            TORLERIA_ThirdPersonController zeroGController = controller as TORLERIA_ThirdPersonController;
            float roll = zeroGController != null
                ? zeroGController.ReadZeroGRollingInput() * zeroGController.ZeroGRollingAngularSpeed * Time.deltaTime
                : 0f;
            zeroGWorldRotation *= Quaternion.Euler(oldVerticalInput, oldHorizontalInput, roll);
            tr.rotation = zeroGWorldRotation;

            facingDirection = tr.forward;
            upwardsDirection = tr.up;
        }

        private void HandleConstrainedWorldCameraRotation()
        {
            Vector2 lookInput = Vector2.zero;
            bool lookAllowed = !(controller is IVE3_MovementController lookMovementController)
                || lookMovementController.IsMovementActionEnabled(TORLERIA_MovementAction.Look);

            if (inputReader != null && lookAllowed)
            {
                InputAction lookAction = inputReader.FindAction(lookActionName);

                if (lookAction != null)
                {
                    lookInput = lookAction.ReadValue<Vector2>();
                }
            }

            float horizontal = lookInput.x * lookSensitivity.x;
            float vertical = lookInput.y * lookSensitivity.y * (invertY ? 1 : -1);

            // The yaw reference is the stored forward flattened onto world up; when looking
            // straight up or down it falls back to tr.forward and then to world forward.
            Vector3 yawReference = Vector3.ProjectOnPlane(constrainedWorldRotation * Vector3.forward, Vector3.up);
            if (yawReference.sqrMagnitude <= 0.0001f)
            {
                yawReference = Vector3.ProjectOnPlane(tr.forward, Vector3.up);
            }
            if (yawReference.sqrMagnitude <= 0.0001f)
            {
                yawReference = Vector3.forward;
            }

            yawReference.Normalize();
            yawReference = Quaternion.AngleAxis(horizontal, Vector3.up) * yawReference;

            // Example: 55° plus 10° gives 65°, clamped to 60° with the default limits.
            constrainedWorldVerticalAngle += vertical;
            constrainedWorldVerticalAngle = Mathf.Clamp(constrainedWorldVerticalAngle, -upperVerticalLimit, lowerVerticalLimit);

            // Yaw comes from LookRotation about world up, and pitch is then applied about the
            // resulting local X axis.
            constrainedWorldRotation = Quaternion.LookRotation(yawReference, Vector3.up)
                * Quaternion.Euler(constrainedWorldVerticalAngle, 0f, 0f);
            tr.rotation = constrainedWorldRotation;

            facingDirection = tr.forward;
            upwardsDirection = tr.up;
        }

        private void HandleSpiderGCameraRotation()
        {
            // Falls back to the previous frame's up when there is no controller, and to world up
            // when that is zero.
            Vector3 referenceUp = controller != null ? controller.transform.up : spiderGReferenceUp;
            if (referenceUp.sqrMagnitude <= 0.0001f)
            {
                referenceUp = Vector3.up;
            }
            referenceUp.Normalize();

            if (spiderGReferenceUp.sqrMagnitude > 0.0001f)
            {
                // Carries the rotation along when the avatar's up changes. Example: an up that
                // turns from (0,1,0) to (1,0,0) rotates the stored camera by the same 90°, so it
                // follows the avatar onto a wall.
                spiderGWorldRotation = Quaternion.FromToRotation(spiderGReferenceUp, referenceUp) * spiderGWorldRotation;
            }

            Vector2 lookInput = Vector2.zero;
            bool lookAllowed = !(controller is IVE3_MovementController lookMovementController)
                || lookMovementController.IsMovementActionEnabled(TORLERIA_MovementAction.Look);
            if (inputReader != null && lookAllowed)
            {
                InputAction lookAction = inputReader.FindAction(lookActionName);
                if (lookAction != null)
                {
                    lookInput = lookAction.ReadValue<Vector2>();
                }
            }

            float horizontal = lookInput.x * lookSensitivity.x;
            float vertical = lookInput.y * lookSensitivity.y * (invertY ? 1 : -1);

            // Yaw turns about the surface up and pitch about the camera's current right; pitch is
            // not clamped in this mode.
            spiderGWorldRotation = Quaternion.AngleAxis(horizontal, referenceUp) * spiderGWorldRotation;

            Vector3 right = spiderGWorldRotation * Vector3.right;
            if (right.sqrMagnitude > 0.0001f)
            {
                spiderGWorldRotation = Quaternion.AngleAxis(vertical, right.normalized) * spiderGWorldRotation;
            }

            // Saved for the next frame's delta between ups.
            spiderGReferenceUp = referenceUp;
            tr.rotation = spiderGWorldRotation;
            facingDirection = tr.forward;
            upwardsDirection = tr.up;
        }

        private void RotateCamera(float newHorizontalInput, float newVerticalInput)
        {
            if (smoothCameraRotation)
            {
                // Eases toward the new delta instead of jumping; deltaTime 0.02 with factor 25
                // gives t = 0.5, halving the gap each frame.
                oldHorizontalInput = Mathf.Lerp(oldHorizontalInput, newHorizontalInput, Time.deltaTime * cameraSmoothingFactor);
                oldVerticalInput = Mathf.Lerp(oldVerticalInput, newVerticalInput, Time.deltaTime * cameraSmoothingFactor);
            }
            else
            {
                oldHorizontalInput = newHorizontalInput;
                oldVerticalInput = newVerticalInput;
            }

            currentXAngle += oldVerticalInput;
            currentYAngle += oldHorizontalInput;

            // Only pitch is clamped; yaw keeps accumulating past ±180.
            currentXAngle = Mathf.Clamp(currentXAngle, -upperVerticalLimit, lowerVerticalLimit);

            UpdateRotation();
        }

        /// <summary>
        /// Applies the yaw-only rotation first to read a flat forward and up, then adds pitch. This
        /// is why GetFacingDirection never tilts with pitch in the default mode.
        /// </summary>
        private void UpdateRotation()
        {
            // Extract up direction
            tr.localRotation = Quaternion.Euler(0, currentYAngle, 0);

            facingDirection = tr.forward;
            upwardsDirection = tr.up;

            tr.localRotation = Quaternion.Euler(currentXAngle, currentYAngle, 0);
        }

        // =====================================================
        // AUTO ALIGN
        // =====================================================
        private void RotateTowardsVelocity(Vector3 velocity, float speed)
        {
            // Velocity is passed through RemoveDotVector with the cached up, and near-zero results
            // skip the turn.
            velocity = TORLERIA_VectorMath.RemoveDotVector(velocity, GetUpDirection());

            if (velocity.sqrMagnitude < 0.000001f) return;

            float angle = TORLERIA_VectorMath.GetAngle(
                GetFacingDirection(),
                velocity,
                GetUpDirection()
            );

            // GetAngle's sign is the turn direction.
            float direction = Mathf.Sign(angle);

            // The rate grows with the angle over 90°. Example: a 45° angle, speed 120 and
            // deltaTime 0.02 give 1.2° this frame.
            float offset =
                Time.deltaTime *
                speed *
                direction *
                Mathf.Abs(angle / 90f);

            // Beyond 90° the rate uses the distance from 180°, so turning slows as velocity nears
            // the exact opposite of facing; 150° uses 30/90.
            if (Mathf.Abs(angle) > 90f)
            {
                offset =
                    Time.deltaTime *
                    speed *
                    direction *
                    (Mathf.Abs(180f - Mathf.Abs(angle)) / 90f);
            }

            // Never turns past the target within one frame.
            if (Mathf.Abs(offset) > Mathf.Abs(angle))
            {
                offset = angle;
            }

            // Scales by speed: 3.5 against a maximum of 7 halves the offset, and 7 or more keeps
            // it whole.
            offset *=
                Mathf.InverseLerp(
                    0f,
                    maximumMovementSpeed,
                    velocity.magnitude
                );

            SetRotationAngles(
                currentXAngle,
                currentYAngle + offset
            );
        }

        // =====================================================
        // PUBLIC API
        // =====================================================
        public void SetRotationAngles(float xAngle, float yAngle)
        {
            // Pitch is re-clamped and yaw is stored as given; auto-align reaches the rotation
            // through this same path.
            currentXAngle = Mathf.Clamp(xAngle, -upperVerticalLimit, lowerVerticalLimit);
            currentYAngle = yAngle;

            UpdateRotation();
        }

        public Vector3 GetFacingDirection()
        {
            // Not refreshed while CanProcessLocalControl is false.
            return facingDirection;
        }

        public Vector3 GetAimingDirection()
        {
            // Unlike facingDirection, this includes the current pitch.
            return tr.forward;
        }

        public Vector3 GetStrafeDirection()
        {
            return tr.right;
        }

        public Vector3 GetUpDirection()
        {
            return upwardsDirection;
        }

        public void SetController(TORLERIA_ControllerBase newController)
        {
            // No search is made here; a null controller turns off auto-align, Look gating and
            // zero-G roll.
            controller = newController;
        }

        public void SetAutoAlignToMovement(bool shouldAutoAlign)
        {
            autoAlignToMovement = shouldAutoAlign;
        }

        public void SetZeroGSteering(bool shouldUseZeroGSteering)
        {
            // Assigns tr when a toggle runs before Setup has set it.
            if (tr == null) tr = transform;
            // Repeated calls with the same value leave all state untouched.
            if (zeroGSteering == shouldUseZeroGSteering) return;

            zeroGSteering = shouldUseZeroGSteering;
            // Clears the smoothing deltas so a stale value does not carry into the new mode.
            oldHorizontalInput = 0f;
            oldVerticalInput = 0f;

            if (zeroGSteering)
            {
                // The mode starts from the camera's current world rotation, so entering it causes
                // no jump.
                zeroGWorldRotation = tr.rotation;
                facingDirection = tr.forward;
                upwardsDirection = tr.up;
                return;
            }
            // The default angles are rebuilt only when returning to the default mode; otherwise
            // the remaining mode keeps its own stored rotation.
            if (spiderGSteering || constrainedWorldSteering)
            {
                return;
            }

            Vector3 localEuler = tr.localEulerAngles;
            // Local euler angles lie in 0–360; 340 becomes -20 before the pitch clamp.
            currentXAngle = NormalizeAngle(localEuler.x);
            currentYAngle = NormalizeAngle(localEuler.y);
            currentXAngle = Mathf.Clamp(currentXAngle, -upperVerticalLimit, lowerVerticalLimit);
            UpdateRotation();
        }

        public void SetConstrainedWorldSteering(bool shouldUseWorldSteering)
        {
            if (tr == null) tr = transform;
            if (constrainedWorldSteering == shouldUseWorldSteering) return;

            constrainedWorldSteering = shouldUseWorldSteering;
            oldHorizontalInput = 0f;
            oldVerticalInput = 0f;

            if (constrainedWorldSteering)
            {
                constrainedWorldRotation = tr.rotation;
                // The initial pitch is measured against world up, the same axis the mode yaws
                // around.
                constrainedWorldVerticalAngle = CalculateVerticalAngle(constrainedWorldRotation * Vector3.forward, Vector3.up);
                facingDirection = tr.forward;
                upwardsDirection = tr.up;
                return;
            }
            if (zeroGSteering || spiderGSteering)
            {
                return;
            }

            Vector3 localEuler = tr.localEulerAngles;
            currentXAngle = Mathf.Clamp(NormalizeAngle(localEuler.x), -upperVerticalLimit, lowerVerticalLimit);
            currentYAngle = NormalizeAngle(localEuler.y);
            UpdateRotation();
        }

        public void SetSpiderGSteering(bool shouldUseSpiderGSteering)
        {
            if (tr == null) tr = transform;
            if (spiderGSteering == shouldUseSpiderGSteering) return;

            spiderGSteering = shouldUseSpiderGSteering;
            oldHorizontalInput = 0f;
            oldVerticalInput = 0f;

            if (spiderGSteering)
            {
                spiderGWorldRotation = tr.rotation;
                // Seeds the previous-frame up so the first Spider-G frame applies no realignment.
                spiderGReferenceUp = controller != null ? controller.transform.up.normalized : Vector3.up;
                facingDirection = tr.forward;
                upwardsDirection = tr.up;
                return;
            }
            if (zeroGSteering || constrainedWorldSteering)
            {
                return;
            }

            Vector3 localEuler = tr.localEulerAngles;
            currentXAngle = Mathf.Clamp(NormalizeAngle(localEuler.x), -upperVerticalLimit, lowerVerticalLimit);
            currentYAngle = NormalizeAngle(localEuler.y);
            UpdateRotation();
        }

        /// <summary>
        /// Returns the forward's elevation as a pitch. Example: forward (0, 0.5, 0.866) gives a dot
        /// of 0.5 and asin of 30°, negated to -30° (looking up) and then clamped; a zero vector
        /// returns 0.
        /// </summary>
        private float CalculateVerticalAngle(Vector3 forward, Vector3 referenceUp)
        {
            if (forward.sqrMagnitude <= 0.0001f || referenceUp.sqrMagnitude <= 0.0001f)
            {
                return 0f;
            }

            forward.Normalize();
            referenceUp.Normalize();
            float dot = Mathf.Clamp(Vector3.Dot(forward, referenceUp), -1f, 1f);
            return Mathf.Clamp(-Mathf.Asin(dot) * Mathf.Rad2Deg, -upperVerticalLimit, lowerVerticalLimit);
        }

        private static float NormalizeAngle(float angle)
        {
            // Only folds values above 180, which suits euler input in 0–360 and yields results in
            // the range from -180 to 180.
            return angle > 180f ? angle - 360f : angle;
        }
    }
}
