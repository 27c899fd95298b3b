/*
 * Moves a Rigidbody character inside a vertical movement plane whose right axis follows the main
 * camera, and adds flying, swimming, surface-attached SpiderG and ladder modes to the inherited
 * walker. On each controller update, ControllerUpdate keeps the body on the plane through its last
 * constrained position. It lets the inherited update run, keeps the body on the plane again,
 * removes out-of-plane velocity and turns the root. Jump presses are latched in Update and
 * consumed by the matching mode update. Entry methods for water, ladders and surfaces store their
 * context and switch modes through TrySetMovementMode, and HandleMovementModeChanged reseeds
 * velocities, kinematics and the plane reference on each change.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace TORLERIA
{
    public class TORLERIA_3DSideScrollerController : TORLERIA_3DWalkerController,
        IVE3_MovementController,
        IVE3_SwimmingController,
        IVE3_LadderController,
        IVE3_SpiderGController
    {
        /// <summary>
        /// Bit masks of the actions each mode implements. SupportsMovementAction tests requests
        /// against them, so an action missing from a mask stays disabled whatever its inspector
        /// toggle says.
        /// </summary>
        const TORLERIA_MovementAction ImplementedStandardGActions =
            TORLERIA_MovementAction.Move
            | TORLERIA_MovementAction.Sprint
            | TORLERIA_MovementAction.Jump;

        const TORLERIA_MovementAction ImplementedZeroGActions =
            TORLERIA_MovementAction.Move;

        /// <summary>
        /// Flying is the only mode whose mask holds Booster and Steer, so allowFlyingSteer and
        /// allowFlyingBooster only matter while flying.
        /// </summary>
        const TORLERIA_MovementAction ImplementedFlyingActions =
            TORLERIA_MovementAction.Booster
            | TORLERIA_MovementAction.Steer;

        const TORLERIA_MovementAction ImplementedSwimmingActions =
            TORLERIA_MovementAction.Move
            | TORLERIA_MovementAction.Sprint
            | TORLERIA_MovementAction.Jump;

        const TORLERIA_MovementAction ImplementedSpiderGActions =
            TORLERIA_MovementAction.Move
            | TORLERIA_MovementAction.Jump;

        const TORLERIA_MovementAction ImplementedLadderActions =
            TORLERIA_MovementAction.Move
            | TORLERIA_MovementAction.Sprint
            | TORLERIA_MovementAction.Jump;

        [Header("StandardG Actions"), SerializeField, InspectorName("Move")]
        bool allowMove = true;

        [SerializeField, InspectorName("Sprint")]
        bool allowStandardGSprint = true;

        /// <summary>
        /// Applied by GetCurrentMovementSpeed only in StandardG while Sprint is held; Min(1) keeps
        /// sprinting from slowing the walker.
        /// </summary>
        [SerializeField, Min(1f), InspectorName("Sprint Speed Multiplier")]
        float standardGSprintMultiplier = 1.5f;

        [SerializeField, InspectorName("Jump")]
        bool allowJump = true;

        [Header("ZeroG Actions"), SerializeField, InspectorName("Move")]
        bool allowZeroGMove = true;

        [Header("Flying Actions"), SerializeField, InspectorName("Steer")]
        bool allowFlyingSteer = true;

        [InspectorName("Booster"), SerializeField]
        bool allowFlyingBooster;

        /// <summary>
        /// Target speeds along the plane right axis and world up. flyingVerticalSpeed also caps
        /// upward speed when flyingUsesGravity is on.
        /// </summary>
        [Header("Flying Movement"), SerializeField, Min(0f)]
        float flyingHorizontalSpeed = 8f;

        [SerializeField, Min(0f)]
        float flyingVerticalSpeed = 8f;

        /// <summary>
        /// Rates used by MoveTowards: acceleration while the steer axis is non-zero, deceleration
        /// once it is released. At 16 and a 0.02 s step, speed changes by 0.32 per step, so
        /// reaching 8 from rest takes 25 steps.
        /// </summary>
        [SerializeField, Min(0f)]
        float flyingAcceleration = 16f;

        [SerializeField, Min(0f)]
        float flyingDeceleration = 12f;

        /// <summary>
        /// When set, vertical speed integrates thrust against gravity instead of easing toward a
        /// target, and is clamped between -flyingMaximumFallSpeed and the boosted vertical speed.
        /// </summary>
        [SerializeField]
        bool flyingUsesGravity;

        [SerializeField, Min(0f)]
        float flyingGravity = 20f;

        [SerializeField, Min(0f)]
        float flyingVerticalThrust = 35f;

        [SerializeField, Min(0f)]
        float flyingMaximumFallSpeed = 12f;

        /// <summary>
        /// Both booster multipliers apply only while Booster is held; with the defaults the
        /// horizontal target becomes 12 and the rate 20.
        /// </summary>
        [SerializeField, Min(1f)]
        float flyingBoosterSpeedMultiplier = 1.5f;

        [SerializeField, Min(1f)]
        float flyingBoosterAccelerationMultiplier = 1.25f;

        /// <summary>
        /// Without this, the flying root keeps the facing sign it had when flight began.
        /// </summary>
        [SerializeField]
        bool flyingCanTurnAround;

        [Header("Swimming Actions"), SerializeField, InspectorName("Move")]
        bool allowSwimmingMove = true;

        [SerializeField, InspectorName("Sprint")]
        bool allowSwimmingSprint = true;

        [SerializeField, InspectorName("Jump / Nager")]
        bool allowSwimmingJump = true;

        /// <summary>
        /// Horizontal swim speed; swimmingResistance below is the deceleration used when no
        /// horizontal input is held.
        /// </summary>
        [Header("Swimming Movement"), SerializeField, Min(0f)]
        float swimmingHorizontalSpeed = 5f;

        [SerializeField, Min(0f)]
        float swimmingAcceleration = 10f;

        [SerializeField, Min(0f)]
        float swimmingResistance = 8f;

        [SerializeField, Min(1f)]
        float swimmingSprintMultiplier = 1.5f;

        /// <summary>
        /// Vertical speed set outright by a swim jump; swimmingSurfaceExitImpulse replaces it when
        /// the body is near the top of the water volume.
        /// </summary>
        [SerializeField, Min(0f)]
        float swimmingImpulse = 6f;

        /// <summary>
        /// Sinking lowers vertical speed by 8 × 0.02 = 0.16 per 0.02 s step until it reaches
        /// -swimmingMaximumFallSpeed.
        /// </summary>
        [SerializeField, Min(0f)]
        float swimmingSinkAcceleration = 8f;

        [SerializeField, Min(0f)]
        float swimmingMaximumFallSpeed = 4f;

        /// <summary>
        /// The exit zone spans from swimmingSurfaceExitZoneDepth below the volume's top face to
        /// swimmingSurfaceTolerance above it.
        /// </summary>
        [SerializeField, Min(0f)]
        float swimmingSurfaceExitZoneDepth = 0.8f;

        [SerializeField, Min(0f)]
        float swimmingSurfaceExitImpulse = 8f;

        [SerializeField, Min(0.01f)]
        float swimmingSurfaceTolerance = 0.1f;

        [Header("SpiderG Actions"), SerializeField, InspectorName("Move")]
        bool allowSpiderGMove = true;

        [SerializeField, InspectorName("Jump")]
        bool allowSpiderGJump = true;

        [Header("SpiderG Movement"), SerializeField, Min(0f)]
        float spiderGSpeed = 6f;

        [SerializeField, Min(0f)]
        float spiderGTurnSpeed = 500f;

        /// <summary>
        /// Passed to the attachment pose query along with the probe settings; spiderGAlignmentSpeed
        /// sets how fast the body closes on the returned pose.
        /// </summary>
        [SerializeField, Min(0f)]
        float spiderGSurfaceOffset = 0.45f;

        [SerializeField, Min(0f)]
        float spiderGAlignmentSpeed = 18f;

        [SerializeField, Min(0.01f)]
        float spiderGSurfaceProbeDistance = 0.8f;

        [SerializeField, Min(0f)]
        float spiderGSurfaceProbeRadius = 0.15f;

        [SerializeField, Min(0f)]
        float spiderGJumpImpulse = 5f;

        /// <summary>
        /// Maximum length of the camera ray used to pick a surface for action entry.
        /// </summary>
        [SerializeField, Min(0.01f)]
        float spiderGAttachmentDistance = 100f;

        /// <summary>
        /// Seconds during which the surface just left by a jump or an edge release refuses
        /// re-entry.
        /// </summary>
        [SerializeField, Min(0f)]
        float spiderGReentryDelay = 0.3f;

        /// <summary>
        /// Id and name used to find the avatar state for contact entry. If a player manager exists
        /// and no state matches, contact entry fails with a warning.
        /// </summary>
        [SerializeField, HideInInspector]
        string spiderGAvatarStateId;

        [SerializeField, HideInInspector]
        string spiderGAvatarStateName;

        [Header("Ladder Actions"), SerializeField, InspectorName("Move")]
        bool allowLadderMove = true;

        [SerializeField, InspectorName("Sprint")]
        bool allowLadderSprint = true;

        [SerializeField, InspectorName("Jump")]
        bool allowLadderJump = true;

        /// <summary>
        /// Speed in world units per second along the ladder, turned into a change of the normalized
        /// ladder position by dividing by the ladder length.
        /// </summary>
        [Header("Ladder Movement"), SerializeField, Min(0f)]
        float ladderSpeed = 3f;

        [SerializeField, Min(1f)]
        float ladderSprintMultiplier = 1.75f;

        /// <summary>
        /// Maximum distance per second the body moves toward its ladder anchor; ladderRotationSpeed
        /// is the matching degrees per second. Zero or less snaps.
        /// </summary>
        [SerializeField, Min(0f)]
        float ladderPositionAlignmentSpeed = 12f;

        [SerializeField, Min(0f)]
        float ladderRotationSpeed = 360f;

        /// <summary>
        /// Jump-off velocity is the up speed plus the away speed along the entry direction. The
        /// away part is multiplied when a horizontal input picks the direction.
        /// </summary>
        [SerializeField, Min(0f)]
        float ladderJumpUpSpeed = 5f;

        [SerializeField, Min(0f)]
        float ladderJumpAwaySpeed = 4f;

        [SerializeField, Min(1f)]
        float ladderDirectedJumpMultiplier = 1.5f;

        /// <summary>
        /// Applied after every ladder exit. It is a single time shared by all ladders, so it blocks
        /// every ladder, not only the one left.
        /// </summary>
        [SerializeField, Min(0f)]
        float ladderReentryDelay = 0.3f;

        [SerializeField, HideInInspector]
        string ladderAvatarStateId;

        [SerializeField, HideInInspector]
        string ladderAvatarStateName;

        /// <summary>
        /// Degrees per second for root turning in OrientRootTowardsMovement and OrientFlyingRoot.
        /// At 500 and a 0.02 s step this allows 10 degrees per step; zero or less snaps.
        /// </summary>
        [Header("Orientation"), SerializeField, Min(0f), InspectorName("Rotation Speed")]
        float rotationSpeed = 500f;

        /// <summary>
        /// Mode the base reports when Setup runs, exposed through InitialMovementMode.
        /// </summary>
        TORLERIA_MovementMode initialMovementMode = TORLERIA_MovementMode.StandardG;
        Rigidbody controlledBody;
        /// <summary>
        /// Main camera transform cached by ResolveMovementPlaneCamera, queried again whenever it
        /// reads as null.
        /// </summary>
        Transform cachedMovementPlaneCamera;
        /// <summary>
        /// Plane right axis used without a camera, or when the camera's right flattens to nothing;
        /// Setup sets it from the character's own right.
        /// </summary>
        Vector3 fallbackMovementPlaneRight = Vector3.right;
        /// <summary>
        /// Reference point of the movement plane: the body is kept on the plane through this point.
        /// It is refreshed after each controller update and by RecalibrerPlanDeDeplacement.
        /// </summary>
        Vector3 previousConstrainedPosition;
        bool hasPreviousConstrainedPosition;
        /// <summary>
        /// Flying and swimming carry their own velocities between steps rather than reading them
        /// from the body; HandleMovementModeChanged seeds them on entry and clears them on exit.
        /// </summary>
        Vector3 flyingVelocity;
        /// <summary>
        /// +1 or -1 along the plane right axis; the flying root faces that way.
        /// </summary>
        float flyingFacingSign = 1f;
        Vector3 swimmingVelocity;
        /// <summary>
        /// Water volume currently entered. Swimming needs it and falls back to StandardG when it is
        /// null.
        /// </summary>
        BoxCollider swimmingVolume;
        bool swimmingJumpRequested;
        TORLERIA_Ladder currentLadder;
        /// <summary>
        /// Normalized position along the current ladder, kept in 0..1; positive vertical input
        /// increases it.
        /// </summary>
        float ladderPosition;
        float ladderSide = 1f;
        /// <summary>
        /// Ladder anchor from the previous step, used to measure how far the ladder itself moved so
        /// its velocity can be carried into exits.
        /// </summary>
        Vector3 previousLadderAnchor;
        bool hasPreviousLadderAnchor;
        bool ladderJumpRequested;
        /// <summary>
        /// Plane direction the character faced when it got on the ladder, used as the default
        /// jump-off direction.
        /// </summary>
        Vector3 ladderEntryDirection;
        /// <summary>
        /// Time.time before which no ladder may be entered; negative infinity allows entry from the
        /// start.
        /// </summary>
        float ladderReentryAllowedTime = float.NegativeInfinity;
        /// <summary>
        /// Avatar state entered for the ladder and the state to go back to. They are restored on
        /// exit only if the player is still in the ladder state.
        /// </summary>
        PlayerStateConfiguration ladderPlayerState;
        PlayerStateConfiguration ladderReturnPlayerState;
        TORLERIA_SpiderGAttachment spiderGAttachment;
        PlayerStateConfiguration spiderGPlayerState;
        PlayerStateConfiguration spiderGReturnPlayerState;
        bool spiderGJumpRequested;
        /// <summary>
        /// Mode to return to when SpiderG ends, recorded after an attachment succeeds.
        /// </summary>
        TORLERIA_MovementMode spiderGReturnMode = TORLERIA_MovementMode.StandardG;
        /// <summary>
        /// Only one surface is blocked at a time; a new block replaces the old one.
        /// </summary>
        TORLERIA_SpiderGSurface blockedSpiderGSurface;
        float spiderGReentryAllowedTime = float.NegativeInfinity;

        /// <summary>
        /// Capability list exposed through ImplementedMovementModes, built from the same masks that
        /// SupportsMovementAction reads.
        /// </summary>
        static readonly TORLERIA_MovementModeCapabilities[] ImplementedModes =
        {
            new TORLERIA_MovementModeCapabilities(
                TORLERIA_MovementMode.StandardG,
                ImplementedStandardGActions),
            new TORLERIA_MovementModeCapabilities(
                TORLERIA_MovementMode.ZeroG,
                ImplementedZeroGActions),
            new TORLERIA_MovementModeCapabilities(
                TORLERIA_MovementMode.Flying,
                ImplementedFlyingActions),
            new TORLERIA_MovementModeCapabilities(
                TORLERIA_MovementMode.Swimming,
                ImplementedSwimmingActions),
            new TORLERIA_MovementModeCapabilities(
                TORLERIA_MovementMode.SpiderG,
                ImplementedSpiderGActions),
            new TORLERIA_MovementModeCapabilities(
                TORLERIA_MovementMode.Ladder,
                ImplementedLadderActions)
        };

        public TORLERIA_ControllerType ControllerType => TORLERIA_ControllerType.SideScroller3D;
        public TORLERIA_MovementMode InitialMovementMode => initialMovementMode;
        /// <summary>
        /// Maps the inherited 3D mode to the shared enum; any other 3D mode reports StandardG.
        /// </summary>
        public TORLERIA_MovementMode CurrentMovementMode => MovementMode switch
        {
            TORLERIA_3DMovementMode.ZeroG => TORLERIA_MovementMode.ZeroG,
            TORLERIA_3DMovementMode.Flying => TORLERIA_MovementMode.Flying,
            TORLERIA_3DMovementMode.Swimming => TORLERIA_MovementMode.Swimming,
            TORLERIA_3DMovementMode.SpiderG => TORLERIA_MovementMode.SpiderG,
            TORLERIA_3DMovementMode.Ladder => TORLERIA_MovementMode.Ladder,
            _ => TORLERIA_MovementMode.StandardG
        };

        public IReadOnlyList<TORLERIA_MovementModeCapabilities> ImplementedMovementModes => ImplementedModes;
        public Transform LadderControllerTransform => transform;
        public TORLERIA_Ladder CurrentLadder => currentLadder;
        public Transform SpiderGControllerTransform => transform;
        /// <summary>
        /// Reads the surface held by the attachment, or null before Setup creates the attachment.
        /// </summary>
        public TORLERIA_SpiderGSurface CurrentSpiderGSurface => spiderGAttachment?.Surface;

        /// <summary>
        /// Runs after base setup. It builds the attachment from the Rigidbody and all child
        /// colliders, including inactive ones, then captures the initial mode and fallback axis,
        /// sets the plane reference and subscribes the mode-change handler.
        /// </summary>
        protected override void Setup()
        {
            base.Setup();

            controlledBody = GetComponent<Rigidbody>();
            spiderGAttachment = new TORLERIA_SpiderGAttachment(
                controlledBody,
                GetComponentsInChildren<Collider>(true));
            initialMovementMode = CurrentMovementMode;
            // The character's right flattened onto the horizontal. If that right points straight
            // up, the result is near zero and world right is used instead.
            fallbackMovementPlaneRight = Vector3.ProjectOnPlane(transform.right, Vector3.up).normalized;
            if (fallbackMovementPlaneRight.sqrMagnitude <= 0.0001f)
            {
                fallbackMovementPlaneRight = Vector3.right;
            }

            RecalibrerPlanDeDeplacement();
            MovementModeChanged += HandleMovementModeChanged;

            // The visual turn component is disabled and its local rotation reset, so facing comes
            // only from the root rotations set in this class.
            var turnTowardVelocity = GetComponentInChildren<TORLERIA_TurnControllerVisual>(true);
            if (turnTowardVelocity != null)
            {
                turnTowardVelocity.enabled = false;
                turnTowardVelocity.transform.localRotation = Quaternion.identity;
            }
        }

        protected override void OnDisable()
        {
            // Releases the surface without the exit velocity before the base disables the
            // controller.
            spiderGAttachment?.Detach(false);
            base.OnDisable();
        }

        /// <summary>
        /// Every mode listed is handled below, so this branch only runs for other inherited modes,
        /// which get no plane constraint or orientation.
        /// </summary>
        protected override void ControllerUpdate()
        {
            if (MovementMode != TORLERIA_3DMovementMode.StandardG
                && MovementMode != TORLERIA_3DMovementMode.ZeroG
                && MovementMode != TORLERIA_3DMovementMode.Flying
                && MovementMode != TORLERIA_3DMovementMode.Swimming
                && MovementMode != TORLERIA_3DMovementMode.SpiderG
                && MovementMode != TORLERIA_3DMovementMode.Ladder)
            {
                base.ControllerUpdate();
                return;
            }

            var planeRight = GetMovementPlaneRight();
            var planeNormal = GetMovementPlaneNormal(planeRight);

            // Constraining before the inherited step removes off-plane drift that physics added
            // since the last update, and constraining after it removes drift the step added.
            // Flattening the velocity then keeps the next step from pushing off the plane again.
            ConstrainPositionToMovementPlane(planeNormal);
            base.ControllerUpdate();
            ConstrainPositionToMovementPlane(planeNormal);
            ConstrainVelocityToMovementPlane(planeNormal);
            // Ladder and SpiderG set their own rotations in their updates, so no root orientation
            // is applied to them here.
            if (MovementMode == TORLERIA_3DMovementMode.Flying)
            {
                OrientFlyingRoot(planeRight);
            }
            else if (MovementMode == TORLERIA_3DMovementMode.Swimming)
            {
                OrientRootTowardsMovement(planeRight, true);
            }
            else if (MovementMode != TORLERIA_3DMovementMode.Ladder
                && MovementMode != TORLERIA_3DMovementMode.SpiderG)
            {
                OrientRootTowardsMovement(
                    planeRight,
                    MovementMode == TORLERIA_3DMovementMode.ZeroG);
            }

            if (controlledBody != null)
            {
                // The position after constraint becomes the plane reference for the next update.
                previousConstrainedPosition = controlledBody.position;
            }
        }

        /// <summary>
        /// ZeroG maps stick x to the plane right axis and stick y to world up. Input (1,1) has
        /// length 1.41 and is clamped to about (0.71, 0.71).
        /// </summary>
        protected override Vector3 CalculateZeroGravityMovementDirection()
        {
            if (inputReader == null || !IsMovementActionEnabled(TORLERIA_MovementAction.Move))
            {
                return Vector3.zero;
            }

            var move = inputReader.ReadMove();

            return Vector3.ClampMagnitude(
                GetMovementPlaneRight() * move.x + Vector3.up * move.y,
                1f);
        }

        /// <summary>
        /// Jump presses are latched into per-mode flags here and consumed, then cleared, by the
        /// matching mode update. The modes are exclusive, so at most one flag is set per call.
        /// </summary>
        protected override void Update()
        {
            base.Update();

            if (MovementMode == TORLERIA_3DMovementMode.Swimming
                && CanProcessLocalControl
                && IsMovementActionEnabled(TORLERIA_MovementAction.Jump)
                && inputReader.WasJumpPressedThisFrame())
            {
                swimmingJumpRequested = true;
                return;
            }

            if (MovementMode == TORLERIA_3DMovementMode.Ladder
                && CanProcessLocalControl
                && IsMovementActionEnabled(TORLERIA_MovementAction.Jump)
                && inputReader.WasJumpPressedThisFrame())
            {
                ladderJumpRequested = true;
                return;
            }

            if (MovementMode == TORLERIA_3DMovementMode.SpiderG
                && CanProcessLocalControl
                && IsMovementActionEnabled(TORLERIA_MovementAction.Jump)
                && inputReader.WasJumpPressedThisFrame())
            {
                spiderGJumpRequested = true;
            }
        }

        /// <summary>
        /// Walking uses only the horizontal stick axis along plane right, so vertical stick input
        /// has no effect in StandardG.
        /// </summary>
        protected override Vector3 CalculateMovementDirection()
        {
            if (inputReader == null || !IsMovementActionEnabled(TORLERIA_MovementAction.Move))
            {
                return Vector3.zero;
            }

            var move = inputReader.ReadMove();
            var movement = GetMovementPlaneRight() * move.x;

            if (movement.magnitude > 1f)
            {
                movement.Normalize();
            }

            return movement;
        }

        protected override float GetCurrentMovementSpeed()
        {
            return base.GetCurrentMovementSpeed()
                * (IsStandardGSprintPressed() ? standardGSprintMultiplier : 1f);
        }

        /// <summary>
        /// Flying works in two components, speed along plane right and speed along world up. Each
        /// is eased toward a target with MoveTowards or, for vertical speed with gravity,
        /// integrated. The result is stored back into flyingVelocity and given to the mover.
        /// </summary>
        protected override void FlyingControllerUpdate()
        {
            if (controlledBody == null)
            {
                return;
            }

            // Ground state is cleared and the sensor range extension switched off, so walker
            // ground checks do not act while flying.
            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);

            var planeRight = GetMovementPlaneRight();
            var steer = ReadFlyingSteer();

            var boosterPressed = IsFlyingBoosterPressed();
            var speedMultiplier = boosterPressed ? flyingBoosterSpeedMultiplier : 1f;
            var accelerationMultiplier = boosterPressed ? flyingBoosterAccelerationMultiplier : 1f;
            var deltaTime = Time.fixedDeltaTime;
            // Horizontal speed starts from last step's flyingVelocity, not from the body's current
            // velocity.
            var horizontalVelocity = Vector3.Dot(flyingVelocity, planeRight);
            var targetHorizontalVelocity = steer.x * flyingHorizontalSpeed * speedMultiplier;
            var horizontalRate = Mathf.Abs(steer.x) > 0.001f
                ? flyingAcceleration * accelerationMultiplier
                : flyingDeceleration;

            horizontalVelocity = Mathf.MoveTowards(
                horizontalVelocity,
                targetHorizontalVelocity,
                horizontalRate * deltaTime);

            var verticalVelocity = Vector3.Dot(flyingVelocity, Vector3.up);
            if (flyingUsesGravity)
            {
                // With steer.y = 1 and defaults, vertical speed gains (35 - 20) × 0.02 = 0.3 per
                // step. With no input it loses 0.4 per step until clamped at -12.
                verticalVelocity += (steer.y * flyingVerticalThrust - flyingGravity) * deltaTime;
                verticalVelocity = Mathf.Clamp(
                    verticalVelocity,
                    -flyingMaximumFallSpeed,
                    flyingVerticalSpeed * speedMultiplier);
            }
            else
            {
                var targetVerticalVelocity = steer.y * flyingVerticalSpeed * speedMultiplier;
                var verticalRate = Mathf.Abs(steer.y) > 0.001f
                    ? flyingAcceleration * accelerationMultiplier
                    : flyingDeceleration;

                verticalVelocity = Mathf.MoveTowards(
                    verticalVelocity,
                    targetVerticalVelocity,
                    verticalRate * deltaTime);
            }

            flyingVelocity = planeRight * horizontalVelocity + Vector3.up * verticalVelocity;
            mover.SetVelocity(flyingVelocity);
            // The saved velocities are overwritten so the inherited code sees the flying velocity
            // as the character's movement.
            savedVelocity = flyingVelocity;
            savedMovementVelocity = flyingVelocity;
            // Clearing jump state here keeps a press made in a non-standard mode from firing when
            // the walker resumes.
            ResetNonStandardMovementInput();
        }

        protected override void SwimmingControllerUpdate()
        {
            if (controlledBody == null)
            {
                return;
            }

            // Losing the water volume reference ends swimming at once.
            if (swimmingVolume == null)
            {
                SetMovementMode(TORLERIA_3DMovementMode.StandardG);
                return;
            }

            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);

            // A swim jump replaces vertical speed instead of adding to it, so repeated presses do
            // not stack.
            if (swimmingJumpRequested)
            {
                swimmingJumpRequested = false;
                swimmingVelocity.y = IsInSwimmingSurfaceExitZone()
                    ? swimmingSurfaceExitImpulse
                    : swimmingImpulse;
            }

            var deltaTime = Time.fixedDeltaTime;
            var planeRight = GetMovementPlaneRight();
            var x = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove().x
                : 0f;
            var sprinting = IsSwimmingSprintPressed();
            var targetSpeed = swimmingHorizontalSpeed
                * (sprinting ? swimmingSprintMultiplier : 1f);
            var horizontalVelocity = Vector3.Dot(swimmingVelocity, planeRight);
            var targetHorizontalVelocity = x * targetSpeed;
            var horizontalRate = Mathf.Abs(x) > 0.001f
                ? swimmingAcceleration
                : swimmingResistance;

            horizontalVelocity = Mathf.MoveTowards(
                horizontalVelocity,
                targetHorizontalVelocity,
                horizontalRate * deltaTime);

            // Sinking applies after the jump, so a 6 impulse becomes 6 - 0.16 = 5.84 in the step
            // it is applied.
            var verticalVelocity = swimmingVelocity.y;
            verticalVelocity = Mathf.Max(
                verticalVelocity - swimmingSinkAcceleration * deltaTime,
                -swimmingMaximumFallSpeed);

            swimmingVelocity = planeRight * horizontalVelocity + Vector3.up * verticalVelocity;
            mover.SetVelocity(swimmingVelocity);
            savedVelocity = swimmingVelocity;
            // Movement velocity records the intended horizontal speed rather than the eased one.
            savedMovementVelocity = planeRight * targetHorizontalVelocity;
            ResetNonStandardMovementInput();
        }

        /// <summary>
        /// SpiderG exits to the remembered mode when the attachment is lost, on a jump, when no
        /// target pose is found, or when the attachment asks to detach at an edge. Otherwise the
        /// kinematic body is moved toward the pose.
        /// </summary>
        protected override void SpiderGControllerUpdate()
        {
            if (controlledBody == null
                || spiderGAttachment == null
                || !spiderGAttachment.IsAttached)
            {
                ExitSpiderGToRememberedMode(false);
                return;
            }

            if (spiderGJumpRequested)
            {
                spiderGJumpRequested = false;
                ExitSpiderGToRememberedMode(true);
                return;
            }

            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);

            var surfaceNormal = spiderGAttachment.GetSurfaceNormal();
            var worldRight = GetMovementPlaneRight();
            var planeNormal = GetMovementPlaneNormal(worldRight);
            // The heading is the line where the surface meets the movement plane. It is flipped to
            // agree with plane right, so pressing right moves toward plane right along the
            // surface.
            var surfaceHeading = Vector3.Cross(surfaceNormal, planeNormal).normalized;

            if (surfaceHeading.sqrMagnitude > 0.0001f
                && Vector3.Dot(surfaceHeading, worldRight) < 0f)
            {
                surfaceHeading = -surfaceHeading;
            }

            // When the surface normal lies along the plane normal the cross product vanishes, and
            // the heading falls back to plane right projected onto the surface.
            if (surfaceHeading.sqrMagnitude <= 0.0001f)
            {
                surfaceHeading = Vector3.ProjectOnPlane(worldRight, surfaceNormal).normalized;
            }

            var horizontalInput = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove().x
                : 0f;
            // Mathf.Sign returns 1 for zero input, but the magnitude passed next is then zero, so
            // there is no movement.
            var inputDirection = surfaceHeading * Mathf.Sign(horizontalInput);
            if (!spiderGAttachment.TryGetThirdPersonTargetPose(
                inputDirection,
                Mathf.Abs(horizontalInput),
                spiderGSpeed,
                spiderGTurnSpeed,
                0f,
                0f,
                spiderGSurfaceOffset,
                spiderGSurfaceProbeDistance,
                spiderGSurfaceProbeRadius,
                Time.fixedDeltaTime,
                out var targetBodyPosition,
                out var targetBodyRotation))
            {
                ExitSpiderGToRememberedMode(false);
                return;
            }

            // An edge release blocks that surface for spiderGReentryDelay so the character does
            // not reattach at once.
            if (spiderGAttachment.RequestedEdgeDetach)
            {
                blockedSpiderGSurface = CurrentSpiderGSurface;
                spiderGReentryAllowedTime = Time.time + spiderGReentryDelay;
                ExitSpiderGToRememberedMode(false);
                return;
            }
            // Exponential smoothing that scales with the step length. At 18 and 0.02 s the body
            // covers 1 - e^-0.36, about 30% of the gap, each step; zero or less snaps to the pose.
            var alignmentLerp = spiderGAlignmentSpeed <= 0f
                ? 1f
                : 1f - Mathf.Exp(-spiderGAlignmentSpeed * Time.fixedDeltaTime);
            controlledBody.position = Vector3.Lerp(
                controlledBody.position,
                targetBodyPosition,
                alignmentLerp);
            controlledBody.rotation = targetBodyRotation;
            // Velocities are zeroed because the body is kinematic in SpiderG and moved only by
            // position.
            controlledBody.linearVelocity = Vector3.zero;
            controlledBody.angularVelocity = Vector3.zero;

            // The attachment's relative velocity becomes the saved and zero-gravity velocities
            // read by the inherited code.
            savedVelocity = spiderGAttachment.RelativeVelocity;
            savedMovementVelocity = spiderGAttachment.RelativeVelocity;
            zeroGravityVelocity = spiderGAttachment.RelativeVelocity;
            ResetNonStandardMovementInput();
        }

        /// <summary>
        /// Climbing moves a normalized position along the ladder and drives the body toward the
        /// matching anchor through its velocity. Pushing past either end exits.
        /// </summary>
        protected override void LadderControllerUpdate()
        {
            if (controlledBody == null || currentLadder == null || !currentLadder.IsConfigured)
            {
                ExitLadder(savedMovementVelocity);
                return;
            }

            if (ladderJumpRequested)
            {
                ladderJumpRequested = false;
                ExitLadderByJump();
                return;
            }

            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);

            // Anchor at the current position before input is applied, compared with last step's
            // anchor to get the ladder's own motion. Moving 0.1 units in a 0.02 s step gives 5
            // units per second.
            var previousAvatarPosition = currentLadder.GetAvatarPosition(ladderPosition, ladderSide);
            var anchorVelocity = hasPreviousLadderAnchor
                ? (previousAvatarPosition - previousLadderAnchor) / Time.fixedDeltaTime
                : Vector3.zero;

            var vertical = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove().y
                : 0f;
            var speed = ladderSpeed * (IsLadderSprintPressed() ? ladderSprintMultiplier : 1f);
            // World speed becomes a fraction of the ladder: 3 × 0.02 / 6 = 0.01 per step on a
            // ladder of length 6.
            var desiredPosition = ladderPosition
                + (vertical * speed * Time.fixedDeltaTime / currentLadder.Length);
            // The character exits only when pushing past an end; resting at an end with no input
            // keeps it on.
            if ((vertical > 0f && desiredPosition >= 1f) || (vertical < 0f && desiredPosition <= 0f))
            {
                ladderPosition = Mathf.Clamp01(desiredPosition);
                // The body snaps to the end anchor and leaves with the climb speed along the
                // ladder plus the ladder's own velocity.
                var exitVelocity = currentLadder.Axis * vertical * speed + anchorVelocity;
                controlledBody.position = currentLadder.GetAvatarPosition(ladderPosition, ladderSide);
                ExitLadder(exitVelocity);
                return;
            }
            ladderPosition = Mathf.Clamp01(desiredPosition);

            var targetPosition = currentLadder.GetAvatarPosition(ladderPosition, ladderSide);
            var targetRotation = currentLadder.GetAvatarRotation(ladderSide);
            var nextPosition = ladderPositionAlignmentSpeed <= 0f
                ? targetPosition
                : Vector3.MoveTowards(
                    controlledBody.position,
                    targetPosition,
                    ladderPositionAlignmentSpeed * Time.fixedDeltaTime);

            // Velocity that reaches nextPosition in one step. With alignment speed 12 and a 0.02 s
            // step, the body closes at most 0.24 units per step.
            controlledBody.linearVelocity = (nextPosition - controlledBody.position) / Time.fixedDeltaTime;
            controlledBody.MoveRotation(ladderRotationSpeed <= 0f
                ? targetRotation
                : Quaternion.RotateTowards(
                    controlledBody.rotation,
                    targetRotation,
                    ladderRotationSpeed * Time.fixedDeltaTime));
            savedVelocity = controlledBody.linearVelocity;
            // Climb velocity plus ladder motion; ExitLadderByJump and early exits use it as the
            // base exit velocity.
            savedMovementVelocity = currentLadder.Axis * vertical * speed + anchorVelocity;
            // The target anchor becomes the reference for measuring the next step's ladder motion.
            previousLadderAnchor = targetPosition;
            hasPreviousLadderAnchor = true;
            ResetNonStandardMovementInput();
        }

        /// <summary>
        /// Routes the inherited action checks through the same mask, toggle and input checks used
        /// by this class.
        /// </summary>
        protected override bool CanUseMovementAction(TORLERIA_MovementAction action)
        {
            return IsMovementActionEnabled(action);
        }

        /// <summary>
        /// X and Z rotation are frozen to keep the body upright. Y stays free for facing turns, and
        /// position stays free because ConstrainPositionToMovementPlane enforces the plane.
        /// </summary>
        protected override void ConfigureRigidbody()
        {
            base.ConfigureRigidbody();

            var rigidbody = controlledBody != null ? controlledBody : GetComponent<Rigidbody>();
            if (rigidbody == null)
            {
                return;
            }

            rigidbody.constraints = RigidbodyConstraints.FreezeRotationX
                | RigidbodyConstraints.FreezeRotationZ;
        }

        public bool SupportsMovementMode(TORLERIA_MovementMode mode)
        {
            return mode == TORLERIA_MovementMode.StandardG
                || mode == TORLERIA_MovementMode.ZeroG
                || mode == TORLERIA_MovementMode.Flying
                || mode == TORLERIA_MovementMode.Swimming
                || mode == TORLERIA_MovementMode.SpiderG
                || mode == TORLERIA_MovementMode.Ladder;
        }

        /// <summary>
        /// Examples: Move | Sprint in StandardG passes, Steer in StandardG fails, and Move |
        /// Booster in Flying fails because Move is not in the flying mask.
        /// </summary>
        public bool SupportsMovementAction(
            TORLERIA_MovementMode mode,
            TORLERIA_MovementAction action)
        {
            if (action == TORLERIA_MovementAction.None)
            {
                return false;
            }

            var implementedActions = mode switch
            {
                TORLERIA_MovementMode.StandardG => ImplementedStandardGActions,
                TORLERIA_MovementMode.ZeroG => ImplementedZeroGActions,
                TORLERIA_MovementMode.Flying => ImplementedFlyingActions,
                TORLERIA_MovementMode.Swimming => ImplementedSwimmingActions,
                TORLERIA_MovementMode.SpiderG => ImplementedSpiderGActions,
                TORLERIA_MovementMode.Ladder => ImplementedLadderActions,
                _ => TORLERIA_MovementAction.None
            };

            return (implementedActions & action) == action;
        }

        /// <summary>
        /// An action is enabled only when the current mode implements it, its inspector toggle is
        /// on, and the input reader has an enabled input action named like the enum value.
        /// </summary>
        public bool IsMovementActionEnabled(TORLERIA_MovementAction action)
        {
            if (!SupportsMovementAction(CurrentMovementMode, action) || inputReader == null)
            {
                return false;
            }

            // Combined flags such as Move | Sprint can pass the mask but match no case here, so
            // they report false.
            var capabilityEnabled = action switch
            {
                TORLERIA_MovementAction.Move => CurrentMovementMode switch
                {
                    TORLERIA_MovementMode.ZeroG => allowZeroGMove,
                    TORLERIA_MovementMode.Swimming => allowSwimmingMove,
                    TORLERIA_MovementMode.SpiderG => allowSpiderGMove,
                    TORLERIA_MovementMode.Ladder => allowLadderMove,
                    _ => allowMove
                },
                TORLERIA_MovementAction.Jump => CurrentMovementMode switch
                {
                    TORLERIA_MovementMode.Swimming => allowSwimmingJump,
                    TORLERIA_MovementMode.SpiderG => allowSpiderGJump,
                    TORLERIA_MovementMode.Ladder => allowLadderJump,
                    _ => allowJump
                },
                TORLERIA_MovementAction.Sprint => CurrentMovementMode switch
                {
                    TORLERIA_MovementMode.StandardG => allowStandardGSprint,
                    TORLERIA_MovementMode.Ladder => allowLadderSprint,
                    TORLERIA_MovementMode.Swimming => allowSwimmingSprint,
                    _ => false
                },
                TORLERIA_MovementAction.Steer => allowFlyingSteer,
                TORLERIA_MovementAction.Booster => allowFlyingBooster,
                _ => false
            };

            if (!capabilityEnabled)
            {
                return false;
            }

            // Input actions are looked up by the enum value's name, such as "Sprint".
            var inputAction = inputReader.FindAction(action.ToString());
            return inputAction != null && inputAction.enabled;
        }

        /// <summary>
        /// Swimming, Ladder and SpiderG need their context already set: a volume, a configured
        /// ladder or a live attachment. The other modes only need support.
        /// </summary>
        public bool CanEnterMovementMode(TORLERIA_MovementMode mode)
        {
            if (mode == TORLERIA_MovementMode.Swimming)
            {
                return swimmingVolume != null;
            }

            if (mode == TORLERIA_MovementMode.Ladder)
            {
                return currentLadder != null && currentLadder.IsConfigured;
            }

            if (mode == TORLERIA_MovementMode.SpiderG)
            {
                return spiderGAttachment != null && spiderGAttachment.IsAttached;
            }

            return SupportsMovementMode(mode);
        }

        /// <summary>
        /// The plane reference is reset after switching so the first constrained update starts from
        /// where the change happened.
        /// </summary>
        public bool TrySetMovementMode(TORLERIA_MovementMode mode)
        {
            if (!CanEnterMovementMode(mode))
            {
                return false;
            }

            var targetMode = mode switch
            {
                TORLERIA_MovementMode.ZeroG => TORLERIA_3DMovementMode.ZeroG,
                TORLERIA_MovementMode.Flying => TORLERIA_3DMovementMode.Flying,
                TORLERIA_MovementMode.Swimming => TORLERIA_3DMovementMode.Swimming,
                TORLERIA_MovementMode.SpiderG => TORLERIA_3DMovementMode.SpiderG,
                TORLERIA_MovementMode.Ladder => TORLERIA_3DMovementMode.Ladder,
                _ => TORLERIA_3DMovementMode.StandardG
            };

            SetMovementMode(targetMode);
            RecalibrerPlanDeDeplacement();
            return true;
        }

        /// <summary>
        /// Callers that move the body can call this to reset the plane reference. Without a
        /// Rigidbody the flag is cleared, and the next constrain call tries again.
        /// </summary>
        public void RecalibrerPlanDeDeplacement()
        {
            controlledBody ??= GetComponent<Rigidbody>();

            if (controlledBody == null)
            {
                hasPreviousConstrainedPosition = false;
                return;
            }

            previousConstrainedPosition = controlledBody.position;
            hasPreviousConstrainedPosition = true;
        }

        /// <summary>
        /// Camera.main is looked up only when the cache is empty or its object was destroyed.
        /// </summary>
        Transform ResolveMovementPlaneCamera()
        {
            if (cachedMovementPlaneCamera == null)
            {
                var camera = Camera.main;
                cachedMovementPlaneCamera = camera != null ? camera.transform : null;
            }

            return cachedMovementPlaneCamera;
        }

        /// <summary>
        /// Uses the flattened camera right, then the stored fallback, then world right, so the
        /// result is a horizontal unit vector.
        /// </summary>
        Vector3 GetMovementPlaneRight()
        {
            var camera = ResolveMovementPlaneCamera();
            var right = Vector3.ProjectOnPlane(
                camera != null ? camera.right : fallbackMovementPlaneRight,
                Vector3.up).normalized;

            if (right.sqrMagnitude <= 0.0001f)
            {
                right = fallbackMovementPlaneRight;
            }

            if (right.sqrMagnitude <= 0.0001f)
            {
                right = Vector3.right;
            }

            return right;
        }

        /// <summary>
        /// The normal is right × up; with right = (1,0,0) it is (0,0,1), which makes the world XY
        /// plane the movement plane.
        /// </summary>
        static Vector3 GetMovementPlaneNormal(Vector3 planeRight)
        {
            var normal = Vector3.Cross(planeRight, Vector3.up).normalized;
            return normal.sqrMagnitude > 0.0001f ? normal : Vector3.forward;
        }

        /// <summary>
        /// Keeps only the in-plane part of the movement since the reference point. A drift of (0.2,
        /// 0, 0.3) with normal (0,0,1) becomes (0.2, 0, 0).
        /// </summary>
        void ConstrainPositionToMovementPlane(Vector3 planeNormal)
        {
            if (controlledBody == null)
            {
                return;
            }

            // Without a reference point, the current position becomes the reference and no
            // correction is made this time.
            if (!hasPreviousConstrainedPosition)
            {
                RecalibrerPlanDeDeplacement();
                return;
            }

            var delta = Vector3.ProjectOnPlane(
                controlledBody.position - previousConstrainedPosition,
                planeNormal);
            controlledBody.position = previousConstrainedPosition + delta;
        }

        void ConstrainVelocityToMovementPlane(Vector3 planeNormal)
        {
            if (controlledBody == null)
            {
                return;
            }

            var projectedVelocity = Vector3.ProjectOnPlane(controlledBody.linearVelocity, planeNormal);
            controlledBody.linearVelocity = projectedVelocity;

            // Each mode's own velocity store is flattened too, or it would push the body off the
            // plane again on the next step.
            if (MovementMode == TORLERIA_3DMovementMode.Flying)
            {
                flyingVelocity = Vector3.ProjectOnPlane(flyingVelocity, planeNormal);
            }
            else if (MovementMode == TORLERIA_3DMovementMode.Swimming)
            {
                swimmingVelocity = Vector3.ProjectOnPlane(swimmingVelocity, planeNormal);
            }
            else
            {
                SetMomentum(Vector3.ProjectOnPlane(GetMomentum(), planeNormal));
            }

            savedVelocity = projectedVelocity;
            savedMovementVelocity = Vector3.ProjectOnPlane(savedMovementVelocity, planeNormal);
        }

        /// <summary>
        /// Turns the root to face the plane direction of horizontal input. With no input the root
        /// keeps its facing unless forceWorldUp is set; then it turns back upright around its
        /// current horizontal facing.
        /// </summary>
        void OrientRootTowardsMovement(Vector3 planeRight, bool forceWorldUp)
        {
            if (controlledBody == null || inputReader == null)
            {
                return;
            }

            var x = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove().x
                : 0f;
            if (Mathf.Abs(x) <= 0.001f)
            {
                if (!forceWorldUp)
                {
                    return;
                }
            }

            var facing = Mathf.Abs(x) > 0.001f
                ? planeRight * Mathf.Sign(x)
                : Vector3.ProjectOnPlane(controlledBody.transform.forward, Vector3.up).normalized;

            // A forward pointing straight up or down has no horizontal part, so plane right is
            // used.
            if (facing.sqrMagnitude <= 0.0001f)
            {
                facing = planeRight;
            }

            var targetRotation = Quaternion.LookRotation(facing, Vector3.up);
            controlledBody.MoveRotation(rotationSpeed <= 0f
                ? targetRotation
                : Quaternion.RotateTowards(
                    controlledBody.rotation,
                    targetRotation,
                    rotationSpeed * Time.fixedDeltaTime));
        }

        /// <summary>
        /// The flying root faces along the plane by flyingFacingSign, and steering changes that
        /// sign only when turning around is allowed.
        /// </summary>
        void OrientFlyingRoot(Vector3 planeRight)
        {
            if (controlledBody == null)
            {
                return;
            }

            var steer = ReadFlyingSteer();
            if (flyingCanTurnAround && Mathf.Abs(steer.x) > 0.001f)
            {
                flyingFacingSign = Mathf.Sign(steer.x);
            }

            var targetRotation = Quaternion.LookRotation(
                planeRight * flyingFacingSign,
                Vector3.up);

            controlledBody.MoveRotation(rotationSpeed <= 0f
                ? targetRotation
                : Quaternion.RotateTowards(
                    controlledBody.rotation,
                    targetRotation,
                    rotationSpeed * Time.fixedDeltaTime));
        }

        bool IsFlyingBoosterPressed()
        {
            if (!IsMovementActionEnabled(TORLERIA_MovementAction.Booster))
            {
                return false;
            }

            var action = inputReader.FindAction(TORLERIA_MovementAction.Booster.ToString());
            return action != null && action.IsPressed();
        }

        /// <summary>
        /// Of the sprint helpers, only this one checks the mode itself. The swimming and ladder
        /// ones rely on IsMovementActionEnabled, which reads the current mode.
        /// </summary>
        bool IsStandardGSprintPressed()
        {
            if (CurrentMovementMode != TORLERIA_MovementMode.StandardG
                || !IsMovementActionEnabled(TORLERIA_MovementAction.Sprint))
            {
                return false;
            }

            var action = inputReader.FindAction(TORLERIA_MovementAction.Sprint.ToString());
            return action != null && action.IsPressed();
        }

        Vector2 ReadFlyingSteer()
        {
            if (!IsMovementActionEnabled(TORLERIA_MovementAction.Steer))
            {
                return Vector2.zero;
            }

            var action = inputReader.FindAction(TORLERIA_MovementAction.Steer.ToString());
            return action != null ? action.ReadValue<Vector2>() : Vector2.zero;
        }

        bool IsSwimmingSprintPressed()
        {
            if (!IsMovementActionEnabled(TORLERIA_MovementAction.Sprint))
            {
                return false;
            }

            var action = inputReader.FindAction(TORLERIA_MovementAction.Sprint.ToString());
            return action != null && action.IsPressed();
        }

        bool IsLadderSprintPressed()
        {
            if (!IsMovementActionEnabled(TORLERIA_MovementAction.Sprint))
            {
                return false;
            }

            var action = inputReader.FindAction(TORLERIA_MovementAction.Sprint.ToString());
            return action != null && action.IsPressed();
        }

        /// <summary>
        /// With the volume top at 10 and the defaults, the zone is 9.2 ≤ y ≤ 10.1.
        /// </summary>
        bool IsInSwimmingSurfaceExitZone()
        {
            if (swimmingVolume == null || controlledBody == null)
            {
                return false;
            }

            var surfaceY = swimmingVolume.bounds.max.y;
            var bodyY = controlledBody.position.y;
            return bodyY >= surfaceY - swimmingSurfaceExitZoneDepth
                && bodyY <= surfaceY + swimmingSurfaceTolerance;
        }

        /// <summary>
        /// Returns true only if the mode has become Swimming after the switch.
        /// </summary>
        public bool EnterSwimmingVolume(BoxCollider volume)
        {
            if (volume == null)
            {
                return false;
            }

            // Water overrides climbing: the ladder is left through its exit, which restores the
            // avatar state and blocks it for a short time.
            if (MovementMode == TORLERIA_3DMovementMode.Ladder)
            {
                ExitLadder(savedMovementVelocity);
            }

            swimmingVolume = volume;
            // Clearing the flag keeps a press made before entry from becoming a swim jump.
            swimmingJumpRequested = false;
            SetMovementMode(TORLERIA_3DMovementMode.Swimming);
            return MovementMode == TORLERIA_3DMovementMode.Swimming;
        }

        /// <summary>
        /// Exits from any volume other than the current one are ignored, so leaving a different
        /// volume does not end swimming.
        /// </summary>
        public void ExitSwimmingVolume(BoxCollider volume)
        {
            if (volume == null || swimmingVolume != volume)
            {
                return;
            }

            var wasSwimming = MovementMode == TORLERIA_3DMovementMode.Swimming;
            var exitVelocity = swimmingVelocity;
            swimmingVolume = null;
            swimmingJumpRequested = false;

            // The swimming velocity carries into walking as momentum, with its horizontal part as
            // the movement velocity.
            if (wasSwimming)
            {
                SetMovementMode(TORLERIA_3DMovementMode.StandardG);
                SetMomentum(exitVelocity);
                mover.SetVelocity(exitVelocity);
                savedVelocity = exitVelocity;
                savedMovementVelocity = Vector3.ProjectOnPlane(exitVelocity, Vector3.up);
            }
        }

        /// <summary>
        /// Records the avatar states that RestorePlayerStateAfterSpiderG switches between.
        /// </summary>
        public void ConfigureSpiderGStateReturn(
            PlayerStateConfiguration spiderGState,
            PlayerStateConfiguration returnState)
        {
            spiderGPlayerState = spiderGState;
            spiderGReturnPlayerState = returnState;
        }

        /// <summary>
        /// Applies the checks of TryEnterSpiderG without attaching. A surface qualifies only if it
        /// is action-entered, not blocked, and hit by the camera ray within
        /// spiderGAttachmentDistance.
        /// </summary>
        public bool CanAttachToSpiderG(TORLERIA_SpiderGSurface surface)
        {
            Ray ray;

            return CurrentMovementMode != TORLERIA_MovementMode.SpiderG
                && surface != null
                && surface.EntryProfile == TORLERIA_SpiderGEntryProfile.ParAction
                && !IsSpiderGSurfaceTemporarilyBlocked(surface)
                && TryGetSpiderGAttachmentRay(out ray)
                && surface.Raycast(ray, spiderGAttachmentDistance, out var _);
        }

        /// <summary>
        /// The return mode is recorded only after the attachment succeeds, and the attachment is
        /// undone if the mode switch is refused.
        /// </summary>
        public bool TryEnterSpiderG(TORLERIA_SpiderGSurface surface)
        {
            Ray ray;

            if (controlledBody == null
                || spiderGAttachment == null
                || surface == null
                || surface.EntryProfile != TORLERIA_SpiderGEntryProfile.ParAction
                || CurrentMovementMode == TORLERIA_MovementMode.SpiderG
                || IsSpiderGSurfaceTemporarilyBlocked(surface)
                || !TryGetSpiderGAttachmentRay(out ray))
            {
                return false;
            }

            var previousMode = CurrentMovementMode;
            // Passing up as the normal gives the character's horizontal forward.
            var preferredHeading = GetSpiderGPreferredHeading(Vector3.up);
            if (!spiderGAttachment.TryAttach(
                surface,
                ray,
                spiderGAttachmentDistance,
                preferredHeading))
            {
                return false;
            }

            spiderGReturnMode = previousMode;

            if (!TrySetMovementMode(TORLERIA_MovementMode.SpiderG))
            {
                spiderGAttachment.Detach(false);
                return false;
            }

            return true;
        }

        public bool TryEnterSpiderGFromContact(
            TORLERIA_SpiderGSurface surface,
            Vector3 contactPoint,
            Vector3 contactNormal)
        {
            if (controlledBody == null
                || spiderGAttachment == null
                || surface == null
                || surface.EntryProfile != TORLERIA_SpiderGEntryProfile.AuContact
                || CurrentMovementMode == TORLERIA_MovementMode.SpiderG
                || IsSpiderGSurfaceTemporarilyBlocked(surface))
            {
                return false;
            }

            // When a player manager exists, the SpiderG avatar state must be found before anything
            // changes. Without one, entry goes ahead with no state switch.
            var spiderGState = TORLERIA_LadderControllerUtility.FindAvatarState(
                playerManager,
                spiderGAvatarStateId,
                spiderGAvatarStateName);
            if (playerManager != null && spiderGState == null)
            {
                Debug.LogWarning(
                    "TORLERIA_3DSideScrollerController : renseigne un état Avatar SpiderG valide dans le controller.",
                    this);
                return false;
            }

            // The return state is captured before the switch so the exit can go back to it.
            var returnState = playerManager != null ? playerManager.CurrentPlayerState : null;
            var previousMode = CurrentMovementMode;
            var preferredHeading = GetSpiderGPreferredHeading(contactNormal);
            if (!spiderGAttachment.TryAttachAtContact(
                surface,
                contactPoint,
                contactNormal,
                preferredHeading))
            {
                return false;
            }

            spiderGReturnMode = previousMode;

            if (!TrySetMovementMode(TORLERIA_MovementMode.SpiderG))
            {
                spiderGAttachment.Detach(false);
                return false;
            }

            if (playerManager != null)
            {
                playerManager.SwitchPlayerState(spiderGState.GetStateNameOrId());
                ConfigureSpiderGStateReturn(playerManager.CurrentPlayerState, returnState);
            }

            return true;
        }

        /// <summary>
        /// Forward projected onto the surface, or plane right projected when forward lies along the
        /// normal. It can still be zero if both lie along it.
        /// </summary>
        Vector3 GetSpiderGPreferredHeading(Vector3 surfaceNormal)
        {
            var heading = Vector3.ProjectOnPlane(transform.forward, surfaceNormal).normalized;
            if (heading.sqrMagnitude <= 0.0001f)
            {
                heading = Vector3.ProjectOnPlane(GetMovementPlaneRight(), surfaceNormal).normalized;
            }

            return heading;
        }

        /// <summary>
        /// Ray from the camera, or from the character itself without a camera; it fails only if
        /// that forward is zero.
        /// </summary>
        bool TryGetSpiderGAttachmentRay(out Ray ray)
        {
            var camera = ResolveMovementPlaneCamera();
            if (camera == null)
            {
                camera = transform;
            }

            ray = new Ray(camera.position, camera.forward);
            return camera.forward.sqrMagnitude > 0.0001f;
        }

        /// <summary>
        /// If the remembered mode refuses, StandardG is tried, whose entry check always passes.
        /// </summary>
        void ExitSpiderGToRememberedMode(bool applyJumpImpulse)
        {
            if (!ExitSpiderGToMode(spiderGReturnMode, applyJumpImpulse))
            {
                ExitSpiderGToMode(TORLERIA_MovementMode.StandardG, applyJumpImpulse);
            }
        }

        bool ExitSpiderGToMode(
            TORLERIA_MovementMode targetMode,
            bool applyJumpImpulse)
        {
            // A target that can't be entered now is refused before detaching, so the fallback
            // still finds the attachment and keeps the exit velocity and jump impulse.
            if (CurrentMovementMode != TORLERIA_MovementMode.SpiderG
                || targetMode == TORLERIA_MovementMode.SpiderG
                || !CanEnterMovementMode(targetMode))
            {
                return false;
            }

            // The surface and its normal are read before Detach, which returns the exit velocity.
            var exitingSurface = CurrentSpiderGSurface;
            var exitNormal = spiderGAttachment != null
                ? spiderGAttachment.GetSurfaceNormal()
                : Vector3.zero;
            var exitVelocity = spiderGAttachment != null
                ? spiderGAttachment.Detach(true)
                : Vector3.zero;
            // A jump adds the normal times spiderGJumpImpulse; a wall with normal (-1,0,0) gives
            // an extra (-5,0,0). That surface is also blocked for the re-entry delay.
            if (applyJumpImpulse && exitNormal.sqrMagnitude > 0.0001f)
            {
                blockedSpiderGSurface = exitingSurface;
                spiderGReentryAllowedTime = Time.time + spiderGReentryDelay;
                exitVelocity += exitNormal * spiderGJumpImpulse;
            }

            if (!TrySetMovementMode(targetMode))
            {
                return false;
            }

            // Rotation snaps upright at once because the body may be tilted onto the surface.
            AlignImmediatelyToWorldUp();
            SetMomentum(exitVelocity);
            mover.SetVelocity(exitVelocity);
            savedVelocity = exitVelocity;
            savedMovementVelocity = Vector3.ProjectOnPlane(exitVelocity, Vector3.up);
            RestorePlayerStateAfterSpiderG();
            return true;
        }

        void AlignImmediatelyToWorldUp()
        {
            var horizontalFacing = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            if (horizontalFacing.sqrMagnitude <= 0.0001f)
            {
                horizontalFacing = GetMovementPlaneRight();
            }

            var targetRotation = Quaternion.LookRotation(horizontalFacing, Vector3.up);
            if (controlledBody != null)
            {
                controlledBody.rotation = targetRotation;
            }
            else
            {
                transform.rotation = targetRotation;
            }
        }

        /// <summary>
        /// Switches back only if the player is still in the recorded SpiderG state, so a state
        /// changed elsewhere is kept. The records are cleared in every case.
        /// </summary>
        void RestorePlayerStateAfterSpiderG()
        {
            if (playerManager != null
                && spiderGPlayerState != null
                && spiderGReturnPlayerState != null
                && playerManager.CurrentPlayerState == spiderGPlayerState)
            {
                playerManager.SwitchPlayerState(
                    spiderGReturnPlayerState.GetStateNameOrId());
            }

            spiderGPlayerState = null;
            spiderGReturnPlayerState = null;
        }

        /// <summary>
        /// After the delay the block is cleared; before it, only the blocked surface is refused.
        /// </summary>
        bool IsSpiderGSurfaceTemporarilyBlocked(TORLERIA_SpiderGSurface surface)
        {
            if (Time.time >= spiderGReentryAllowedTime)
            {
                blockedSpiderGSurface = null;
                return false;
            }

            return surface != null && surface == blockedSpiderGSurface;
        }

        /// <summary>
        /// Action entry applies only to ParAction ladders, and the shared re-entry time blocks both
        /// entry paths.
        /// </summary>
        public bool TryEnterLadder(TORLERIA_Ladder ladder)
        {
            if (ladder == null
                || ladder.EntryProfile != TORLERIA_LadderEntryProfile.ParAction
                || Time.time < ladderReentryAllowedTime)
            {
                return false;
            }

            return TryAttachToLadder(ladder);
        }

        public bool TryEnterLadderFromContact(TORLERIA_Ladder ladder)
        {
            if (ladder == null
                || ladder.EntryProfile != TORLERIA_LadderEntryProfile.AuContact
                || Time.time < ladderReentryAllowedTime)
            {
                return false;
            }

            // Same state handling as SpiderG contact entry: a player manager needs a found state,
            // and the prior state is saved before the switch.
            var ladderState = TORLERIA_LadderControllerUtility.FindAvatarState(
                playerManager,
                ladderAvatarStateId,
                ladderAvatarStateName);
            if (playerManager != null && ladderState == null)
            {
                Debug.LogWarning(
                    "TORLERIA_3DSideScrollerController : renseigne un état Avatar Ladder valide dans le controller.",
                    this);
                return false;
            }

            var returnState = playerManager != null ? playerManager.CurrentPlayerState : null;
            if (!TryAttachToLadder(ladder, true))
            {
                return false;
            }

            if (playerManager != null)
            {
                playerManager.SwitchPlayerState(ladderState.GetStateNameOrId());
                ConfigureLadderStateReturn(playerManager.CurrentPlayerState, returnState);
            }

            return true;
        }
        public void ConfigureLadderStateReturn(
            PlayerStateConfiguration ladderState,
            PlayerStateConfiguration returnState)
        {
            ladderPlayerState = ladderState;
            ladderReturnPlayerState = returnState;
        }

        /// <summary>
        /// Contact entry and action entry ask the ladder for its attachment differently; both yield
        /// a normalized position and a side.
        /// </summary>
        bool TryAttachToLadder(TORLERIA_Ladder ladder, bool fromContact = false)
        {
            if (ladder == null)
            {
                return false;
            }

            var found = fromContact
                ? ladder.TryGetContactAttachment(transform.position, out var position, out var side)
                : ladder.TryGetAttachment(transform.position, out position, out side);
            if (!found)
            {
                return false;
            }

            var planeRight = GetMovementPlaneRight();
            // The sign of the flattened forward along plane right gives the entry direction; a
            // forward across the plane gives +1.
            var facingSign = Vector3.Dot(
                Vector3.ProjectOnPlane(transform.forward, Vector3.up),
                planeRight);
            ladderEntryDirection = planeRight * (Mathf.Abs(facingSign) > 0.001f
                ? Mathf.Sign(facingSign)
                : 1f);
            currentLadder = ladder;
            ladderPosition = position;
            ladderSide = side;
            // Seeding the anchor makes the first climbing step measure zero ladder motion.
            previousLadderAnchor = ladder.GetAvatarPosition(ladderPosition, ladderSide);
            hasPreviousLadderAnchor = true;
            ladderJumpRequested = false;

            // If the mode is refused, the context is cleared so currentLadder does not linger.
            if (!TrySetMovementMode(TORLERIA_MovementMode.Ladder))
            {
                ClearLadderContext();
                return false;
            }

            return true;
        }

        /// <summary>
        /// With defaults and no horizontal input, the jump goes along the entry direction at 4 plus
        /// 5 up. Holding left jumps left at 4 × 1.5 = 6 plus 5 up, and the saved movement velocity
        /// is added in both cases.
        /// </summary>
        void ExitLadderByJump()
        {
            if (currentLadder == null)
            {
                return;
            }

            var planeRight = GetMovementPlaneRight();
            var horizontalInput = inputReader != null ? inputReader.ReadMove().x : 0f;
            var jumpDirection = ladderEntryDirection;
            var jumpSpeed = ladderJumpAwaySpeed;

            if (Mathf.Abs(horizontalInput) > 0.001f)
            {
                jumpDirection = planeRight * Mathf.Sign(horizontalInput);
                jumpSpeed *= ladderDirectedJumpMultiplier;
            }

            var exitVelocity = savedMovementVelocity
                + jumpDirection * jumpSpeed + Vector3.up * ladderJumpUpSpeed;
            ExitLadder(exitVelocity);
        }

        /// <summary>
        /// Runs while in Ladder mode or while ladder context remains. It sets the re-entry delay,
        /// clears the context, returns to StandardG with the exit velocity as momentum, and
        /// restores the avatar state.
        /// </summary>
        void ExitLadder(Vector3 exitVelocity)
        {
            if (MovementMode != TORLERIA_3DMovementMode.Ladder && currentLadder == null)
            {
                return;
            }

            ladderReentryAllowedTime = Time.time + ladderReentryDelay;
            ClearLadderContext();
            SetMovementMode(TORLERIA_3DMovementMode.StandardG);
            SetMomentum(exitVelocity);
            mover.SetVelocity(exitVelocity);
            RestorePlayerStateAfterLadder();
        }

        void RestorePlayerStateAfterLadder()
        {
            if (playerManager != null
                && ladderPlayerState != null
                && ladderReturnPlayerState != null
                && playerManager.CurrentPlayerState == ladderPlayerState)
            {
                playerManager.SwitchPlayerState(ladderReturnPlayerState.GetStateNameOrId());
            }

            ladderPlayerState = null;
            ladderReturnPlayerState = null;
        }

        /// <summary>
        /// ladderPosition and ladderSide are left as they are; TryAttachToLadder overwrites them on
        /// the next entry.
        /// </summary>
        void ClearLadderContext()
        {
            currentLadder = null;
            hasPreviousLadderAnchor = false;
            ladderJumpRequested = false;
        }

        /// <summary>
        /// Clears the inherited jump flags and the ceiling detector's flags; each non-standard mode
        /// update ends with this.
        /// </summary>
        void ResetNonStandardMovementInput()
        {
            jumpKeyWasLetGo = false;
            jumpKeyWasPressed = false;
            jumpKeyIsPressed = false;
            jumpInputIsLocked = false;
            ceilingDetector?.ResetFlags();
        }

        /// <summary>
        /// Subscribed in Setup and run on every mode change.
        /// </summary>
        void HandleMovementModeChanged(
            TORLERIA_3DMovementMode previousMode,
            TORLERIA_3DMovementMode currentMode)
        {
            if (previousMode == currentMode)
            {
                return;
            }

            if (controlledBody != null)
            {
                // SpiderG drives the body by position, so the body becomes kinematic with no
                // frozen axes. Leaving SpiderG restores physics and the upright constraints.
                if (currentMode == TORLERIA_3DMovementMode.SpiderG)
                {
                    controlledBody.isKinematic = true;
                    controlledBody.constraints = RigidbodyConstraints.None;
                }
                else if (previousMode == TORLERIA_3DMovementMode.SpiderG)
                {
                    controlledBody.isKinematic = false;
                    ConfigureRigidbody();
                }
            }

            // Flying starts from the body's current in-plane velocity, so speed carries over, and
            // from the side the character currently faces.
            if (currentMode == TORLERIA_3DMovementMode.Flying)
            {
                var planeRight = GetMovementPlaneRight();
                flyingVelocity = Vector3.ProjectOnPlane(
                    controlledBody != null ? controlledBody.linearVelocity : savedVelocity,
                    GetMovementPlaneNormal(planeRight));
                var facingSign = Vector3.Dot(
                    Vector3.ProjectOnPlane(transform.forward, Vector3.up),
                    planeRight);
                flyingFacingSign = Mathf.Abs(facingSign) > 0.001f
                    ? Mathf.Sign(facingSign)
                    : 1f;
            }
            else if (previousMode == TORLERIA_3DMovementMode.Flying)
            {
                flyingVelocity = Vector3.zero;
            }

            if (currentMode == TORLERIA_3DMovementMode.Swimming)
            {
                var planeRight = GetMovementPlaneRight();
                swimmingVelocity = Vector3.ProjectOnPlane(
                    controlledBody != null ? controlledBody.linearVelocity : savedVelocity,
                    GetMovementPlaneNormal(planeRight));
            }
            else if (previousMode == TORLERIA_3DMovementMode.Swimming)
            {
                swimmingVelocity = Vector3.zero;
            }

            // A jump latched for SpiderG is dropped in any other mode.
            if (currentMode != TORLERIA_3DMovementMode.SpiderG)
            {
                spiderGJumpRequested = false;
            }

            // The plane reference is reset to the position at the change.
            RecalibrerPlanDeDeplacement();
        }
    }
}
