/*
 * Drives a third-person avatar on top of TORLERIA_3DWalkerController, adding physics-driven zero
 * gravity, flying, swimming, surface attachment (SpiderG) and ladder locomotion, each run by its
 * own override of the base per-mode update hooks. Per-mode capability masks and inspector toggles
 * decide which input actions a mode accepts, and every input read passes through
 * IsMovementActionEnabled, which also needs the named input action to exist and be enabled.
 * Volumes, ladders and surfaces call the public Enter/TryEnter methods to switch modes.
 * HandleMovementModeChanged, subscribed in Setup, then realigns the root, neutralizes or restores
 * the visual turner and reconfigures the camera. A jetpack modifier adds thrust in StandardG,
 * ZeroG and SpiderG, and its action map is registered with the player manager while it is
 * equipped.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Cinemachine;

namespace TORLERIA
{
    /// <summary>
    /// The four controller interfaces are satisfied by the public members below. Mode selection is
    /// stored in the base class's MovementMode and only read back here through CurrentMovementMode.
    /// </summary>
    public class TORLERIA_ThirdPersonController : TORLERIA_3DWalkerController,
        IVE3_MovementController, IVE3_SwimmingController, IVE3_LadderController,
        IVE3_SpiderGController
    {
        /// <summary>
        /// Each mask lists the actions one mode can handle at all; SupportsMovementAction ANDs a
        /// request against the mask for the current mode. An action outside the mask stays refused
        /// even when its inspector toggle is on.
        /// </summary>
        private const TORLERIA_MovementAction ImplementedStandardGActions =
            TORLERIA_MovementAction.Move
                | TORLERIA_MovementAction.Look
                | TORLERIA_MovementAction.Sprint
                | TORLERIA_MovementAction.Jump;

        private const TORLERIA_MovementAction ImplementedZeroGActions =
            TORLERIA_MovementAction.Move
                | TORLERIA_MovementAction.Look
                | TORLERIA_MovementAction.Ascend
                | TORLERIA_MovementAction.Descend
                | TORLERIA_MovementAction.Rolling;

        /// <summary>
        /// Flying has no Move or Look bits, so the base move and look reads report disabled while
        /// flying. Control comes only from Throttle, Steer, Rudder and Booster.
        /// </summary>
        private const TORLERIA_MovementAction ImplementedFlyingActions =
            TORLERIA_MovementAction.Booster
                | TORLERIA_MovementAction.Throttle
                | TORLERIA_MovementAction.Steer
                | TORLERIA_MovementAction.Rudder;

        private const TORLERIA_MovementAction ImplementedSwimmingActions =
            TORLERIA_MovementAction.Move
                | TORLERIA_MovementAction.Look
                | TORLERIA_MovementAction.Sprint
                | TORLERIA_MovementAction.Jump
                | TORLERIA_MovementAction.Ascend
                | TORLERIA_MovementAction.Descend;


        private const TORLERIA_MovementAction ImplementedSpiderGActions =
            TORLERIA_MovementAction.Move
                | TORLERIA_MovementAction.Look
                | TORLERIA_MovementAction.Jump
                | TORLERIA_MovementAction.Rolling;

        /// <summary>
        /// Published through ImplementedMovementModes. It can name ImplementedLadderActions, which
        /// is declared further down, because a const is a compile-time value and does not depend on
        /// field initialization order.
        /// </summary>
        private static readonly TORLERIA_MovementModeCapabilities[] ImplementedModes =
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

        private const TORLERIA_MovementAction ImplementedLadderActions =
            TORLERIA_MovementAction.Move
                | TORLERIA_MovementAction.Look
                | TORLERIA_MovementAction.Sprint
                | TORLERIA_MovementAction.Jump
                | TORLERIA_MovementAction.Crouch
                | TORLERIA_MovementAction.Dash;

        /// <summary>
        /// The StandardG toggles are read by the last branch of IsActionAllowed, which handles
        /// every mode not matched by an earlier branch.
        /// </summary>
        [Header("StandardG")]
        [SerializeField, InspectorName("Move")]
        private bool allowMove = true;

        [SerializeField, InspectorName("Look")]
        private bool allowLook = true;

        [SerializeField, InspectorName("Sprint")]
        private bool allowStandardGSprint = true;

        /// <summary>
        /// GetCurrentMovementSpeed multiplies the base speed by this while Sprint reads as pressed.
        /// The Min(1) attribute keeps sprint from slowing the avatar in the inspector.
        /// </summary>
        [SerializeField, InspectorName("Sprint Speed Multiplier"), Min(1f)]
        private float standardGSprintMultiplier = 1.5f;

        [SerializeField, InspectorName("Jump")]
        private bool allowJump = true;

        /// <summary>
        /// These toggles are consulted only while the current mode is ZeroG. Clearing one makes
        /// IsMovementActionEnabled false, so every read of that action returns zero.
        /// </summary>
        [Header("ZeroG Actions")]
        [SerializeField, InspectorName("Move")]
        private bool allowZeroGMove = true;

        [SerializeField, InspectorName("Look")]
        private bool allowZeroGLook = true;

        [SerializeField, InspectorName("Rolling")]
        private bool allowZeroGRolling = true;

        [SerializeField, InspectorName("Ascend")]
        private bool allowZeroGAscend = true;

        [SerializeField, InspectorName("Descend")]
        private bool allowZeroGDescend = true;

        /// <summary>
        /// Flying toggles. Throttle, Steer, Rudder and Booster are all read through the helpers
        /// below, so a cleared toggle reads as zero throttle change, no steering, no rudder or no
        /// boost.
        /// </summary>
        [Header("Flying Actions")]
        [SerializeField, InspectorName("Throttle")]
        private bool allowFlyingThrottle = true;

        [SerializeField, InspectorName("Steer")]
        private bool allowFlyingSteer = true;

        [SerializeField, InspectorName("Rudder")]
        private bool allowFlyingRudder = true;

        [SerializeField, InspectorName("Booster")]
        private bool allowFlyingBooster = true;

        /// <summary>
        /// Swimming toggles. Jump here only matters at the surface, where SwimmingControllerUpdate
        /// turns a latched press into ExitSwimmingByJump.
        /// </summary>
        [Header("Swimming Actions")]
        [SerializeField, InspectorName("Move")]
        private bool allowSwimmingMove = true;
        [SerializeField, InspectorName("Look")]
        private bool allowSwimmingLook = true;
        [SerializeField, InspectorName("Sprint")]
        private bool allowSwimmingSprint = true;
        [SerializeField, InspectorName("Jump")]
        private bool allowSwimmingJump = true;
        [SerializeField, InspectorName("Ascend")]
        private bool allowSwimmingAscend = true;
        [SerializeField, InspectorName("Descend")]
        private bool allowSwimmingDescend = true;


        /// <summary>
        /// SpiderG toggles. Jump detaches from the surface, and Rolling is only read while there is
        /// no Move input.
        /// </summary>
        [Header("SpiderG Actions")]
        [SerializeField, InspectorName("Move")]
        private bool allowSpiderGMove = true;
        [SerializeField, InspectorName("Look")]
        private bool allowSpiderGLook = true;
        [SerializeField, InspectorName("Rolling")]
        private bool allowSpiderGRolling = true;
        [SerializeField, InspectorName("Jump")]
        private bool allowSpiderGJump = true;

        /// <summary>
        /// Ladder toggles. Crouch and Jump both leave the ladder, and Dash starts a timed climb
        /// boost.
        /// </summary>
        [Header("Ladder Actions")]
        [SerializeField, InspectorName("Move")]
        private bool allowLadderMove = true;
        [SerializeField, InspectorName("Look")]
        private bool allowLadderLook = true;
        [SerializeField, InspectorName("Sprint")]
        private bool allowLadderSprint = true;
        [SerializeField, InspectorName("Jump")]
        private bool allowLadderJump = true;
        [SerializeField, InspectorName("Crouch")]
        private bool allowLadderCrouch = true;
        [SerializeField, InspectorName("Dash")]
        private bool allowLadderDash = true;

        /// <summary>
        /// GetActionName returns these strings for the listed actions and the enum member name for
        /// every other action. The string must match an action in the input reader; when the lookup
        /// gives null, the action counts as disabled.
        /// </summary>
        [Header("ZeroG Inputs")]
        [SerializeField] private string rollingActionName = "Rolling";
        [SerializeField] private string ascendActionName = "Ascend";
        [SerializeField] private string descendActionName = "Descend";
        [SerializeField] private string throttleActionName = "Throttle";
        [SerializeField] private string steerActionName = "Steer";
        [SerializeField] private string rudderActionName = "Rudder";
        [SerializeField] private string boosterActionName = "Booster";

        /// <summary>
        /// Used by SimulateZeroGRotation. The alignment speed turns the angle between root and
        /// camera into a target angular velocity, the response scales how hard that target is
        /// chased, and the maximum torque caps the angular acceleration applied per step.
        /// </summary>
        [Header("ZeroG Rotation"), SerializeField, Min(0f)]
        private float zeroGRootAlignmentSpeed = 12f;
        [SerializeField, Min(0f)]
        private float zeroGRollingAngularSpeed = 25f;
        [SerializeField, Min(0f)]
        private float zeroGRotationResponse = 12f;
        [SerializeField, Min(0f)]
        private float zeroGMaximumRotationTorque = 20f;

        /// <summary>
        /// Flying target speed is flyingMaximumSpeed times throttle, times the booster multiplier
        /// while Booster is held. With the defaults 20 × 1.5 × 0.5 gives 15 m/s at half throttle
        /// with boost.
        /// </summary>
        [Header("Flying Propulsion"), SerializeField, Min(0f)]
        private float flyingMaximumSpeed = 20f;
        [SerializeField, Min(0f)]
        private float flyingAcceleration = 10f;
        [SerializeField, Min(0f)]
        private float flyingDeceleration = 4f;
        /// <summary>
        /// Throttle change per second at full Throttle axis. At 0.5 it takes two seconds of held
        /// input to go from 0 to full throttle.
        /// </summary>
        [SerializeField, Min(0f)]
        private float flyingThrottleChangeSpeed = 0.5f;
        [SerializeField, Min(1f)]
        private float flyingBoosterSpeedMultiplier = 1.5f;
        [SerializeField, Min(1f)]
        private float flyingBoosterAccelerationMultiplier = 1.25f;
        /// <summary>
        /// When false, ApplyFlyingAerodynamics is skipped, so flying has no gravity, lift or
        /// lateral drag, and velocity just follows the nose.
        /// </summary>
        [Header("Flying Aerodynamics"), SerializeField]
        private bool flyingUsesGravity;

        [Header("Flying Controls"), SerializeField, Min(0f)]
        private float flyingPitchSpeed = 75f;
        [SerializeField, Min(0f)]
        private float flyingRollSpeed = 100f;
        [SerializeField, Min(0f)]
        private float flyingRudderSpeed = 55f;
        /// <summary>
        /// Lift scales linearly between stall speed and full-lift speed through InverseLerp. With 6
        /// and 12, a forward speed of 9 m/s gives half lift, and at or below 6 m/s there is none.
        /// </summary>
        [SerializeField, Min(0f)]
        private float flyingStallSpeed = 6f;
        [SerializeField, Min(0f)]
        private float flyingFullLiftSpeed = 12f;
        /// <summary>
        /// At full lift the upward push along the root's up axis is gravity times this multiplier.
        /// In level flight with 1.05 that leaves a net 0.05 g upward.
        /// </summary>
        [SerializeField, Min(0f)]
        private float flyingLiftMultiplier = 1.05f;
        [SerializeField, Min(0f)]
        private float flyingLateralDrag = 2f;

        /// <summary>
        /// FindMissingReferences fills these by child name when left empty. SetFlyingCameraActive
        /// keeps exactly one of the pair active whenever both are assigned.
        /// </summary>
        [Header("Flying Camera")]
        [SerializeField]
        private CinemachineCamera standardCamera;
        [SerializeField]
        private CinemachineCamera flyingCamera;

        /// <summary>
        /// Swimming velocity moves toward the target at swimmingAcceleration while there is input
        /// and at swimmingResistance once the target is zero.
        /// </summary>
        [Header("Swimming Movement"), SerializeField, Min(0f)]
        private float swimmingSpeed = 5f;
        [SerializeField, Min(0f)]
        private float swimmingVerticalSpeed = 3f;
        [SerializeField, Min(0f)]
        private float swimmingAcceleration = 10f;
        [SerializeField, Min(0f)]
        private float swimmingResistance = 8f;
        [SerializeField, Min(1f)]
        private float swimmingSprintMultiplier = 1.5f;
        [SerializeField, Min(0f)]
        private float swimmingJumpSpeed = 6f;
        /// <summary>
        /// The swimming surface height is the volume's top minus this depth, and a surfaced swimmer
        /// is pinned at that height. With a top at y = 10 the body is held at y = 9.2.
        /// </summary>
        [SerializeField, Min(0f)]
        private float swimmingSurfaceImmersionDepth = 0.8f;
        /// <summary>
        /// How far below the surface height counts as reaching it. The Min(0.01) attribute keeps a
        /// small window so a rising swimmer can still catch the surface.
        /// </summary>
        [SerializeField, Min(0.01f)]
        private float swimmingSurfaceTolerance = 0.1f;
        [SerializeField, Min(0f)]
        private float swimmingRotationSpeed = 180f;

        /// <summary>
        /// These values are handed unchanged to the attachment's TryGetThirdPersonTargetPose each
        /// fixed step, except spiderGAlignmentSpeed, which sets the rotation smoothing here.
        /// </summary>
        [Header("SpiderG Movement"), SerializeField, Min(0f)]
        private float spiderGSpeed = 6f;
        [SerializeField, Min(0f)]
        private float spiderGTurnSpeed = 360f;
        [SerializeField, Min(0f)]
        private float spiderGSurfaceOffset = 0.45f;
        [SerializeField, Min(0f)]
        private float spiderGAlignmentSpeed = 18f;
        [SerializeField, Min(0.01f)]
        private float spiderGSurfaceProbeDistance = 0.8f;
        [SerializeField, Min(0f)]
        private float spiderGSurfaceProbeRadius = 0.15f;
        [SerializeField, Min(0f)]
        private float spiderGRollingSpeed = 90f;
        [SerializeField, Min(0f)]
        private float spiderGJumpImpulse = 5f;
        /// <summary>
        /// Maximum ray length for action-based attachment, used by both CanAttachToSpiderG and
        /// TryEnterSpiderG.
        /// </summary>
        [SerializeField, Min(0.01f)]
        private float spiderGAttachmentDistance = 100f;
        /// <summary>
        /// Identify the avatar state that contact entry switches to. FindAvatarState resolves them
        /// against the player manager.
        /// </summary>
        [SerializeField, HideInInspector] private string spiderGAvatarStateId;
        [SerializeField, HideInInspector] private string spiderGAvatarStateName;
        /// <summary>
        /// After an edge detach or a jump detach, the surface just left is refused for this many
        /// seconds by IsSpiderGSurfaceTemporarilyBlocked.
        /// </summary>
        [SerializeField, Min(0f)]
        private float spiderGReentryDelay = 0.3f;

        /// <summary>
        /// World units per second along the ladder. LadderControllerUpdate divides by the ladder's
        /// Length to turn this into a change of the normalized position.
        /// </summary>
        [Header("Ladder Movement"), SerializeField, Min(0f)]
        private float ladderSpeed = 3f;
        [SerializeField, Min(1f)]
        private float ladderSprintMultiplier = 1.75f;
        /// <summary>
        /// The dash multiplies climb speed for ladderDashDuration seconds. The cooldown counts from
        /// the dash's start, so with 0.25 and 0.5 the next dash is allowed 0.5 s after the previous
        /// one began.
        /// </summary>
        [SerializeField, Min(1f)]
        private float ladderDashMultiplier = 2.5f;
        [SerializeField, Min(0f)]
        private float ladderDashDuration = 0.25f;
        [SerializeField, Min(0f)]
        private float ladderDashCooldown = 0.5f;
        [SerializeField, Min(0f)]
        private float ladderPositionAlignmentSpeed = 12f;
        [SerializeField, Min(0f)]
        private float ladderRotationSpeed = 18f;
        /// <summary>
        /// ExitLadderByJump adds the up speed along the ladder axis and the away speed along the
        /// ladder front, signed by the side the avatar is on.
        /// </summary>
        [SerializeField, Min(0f)]
        private float ladderJumpUpSpeed = 5f;
        [SerializeField, Min(0f)]
        private float ladderJumpAwaySpeed = 4f;
        [SerializeField, HideInInspector] private string ladderAvatarStateId;
        [SerializeField, HideInInspector] private string ladderAvatarStateName;
        /// <summary>
        /// Every ladder exit sets ladderReentryAllowedTime this far ahead, and both entry paths
        /// refuse to attach until it has passed.
        /// </summary>
        [SerializeField, Min(0f)]
        private float ladderReentryDelay = 0.3f;

        /// <summary>
        /// The same settings object is passed to the jetpack modifier in Setup and is read again
        /// here for input and speed caps.
        /// </summary>
        [Header("Locomotion Modifiers")]
        [SerializeField]
        private TORLERIA_JetpackModifierSettings jetpack = new TORLERIA_JetpackModifierSettings();

        /// <summary>
        /// Stabilization only damps small motion. Linear damping needs no input and a speed below
        /// the linear threshold; angular damping needs the root aligned with the camera and a spin
        /// below the angular threshold in degrees per second.
        /// </summary>
        [Header("ZeroG Stabilization"), SerializeField]
        private bool zeroGAutomaticStabilization = true;
        [SerializeField, Min(0f)]
        private float zeroGLinearStabilizationThreshold = 0.5f;
        [SerializeField, Min(0f)]
        private float zeroGAngularStabilizationThreshold = 5f;
        [SerializeField, Min(0f)]
        private float zeroGAngularStabilizationStrength = 8f;

        /// <summary>
        /// Only the StandardG branch of ApplyThirdPersonMode uses this, to pick camera auto-align
        /// and the visual turner's facing mode.
        /// </summary>
        [Header("Third Person"), SerializeField]
        private TORLERIA_ThirdPersonMode thirdPersonMode =
            TORLERIA_ThirdPersonMode.VelocityCameraAutoAlign;
        [SerializeField]
        private TORLERIA_ThirdPersonCameraController cameraController;
        [SerializeField]
        private TORLERIA_TurnControllerVisual visualTurner;
        [SerializeField]
        private Transform cameraDirectionTarget;

        /// <summary>
        /// Captured in Setup from whatever mode the base started in.
        /// </summary>
        private TORLERIA_MovementMode initialMovementMode = TORLERIA_MovementMode.StandardG;
        /// <summary>
        /// The movement reference this class last wrote into movementReference.
        /// ApplyThirdPersonMode replaces the reference only while it still equals this value, so a
        /// reference assigned elsewhere survives.
        /// </summary>
        private Transform appliedMovementReference;
        private Rigidbody controlledBody;
        private Collider controlledCollider;
        /// <summary>
        /// Pairs StoreAndNeutralizeVisual with RestoreVisual. While set, the stored rotation and
        /// enabled flag are kept even across several free-mode changes, and
        /// AlignRootToVisualForFreeMovement is skipped.
        /// </summary>
        private bool visualStateStored;
        private bool storedVisualEnabled;
        private Quaternion storedVisualLocalRotation;
        /// <summary>
        /// Kept in the 0..1 range by Clamp01 and reset to 0 each time Flying is entered from
        /// another mode.
        /// </summary>
        private float flyingThrottle;
        private BoxCollider swimmingVolume;
        private bool swimmingAtSurface;
        /// <summary>
        /// Latched in Update from a frame-based press and consumed by the fixed-step
        /// SwimmingControllerUpdate, so a press between physics steps is not lost.
        /// </summary>
        private bool swimmingJumpRequested;
        /// <summary>
        /// Set when jumping out of water and cleared only by ExitSwimmingVolume for the stored
        /// volume. While set, EnterSwimmingVolume and CanEnterMovementMode refuse swimming, so the
        /// jump cannot be pulled back in while still inside the volume.
        /// </summary>
        private bool swimmingLockedUntilVolumeExit;
        private TORLERIA_Ladder currentLadder;
        /// <summary>
        /// Position along the current ladder, kept in 0..1 by Clamp01. ladderSide comes from the
        /// ladder's attachment query and is multiplied into the ladder front for the jump-away
        /// direction.
        /// </summary>
        private float ladderPosition;
        private float ladderSide = 1f;
        /// <summary>
        /// Both start at negative infinity so no dash is active and the first dash is never on
        /// cooldown.
        /// </summary>
        private float ladderDashUntil = float.NegativeInfinity;
        private float lastLadderDashTime = float.NegativeInfinity;
        /// <summary>
        /// The anchor from the previous ladder step. Its difference to the current anchor gives the
        /// ladder's own motion per step; the flag keeps the first step from using a stale anchor.
        /// </summary>
        private Vector3 previousLadderAnchor;
        private bool hasPreviousLadderAnchor;
        /// <summary>
        /// The avatar state entered for the ladder and the state to return to.
        /// RestorePlayerStateAfterLadder switches back only while the player is still in the ladder
        /// state.
        /// </summary>
        private PlayerStateConfiguration ladderPlayerState;
        private PlayerStateConfiguration ladderReturnPlayerState;
        /// <summary>
        /// Frame stamps used by HandleAvatarInputStarted so that only one ladder or SpiderG action
        /// is handled per frame.
        /// </summary>
        private int lastLadderInputFrame = -1;
        private float ladderReentryAllowedTime = float.NegativeInfinity;
        private TORLERIA_SpiderGAttachment spiderGAttachment;
        private PlayerStateConfiguration spiderGPlayerState;
        private PlayerStateConfiguration spiderGReturnPlayerState;
        /// <summary>
        /// Mode to return to after leaving SpiderG, recorded only once an attachment has succeeded.
        /// </summary>
        private TORLERIA_MovementMode spiderGReturnMode = TORLERIA_MovementMode.StandardG;
        private int lastSpiderGInputFrame = -1;
        private float spiderGReentryAllowedTime = float.NegativeInfinity;
        /// <summary>
        /// The surface refused until spiderGReentryAllowedTime, so a detach does not immediately
        /// reattach to the same surface.
        /// </summary>
        private TORLERIA_SpiderGSurface blockedSpiderGSurface;
        private TORLERIA_JetpackModifier jetpackModifier;
        /// <summary>
        /// The input currently registered with the player manager as a supplemental action map.
        /// SynchronizeJetpackActionMap compares against it to register only on change.
        /// </summary>
        private TORLERIA_InteractionInput registeredJetpackInput;

        public TORLERIA_ControllerType ControllerType => TORLERIA_ControllerType.TPV;
        public TORLERIA_MovementMode InitialMovementMode => initialMovementMode;

        /// <summary>
        /// Maps the base 3D mode onto the public mode enum. Any 3D mode without its own arm reports
        /// StandardG.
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

        public IReadOnlyList<TORLERIA_MovementModeCapabilities> ImplementedMovementModes =>
            ImplementedModes;

        public TORLERIA_ThirdPersonMode ThirdPersonMode => thirdPersonMode;
        public TORLERIA_ThirdPersonCameraController CameraController => cameraController;
        public TORLERIA_TurnControllerVisual VisualTurner => visualTurner;
        public Transform CameraDirectionTarget => cameraDirectionTarget;
        public float ZeroGRollingAngularSpeed => zeroGRollingAngularSpeed;
        public float FlyingThrottle => flyingThrottle;
        public Transform LadderControllerTransform => transform;
        public TORLERIA_Ladder CurrentLadder => currentLadder;
        public Transform SpiderGControllerTransform => transform;
        public TORLERIA_SpiderGSurface CurrentSpiderGSurface => spiderGAttachment?.Surface;
        public TORLERIA_JetpackModifierSettings JetpackSettings => jetpack;

        /// <summary>
        /// Order matters here. The attachment gets every child collider including inactive ones,
        /// the initial mode is captured before any change, and missing references are filled before
        /// the mode handler touches the camera. The handler is then run once with the same mode as
        /// previous and current, which neutralizes the visual and configures the camera when
        /// starting in a free mode and does nothing when starting in StandardG.
        /// </summary>
        protected override void Setup()
        {
            base.Setup();
            controlledBody = GetComponent<Rigidbody>();
                controlledCollider = GetComponent<Collider>();
            spiderGAttachment = new TORLERIA_SpiderGAttachment(
                controlledBody,
                GetComponentsInChildren<Collider>(true));
            jetpackModifier = new TORLERIA_JetpackModifier(jetpack);
            initialMovementMode = CurrentMovementMode;
            FindMissingReferences();
            MovementModeChanged += HandleMovementModeChanged;
            HandleMovementModeChanged(MovementMode, MovementMode);
            ApplyThirdPersonMode();
        }

        /// <summary>
        /// The input event is only subscribed when a player manager exists; without one, Update
        /// polls ladder and SpiderG buttons directly. Syncing here registers the jetpack map again
        /// if it is equipped.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            if (playerManager != null)
                playerManager.InputActionStarted += HandleAvatarInputStarted;

            SynchronizeJetpackActionMap();
        }

        /// <summary>
        /// Unregistering the map and clearing registeredJetpackInput makes the next
        /// SynchronizeJetpackActionMap, run by OnEnable, see a change and register again. Any
        /// surface attachment is dropped without the detach impulse before the base is disabled.
        /// </summary>
        protected override void OnDisable()
        {
            if (playerManager != null)
            {
                playerManager.InputActionStarted -= HandleAvatarInputStarted;
                playerManager.UnregisterSupplementalActionMap(this);
            }
            registeredJetpackInput = null;
            jetpackModifier?.ResetThrust();

            spiderGAttachment?.Detach(false);
            base.OnDisable();
        }

        /// <summary>
        /// Every public mode except those not listed here is rejected by CanEnterMovementMode and
        /// ExitSpiderGToMode.
        /// </summary>
        public bool SupportsMovementMode(TORLERIA_MovementMode mode)
            => mode == TORLERIA_MovementMode.StandardG
               || mode == TORLERIA_MovementMode.ZeroG
               || mode == TORLERIA_MovementMode.Flying
               || mode == TORLERIA_MovementMode.Swimming
               || mode == TORLERIA_MovementMode.SpiderG
               || mode == TORLERIA_MovementMode.Ladder;

        /// <summary>
        /// The mask test requires every bit of the requested action to be present. In StandardG a
        /// combined Move|Jump passes, while Move|Ascend fails because Ascend is missing. None never
        /// counts as supported.
        /// </summary>
        public bool SupportsMovementAction(
            TORLERIA_MovementMode mode,
            TORLERIA_MovementAction action)
        {
            if (action == TORLERIA_MovementAction.None)
                return false;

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
        /// Four gates must all pass: the current mode supports the action, its inspector toggle
        /// allows it, an input reader exists, and the named input action is found and enabled.
        /// Every Read helper below starts with this check, which is also why inputReader is
        /// non-null wherever ReadMove is called after it.
        /// </summary>
        public bool IsMovementActionEnabled(TORLERIA_MovementAction action)
        {
            if (!SupportsMovementAction(CurrentMovementMode, action)
                || !IsActionAllowed(action)
                || inputReader == null)
            {
                return false;
            }

            var inputAction = inputReader.FindAction(GetActionName(action));
            return inputAction != null && inputAction.enabled;
        }

        /// <summary>
        /// Looks up the toggle for the current mode. Actions that mode does not list return false,
        /// and the final switch covers StandardG and any mode without its own branch.
        /// </summary>
        private bool IsActionAllowed(TORLERIA_MovementAction action)
        {
            if (CurrentMovementMode == TORLERIA_MovementMode.ZeroG)
            {
                return action switch
                {
                    TORLERIA_MovementAction.Move => allowZeroGMove,
                    TORLERIA_MovementAction.Look => allowZeroGLook,
                    TORLERIA_MovementAction.Rolling => allowZeroGRolling,
                    TORLERIA_MovementAction.Ascend => allowZeroGAscend,
                    TORLERIA_MovementAction.Descend => allowZeroGDescend,
                    _ => false
                };
            }

            if (CurrentMovementMode == TORLERIA_MovementMode.Flying)
            {
                return action switch
                {
                    TORLERIA_MovementAction.Throttle => allowFlyingThrottle,
                    TORLERIA_MovementAction.Steer => allowFlyingSteer,
                    TORLERIA_MovementAction.Rudder => allowFlyingRudder,
                    TORLERIA_MovementAction.Booster => allowFlyingBooster,
                    _ => false
                };
            }

            if (CurrentMovementMode == TORLERIA_MovementMode.Swimming)
            {
                return action switch
                {
                    TORLERIA_MovementAction.Move => allowSwimmingMove,
                    TORLERIA_MovementAction.Look => allowSwimmingLook,
                    TORLERIA_MovementAction.Sprint => allowSwimmingSprint,
                    TORLERIA_MovementAction.Jump => allowSwimmingJump,
                    TORLERIA_MovementAction.Ascend => allowSwimmingAscend,
                    TORLERIA_MovementAction.Descend => allowSwimmingDescend,
                    _ => false
                };
            }

            if (CurrentMovementMode == TORLERIA_MovementMode.SpiderG)
            {
                return action switch
                {
                    TORLERIA_MovementAction.Move => allowSpiderGMove,
                    TORLERIA_MovementAction.Look => allowSpiderGLook,
                    TORLERIA_MovementAction.Rolling => allowSpiderGRolling,
                    TORLERIA_MovementAction.Jump => allowSpiderGJump,
                    _ => false
                };
            }

            if (CurrentMovementMode == TORLERIA_MovementMode.Ladder)
            {
                return action switch
                {
                    TORLERIA_MovementAction.Move => allowLadderMove,
                    TORLERIA_MovementAction.Look => allowLadderLook,
                    TORLERIA_MovementAction.Sprint => allowLadderSprint,
                    TORLERIA_MovementAction.Jump => allowLadderJump,
                    TORLERIA_MovementAction.Crouch => allowLadderCrouch,
                    TORLERIA_MovementAction.Dash => allowLadderDash,
                    _ => false
                };
            }

            return action switch
            {
                TORLERIA_MovementAction.Move => allowMove,
                TORLERIA_MovementAction.Look => allowLook,
                TORLERIA_MovementAction.Sprint => allowStandardGSprint,
                TORLERIA_MovementAction.Jump => allowJump,
                _ => false
            };
        }

        /// <summary>
        /// Swimming needs a stored volume and no jump lock. SpiderG needs the attachment to be
        /// attached already, so callers attach first and then change mode. Ladder needs a
        /// configured current ladder, and every other supported mode is always allowed.
        /// </summary>
        public bool CanEnterMovementMode(TORLERIA_MovementMode mode)
        {
            if (!SupportsMovementMode(mode))
                return false;

            if (mode == TORLERIA_MovementMode.Swimming)
            {
                return swimmingVolume != null && !swimmingLockedUntilVolumeExit;
            }

            if (mode == TORLERIA_MovementMode.SpiderG)
            {
                return spiderGAttachment != null && spiderGAttachment.IsAttached;
            }

            return mode != TORLERIA_MovementMode.Ladder
                   || (currentLadder != null && currentLadder.IsConfigured);
        }

        /// <summary>
        /// Leaving SpiderG goes through ExitSpiderGToMode so the attachment is detached and the
        /// player state restored. That path applies its own checks instead of CanEnterMovementMode.
        /// </summary>
        public bool TrySetMovementMode(TORLERIA_MovementMode mode)
        {
            if (CurrentMovementMode == TORLERIA_MovementMode.SpiderG
                && mode != TORLERIA_MovementMode.SpiderG)
            {
                return ExitSpiderGToMode(mode, false);
            }

            if (!CanEnterMovementMode(mode))
                return false;

            SetMovementMode(mode switch
            {
                TORLERIA_MovementMode.ZeroG => TORLERIA_3DMovementMode.ZeroG,
                TORLERIA_MovementMode.Flying => TORLERIA_3DMovementMode.Flying,
                TORLERIA_MovementMode.Swimming => TORLERIA_3DMovementMode.Swimming,
                TORLERIA_MovementMode.SpiderG => TORLERIA_3DMovementMode.SpiderG,
                TORLERIA_MovementMode.Ladder => TORLERIA_3DMovementMode.Ladder,
                _ => TORLERIA_3DMovementMode.StandardG
            });
            return true;
        }

        /// <summary>
        /// The third-person setup and jetpack map are refreshed every frame. Edge-triggered buttons
        /// are read here because WasPressedThisFrame is frame-based; ladder and SpiderG buttons are
        /// only polled when there is no player manager, since HandleAvatarInputStarted handles them
        /// otherwise. The base update runs last.
        /// </summary>
        protected override void Update()
        {
            ApplyThirdPersonMode();
            SynchronizeJetpackActionMap();

            if (CurrentMovementMode == TORLERIA_MovementMode.Swimming
                && CanProcessLocalControl
                && WasPressedThisFrame(TORLERIA_MovementAction.Jump))
            {
                swimmingJumpRequested = true;
            }
            else if (CurrentMovementMode == TORLERIA_MovementMode.Ladder
                     && CanProcessLocalControl
                     && playerManager == null)
            {
                if (WasPressedThisFrame(TORLERIA_MovementAction.Jump))
                    ExitLadderByJump();
                else if (WasPressedThisFrame(TORLERIA_MovementAction.Crouch))
                    ExitLadderByCrouch();
                else if (WasPressedThisFrame(TORLERIA_MovementAction.Dash))
                    StartLadderDash();
            }
            else if (CurrentMovementMode == TORLERIA_MovementMode.SpiderG
                     && CanProcessLocalControl
                     && playerManager == null
                     && WasPressedThisFrame(TORLERIA_MovementAction.Jump))
            {
                DetachFromSpiderG();
            }

            base.Update();
        }

        /// <summary>
        /// Modes without jetpack handling reset the thrust before each step. The StandardG jetpack
        /// is applied after base.ControllerUpdate has run for the step.
        /// </summary>
        protected override void ControllerUpdate()
        {
            if (MovementMode != TORLERIA_3DMovementMode.StandardG
                && MovementMode != TORLERIA_3DMovementMode.ZeroG
                && MovementMode != TORLERIA_3DMovementMode.SpiderG)
            {
                jetpackModifier?.ResetThrust();
            }

            base.ControllerUpdate();

            if (MovementMode == TORLERIA_3DMovementMode.StandardG)
                ApplyJetpackToStandardG();
        }

        /// <summary>
        /// Turns the jetpack effect on or off. IsJetpackInputPressed reads false while the effect
        /// is disabled, so no thrust is requested.
        /// </summary>
        public void ActiverJetpack() => jetpackModifier?.EnableEffect();

        public void DesactiverJetpack() => jetpackModifier?.DisableEffect();

        protected override bool CanUseMovementAction(TORLERIA_MovementAction action)
            => IsMovementActionEnabled(action);

        /// <summary>
        /// With a base speed of 4 and the default multiplier of 1.5, holding Sprint gives 6.
        /// ReadPressed returns 0 when Sprint is not enabled for the current mode.
        /// </summary>
        protected override float GetCurrentMovementSpeed()
        {
            var sprintMultiplier = ReadPressed(TORLERIA_MovementAction.Sprint) > 0f
                ? standardGSprintMultiplier
                : 1f;

            return base.GetCurrentMovementSpeed() * sprintMultiplier;
        }

        /// <summary>
        /// ZeroG moves relative to the root's own axes; SimulateZeroGRotation turns the root toward
        /// the camera, so input follows the camera with some lag.
        /// </summary>
        protected override Transform GetZeroGravityMovementReference()
            => transform;

        /// <summary>
        /// Force-based zero gravity. Input adds mass-independent acceleration, and with no input
        /// small drift is damped. Speed is then limited, the root is torqued toward the camera, the
        /// jetpack is applied, and the body's velocity is mirrored into the base class fields.
        /// </summary>
        protected override void ZeroGravityControllerUpdate()
        {
            if (controlledBody == null)
                return;

            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);

            var input = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove()
                : Vector2.zero;
            // ReadPressed returns 0 or 1, so this is -1, 0 or 1, and holding both Ascend and
            // Descend cancels out.
            var verticalInput = ReadPressed(TORLERIA_MovementAction.Ascend)
                - ReadPressed(TORLERIA_MovementAction.Descend);

            var reference = GetZeroGravityMovementReference();
            var direction = reference.right * input.x
                            + reference.forward * input.y
                            + transform.up * verticalInput;
            // Clamping to length 1 keeps combined horizontal and vertical input from exceeding
            // full acceleration.
            direction = Vector3.ClampMagnitude(direction, 1f);

            if (direction.sqrMagnitude > 0.0001f)
            {
                controlledBody.AddForce(
                    direction * ZeroGravityAcceleration,
                    ForceMode.Acceleration);
            }
            else
            {
                StabilizeZeroGLinearVelocity();
            }

            LimitZeroGLinearSpeed();

            SimulateZeroGRotation();
            ApplyJetpackToZeroG();

            // savedMovementVelocity holds the intended direction at full speed, not the actual
            // velocity; savedVelocity holds the body's real velocity.
            zeroGravityVelocity = controlledBody.linearVelocity;
            savedVelocity = zeroGravityVelocity;
            savedMovementVelocity = direction * ZeroGravityMaxSpeed;

            // Jump bookkeeping and ceiling flags are cleared on every zero-gravity step, so no
            // jump state from this mode is still set when another mode takes over.
            jumpKeyWasLetGo = false;
            jumpKeyWasPressed = false;
            jumpKeyIsPressed = false;
            jumpInputIsLocked = false;
            ceilingDetector?.ResetFlags();
        }

        /// <summary>
        /// Throttle integrates over time, velocity is pulled toward the nose direction at the
        /// throttled cruise speed, aerodynamics optionally bend it, and the root is then rotated by
        /// the steering inputs.
        /// </summary>
        protected override void FlyingControllerUpdate()
        {
            if (controlledBody == null)
                return;

            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);
            var deltaTime = Time.fixedDeltaTime;

            // At full Throttle axis, a change speed of 0.5 and a 0.02 s step, throttle rises by
            // 0.01 per step.
            flyingThrottle = Mathf.Clamp01(
                flyingThrottle + ReadAxis(TORLERIA_MovementAction.Throttle)
                * flyingThrottleChangeSpeed
                * deltaTime);

            var steer = ReadVector2(TORLERIA_MovementAction.Steer);
            var rudder = ReadAxis(TORLERIA_MovementAction.Rudder);
            var boostIsPressed = ReadPressed(TORLERIA_MovementAction.Booster) > 0f;
            var cruiseSpeed = flyingMaximumSpeed
                              * (boostIsPressed ? flyingBoosterSpeedMultiplier : 1f);
            var acceleration = flyingAcceleration
                               * (boostIsPressed
                                   ? flyingBoosterAccelerationMultiplier
                                   : 1f);

            var targetVelocity = transform.forward
                                 * (cruiseSpeed * flyingThrottle);
            // While throttle is above zero the velocity changes at the acceleration rate; at zero
            // throttle it changes at the deceleration rate. With acceleration 10 and a 0.02 s
            // step, that is 0.2 m/s per step.
            var maximumSpeedChange = (flyingThrottle > 0f
                                         ? acceleration
                                         : flyingDeceleration)
                                     * deltaTime;

            var velocity = Vector3.MoveTowards(
                controlledBody.linearVelocity,
                targetVelocity,
                maximumSpeedChange);
            // Aerodynamics run after the propulsion step, so gravity, lift and drag act on the
            // velocity already pulled toward the target.
            if (flyingUsesGravity)
                ApplyFlyingAerodynamics(ref velocity, deltaTime);

            controlledBody.linearVelocity = velocity;
            RotateFlyingRoot(steer, rudder, deltaTime);

            zeroGravityVelocity = velocity;
            savedVelocity = velocity;
            savedMovementVelocity = targetVelocity;
            jumpKeyWasLetGo = false;
            jumpKeyWasPressed = false;
            jumpKeyIsPressed = false;
            jumpInputIsLocked = false;
            ceilingDetector?.ResetFlags();
        }

        /// <summary>
        /// Camera-relative swimming with a surface state. A latched jump at the surface leaves the
        /// water; otherwise velocity moves toward the input target, a surfaced swimmer is pinned at
        /// surface height, and the root is turned toward the motion.
        /// </summary>
        protected override void SwimmingControllerUpdate()
        {
            if (controlledBody == null)
                return;

            // A lost volume reference drops straight back to StandardG.
            if (swimmingVolume == null)
            {
                SetMovementMode(TORLERIA_3DMovementMode.StandardG);
                return;
            }

            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);

            // The latch is cleared whether or not it is used. A jump pressed below the surface is
            // simply discarded.
            if (swimmingJumpRequested)
            {
                swimmingJumpRequested = false;
                if (swimmingAtSurface)
                {
                    ExitSwimmingByJump();
                    return;
                }
            }

            var deltaTime = Time.fixedDeltaTime;
            var surfaceHeight = swimmingVolume.bounds.max.y - swimmingSurfaceImmersionDepth;
            var input = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove()
                : Vector2.zero;
            var ascendInput = ReadPressed(TORLERIA_MovementAction.Ascend);
            var descendInput = ReadPressed(TORLERIA_MovementAction.Descend);
            var verticalInput = ascendInput - descendInput;
            // Any Descend input releases the surface pin at once, so the swimmer can dive.
            if (descendInput > 0f)
                swimmingAtSurface = false;

            // Uses the camera's heading flattened onto the horizontal plane, or the root's when no
            // camera controller is set.
            var cameraTransform = cameraController != null
                ? cameraController.transform
                : transform;
            var horizontalForward = Vector3.ProjectOnPlane(
                cameraTransform.forward,
                Vector3.up).normalized;
            var horizontalRight = Vector3.ProjectOnPlane(
                cameraTransform.right,
                Vector3.up).normalized;
            // A camera looking straight up or down flattens to almost nothing, so the root's
            // forward, and then the cross product with world up, stand in.
            if (horizontalForward.sqrMagnitude <= 0.0001f)
                horizontalForward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            if (horizontalRight.sqrMagnitude <= 0.0001f)
                horizontalRight = Vector3.Cross(Vector3.up, horizontalForward).normalized;

            var horizontalDirection = Vector3.ClampMagnitude(
                horizontalRight * input.x + horizontalForward * input.y,
                1f);
            var sprintIsPressed = ReadPressed(TORLERIA_MovementAction.Sprint) > 0f;
            var cruiseSpeed = swimmingSpeed * (sprintIsPressed ? swimmingSprintMultiplier : 1f);
            // The surface is caught only while rising and within tolerance of surface height. With
            // the surface at 9.2 and tolerance 0.1, holding Ascend at y 9.1 or above sets the
            // flag.
            if (!swimmingAtSurface
                && verticalInput > 0f
                && controlledBody.position.y >= surfaceHeight - swimmingSurfaceTolerance)
            {
                swimmingAtSurface = true;
            }
            // At the surface, upward input is ignored and the body is moved to the exact surface
            // height each step.
            if (swimmingAtSurface)
            {
                if (verticalInput > 0f)
                    verticalInput = 0f;
                var surfacePosition = controlledBody.position;
                surfacePosition.y = surfaceHeight;
                controlledBody.MovePosition(surfacePosition);
            }

            var targetVelocity = horizontalDirection * cruiseSpeed
                                 + Vector3.up * (verticalInput * swimmingVerticalSpeed);
            // The acceleration rate is used while there is a target velocity, and the resistance
            // rate slows the swimmer once input stops.
            var speedChange = targetVelocity.sqrMagnitude > 0.0001f
                ? swimmingAcceleration
                : swimmingResistance;
            var velocity = Vector3.MoveTowards(
                controlledBody.linearVelocity,
                targetVelocity,
                speedChange * deltaTime);
            // A surfaced swimmer keeps no vertical velocity, so the height pin is not fought by
            // leftover vertical speed.
            if (swimmingAtSurface && descendInput <= 0f)
                velocity.y = 0f;
            controlledBody.linearVelocity = velocity;
            OrientSwimmingRoot(horizontalDirection, targetVelocity, deltaTime);

            zeroGravityVelocity = velocity;
            savedVelocity = velocity;
            savedMovementVelocity = targetVelocity;
            jumpKeyWasLetGo = false;
            jumpKeyWasPressed = false;
            jumpKeyIsPressed = false;
            jumpInputIsLocked = false;
            ceilingDetector?.ResetFlags();
        }

        /// <summary>
        /// At the surface the root faces horizontal input, or keeps its flattened forward with no
        /// input; underwater it faces the full 3D target velocity and can pitch. World up is the up
        /// vector unless the facing is within about 8 degrees of vertical, where the current up
        /// projected onto the facing is used instead.
        /// </summary>
        private void OrientSwimmingRoot(
            Vector3 horizontalDirection,
            Vector3 targetVelocity,
            float deltaTime)
        {
            Vector3 desiredForward;
            if (swimmingAtSurface)
            {
                desiredForward = horizontalDirection.sqrMagnitude > 0.0001f
                    ? horizontalDirection
                    : Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            }
            else
            {
                desiredForward = targetVelocity.sqrMagnitude > 0.0001f
                    ? targetVelocity.normalized
                    : transform.forward;
            }

            // Possible at the surface with no input while the root points straight up or down; the
            // rotation is then left alone.
            if (desiredForward.sqrMagnitude <= 0.0001f)
                return;

            var desiredUp = Mathf.Abs(Vector3.Dot(desiredForward, Vector3.up)) > 0.99f
                ? Vector3.ProjectOnPlane(transform.up, desiredForward).normalized
                : Vector3.up;
            if (desiredUp.sqrMagnitude <= 0.0001f)
                desiredUp = Vector3.forward;

            // Angular velocity is cleared so physics spin does not add to the kinematic
            // MoveRotation. RotateTowards caps the turn at swimmingRotationSpeed degrees per
            // second: 180 × 0.02 gives 3.6 degrees per step.
            controlledBody.angularVelocity = Vector3.zero;
            
            var desiredRotation = Quaternion.LookRotation(
                desiredForward,
                desiredUp);
            controlledBody.MoveRotation(Quaternion.RotateTowards(
                controlledBody.rotation,
                desiredRotation,
                swimmingRotationSpeed * deltaTime));
        }

        /// <summary>
        /// The lock is set first so the still-overlapping volume cannot restart swimming.
        /// Horizontal velocity is kept and vertical is replaced: (3, -1, 0) with a jump speed of 6
        /// becomes (3, 6, 0). The mode switch comes before the velocity is pushed into momentum,
        /// the mover and the OnJump event.
        /// </summary>
        private void ExitSwimmingByJump()
        {
            swimmingLockedUntilVolumeExit = true;
            var exitVelocity = Vector3.ProjectOnPlane(
                controlledBody.linearVelocity,
                Vector3.up)
                + Vector3.up * swimmingJumpSpeed;

            SetMovementMode(TORLERIA_3DMovementMode.StandardG);
            SetMomentum(exitVelocity);
            mover.SetVelocity(exitVelocity);
            OnJump?.Invoke(exitVelocity);
        }

        /// <summary>
        /// Returns whether the mode reads Swimming after the call. The swimmer starts surfaced
        /// either when its collider top is near the volume top while not rising, as when entering
        /// from above, or when its root is already within tolerance of surface height.
        /// </summary>
        public bool EnterSwimmingVolume(BoxCollider volume)
        {
            if (volume == null || swimmingLockedUntilVolumeExit)
                return false;

            swimmingVolume = volume;
            var surfaceHeight = volume.bounds.max.y - swimmingSurfaceImmersionDepth;
            // With a volume top at 10 and a tolerance of 0.1, a collider top at 9.95 while falling
            // counts as arriving on the surface.
            var descendingOntoSurface = controlledCollider != null
                                        && controlledCollider.bounds.max.y >= volume.bounds.max.y - swimmingSurfaceTolerance
                                        && (controlledBody == null || controlledBody.linearVelocity.y <= 0.01f);
            swimmingAtSurface = descendingOntoSurface
                                || transform.position.y >= surfaceHeight - swimmingSurfaceTolerance;
            swimmingJumpRequested = false;
            // Water overrides climbing: the ladder is left through its exit, which restores the
            // avatar state and blocks it for a short time.
            if (MovementMode == TORLERIA_3DMovementMode.Ladder)
                ExitLadder(savedMovementVelocity);
            SetMovementMode(TORLERIA_3DMovementMode.Swimming);
            return MovementMode == TORLERIA_3DMovementMode.Swimming;
        }

        /// <summary>
        /// Only the stored volume can end swimming; leaving any other volume is ignored. Leaving it
        /// also clears the jump lock, so the next entry is allowed.
        /// </summary>
        public void ExitSwimmingVolume(BoxCollider volume)
        {
            if (volume == null || swimmingVolume != volume)
                return;

            swimmingVolume = null;
            swimmingAtSurface = false;
            swimmingJumpRequested = false;
            swimmingLockedUntilVolumeExit = false;
            if (MovementMode == TORLERIA_3DMovementMode.Swimming)
                SetMovementMode(TORLERIA_3DMovementMode.StandardG);
        }

        /// <summary>
        /// SpiderG runs on a kinematic body (see ConfigureRigidbody): the attachment computes a
        /// target pose on the surface and the body is moved to it. A lost attachment, a failed pose
        /// query or an edge detach leaves through the remembered return mode.
        /// </summary>
        protected override void SpiderGControllerUpdate()
        {
            if (controlledBody == null || spiderGAttachment == null
                || !spiderGAttachment.IsAttached)
            {
                ExitSpiderGToRememberedMode(false);
                return;
            }

            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);

            var input = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove()
                : Vector2.zero;
            var surfaceNormal = spiderGAttachment.GetSurfaceNormal();
            var direction = GetSpiderGCameraRelativeDirection(input, surfaceNormal);
            // Rolling is only read while there is no Move input, so moving and rolling never mix.
            var rolling = input.sqrMagnitude <= 0.0001f
                          && IsMovementActionEnabled(TORLERIA_MovementAction.Rolling)
                ? ReadRolling()
                : 0f;

            if (!spiderGAttachment.TryGetThirdPersonTargetPose(
                    direction,
                    input.magnitude,
                    spiderGSpeed,
                    spiderGTurnSpeed,
                    rolling,
                    spiderGRollingSpeed,
                    spiderGSurfaceOffset,
                    spiderGSurfaceProbeDistance,
                    spiderGSurfaceProbeRadius,
                    Time.fixedDeltaTime,
                    out var targetPosition,
                    out var targetRotation))
            {
                ExitSpiderGToRememberedMode(false);
                return;
            }
            // An edge detach blocks the surface for the reentry delay, so the avatar is not
            // reattached to it straight away.
            if (spiderGAttachment.RequestedEdgeDetach)
            {
                blockedSpiderGSurface = CurrentSpiderGSurface;
                spiderGReentryAllowedTime = Time.time + spiderGReentryDelay;
                ExitSpiderGToRememberedMode(false);
                return;
            }

            // Frame-rate independent smoothing: with speed 18 and a 0.02 s step, 1 − e^(−0.36) ≈
            // 0.30 of the remaining rotation is closed each step. A speed of 0 or less snaps to
            // the target.
            var alignment = spiderGAlignmentSpeed <= 0f
                ? 1f
                : 1f - Mathf.Exp(-spiderGAlignmentSpeed * Time.fixedDeltaTime);
            controlledBody.MovePosition(targetPosition);
            controlledBody.MoveRotation(Quaternion.Slerp(
                controlledBody.rotation,
                targetRotation,
                alignment));
            ApplyJetpackToSpiderG();
            // The base velocity fields take the attachment's relative velocity, so whatever mode
            // comes next starts from the motion along the surface.
            zeroGravityVelocity = spiderGAttachment.RelativeVelocity;
            savedVelocity = zeroGravityVelocity;
            savedMovementVelocity = zeroGravityVelocity;
            jumpKeyWasLetGo = false;
            jumpKeyWasPressed = false;
            jumpKeyIsPressed = false;
            jumpInputIsLocked = false;
            ceilingDetector?.ResetFlags();
        }

        /// <summary>
        /// Returns a direction in the surface plane, with length at most 1, for the stick input.
        /// The camera forward is projected onto the plane, falling back to the camera up and then
        /// the root forward when the projection vanishes, and zero when all do. The right axis is
        /// flipped when needed so that it agrees with the camera's projected right, so stick-right
        /// follows the camera's right side.
        /// </summary>
        private Vector3 GetSpiderGCameraRelativeDirection(
            Vector2 moveInput,
            Vector3 surfaceNormal)
        {
            if (surfaceNormal.sqrMagnitude <= 0.0001f)
                return Vector3.zero;

            surfaceNormal.Normalize();
            var cameraTransform = cameraController != null
                ? cameraController.transform
                : transform;
            var forward = Vector3.ProjectOnPlane(
                cameraTransform.forward,
                surfaceNormal).normalized;
            if (forward.sqrMagnitude <= 0.0001f)
                forward = Vector3.ProjectOnPlane(cameraTransform.up, surfaceNormal).normalized;
            if (forward.sqrMagnitude <= 0.0001f)
                forward = Vector3.ProjectOnPlane(transform.forward, surfaceNormal).normalized;
            if (forward.sqrMagnitude <= 0.0001f)
                return Vector3.zero;

            var right = Vector3.Cross(surfaceNormal, forward).normalized;
            var cameraRight = Vector3.ProjectOnPlane(
                cameraTransform.right,
                surfaceNormal);
            if (cameraRight.sqrMagnitude > 0.0001f
                && Vector3.Dot(right, cameraRight) < 0f)
            {
                right = -right;
            }

            return Vector3.ClampMagnitude(
                right * moveInput.x + forward * moveInput.y,
                1f);
        }

        /// <summary>
        /// Records the avatar state used while attached and the state to return to.
        /// RestorePlayerStateAfterSpiderG uses both.
        /// </summary>
        public void ConfigureSpiderGStateReturn(
            PlayerStateConfiguration spiderGState,
            PlayerStateConfiguration returnState)
        {
            spiderGPlayerState = spiderGState;
            spiderGReturnPlayerState = returnState;
        }

        /// <summary>
        /// Runs the same checks as TryEnterSpiderG without attaching: ParAction surfaces only, not
        /// in SpiderG already, not temporarily blocked, and the camera ray must hit the surface
        /// within the attachment distance.
        /// </summary>
        public bool CanAttachToSpiderG(TORLERIA_SpiderGSurface surface)
            => CurrentMovementMode != TORLERIA_MovementMode.SpiderG
               && surface != null && surface.EntryProfile == TORLERIA_SpiderGEntryProfile.ParAction
               && !IsSpiderGSurfaceTemporarilyBlocked(surface)
               && TryGetSpiderGAttachmentRay(out var ray)
               && surface.Raycast(ray, spiderGAttachmentDistance, out _);

        /// <summary>
        /// Action-based entry: the camera ray must hit the surface, the attachment is made with a
        /// steering forward on the hit plane, and the mode is then switched. If the mode switch is
        /// refused, the attachment is undone.
        /// </summary>
        public bool TryEnterSpiderG(TORLERIA_SpiderGSurface surface)
        {
            if (controlledBody == null || spiderGAttachment == null
                || surface == null || surface.EntryProfile != TORLERIA_SpiderGEntryProfile.ParAction
                || CurrentMovementMode == TORLERIA_MovementMode.SpiderG
                || IsSpiderGSurfaceTemporarilyBlocked(surface))
                return false;
            if (!TryGetSpiderGAttachmentRay(out var ray))
                return false;

            var returnMode = CurrentMovementMode;
            if (!surface.Raycast(ray, spiderGAttachmentDistance, out var hit))
                return false;
            var horizontalSteeringReference = cameraController != null
                ? cameraController.transform
                : transform;
            // Steering forward is the root forward projected onto the hit plane. When the root
            // faces along the normal, it falls back to the camera up and then the root right.
            var steeringForward = Vector3.ProjectOnPlane(
                transform.forward,
                hit.normal).normalized;
            if (steeringForward.sqrMagnitude <= 0.0001f)
                steeringForward = Vector3.ProjectOnPlane(
                    horizontalSteeringReference.up,
                    hit.normal).normalized;
            if (steeringForward.sqrMagnitude <= 0.0001f)
                steeringForward = Vector3.ProjectOnPlane(
                    transform.right,
                    hit.normal).normalized;
            if (!spiderGAttachment.TryAttach(
                    surface,
                    ray,
                    spiderGAttachmentDistance,
                    steeringForward))
                return false;

            // The return mode is recorded only after a successful attach, so a failed attempt
            // keeps the previously remembered mode.
            spiderGReturnMode = returnMode;
            if (TrySetMovementMode(TORLERIA_MovementMode.SpiderG))
                return true;

            spiderGAttachment.Detach(false);
            return false;
        }

        /// <summary>
        /// Contact entry is for surfaces with the AuContact profile. Action entry is for
        /// ParAction. Each path refuses the other profile.
        /// </summary>
        public bool TryEnterSpiderGFromContact(
            TORLERIA_SpiderGSurface surface,
            Vector3 contactPoint,
            Vector3 contactNormal)
        {
            // Beyond the profile and block checks, the avatar state must resolve whenever a player
            // manager exists. That is checked before attaching, so a failure leaves nothing to
            // undo.
            if (controlledBody == null || spiderGAttachment == null || surface == null
                || surface.EntryProfile != TORLERIA_SpiderGEntryProfile.AuContact
                || CurrentMovementMode == TORLERIA_MovementMode.SpiderG
                || IsSpiderGSurfaceTemporarilyBlocked(surface))
            {
                return false;
            }

            var avatarState = TORLERIA_LadderControllerUtility.FindAvatarState(
                playerManager,
                spiderGAvatarStateId,
                spiderGAvatarStateName);
            if (playerManager != null && avatarState == null)
            {
                Debug.LogWarning(
                    "TORLERIA_ThirdPersonController : renseigne un état Avatar SpiderG valide dans le controller.",
                    this);
                return false;
            }

            // When the root faces along the contact normal, its up axis serves as steering
            // forward.
            var steeringForward = Vector3.ProjectOnPlane(transform.forward, contactNormal).normalized;
            if (steeringForward.sqrMagnitude <= 0.0001f)
                steeringForward = transform.up;

            // Return mode and player state are captured before anything changes, because the
            // switch below replaces the current player state.
            var returnMode = CurrentMovementMode;
            var returnState = playerManager != null
                ? playerManager.CurrentPlayerState
                : null;
            if (!spiderGAttachment.TryAttachAtContact(
                    surface,
                    contactPoint,
                    contactNormal,
                    steeringForward))
                return false;

            spiderGReturnMode = returnMode;
            if (!TrySetMovementMode(TORLERIA_MovementMode.SpiderG))
            {
                spiderGAttachment.Detach(false);
                return false;
            }

            // The state that is current after the switch is recorded as the SpiderG state, so the
            // return switch happens only if nothing else changed the state while attached.
            if (playerManager != null)
            {
                playerManager.SwitchPlayerState(avatarState.GetStateNameOrId());
                ConfigureSpiderGStateReturn(
                    playerManager.CurrentPlayerState,
                    returnState);
            }

            return true;
        }

        /// <summary>
        /// Same as TryEnterSpiderG with the result dropped.
        /// </summary>
        public void EnterSpiderG(TORLERIA_SpiderGSurface surface)
            => TryEnterSpiderG(surface);

        /// <summary>
        /// Leaves the surface with the jump impulse and blocks the surface for the reentry delay.
        /// </summary>
        public void DetachFromSpiderG()
        {
            ExitSpiderGToRememberedMode(true);
        }

        /// <summary>
        /// Falls back to StandardG when the remembered mode cannot be entered, for instance a
        /// remembered Ladder whose ladder is no longer configured. Outside SpiderG both calls
        /// return false and nothing happens.
        /// </summary>
        private void ExitSpiderGToRememberedMode(bool applyDetachImpulse)
        {
            if (!ExitSpiderGToMode(spiderGReturnMode, applyDetachImpulse))
                ExitSpiderGToMode(TORLERIA_MovementMode.StandardG, applyDetachImpulse);
        }

        /// <summary>
        /// Surface, normal and forward are read before Detach is called. With the impulse, velocity
        /// gains spiderGJumpImpulse along the normal: (0, 0, 2) leaving a floor with normal up and
        /// impulse 5 becomes (0, 5, 2). A return to StandardG re-levels the root instantly while
        /// keeping its forward.
        /// </summary>
        private bool ExitSpiderGToMode(
            TORLERIA_MovementMode targetMode,
            bool applyDetachImpulse)
        {
            if (CurrentMovementMode != TORLERIA_MovementMode.SpiderG
                || targetMode == TORLERIA_MovementMode.SpiderG
                || !SupportsMovementMode(targetMode))
            {
                return false;
            }

            if (targetMode == TORLERIA_MovementMode.Ladder
                && (currentLadder == null || !currentLadder.IsConfigured))
            {
                return false;
            }

            var detachedSurface = CurrentSpiderGSurface;
            var surfaceNormal = spiderGAttachment != null
                ? spiderGAttachment.GetSurfaceNormal()
                : Vector3.zero;
            var preservedForward = transform.forward;
            var detachedVelocity = spiderGAttachment != null
                ? spiderGAttachment.Detach(true)
                : Vector3.zero;
            if (applyDetachImpulse && surfaceNormal.sqrMagnitude > 0.0001f)
            {
                blockedSpiderGSurface = detachedSurface;
                spiderGReentryAllowedTime = Time.time + spiderGReentryDelay;
                detachedVelocity += surfaceNormal * spiderGJumpImpulse;
            }

            // Unlisted targets, StandardG included, map to StandardG.
            var mode = targetMode switch
            {
                TORLERIA_MovementMode.ZeroG => TORLERIA_3DMovementMode.ZeroG,
                TORLERIA_MovementMode.Flying => TORLERIA_3DMovementMode.Flying,
                TORLERIA_MovementMode.Swimming => TORLERIA_3DMovementMode.Swimming,
                TORLERIA_MovementMode.Ladder => TORLERIA_3DMovementMode.Ladder,
                _ => TORLERIA_3DMovementMode.StandardG
            };
            SetMovementMode(mode);
            if (mode == TORLERIA_3DMovementMode.StandardG)
            {
                if (gravityController != null)
                    gravityController.AlignImmediatelyToGravity(preservedForward);
                else
                    AlignImmediatelyToWorldUp(preservedForward);
            }
            // Momentum is set after the mode change and alignment, and the player state is
            // restored last.
            SetMomentum(detachedVelocity);
            RestorePlayerStateAfterSpiderG();
            return true;
        }

        /// <summary>
        /// Once the delay has passed, the stored block is cleared and every surface is allowed
        /// again. Before that only the stored surface is refused.
        /// </summary>
        private bool IsSpiderGSurfaceTemporarilyBlocked(TORLERIA_SpiderGSurface surface)
        {
            if (Time.time >= spiderGReentryAllowedTime)
            {
                blockedSpiderGSurface = null;
                return false;
            }

            return surface != null && surface == blockedSpiderGSurface;
        }

        /// <summary>
        /// Switches back only while the player is still in the state set for SpiderG, then forgets
        /// both states so a later exit does not switch again.
        /// </summary>
        private void RestorePlayerStateAfterSpiderG()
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
        /// Levels the root to world up while keeping the preferred forward, falling back to the
        /// current forward and then world forward. Rotation is assigned directly rather than
        /// through MoveRotation, so the change is immediate.
        /// </summary>
        private void AlignImmediatelyToWorldUp(Vector3 preferredForward)
        {
            var desiredForward = Vector3.ProjectOnPlane(
                preferredForward,
                Vector3.up).normalized;
            if (desiredForward.sqrMagnitude <= 0.0001f)
            {
                desiredForward = Vector3.ProjectOnPlane(
                    transform.forward,
                    Vector3.up).normalized;
            }
            if (desiredForward.sqrMagnitude <= 0.0001f)
                desiredForward = Vector3.forward;

            var alignedRotation = Quaternion.LookRotation(
                desiredForward,
                Vector3.up);
            if (controlledBody != null)
                controlledBody.rotation = alignedRotation;
            else
                transform.rotation = alignedRotation;
        }

        /// <summary>
        /// The ray starts from the player camera, else the camera controller, else the root, and
        /// points along that transform's forward. The return value rejects a degenerate direction.
        /// </summary>
        private bool TryGetSpiderGAttachmentRay(out Ray ray)
        {
            var rayOrigin = playerManager != null && playerManager.PlayerCamera != null
                ? playerManager.PlayerCamera.transform
                : cameraController != null
                    ? cameraController.transform
                    : transform;
            ray = new Ray(rayOrigin.position, rayOrigin.forward);
            return rayOrigin.forward.sqrMagnitude > 0.0001f;
        }

        /// <summary>
        /// Climbs by changing the normalized ladder position, leaves at either end with a velocity,
        /// and otherwise drives the body toward the ladder anchor through its velocity. The
        /// ladder's own motion is added so a moving ladder carries the climber.
        /// </summary>
        protected override void LadderControllerUpdate()
        {
            if (controlledBody == null || currentLadder == null
                || !currentLadder.IsConfigured)
            {
                ExitLadder(savedMovementVelocity);
                return;
            }

            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);
            // The anchor is recomputed at the unchanged position; its change since the last step
            // is the ladder's own motion. Moving 0.02 m in a 0.02 s step gives 1 m/s.
            var anchorPosition = currentLadder.GetAvatarPosition(ladderPosition, ladderSide);
            var attachedMovementVelocity = hasPreviousLadderAnchor
                ? (anchorPosition - previousLadderAnchor) / Time.fixedDeltaTime
                : Vector3.zero;

            var input = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove()
                : Vector2.zero;
            var climbInput = input.y;
            var climbSpeed = ladderSpeed;
            if (ReadPressed(TORLERIA_MovementAction.Sprint) > 0f)
                climbSpeed *= ladderSprintMultiplier;
            // During a dash the speed is multiplied and the input is raised to at least 1, so a
            // dash climbs up even when pushing down.
            if (Time.time < ladderDashUntil)
            {
                climbSpeed *= ladderDashMultiplier;
                climbInput = Mathf.Max(climbInput, 1f);
            }

            // At position 0.5 with full input, speed 3, a 0.02 s step and a ladder Length of 6,
            // the position rises by 0.01 to 0.51.
            var nextPosition = ladderPosition
                               + climbInput * climbSpeed
                               * Time.fixedDeltaTime
                               / currentLadder.Length;
            // Exits only when moving toward an end and reaching it. The body is placed at the end
            // anchor and leaves with the climb velocity plus the ladder motion.
            var exitsUpward = climbInput > 0f && nextPosition >= 1f;
            var exitsDownward = climbInput < 0f && nextPosition <= 0f;
            if (exitsUpward || exitsDownward)
            {
                ladderPosition = Mathf.Clamp01(nextPosition);
                var velocity = currentLadder.Axis * climbInput * climbSpeed
                               + attachedMovementVelocity;
                controlledBody.position = currentLadder.GetAvatarPosition(
                    ladderPosition,
                    ladderSide);
                ExitLadder(velocity);
                return;
            }

            ladderPosition = Mathf.Clamp01(nextPosition);
            var targetPosition = currentLadder.GetAvatarPosition(ladderPosition, ladderSide);
            var targetRotation = currentLadder.GetAvatarRotation(ladderSide);
            // The anchor is approached at no more than the alignment speed, and a speed of 0 or
            // less snaps to it.
            var desiredPosition = ladderPositionAlignmentSpeed <= 0f
                ? targetPosition
                : Vector3.MoveTowards(
                    controlledBody.position,
                    targetPosition,
                    ladderPositionAlignmentSpeed * Time.fixedDeltaTime);
            // The velocity is set to cover the gap to the desired position in exactly one fixed
            // step.
            controlledBody.linearVelocity = (desiredPosition - controlledBody.position)
                                            / Time.fixedDeltaTime;
            controlledBody.angularVelocity = Vector3.zero;
            // Slerp factor is speed × step: 18 × 0.02 = 0.36 of the remaining turn per step. A
            // speed of 0 or less snaps the rotation.
            controlledBody.MoveRotation(ladderRotationSpeed <= 0f
                ? targetRotation
                : Quaternion.Slerp(
                    controlledBody.rotation,
                    targetRotation,
                    ladderRotationSpeed * Time.fixedDeltaTime));
            zeroGravityVelocity = controlledBody.linearVelocity;
            savedVelocity = zeroGravityVelocity;
            // The intended climb velocity plus ladder motion; the crouch and jump exits reuse it
            // as the exit velocity.
            savedMovementVelocity = currentLadder.Axis * climbInput * climbSpeed
                                    + attachedMovementVelocity;
            previousLadderAnchor = targetPosition;
            hasPreviousLadderAnchor = true;
            jumpKeyWasLetGo = false;
            jumpKeyWasPressed = false;
            jumpKeyIsPressed = false;
            jumpInputIsLocked = false;
            ceilingDetector?.ResetFlags();
        }

        /// <summary>
        /// Action-based entry accepts only ParAction ladders and waits out the reentry delay.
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

        /// <summary>
        /// Contact entry accepts only AuContact ladders. When a player manager exists, the avatar
        /// state must resolve; it is switched to after a successful attach, and the state to return
        /// to is recorded first.
        /// </summary>
        public bool TryEnterLadderFromContact(TORLERIA_Ladder ladder)
        {
            if (ladder == null
                || ladder.EntryProfile != TORLERIA_LadderEntryProfile.AuContact
                || Time.time < ladderReentryAllowedTime)
            {
                return false;
            }

            var avatarState = TORLERIA_LadderControllerUtility.FindAvatarState(
                playerManager,
                ladderAvatarStateId,
                ladderAvatarStateName);
            if (playerManager != null && avatarState == null)
            {
                Debug.LogWarning(
                    "TORLERIA_ThirdPersonController : renseigne un état Avatar Ladder valide dans le controller.",
                    this);
                return false;
            }

            var returnState = playerManager != null
                ? playerManager.CurrentPlayerState
                : null;
            if (!TryAttachToLadder(ladder, true))
                return false;

            if (playerManager != null)
            {
                playerManager.SwitchPlayerState(avatarState.GetStateNameOrId());
                ConfigureLadderStateReturn(
                    playerManager.CurrentPlayerState,
                    returnState);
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
        /// The ladder reports the attach position and side for the root's position. The previous
        /// anchor is seeded with the starting anchor so the first step sees no ladder motion. A
        /// refused mode switch clears the ladder context again.
        /// </summary>
        private bool TryAttachToLadder(TORLERIA_Ladder ladder, bool fromContact = false)
        {
            if (ladder == null)
                return false;

            var attached = fromContact
                ? ladder.TryGetContactAttachment(
                    transform.position,
                    out var attachedPosition,
                    out var attachedSide)
                : ladder.TryGetAttachment(
                    transform.position,
                    out attachedPosition,
                    out attachedSide);
            if (!attached)
                return false;

            currentLadder = ladder;
            ladderPosition = attachedPosition;
            ladderSide = attachedSide;
            previousLadderAnchor = ladder.GetAvatarPosition(ladderPosition, ladderSide);
            hasPreviousLadderAnchor = true;
            if (!TrySetMovementMode(TORLERIA_MovementMode.Ladder))
            {
                ClearLadderContext();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same as TryEnterLadder with the result dropped.
        /// </summary>
        public void EnterLadder(TORLERIA_Ladder ladder)
        {
            TryEnterLadder(ladder);
        }

        /// <summary>
        /// The exit velocity is the last climb velocity plus a push up the ladder axis and a push
        /// along the ladder front, signed by the side.
        /// </summary>
        public void ExitLadderByJump()
        {
            if (MovementMode != TORLERIA_3DMovementMode.Ladder || currentLadder == null)
                return;

            var ladder = currentLadder;
            var exitVelocity = savedMovementVelocity;
            exitVelocity += ladder.Axis * ladderJumpUpSpeed;
            exitVelocity += ladder.GetFront() * ladderSide * ladderJumpAwaySpeed;
            ExitLadder(exitVelocity);
        }

        /// <summary>
        /// Drops off with the last climb velocity and no added push.
        /// </summary>
        public void ExitLadderByCrouch()
        {
            if (MovementMode != TORLERIA_3DMovementMode.Ladder || currentLadder == null)
                return;

            ExitLadder(savedMovementVelocity);
        }

        /// <summary>
        /// The reentry timer is set and the context cleared before the mode change, which also
        /// clears the context in HandleMovementModeChanged. Momentum is set after the switch, and
        /// the player state is restored last.
        /// </summary>
        private void ExitLadder(Vector3 exitVelocity)
        {
            ladderReentryAllowedTime = Time.time + ladderReentryDelay;
            ClearLadderContext();
            SetMovementMode(TORLERIA_3DMovementMode.StandardG);
            SetMomentum(exitVelocity);
            RestorePlayerStateAfterLadder();
        }

        private void RestorePlayerStateAfterLadder()
        {
            if (playerManager != null
                && ladderPlayerState != null
                && ladderReturnPlayerState != null
                && playerManager.CurrentPlayerState == ladderPlayerState)
            {
                playerManager.SwitchPlayerState(
                    ladderReturnPlayerState.GetStateNameOrId());
            }

            ladderPlayerState = null;
            ladderReturnPlayerState = null;
        }

        /// <summary>
        /// The cooldown is measured from the previous dash start. A press during cooldown is
        /// ignored, not queued.
        /// </summary>
        private void StartLadderDash()
        {
            if (Time.time < lastLadderDashTime + ladderDashCooldown)
                return;

            ladderDashUntil = Time.time + ladderDashDuration;
            lastLadderDashTime = Time.time;
        }

        /// <summary>
        /// Position and side are left as they are; the next attach overwrites both.
        /// </summary>
        private void ClearLadderContext()
        {
            currentLadder = null;
            hasPreviousLadderAnchor = false;
            ladderDashUntil = float.NegativeInfinity;
        }

        /// <summary>
        /// Handles player-manager input events for SpiderG and ladder buttons. Both frame stamps
        /// are checked together, so once one such action is handled in a frame, every later event
        /// in that frame is ignored.
        /// </summary>
        private void HandleAvatarInputStarted(InputAction action)
        {
            if (action == null || lastLadderInputFrame == Time.frameCount
                || lastSpiderGInputFrame == Time.frameCount)
            {
                return;
            }

            if (MovementMode == TORLERIA_3DMovementMode.SpiderG)
            {
                if (action.name == GetActionName(TORLERIA_MovementAction.Jump)
                    && IsMovementActionEnabled(TORLERIA_MovementAction.Jump))
                {
                    lastSpiderGInputFrame = Time.frameCount;
                    DetachFromSpiderG();
                }

                return;
            }

            if (MovementMode != TORLERIA_3DMovementMode.Ladder)
                return;

            if (action.name == GetActionName(TORLERIA_MovementAction.Jump)
                && IsMovementActionEnabled(TORLERIA_MovementAction.Jump))
            {
                lastLadderInputFrame = Time.frameCount;
                ExitLadderByJump();
            }
            else if (action.name == GetActionName(TORLERIA_MovementAction.Crouch)
                     && IsMovementActionEnabled(TORLERIA_MovementAction.Crouch))
            {
                lastLadderInputFrame = Time.frameCount;
                ExitLadderByCrouch();
            }
            else if (action.name == GetActionName(TORLERIA_MovementAction.Dash)
                     && IsMovementActionEnabled(TORLERIA_MovementAction.Dash))
            {
                lastLadderInputFrame = Time.frameCount;
                StartLadderDash();
            }
        }

        /// <summary>
        /// Gravity is added along the gravity controller's direction, or world down, and lift along
        /// the root's up grows with forward speed between stall and full-lift speed. Sideways speed
        /// then decays exponentially: with drag 2 and a 0.02 s step, 1 − e^(−0.04) ≈ 3.9 % of it is
        /// removed each step.
        /// </summary>
        private void ApplyFlyingAerodynamics(ref Vector3 velocity, float deltaTime)
        {
            var gravityDirection = gravityController != null
                ? gravityController.GravityDirection
                : Vector3.down;
            velocity += gravityDirection * gravity * deltaTime;

            var forwardSpeed = Mathf.Max(0f, Vector3.Dot(velocity, transform.forward));
            // Keeps the full-lift speed at least 0.01 above the stall speed, so InverseLerp always
            // has a non-empty range.
            var fullLiftSpeed = Mathf.Max(flyingStallSpeed + 0.01f, flyingFullLiftSpeed);
            var liftFactor = Mathf.InverseLerp(
                flyingStallSpeed,
                fullLiftSpeed,
                forwardSpeed);
            velocity += transform.up
                        * (gravity * flyingLiftMultiplier * liftFactor * deltaTime);

            var lateralVelocity = transform.right
                                  * Vector3.Dot(velocity, transform.right);
            velocity -= lateralVelocity
                        * (1f - Mathf.Exp(-flyingLateralDrag * deltaTime));
        }

        /// <summary>
        /// Multiplying on the right applies the rotation about the root's own axes: pitch from
        /// steer.y, yaw from rudder, roll from −steer.x. Full right steer at 100 degrees per second
        /// with a 0.02 s step rolls −2 degrees about local z.
        /// </summary>
        private void RotateFlyingRoot(Vector2 steer, float rudder, float deltaTime)
        {
            controlledBody.angularVelocity = Vector3.zero;
            var rotationVelocity = new Vector3(
                steer.y * flyingPitchSpeed,
                rudder * flyingRudderSpeed,
                -steer.x * flyingRollSpeed);
            var deltaRotation = Quaternion.Euler(rotationVelocity * deltaTime);
            controlledBody.MoveRotation(controlledBody.rotation * deltaRotation);
        }

        /// <summary>
        /// Rotation is free only in ZeroG, Flying, Swimming and SpiderG, and the body is kinematic
        /// only in SpiderG. Every other mode freezes rotation and clears any spin.
        /// </summary>
        protected override void ConfigureRigidbody()
        {
            base.ConfigureRigidbody();
            var body = controlledBody != null
                ? controlledBody
                : GetComponent<Rigidbody>();

            if (body == null)
                return;

            body.constraints = MovementMode == TORLERIA_3DMovementMode.ZeroG
                                  || MovementMode == TORLERIA_3DMovementMode.Flying
                                  || MovementMode == TORLERIA_3DMovementMode.Swimming
                                  || MovementMode == TORLERIA_3DMovementMode.SpiderG
                ? RigidbodyConstraints.None
                : RigidbodyConstraints.FreezeRotation;

            body.isKinematic = MovementMode == TORLERIA_3DMovementMode.SpiderG;

            if (MovementMode != TORLERIA_3DMovementMode.ZeroG
                && MovementMode != TORLERIA_3DMovementMode.Flying
                && MovementMode != TORLERIA_3DMovementMode.Swimming
                && MovementMode != TORLERIA_3DMovementMode.SpiderG)
            {
                body.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Skipped for objects outside a valid scene, such as prefab assets, and otherwise fills
        /// references and reapplies the camera setup while editing.
        /// </summary>
        private void OnValidate()
        {
            if (!gameObject.scene.IsValid())
                return;

            FindMissingReferences();
            ApplyThirdPersonMode();
        }

        /// <summary>
        /// Only empty fields are filled. A child camera named exactly FlyingCamera becomes the
        /// flying camera, and the first other child camera becomes the standard one.
        /// </summary>
        private void FindMissingReferences()
        {
            if (cameraController == null)
                cameraController = GetComponentInChildren<TORLERIA_ThirdPersonCameraController>(
                    true);

            if (visualTurner == null)
                visualTurner = GetComponentInChildren<TORLERIA_TurnControllerVisual>(
                    true);

            var cameras = GetComponentsInChildren<CinemachineCamera>(true);
            for (int i = 0; i < cameras.Length; i++)
            {
                if (cameras[i].name == "FlyingCamera")
                {
                    if (flyingCamera == null)
                        flyingCamera = cameras[i];
                }
                else if (standardCamera == null)
                {
                    standardCamera = cameras[i];
                }
            }
        }

        /// <summary>
        /// Each free mode sets its own camera steering flags. SpiderG, ZeroG, Swimming and Ladder
        /// also point movementReference at the camera's planar reference, while Flying leaves it
        /// alone. Every free mode returns before the visual turner is touched.
        /// </summary>
        private void ApplyThirdPersonMode()
        {
            if (MovementMode == TORLERIA_3DMovementMode.SpiderG)
            {
                if (cameraController != null)
                {
                    cameraController.SetController(this);
                    cameraController.SetAutoAlignToMovement(false);
                    cameraController.SetSpiderGSteering(true);
                    cameraController.SetZeroGSteering(false);
                    cameraController.SetConstrainedWorldSteering(false);
                    movementReference = cameraController.PlanarMovementReference;
                    appliedMovementReference = movementReference;
                }
                SetFlyingCameraActive(false);
                return;
            }

            if (MovementMode == TORLERIA_3DMovementMode.ZeroG)
            {
                if (cameraController != null)
                {
                    cameraController.SetController(this);
                    cameraController.SetAutoAlignToMovement(false);
                    cameraController.SetZeroGSteering(true);
                    cameraController.SetConstrainedWorldSteering(false);
                    cameraController.SetSpiderGSteering(false);
                    movementReference = cameraController.PlanarMovementReference;
                    appliedMovementReference = movementReference;
                }
                SetFlyingCameraActive(false);
                return;
            }

            if (MovementMode == TORLERIA_3DMovementMode.Flying)
            {
                if (cameraController != null)
                {
                    cameraController.SetController(this);
                    cameraController.SetAutoAlignToMovement(false);
                    cameraController.SetZeroGSteering(false);
                    cameraController.SetConstrainedWorldSteering(false);
                    cameraController.SetSpiderGSteering(false);
                }
                SetFlyingCameraActive(true);
                return;
            }

            if (MovementMode == TORLERIA_3DMovementMode.Swimming)
            {
                if (cameraController != null)
                {
                    cameraController.SetController(this);
                    cameraController.SetAutoAlignToMovement(false);
                    cameraController.SetZeroGSteering(false);
                    cameraController.SetConstrainedWorldSteering(true);
                    cameraController.SetSpiderGSteering(false);
                    movementReference = cameraController.PlanarMovementReference;
                    appliedMovementReference = movementReference;
                }
                SetFlyingCameraActive(false);
                return;
            }

            if (MovementMode == TORLERIA_3DMovementMode.Ladder)
            {
                if (cameraController != null)
                {
                    cameraController.SetController(this);
                    cameraController.SetAutoAlignToMovement(false);
                    cameraController.SetZeroGSteering(false);
                    cameraController.SetConstrainedWorldSteering(true);
                    cameraController.SetSpiderGSteering(false);
                    movementReference = cameraController.PlanarMovementReference;
                    appliedMovementReference = movementReference;
                }
                SetFlyingCameraActive(false);
                return;
            }

            // StandardG path: camera auto-align follows thirdPersonMode, the visual turner faces
            // either the camera direction or the movement velocity, and movementReference is
            // replaced only when it is empty or still the value set here.
            SetFlyingCameraActive(false);

            if (cameraController != null)
            {
                cameraController.SetController(this);
                cameraController.SetZeroGSteering(false);
                cameraController.SetConstrainedWorldSteering(false);
                cameraController.SetSpiderGSteering(false);
                cameraController.SetAutoAlignToMovement(
                    thirdPersonMode
                    == TORLERIA_ThirdPersonMode.VelocityCameraAutoAlign);
            }

            var facingTarget = GetFacingTarget();
            if (visualTurner != null)
            {
                visualTurner.SetController(this);
                visualTurner.SetCameraController(cameraController);
                visualTurner.SetFacingTarget(facingTarget);
                visualTurner.SetFacingMode(thirdPersonMode == TORLERIA_ThirdPersonMode.CameraDirection
                    ? TORLERIA_VisualFacingMode.CameraDirection
                    : TORLERIA_VisualFacingMode.MovementVelocity);
            }

            if (movementReference == null || movementReference == appliedMovementReference)
            {
                movementReference = facingTarget;
                appliedMovementReference = facingTarget;
            }
        }

        /// <summary>
        /// Uses cameraDirectionTarget in CameraDirection mode, else the camera's planar reference.
        /// It can return null when neither is assigned.
        /// </summary>
        private Transform GetFacingTarget()
        {
            if (thirdPersonMode == TORLERIA_ThirdPersonMode.CameraDirection
                && cameraDirectionTarget != null)
            {
                return cameraDirectionTarget;
            }

            return cameraController != null
                ? cameraController.PlanarMovementReference
                : cameraDirectionTarget;
        }

        /// <summary>
        /// Names for actions without a configurable field come from the enum member name, so Move,
        /// Jump, Sprint and so on must exist under those exact names.
        /// </summary>
        private string GetActionName(TORLERIA_MovementAction action) => action switch
        {
            TORLERIA_MovementAction.Rolling => rollingActionName,
            TORLERIA_MovementAction.Ascend => ascendActionName,
            TORLERIA_MovementAction.Descend => descendActionName,
            TORLERIA_MovementAction.Throttle => throttleActionName,
            TORLERIA_MovementAction.Steer => steerActionName,
            TORLERIA_MovementAction.Rudder => rudderActionName,
            TORLERIA_MovementAction.Booster => boosterActionName,
            _ => action.ToString()
        };

        /// <summary>
        /// Returns the axis value clamped to −1..1, and 0 when the action is disabled or missing.
        /// </summary>
        private float ReadAxis(TORLERIA_MovementAction action)
        {
            if (!IsMovementActionEnabled(action))
                return 0f;

            var inputAction = inputReader.FindAction(GetActionName(action));
            if (inputAction == null)
                return 0f;

            return Mathf.Clamp(inputAction.ReadValue<float>(), -1f, 1f);
        }

        /// <summary>
        /// Returns the vector with its length clamped to 1, so diagonal input is never stronger
        /// than straight input.
        /// </summary>
        private Vector2 ReadVector2(TORLERIA_MovementAction action)
        {
            if (!IsMovementActionEnabled(action))
                return Vector2.zero;

            var inputAction = inputReader.FindAction(GetActionName(action));
            return inputAction == null
                ? Vector2.zero
                : Vector2.ClampMagnitude(inputAction.ReadValue<Vector2>(), 1f);
        }

        /// <summary>
        /// Returns 1 or 0 rather than a bool so it can be subtracted and multiplied directly.
        /// </summary>
        private float ReadPressed(TORLERIA_MovementAction action)
        {
            if (!IsMovementActionEnabled(action))
                return 0f;

            var inputAction = inputReader.FindAction(GetActionName(action));
            return inputAction != null && inputAction.IsPressed() ? 1f : 0f;
        }

        /// <summary>
        /// True only in the frame the action was pressed and only while it is enabled for the
        /// current mode.
        /// </summary>
        private bool WasPressedThisFrame(TORLERIA_MovementAction action)
        {
            if (!IsMovementActionEnabled(action))
                return false;

            var inputAction = inputReader.FindAction(GetActionName(action));
            return inputAction != null && inputAction.WasPressedThisFrame();
        }

        /// <summary>
        /// Reads the configured rolling action name directly, clamped to −1..1.
        /// </summary>
        private float ReadRolling()
        {
            if (!IsMovementActionEnabled(TORLERIA_MovementAction.Rolling))
                return 0f;

            var rollingAction = inputReader.FindAction(rollingActionName);
            if (rollingAction == null)
                return 0f;

            return Mathf.Clamp(rollingAction.ReadValue<float>(), -1f, 1f);
        }

        /// <summary>
        /// Reports roll input only while in ZeroG and 0 in every other mode.
        /// </summary>
        public float ReadZeroGRollingInput() =>
            CurrentMovementMode == TORLERIA_MovementMode.ZeroG
                ? ReadRolling()
                : 0f;

        /// <summary>
        /// ToAngleAxis gives 0..360 degrees, so angles over 180 are wrapped to take the short way
        /// round. A 30 degree error at alignment speed 12 asks for 0.524 × 12 ≈ 6.3 rad/s. The gap
        /// to the current spin, scaled by the response and clamped to the maximum torque, is
        /// applied as acceleration. Extra damping applies only once within 0.1 degree of alignment
        /// and spinning slower than the threshold (5 degrees per second ≈ 0.087 rad/s).
        /// </summary>
        private void SimulateZeroGRotation()
        {
            var desiredRotation = (cameraController != null
                                      ? cameraController.transform.rotation
                                      : transform.rotation)
                                  * Quaternion.Inverse(transform.rotation);
            desiredRotation.ToAngleAxis(out var angle, out var axis);
            if (angle > 180f)
                angle -= 360f;
            if (axis.sqrMagnitude <= 0.0001f)
                axis = Vector3.zero;

            var desiredAngularVelocity = axis.normalized
                                         * (angle * Mathf.Deg2Rad * zeroGRootAlignmentSpeed);
            var angularAcceleration = (desiredAngularVelocity
                                          - controlledBody.angularVelocity)
                                      * zeroGRotationResponse;
            controlledBody.AddTorque(
                Vector3.ClampMagnitude(angularAcceleration, zeroGMaximumRotationTorque),
                ForceMode.Acceleration);

            if (!zeroGAutomaticStabilization || Mathf.Abs(angle) > 0.1f)
                return;

            var threshold = zeroGAngularStabilizationThreshold * Mathf.Deg2Rad;
            if (controlledBody.angularVelocity.sqrMagnitude <= threshold * threshold)
            {
                controlledBody.AddTorque(
                    -controlledBody.angularVelocity
                    * zeroGAngularStabilizationStrength,
                    ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// Damps drift only while stabilization is on and speed is at or below the threshold,
        /// bringing slow drift to rest; faster coasting is kept.
        /// </summary>
        private void StabilizeZeroGLinearVelocity()
        {
            if (!zeroGAutomaticStabilization
                || controlledBody.linearVelocity.sqrMagnitude
                > zeroGLinearStabilizationThreshold
                  * zeroGLinearStabilizationThreshold)
            {
                return;
            }

            controlledBody.linearVelocity = Vector3.MoveTowards(
                controlledBody.linearVelocity,
                Vector3.zero,
                ZeroGravityDeceleration * Time.fixedDeltaTime);
        }

        /// <summary>
        /// Over the speed limit, the speed is reduced toward the limit at the deceleration rate
        /// instead of clamped at once, keeping the direction.
        /// </summary>
        private void LimitZeroGLinearSpeed()
        {
            var velocity = controlledBody.linearVelocity;
            if (velocity.sqrMagnitude <= ZeroGravityMaxSpeed * ZeroGravityMaxSpeed)
                return;

            controlledBody.linearVelocity = Vector3.MoveTowards(
                velocity,
                velocity.normalized * ZeroGravityMaxSpeed,
                ZeroGravityDeceleration * Time.fixedDeltaTime);
        }

        /// <summary>
        /// Creates the modifier if it does not exist yet. The map is re-registered only when the
        /// wanted input differs from the registered one; thrust is reset whenever no input is
        /// registered.
        /// </summary>
        private void SynchronizeJetpackActionMap()
        {
            jetpackModifier ??= new TORLERIA_JetpackModifier(jetpack);
            var nextInput = jetpackModifier.IsEquipped ? jetpack?.Input : null;
            if (nextInput == registeredJetpackInput)
                return;

            if (playerManager != null)
                playerManager.UnregisterSupplementalActionMap(this);

            registeredJetpackInput = nextInput;
            if (playerManager != null && registeredJetpackInput != null)
                playerManager.RegisterSupplementalActionMap(this, registeredJetpackInput);

            if (registeredJetpackInput == null)
                jetpackModifier.ResetThrust();
        }

        /// <summary>
        /// Needs the jetpack equipped and enabled, a configured input action and an input reader,
        /// and the action must be enabled and held.
        /// </summary>
        private bool IsJetpackInputPressed()
        {
            if (jetpackModifier == null || !jetpackModifier.IsEquipped
                                        || !jetpackModifier.IsEffectEnabled
                                        || jetpack?.Input?.Action == null
                                        || inputReader == null)
                return false;

            var action = inputReader.FindAction(jetpack.Input.Action);
            return action != null && action.enabled && action.IsPressed();
        }

        /// <summary>
        /// Requests thrust only while airborne with the button held. The thrust is added along the
        /// up direction up to the StandardG speed cap and written to the body, momentum and
        /// savedVelocity.
        /// </summary>
        private void ApplyJetpackToStandardG()
        {
            if (controlledBody == null || jetpackModifier == null) return;
            var requestedThrust = jetpackModifier.EvaluateThrust(
                !IsGrounded() && IsJetpackInputPressed(),
                false,
                Time.fixedDeltaTime);
            if (requestedThrust <= 0f) return;

            var velocity = AddCappedDirectionalSpeed(
                controlledBody.linearVelocity,
                GetUpDirection(),
                requestedThrust * Time.fixedDeltaTime,
                jetpack.StandardGMaximumSpeed);
            controlledBody.linearVelocity = velocity;
            SetMomentum(velocity);
            savedVelocity = velocity;
        }

        /// <summary>
        /// Same thrust as StandardG but needs no airborne check, pushes along the root's up axis
        /// and uses the ZeroG speed cap.
        /// </summary>
        private void ApplyJetpackToZeroG()
        {
            if (controlledBody == null || jetpackModifier == null) return;
            var requestedThrust = jetpackModifier.EvaluateThrust(
                IsJetpackInputPressed(),
                false,
                Time.fixedDeltaTime);
            if (requestedThrust <= 0f) return;

            var velocity = AddCappedDirectionalSpeed(
                controlledBody.linearVelocity,
                transform.up,
                requestedThrust * Time.fixedDeltaTime,
                jetpack.ZeroGMaximumSpeed);
            controlledBody.linearVelocity = velocity;
        }

        /// <summary>
        /// While attached, thrust pushes the surface's attached body, not the avatar, and only when
        /// that body is non-kinematic. Applying the force at the avatar's position also gives the
        /// body torque when that point is off its center of mass.
        /// </summary>
        private void ApplyJetpackToSpiderG()
        {
            if (jetpackModifier == null) return;
            var attachedBody = CurrentSpiderGSurface != null
                ? CurrentSpiderGSurface.AttachedBody
                : null;
            var surfaceContext = attachedBody != null && !attachedBody.isKinematic;
            var requestedThrust = jetpackModifier.EvaluateThrust(
                surfaceContext && IsJetpackInputPressed(),
                true,
                Time.fixedDeltaTime);
            if (requestedThrust <= 0f || !surfaceContext) return;

            attachedBody.AddForceAtPosition(
                transform.up * requestedThrust,
                transform.position,
                ForceMode.Force);
        }

        /// <summary>
        /// Raises speed along direction without ever lowering it. With current 2, added 3 and cap
        /// 4, the result is min(5, max(4, 2)) = 4, so 2 is added. Already at 6 against a cap of 4,
        /// it stays at 6. A cap of 0 or less means no cap, and a near-zero direction falls back to
        /// world up.
        /// </summary>
        private static Vector3 AddCappedDirectionalSpeed(
            Vector3 velocity,
            Vector3 direction,
            float addedSpeed,
            float maximumSpeed)
        {
            direction = direction.sqrMagnitude > 0.0001f
                ? direction.normalized
                : Vector3.up;
            var currentSpeed = Vector3.Dot(velocity, direction);
            var targetSpeed = maximumSpeed > 0f
                ? Mathf.Min(currentSpeed + addedSpeed, Mathf.Max(maximumSpeed, currentSpeed))
                : currentSpeed + addedSpeed;
            return velocity + direction * (targetSpeed - currentSpeed);
        }

        /// <summary>
        /// Ladder counts as a free mode alongside ZeroG, Flying, Swimming and SpiderG. Entering a
        /// free mode realigns the root where needed and neutralizes the visual. Leaving all free
        /// modes restores the visual and, for StandardG, realigns the root to gravity. A change
        /// between two non-free modes does nothing.
        /// </summary>
        private void HandleMovementModeChanged(
            TORLERIA_3DMovementMode previousMode,
            TORLERIA_3DMovementMode currentMode)
        {
            var currentIsFreeMode = currentMode == TORLERIA_3DMovementMode.ZeroG
                                    || currentMode == TORLERIA_3DMovementMode.Flying
                                    || currentMode == TORLERIA_3DMovementMode.Swimming
                                    || currentMode == TORLERIA_3DMovementMode.SpiderG
                                    || currentMode == TORLERIA_3DMovementMode.Ladder;
            var previousWasFreeMode = previousMode == TORLERIA_3DMovementMode.ZeroG
                                      || previousMode == TORLERIA_3DMovementMode.Flying
                                      || previousMode == TORLERIA_3DMovementMode.Swimming
                                      || previousMode == TORLERIA_3DMovementMode.SpiderG
                                      || previousMode == TORLERIA_3DMovementMode.Ladder;

            if (currentIsFreeMode)
            {
                // On entering Swimming or Ladder, the camera's world rotation is saved before the
                // root is realigned and written back after, so the root change does not turn the
                // view.
                var targetUsesCameraSteering = (currentMode == TORLERIA_3DMovementMode.Swimming
                                                || currentMode == TORLERIA_3DMovementMode.Ladder)
                                               && currentMode != previousMode
                                               && cameraController != null;
                var preservedFreeModeCameraRotation = targetUsesCameraSteering
                    ? cameraController.transform.rotation
                    : Quaternion.identity;
                // Entering Flying restarts at zero throttle. AlignRootToVisualForFreeMovement
                // makes the root take over the visual's facing, but only when arriving from a
                // non-free mode.
                if (currentMode == TORLERIA_3DMovementMode.Flying
                    && previousMode != TORLERIA_3DMovementMode.Flying)
                {
                    flyingThrottle = 0f;
                    AlignRootToVisualForFreeMovement();
                }
                else if (currentMode == TORLERIA_3DMovementMode.Swimming
                         && previousMode != TORLERIA_3DMovementMode.Swimming)
                {
                    AlignRootToVisualForFreeMovement();
                }
                else if (currentMode == TORLERIA_3DMovementMode.Ladder
                         && previousMode != TORLERIA_3DMovementMode.Ladder)
                {
                    AlignRootToVisualForFreeMovement();
                }

                if (targetUsesCameraSteering)
                    cameraController.transform.rotation = preservedFreeModeCameraRotation;

                // The visual is disabled and zeroed locally, so in free modes the mesh follows the
                // root directly.
                StoreAndNeutralizeVisual();
                ApplyThirdPersonMode();
                return;
            }

            if (!previousWasFreeMode)
                return;

            var returnsToStandardGravity = currentMode == TORLERIA_3DMovementMode.StandardG;
            // Leaving Swimming, SpiderG or Ladder for StandardG keeps the camera's world rotation
            // as the forward reference. The steering flag of the mode being left stays on until
            // realignment is done.
            var correctGravitationalForward = (previousMode == TORLERIA_3DMovementMode.Swimming
                                               || previousMode == TORLERIA_3DMovementMode.SpiderG
                                               || previousMode == TORLERIA_3DMovementMode.Ladder)
                                              && returnsToStandardGravity
                                              && cameraController != null;
            var preservedCameraRotation = correctGravitationalForward
                ? cameraController.transform.rotation
                : Quaternion.identity;

            cameraController?.SetZeroGSteering(false);
            if (!correctGravitationalForward)
            {
                cameraController?.SetConstrainedWorldSteering(false);
                cameraController?.SetSpiderGSteering(false);
            }
            SetFlyingCameraActive(false);
            RestoreVisual();
            if (returnsToStandardGravity)
            {
                var referenceForward = correctGravitationalForward
                    ? preservedCameraRotation * Vector3.forward
                    : cameraController != null
                        ? cameraController.GetAimingDirection()
                        : transform.forward;
                // The root is aligned to gravity facing the reference forward, and the transform
                // is then synced from the body's rotation in the camera-preserving case.
                gravityController?.AlignImmediatelyToGravity(referenceForward);

                if (controlledBody != null)
                {
                    if (correctGravitationalForward)
                        transform.rotation = controlledBody.rotation;

                    controlledBody.angularVelocity = Vector3.zero;
                }

                if (correctGravitationalForward)
                {
                    // The camera rotation is restored first, then the steering flag left on for
                    // the previous mode is cleared.
                    cameraController.transform.rotation = preservedCameraRotation;
                    if (previousMode == TORLERIA_3DMovementMode.SpiderG)
                        cameraController.SetSpiderGSteering(false);
                    else
                        cameraController.SetConstrainedWorldSteering(false);
                }
            }

            // Any exit from Ladder clears the ladder context, including mode changes made outside
            // ExitLadder.
            if (previousMode == TORLERIA_3DMovementMode.Ladder)
                ClearLadderContext();
        }

        /// <summary>
        /// Skipped while the visual is already neutralized, since it then already matches the root.
        /// </summary>
        private void AlignRootToVisualForFreeMovement()
        {
            if (visualTurner == null || visualStateStored)
                return;

            var visualRotation = visualTurner.transform.rotation;
            transform.rotation = visualRotation;
            if (controlledBody != null)
            {
                controlledBody.rotation = visualRotation;
                controlledBody.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// The standard camera is always set to the opposite of the flying camera, each only when
        /// its active flag differs.
        /// </summary>
        private void SetFlyingCameraActive(bool active)
        {
            if (flyingCamera != null
                && flyingCamera.gameObject.activeSelf != active)
            {
                flyingCamera.gameObject.SetActive(active);
            }

            if (standardCamera != null
                && standardCamera.gameObject.activeSelf == active)
            {
                standardCamera.gameObject.SetActive(!active);
            }
        }

        /// <summary>
        /// Stores the turner's enabled flag and local rotation once, then disables it and zeroes
        /// its rotation. The stored values are kept until RestoreVisual.
        /// </summary>
        private void StoreAndNeutralizeVisual()
        {
            if (visualTurner == null || visualStateStored)
                return;

            storedVisualEnabled = visualTurner.enabled;
            storedVisualLocalRotation = visualTurner.transform.localRotation;
            visualStateStored = true;

            visualTurner.enabled = false;
            visualTurner.transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Puts back the stored rotation and enabled flag and clears the flag, so the next free
        /// mode stores fresh values.
        /// </summary>
        private void RestoreVisual()
        {
            if (visualTurner == null || !visualStateStored)
                return;

            visualTurner.transform.localRotation = storedVisualLocalRotation;
            visualTurner.enabled = storedVisualEnabled;
            visualStateStored = false;
        }
    }
}
