/*
 * Moves a top-down rigidbody character in three modes: Standard ground walking from the walker
 * base, SpiderG where the kinematic body is glued to a surface, and Swimming at a set depth inside
 * a box volume. Ground sensing and outside callers record SpiderG contacts in a short-lived
 * candidate table, which attaching, automatic entry and the post-detach block all read. Input is
 * polled in the per-mode updates and also arrives through the player manager's action event for
 * dash, attach and detach. Touching an allowed bank starts a timed kinematic climb back to
 * Standard, and mode changes swap the avatar state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TORLERIA
{
    /// <summary>
    /// Controleur TORLERIA top-down 3D avec états de mouvement extensibles.
    /// </summary>
    public class TORLERIA_3DTopDownController :
        TORLERIA_3DWalkerController,
        IVE3_MovementController,
        IVE3_SwimmingController,
        IVE3_SpiderGController,
        IVE3_SpiderGContactCandidateReceiver
    {
        /// <summary>
        /// Action bits the code can carry out in Standard. SupportsMovementAction tests requested
        /// actions against this mask, so an action missing here is reported unsupported whatever
        /// the inspector toggles say.
        /// </summary>
        private const TORLERIA_MovementAction ImplementedStandardActions =
            TORLERIA_MovementAction.Move |
            TORLERIA_MovementAction.Sprint;

        /// <summary>
        /// SpiderG carries out only Move. Attach and detach are not movement actions; they go
        /// through the named input actions below.
        /// </summary>
        private const TORLERIA_MovementAction ImplementedSpiderGActions =
            TORLERIA_MovementAction.Move;

        /// <summary>
        /// Swimming is the only mode whose mask includes Dash, which the swim update consumes
        /// through swimmingDashRequested.
        /// </summary>
        private const TORLERIA_MovementAction ImplementedSwimmingActions =
            TORLERIA_MovementAction.Move |
            TORLERIA_MovementAction.Sprint |
            TORLERIA_MovementAction.Dash;

        /// <summary>
        /// The allow flags are the gameplay switches read by CanUseMovementAction. They gate an
        /// action only when the mode's implemented mask also contains it.
        /// </summary>
        [Header("Standard Actions")]
        [InspectorName("Move")]
        [SerializeField] private bool allowMove = true;
        [InspectorName("Sprint")]
        [SerializeField] private bool allowStandardSprint = true;
        /// <summary>
        /// Multiplies the base speed from GetCurrentMovementSpeed only while Sprint is pressed in
        /// Standard. Min(1) keeps sprint from slowing the character; a base of 4 gives 6 at the
        /// default 1.5.
        /// </summary>
        [InspectorName("Sprint Speed Multiplier")]
        [SerializeField, Min(1f)] private float standardSprintMultiplier = 1.5f;

        [Header("Top Down Movement")]
        [InspectorName("Rotation Speed")]
        [SerializeField, Min(0f)] private float rotationSpeed = 500f;

        [Header("SpiderG Actions")]
        [InspectorName("Move")]
        [SerializeField] private bool allowSpiderGMove = true;
        /// <summary>
        /// Names of input actions, compared trimmed and case-insensitively by MatchesAction. A
        /// blank name never matches, which turns that action off.
        /// </summary>
        [SerializeField] private string spiderGAttachAction = "Attach";
        [SerializeField] private string spiderGDetachAction = "Detach";

        [Header("SpiderG Movement")]
        [SerializeField, Min(0f)] private float spiderGSpeed = 6f;
        /// <summary>
        /// Turn rate passed to the attachment's pose solver together with the speed above.
        /// </summary>
        [SerializeField, Min(0f)] private float spiderGTurnSpeed = 500f;
        /// <summary>
        /// Distance kept between the body and the surface. The surface is probed within the
        /// distance and radius below when each target pose is computed.
        /// </summary>
        [SerializeField, Min(0f)] private float spiderGSurfaceOffset = 0.45f;
        /// <summary>
        /// Rate of the exponential smoothing toward the target pose; zero or less snaps straight to
        /// it. With 18 and a 0.02 step, each step covers about 30% of the remaining gap (1 -
        /// e^-0.36 ≈ 0.30).
        /// </summary>
        [SerializeField, Min(0f)] private float spiderGAlignmentSpeed = 18f;
        [SerializeField, Min(0.01f)] private float spiderGSurfaceProbeDistance = 0.8f;
        [SerializeField, Min(0f)] private float spiderGSurfaceProbeRadius = 0.15f;

        [Header("Swimming Actions")]
        [InspectorName("Move")]
        [SerializeField] private bool allowSwimmingMove = true;
        [InspectorName("Sprint")]
        [SerializeField] private bool allowSwimmingSprint = true;
        [InspectorName("Dash")]
        [SerializeField] private bool allowSwimmingDash = true;

        [Header("Swimming Movement")]
        [SerializeField, Min(0f)] private float swimmingSpeed = 5f;
        /// <summary>
        /// Applied to swimmingSpeed while Sprint is held. A dash ignores it and uses
        /// swimmingDashSpeed instead.
        /// </summary>
        [SerializeField, Min(1f)] private float swimmingSprintMultiplier = 1.5f;
        /// <summary>
        /// A dash moves at this fixed speed for the duration below.
        /// </summary>
        [SerializeField, Min(0f)] private float swimmingDashSpeed = 10f;
        [SerializeField, Min(0f)] private float swimmingDashDuration = 0.2f;
        /// <summary>
        /// The cooldown counts from the start of the previous dash, not its end. With a 0.2 s
        /// duration and a 0.5 s cooldown, a dash at t = 1.0 lasts until 1.2, and the next one can
        /// start at 1.5.
        /// </summary>
        [SerializeField, Min(0f)] private float swimmingDashCooldown = 0.5f;
        /// <summary>
        /// The body is held this far below the top of the swimming box bounds.
        /// </summary>
        [SerializeField, Min(0f)] private float swimmingSurfaceImmersionDepth = 0.5f;
        /// <summary>
        /// Vertical units per second used to ease toward that depth; zero or less snaps. At 8 and a
        /// 0.02 step, the body moves at most 0.16 per step.
        /// </summary>
        [SerializeField, Min(0f)] private float swimmingSurfaceAlignmentSpeed = 8f;
        /// <summary>
        /// Colliders on these layers start the climb-out on collision, and they are the only ones
        /// the landing raycast can hit.
        /// </summary>
        [SerializeField] private LayerMask swimmingExitLayers;
        /// <summary>
        /// How far ahead of the body, along the exit direction, the landing spot is searched for.
        /// </summary>
        [SerializeField, Min(0f)] private float swimmingExitForwardDistance = 2f;
        /// <summary>
        /// The downward ray starts this much (plus 0.05) above the body and is twice as long plus
        /// 0.1. With 3, it spans from 3.05 above the body's height to 3.05 below it.
        /// </summary>
        [SerializeField, Min(0.01f)] private float swimmingExitSearchHeight = 3f;
        /// <summary>
        /// Length of the climb interpolation; zero or less finishes on the first update.
        /// </summary>
        [SerializeField, Min(0f)] private float swimmingExitTransitionDuration = 0.25f;

        /// <summary>
        /// Recent contacts keyed by surface, one entry per surface. Entries are refreshed in place
        /// and dropped by RemoveStaleCandidates once they are older than the freshness window.
        /// </summary>
        private readonly Dictionary<TORLERIA_SpiderGSurface, SpiderGContactCandidate> spiderGContactCandidates =
            new Dictionary<TORLERIA_SpiderGSurface, SpiderGContactCandidate>();
        /// <summary>
        /// Colliders switched off for the climb-out, remembered so that exactly these are
        /// re-enabled when the climb ends or is cancelled.
        /// </summary>
        private readonly List<Collider> swimmingExitDisabledColliders = new List<Collider>();

        private Rigidbody controlledBody;
        /// <summary>
        /// Created in Setup with the body and all child colliders. SpiderG mode depends on it
        /// reporting IsAttached.
        /// </summary>
        private TORLERIA_SpiderGAttachment spiderGAttachment;
        /// <summary>
        /// Surface left by an exit that blocks it. The attach paths refuse this surface until its
        /// contact goes stale.
        /// </summary>
        private TORLERIA_SpiderGSurface blockedSpiderGSurface;

        /// <summary>
        /// Id and name used to look up the avatar state switched to on SpiderG entry. If a player
        /// manager exists but no state matches, attaching fails with a warning.
        /// </summary>
        [SerializeField, HideInInspector] private string spiderGAvatarStateId;
        [SerializeField, HideInInspector] private string spiderGAvatarStateName;
        /// <summary>
        /// The state switched into for SpiderG and the one to go back to.
        /// RestorePlayerStateAfterSpiderG switches back only if the manager still shows the SpiderG
        /// state, then clears both.
        /// </summary>
        private PlayerStateConfiguration spiderGPlayerState;
        private PlayerStateConfiguration spiderGReturnPlayerState;

        /// <summary>
        /// Set on entry to a water box. Swimming cannot be entered without it, and the swim update
        /// does nothing while it is null.
        /// </summary>
        private BoxCollider swimmingVolume;
        private Vector3 swimmingVelocity;
        private Vector3 swimmingDashDirection;
        /// <summary>
        /// Set by the input event and cleared at every swim update, whether or not the dash
        /// started. A press during the cooldown is therefore dropped, not buffered.
        /// </summary>
        private bool swimmingDashRequested;
        /// <summary>
        /// Negative infinity means no dash is active and none has happened, so the first dash
        /// passes the cooldown test at any time.
        /// </summary>
        private float swimmingDashUntil = float.NegativeInfinity;
        private float lastSwimmingDashTime = float.NegativeInfinity;
        /// <summary>
        /// Start time, start and end positions of the climb-out, plus the horizontal swim velocity
        /// handed over as momentum when it lands.
        /// </summary>
        private float swimmingExitTransitionStartTime;
        private Vector3 swimmingExitStartPosition;
        private Vector3 swimmingExitTargetPosition;
        private Vector3 swimmingExitVelocity;
        /// <summary>
        /// ExitingWater makes the swim update run only the climb, and it stops a second climb from
        /// starting.
        /// </summary>
        private SwimmingTransitionState swimmingTransitionState;
        /// <summary>
        /// Avatar state applied when the climb finishes, after the cinematic state chosen at its
        /// start.
        /// </summary>
        private PlayerStateConfiguration swimmingExitTargetPlayerState;

        /// <summary>
        /// Lookup keys for the cinematic state during the climb and for the state after it. The
        /// climb does not start unless both resolve.
        /// </summary>
        [SerializeField, HideInInspector] private string swimmingExitCinematicStateId;
        [SerializeField, HideInInspector] private string swimmingExitCinematicStateName;
        [SerializeField, HideInInspector] private string swimmingExitTargetStateId;
        [SerializeField, HideInInspector] private string swimmingExitTargetStateName;

        /// <summary>
        /// Returned as ImplementedMovementModes; each entry's action set matches the masks above.
        /// </summary>
        private static readonly TORLERIA_MovementModeCapabilities[] ImplementedModes =
        {
            new TORLERIA_MovementModeCapabilities(
                TORLERIA_MovementMode.Standard,
                TORLERIA_MovementAction.Move | TORLERIA_MovementAction.Sprint),

            new TORLERIA_MovementModeCapabilities(
                TORLERIA_MovementMode.SpiderG,
                TORLERIA_MovementAction.Move),

            new TORLERIA_MovementModeCapabilities(
                TORLERIA_MovementMode.Swimming,
                TORLERIA_MovementAction.Move |
                TORLERIA_MovementAction.Sprint |
                TORLERIA_MovementAction.Dash)
        };

        /// <summary>
        /// Type physique fixe du controleur.
        /// </summary>
        public TORLERIA_ControllerType ControllerType => TORLERIA_ControllerType.TopDown3D;

        /// <summary>
        /// Mode demarre par le controleur.
        /// </summary>
        public TORLERIA_MovementMode InitialMovementMode => TORLERIA_MovementMode.Standard;

        /// <summary>
        /// Mode TORLERIA actuellement actif.
        /// </summary>
        public TORLERIA_MovementMode CurrentMovementMode
        {
            // Maps the base class's 3D mode onto the shared mode enum. StandardG and any unlisted
            // value read as Standard, so every later check against Standard covers them too.
            get
            {
                switch (MovementMode)
                {
                    case TORLERIA_3DMovementMode.Swimming:
                        return TORLERIA_MovementMode.Swimming;

                    case TORLERIA_3DMovementMode.SpiderG:
                        return TORLERIA_MovementMode.SpiderG;

                    default:
                        return TORLERIA_MovementMode.Standard;
                }
            }
        }

        /// <summary>
        /// Capacites disponibles pour chaque mode de mouvement.
        /// </summary>
        public IReadOnlyList<TORLERIA_MovementModeCapabilities> ImplementedMovementModes => ImplementedModes;

        /// <summary>
        /// Transform utilise par le monitoring SpiderG.
        /// </summary>
        public Transform SpiderGControllerTransform => transform;

        /// <summary>
        /// Surface actuellement utilisee par SpiderG.
        /// </summary>
        public TORLERIA_SpiderGSurface CurrentSpiderGSurface => spiderGAttachment?.Surface;

        /// <summary>
        /// Layers valides pour quitter l'eau en touchant la berge.
        /// </summary>
        public LayerMask SwimmingExitLayers => swimmingExitLayers;

        /// <summary>
        /// Prepare les dependances du controleur.
        /// </summary>
        protected override void Setup()
        {
            // The base setup runs first. The rigidbody and the attachment built here are used by
            // every mode update, and the attachment also receives inactive child colliders.
            base.Setup();

            controlledBody = GetComponent<Rigidbody>();
            spiderGAttachment = new TORLERIA_SpiderGAttachment(
                controlledBody,
                GetComponentsInChildren<Collider>(true));
            // Visual turners are disabled and zeroed so child rotations follow the root, which
            // this controller rotates itself.
            DisableVisualTurners();
        }

        /// <summary>
        /// Demarre l'ecoute des actions de l'avatar actif.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            // Subscribed only if the player manager is already assigned; OnDisable removes the
            // handler under the same condition.
            if (playerManager != null)
                playerManager.InputActionPerformed += HandleAvatarInputPerformed;
        }

        /// <summary>
        /// Stoppe l'ecoute locale des actions.
        /// </summary>
        protected override void OnDisable()
        {
            if (playerManager != null)
                playerManager.InputActionPerformed -= HandleAvatarInputPerformed;

            // Detaches with the flag set to false, clears the candidates so old contacts do not
            // survive re-enabling, and gives back the colliders of an unfinished climb.
            spiderGAttachment?.Detach(false);
            spiderGContactCandidates.Clear();
            CancelSwimmingExitTransition();
            base.OnDisable();
        }

        /// <summary>
        /// Met a jour le comportement du mode actif.
        /// </summary>
        protected override void ControllerUpdate()
        {
            // The base update runs in every mode; the extra steps below run only in Standard.
            base.ControllerUpdate();

            if (CurrentMovementMode != TORLERIA_MovementMode.Standard)
                return;

            // Order matters: the ground contact is registered before the block check, so standing
            // on the surface just left keeps it fresh and keeps it blocked. Then the root turns
            // toward the input direction.
            RegisterGroundSpiderGCandidate();
            RefreshBlockedSpiderGSurface();
            RotateRootTowardsMovement();
        }

        /// <summary>
        /// Simule un deplacement collant sur la surface active.
        /// </summary>
        protected override void SpiderGControllerUpdate()
        {
            // Without a body or an active attachment the mode cannot continue, so it drops back to
            // Standard without blocking the surface.
            if (
                controlledBody == null ||
                spiderGAttachment == null ||
                !spiderGAttachment.IsAttached)
            {
                ExitSpiderG(false);
                return;
            }

            // Ground state is cleared each step so the mover does not report grounded while
            // clinging to a wall.
            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);

            // Move input counts only when the action is supported, allowed and its input action is
            // enabled. Otherwise the character still holds to the surface but stands still.
            Vector2 input = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove()
                : Vector2.zero;

            Vector3 traversalDirection = GetSpiderGMovementDirection(
                input,
                spiderGAttachment.GetSurfaceNormal());

            // The attachment computes this step's pose on the surface. If it fails, the character
            // detaches without blocking the surface.
            if (
                !spiderGAttachment.TryGetThirdPersonTargetPose(
                    traversalDirection,
                    input.magnitude,
                    spiderGSpeed,
                    spiderGTurnSpeed,
                    0f,
                    0f,
                    spiderGSurfaceOffset,
                    spiderGSurfaceProbeDistance,
                    spiderGSurfaceProbeRadius,
                    Time.fixedDeltaTime,
                    out Vector3 targetPosition,
                    out Quaternion targetRotation))
            {
                ExitSpiderG(false);
                return;
            }

            // Checked after the pose query; this exit blocks the surface it leaves.
            if (spiderGAttachment.RequestedSurfaceExit)
            {
                ExitSpiderG(true);
                return;
            }

            // Frame-rate independent exponential approach toward the target pose, applied equally
            // to position and rotation.
            float alpha = spiderGAlignmentSpeed <= 0f
                ? 1f
                : 1f - Mathf.Exp(-spiderGAlignmentSpeed * Time.fixedDeltaTime);

            controlledBody.MovePosition(
                Vector3.Lerp(controlledBody.position, targetPosition, alpha));
            controlledBody.MoveRotation(
                Quaternion.Slerp(controlledBody.rotation, targetRotation, alpha));
        }

        /// <summary>
        /// Each swim step either runs the climb or builds a horizontal velocity from input, sprint
        /// or dash. It holds the body at surface depth and mirrors the velocity into the base
        /// class's saved velocity fields.
        /// </summary>
        protected override void SwimmingControllerUpdate()
        {
            if (controlledBody == null || swimmingVolume == null)
                return;

            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);

            if (swimmingTransitionState == SwimmingTransitionState.ExitingWater)
            {
                UpdateSwimmingExitTransition();
                return;
            }

            Vector2 input = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove()
                : Vector2.zero;
            // Horizontal direction relative to the camera; height is handled separately below.
            Vector3 cameraRelativeDirection = GetCameraRelativePlanarDirection(input);
            float speed = swimmingSpeed;

            if (IsActionPressed(TORLERIA_MovementAction.Sprint))
                speed *= swimmingSprintMultiplier;

            // A dash starts only when one is requested and the cooldown since the previous start
            // has passed.
            if (
                swimmingDashRequested &&
                Time.time >= lastSwimmingDashTime + swimmingDashCooldown)
            {
                // Falls back from the input direction to the body's horizontal facing, then to
                // world forward if the body faces straight up or down.
                swimmingDashDirection =
                    cameraRelativeDirection.sqrMagnitude > 0.0001f
                        ? cameraRelativeDirection
                        : Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;

                if (swimmingDashDirection.sqrMagnitude <= 0.0001f)
                    swimmingDashDirection = Vector3.forward;

                swimmingDashUntil = Time.time + swimmingDashDuration;
                lastSwimmingDashTime = Time.time;
            }

            // Cleared whether or not a dash started this step.
            swimmingDashRequested = false;
            // While the dash window is open, the dash velocity replaces input and sprint entirely.
            swimmingVelocity = Time.time < swimmingDashUntil
                ? swimmingDashDirection * swimmingDashSpeed
                : cameraRelativeDirection * speed;

            // Position integrates only the horizontal velocity, while height moves separately
            // toward the target depth.
            float targetY = swimmingVolume.bounds.max.y - swimmingSurfaceImmersionDepth;
            Vector3 targetPosition = controlledBody.position + swimmingVelocity * Time.fixedDeltaTime;
            targetPosition.y = swimmingSurfaceAlignmentSpeed <= 0f
                ? targetY
                : Mathf.MoveTowards(
                    controlledBody.position.y,
                    targetY,
                    swimmingSurfaceAlignmentSpeed * Time.fixedDeltaTime);

            controlledBody.MovePosition(targetPosition);

            // Velocity is zeroed on a non-kinematic body so physics does not add its own motion to
            // MovePosition.
            if (!controlledBody.isKinematic)
                controlledBody.linearVelocity = Vector3.zero;

            // Turns only while moving, so the facing is kept when idle.
            if (swimmingVelocity.sqrMagnitude > 0.0001f)
                RotateRootTowards(swimmingVelocity, Vector3.up, rotationSpeed);

            savedVelocity = swimmingVelocity;
            savedMovementVelocity = swimmingVelocity;
        }

        /// <summary>
        /// Calcule la direction cardinale de l'input par rapport a la camera.
        /// </summary>
        protected override Vector3 CalculateMovementDirection()
        {
            // Returns zero when Move is not allowed in the current mode, which also stops
            // RotateRootTowardsMovement from turning.
            if (inputReader == null || !CanUseMovementAction(TORLERIA_MovementAction.Move))
                return Vector3.zero;

            Vector2 input = inputReader.ReadMove();
            Vector3 upDirection = GetUpDirection();
            // Axes come from movementReference projected perpendicular to up. Clamping keeps
            // diagonal input at length 1 instead of 1.41.
            GetPlanarReferenceAxes(upDirection, out Vector3 right, out Vector3 forward);
            Vector3 direction = Vector3.ClampMagnitude(
                right * input.x + forward * input.y,
                1f);

            // On the ground, the direction is projected onto the slope and rescaled to its
            // original length, so an input of 0.5 still gives 0.5 along a slope.
            if (direction.sqrMagnitude <= 0.0001f || !mover.IsGrounded())
                return direction;

            Vector3 slopeDirection = Vector3.ProjectOnPlane(
                direction,
                mover.GetGroundNormal());

            return slopeDirection.normalized * direction.magnitude;
        }

        /// <summary>
        /// Applique les permissions d'action du mode actif.
        /// </summary>
        protected override bool CanUseMovementAction(TORLERIA_MovementAction action)
        {
            // Per-mode gameplay permissions from the inspector flags; any action not listed for a
            // mode is refused.
            switch (CurrentMovementMode)
            {
                case TORLERIA_MovementMode.Standard:
                    return action switch
                    {
                        TORLERIA_MovementAction.Move => allowMove,
                        TORLERIA_MovementAction.Sprint => allowStandardSprint,
                        _ => false
                    };

                case TORLERIA_MovementMode.SpiderG:
                    return action == TORLERIA_MovementAction.Move && allowSpiderGMove;

                case TORLERIA_MovementMode.Swimming:
                    return action switch
                    {
                        TORLERIA_MovementAction.Move => allowSwimmingMove,
                        TORLERIA_MovementAction.Sprint => allowSwimmingSprint,
                        TORLERIA_MovementAction.Dash => allowSwimmingDash,
                        _ => false
                    };

                default:
                    return false;
            }
        }

        /// <summary>
        /// Applique le multiplicateur Sprint pendant le mode standard.
        /// </summary>
        protected override float GetCurrentMovementSpeed()
        {
            float speed = base.GetCurrentMovementSpeed();
            // Sprint is applied here only in Standard; Swimming handles its own multiplier.
            return CurrentMovementMode == TORLERIA_MovementMode.Standard && IsActionPressed(TORLERIA_MovementAction.Sprint)
                ? speed * standardSprintMultiplier
                : speed;
        }

        /// <summary>
        /// Configure la gravite et le pilotage physique du mode actif.
        /// </summary>
        protected override void ConfigureRigidbody()
        {
            base.ConfigureRigidbody();

            // Reads the rigidbody directly instead of using controlledBody. SpiderG makes it
            // kinematic so only MovePosition and MoveRotation drive it; every other mode makes it
            // non-kinematic.
            var currentBody = GetComponent<Rigidbody>();

            if (currentBody != null)
                currentBody.isKinematic = MovementMode == TORLERIA_3DMovementMode.SpiderG;
        }

        /// <summary>
        /// Indique si le controleur possede le code du mode demande.
        /// </summary>
        public bool SupportsMovementMode(TORLERIA_MovementMode mode)
        {
            // Standard, SpiderG and Swimming are the three modes this controller has code for.
            return mode == TORLERIA_MovementMode.Standard ||
                   mode == TORLERIA_MovementMode.SpiderG ||
                   mode == TORLERIA_MovementMode.Swimming;
        }

        /// <summary>
        /// Indique si le controleur possede le code d'une action dans un mode.
        /// </summary>
        public bool SupportsMovementAction(TORLERIA_MovementMode mode, TORLERIA_MovementAction action)
        {
            // None is never supported, because an empty request would otherwise pass the subset
            // test below.
            if (action == TORLERIA_MovementAction.None)
                return false;

            TORLERIA_MovementAction supportedActions = mode switch
            {
                TORLERIA_MovementMode.Standard => ImplementedStandardActions,
                TORLERIA_MovementMode.SpiderG => ImplementedSpiderGActions,
                TORLERIA_MovementMode.Swimming => ImplementedSwimmingActions,
                _ => TORLERIA_MovementAction.None
            };

            // Subset test: every requested bit must be in the mode's mask. For Standard,
            // Move|Sprint passes, but Move|Dash masks to Move and fails.
            return (supportedActions & action) == action;
        }

        /// <summary>
        /// Indique si l'action du mode courant est active et gameplay-enabled.
        /// </summary>
        public bool IsMovementActionEnabled(TORLERIA_MovementAction action)
        {
            // Four gates in order: the mode implements the action, the inspector allows it, an
            // input reader exists, and an input action named after the enum value exists and is
            // enabled.
            if (!SupportsMovementAction(CurrentMovementMode, action) || !CanUseMovementAction(action))
                return false;

            if (inputReader == null)
                return false;

            // Looks up the input action by the enum's name, such as Sprint for
            // TORLERIA_MovementAction.Sprint.
            var inputAction = inputReader.FindAction(action.ToString());
            return inputAction != null && inputAction.enabled;
        }

        /// <summary>
        /// Indique si le controleur peut entrer dans le mode demande.
        /// </summary>
        public bool CanEnterMovementMode(TORLERIA_MovementMode mode)
        {
            // Standard is always allowed. SpiderG needs an attachment that is already attached,
            // and Swimming needs a known water volume.
            switch (mode)
            {
                case TORLERIA_MovementMode.Standard:
                    return true;

                case TORLERIA_MovementMode.SpiderG:
                    return spiderGAttachment != null && spiderGAttachment.IsAttached;

                case TORLERIA_MovementMode.Swimming:
                    return swimmingVolume != null;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Applique la transition locale demandee.
        /// </summary>
        public bool TrySetMovementMode(TORLERIA_MovementMode mode)
        {
            // Leaving SpiderG goes through ExitSpiderG so facing, momentum and avatar state are
            // restored, without blocking the surface.
            if (mode == TORLERIA_MovementMode.Standard &&
                CurrentMovementMode == TORLERIA_MovementMode.SpiderG)
            {
                return ExitSpiderG(false);
            }

            if (!CanEnterMovementMode(mode))
                return false;

            // Forcing Standard mid climb-out gives back the colliders the climb disabled.
            if (mode == TORLERIA_MovementMode.Standard)
                CancelSwimmingExitTransition();

            // Standard maps to StandardG.
            TORLERIA_3DMovementMode targetMode = mode switch
            {
                TORLERIA_MovementMode.SpiderG => TORLERIA_3DMovementMode.SpiderG,
                TORLERIA_MovementMode.Swimming => TORLERIA_3DMovementMode.Swimming,
                _ => TORLERIA_3DMovementMode.StandardG
            };

            SetMovementMode(targetMode);
            return true;
        }

        /// <summary>
        /// Starts swimming in the given box and keeps the current horizontal velocity. It is
        /// refused for a null volume, while in SpiderG, or when gameplay is not active, and it
        /// returns whether the mode actually switched.
        /// </summary>
        public bool EnterSwimmingVolume(BoxCollider volume)
        {
            if (volume == null || CurrentMovementMode == TORLERIA_MovementMode.SpiderG || !TORLERIA_GameManager.IsGameplayActiveInScene())
                return false;

            swimmingVolume = volume;
            swimmingVelocity = Vector3.ProjectOnPlane(GetVelocity(), Vector3.up);
            swimmingDashRequested = false;
            swimmingDashUntil = float.NegativeInfinity;
            // Any climb in progress is cancelled so its colliders come back before the new swim
            // starts.
            CancelSwimmingExitTransition();
            SetMovementMode(TORLERIA_3DMovementMode.Swimming);
            return CurrentMovementMode == TORLERIA_MovementMode.Swimming;
        }

        public void ExitSwimmingVolume(BoxCollider volume)
        {
            // Forgets the volume only if it is the current one and the character is not swimming.
            // Leaving the box while still in Swimming keeps the volume, so the swim update keeps
            // running.
            if (volume == null || swimmingVolume != volume)
                return;

            if (CurrentMovementMode != TORLERIA_MovementMode.Swimming)
                swimmingVolume = null;
        }

        public bool CanAttachToSpiderG(TORLERIA_SpiderGSurface surface)
        {
            // True only in Standard, for a configured, unblocked surface with a fresh contact. The
            // entry profile and the contact normal are not checked here.
            return
                CurrentMovementMode == TORLERIA_MovementMode.Standard &&
                surface != null &&
                surface.IsConfigured &&
                surface != blockedSpiderGSurface &&
                TryGetFreshCandidate(surface, out _);
        }

        /// <summary>
        /// Tente de saisir la surface SpiderG actuellement en contact.
        /// </summary>
        public bool TryEnterSpiderG(TORLERIA_SpiderGSurface surface)
        {
            // For ParAction surfaces only: a fresh contact must already be registered, and the
            // attach uses that stored contact.
            return
                surface != null &&
                surface.EntryProfile == TORLERIA_SpiderGEntryProfile.ParAction &&
                TryGetFreshCandidate(surface, out SpiderGContactCandidate candidate) &&
                TryAttachToSpiderG(surface, candidate);
        }

        /// <summary>
        /// Entree par collision automatique, sans dependre de l'ordre d'execution des triggers.
        /// </summary>
        public bool TryEnterSpiderGFromContact(
            TORLERIA_SpiderGSurface surface,
            Vector3 contactPoint,
            Vector3 contactNormal)
        {
            // Only AuContact surfaces attach from here. The given contact is used directly, so
            // this works even when no candidate was registered before the call.
            if (surface == null || surface.EntryProfile != TORLERIA_SpiderGEntryProfile.AuContact)
                return false;

            // Touching the surface exited last keeps its contact fresh, so its block lasts as long
            // as the contact, as the ground sensor does for floors.
            if (surface == blockedSpiderGSurface)
                RegisterSpiderGContactCandidate(surface, contactPoint, contactNormal);

            // The candidate is built from the raw normal; TryAttachToSpiderG still rejects it if
            // the surface does not allow that normal.
            return TryAttachToSpiderG(surface, new SpiderGContactCandidate
            {
                point = contactPoint,
                normal = contactNormal,
                lastSeenTime = Time.time
            });
        }

        /// <summary>
        /// Configure l'etat Avatar temporaire utilise pendant SpiderG.
        /// </summary>
        public void ConfigureSpiderGStateReturn(
            PlayerStateConfiguration spiderGState,
            PlayerStateConfiguration returnState)
        {
            // Overwritten on each attach with the state active after the switch and the state
            // active before it.
            spiderGPlayerState = spiderGState;
            spiderGReturnPlayerState = returnState;
        }

        /// <summary>
        /// Enregistre le contact avec une surface pendant Standard.
        /// </summary>
        public void RegisterSpiderGContactCandidate(
            TORLERIA_SpiderGSurface surface,
            Vector3 contactPoint,
            Vector3 contactNormal)
        {
            // Null or unconfigured surfaces and normals the surface does not accept are ignored,
            // so such contacts never become candidates.
            if (
                surface == null ||
                !surface.IsConfigured ||
                !surface.IsNormalAllowed(contactNormal))
            {
                return;
            }

            // The existing entry is reused, so each surface holds at most one candidate with its
            // latest contact.
            if (!spiderGContactCandidates.TryGetValue(surface, out var candidate))
            {
                candidate = new SpiderGContactCandidate();
                spiderGContactCandidates.Add(surface, candidate);
            }

            candidate.point = contactPoint;
            // The normal is stored normalized; the timestamp is what later decides staleness.
            candidate.normal = contactNormal.normalized;
            candidate.lastSeenTime = Time.time;
        }

        /// <summary>
        /// Attache le controleur a une surface deja validee.
        /// </summary>
        private bool TryAttachToSpiderG(
            TORLERIA_SpiderGSurface surface,
            SpiderGContactCandidate candidate)
        {
            // Shared final step of all three attach paths, so every guard here applies to each of
            // them.
            if (
                CurrentMovementMode != TORLERIA_MovementMode.Standard ||
                surface == null ||
                candidate == null ||
                surface == blockedSpiderGSurface ||
                !surface.IsNormalAllowed(candidate.normal))
            {
                return false;
            }

            PlayerStateConfiguration spiderGState =
                TORLERIA_LadderControllerUtility.FindAvatarState(
                    playerManager,
                    spiderGAvatarStateId,
                    spiderGAvatarStateName);

            // Without a player manager the missing state is not checked and attaching goes on;
            // with one, a missing SpiderG state aborts the attach.
            if (playerManager != null && spiderGState == null)
            {
                Debug.LogWarning(
                    "TORLERIA_3DTopDownController : renseigne un état Avatar SpiderG valide dans le controller.",
                    this);
                return false;
            }

            // Entry facing is the current forward projected onto the surface. If forward lies
            // along the normal, as when facing straight into the wall, up and then right are tried
            // instead.
            Vector3 entryForward = Vector3.ProjectOnPlane(transform.forward, candidate.normal).normalized;

            if (entryForward.sqrMagnitude <= 0.0001f)
                entryForward = Vector3.ProjectOnPlane(transform.up, candidate.normal).normalized;

            if (entryForward.sqrMagnitude <= 0.0001f)
                entryForward = Vector3.ProjectOnPlane(transform.right, candidate.normal).normalized;

            // Captured before the attach, so the return state is the one active before SpiderG.
            PlayerStateConfiguration previousState = playerManager != null
                ? playerManager.CurrentPlayerState
                : null;

            if (!spiderGAttachment.TryAttachAtContact(
                    surface,
                    candidate.point,
                    candidate.normal,
                    entryForward))
            {
                return false;
            }

            // The mode switches only after the attachment succeeded, so a failed attach leaves
            // Standard untouched.
            SetMovementMode(TORLERIA_3DMovementMode.SpiderG);

            if (playerManager != null)
            {
                playerManager.SwitchPlayerState(spiderGState.GetStateNameOrId());
                // Records the state actually current after the switch, which
                // RestorePlayerStateAfterSpiderG later compares against.
                ConfigureSpiderGStateReturn(playerManager.CurrentPlayerState, previousState);
            }

            return true;
        }

        /// <summary>
        /// Quitte SpiderG vers le controle Standard.
        /// </summary>
        private bool ExitSpiderG(bool blockSurfaceUntilExit)
        {
            // Returns false outside SpiderG, so a second exit in the same step does nothing.
            if (CurrentMovementMode != TORLERIA_MovementMode.SpiderG)
                return false;

            // The surface and facing are read before detaching.
            var exitedSurface = CurrentSpiderGSurface;
            Vector3 exitForward = transform.forward;
            // Detach returns the momentum that is applied once the mode is Standard again.
            Vector3 detachMomentum = spiderGAttachment != null
                ? spiderGAttachment.Detach(true)
                : Vector3.zero;

            // The surface stays blocked until its contact goes stale; see
            // RefreshBlockedSpiderGSurface. Its contact counts as fresh from the exit on.
            if (blockSurfaceUntilExit)
            {
                // Registering a contact at the body's position, with its up as the normal, makes
                // the blocked surface fresh at once. If the surface does not allow that normal,
                // nothing is stored and the next Standard update lifts the block.
                blockedSpiderGSurface = exitedSurface;
                RegisterSpiderGContactCandidate(exitedSurface, transform.position, transform.up);
            }

            // Order: mode first, then facing, momentum, and finally the avatar state.
            SetMovementMode(TORLERIA_3DMovementMode.StandardG);
            AlignImmediatelyToStandard(exitForward);
            SetMomentum(detachMomentum);
            RestorePlayerStateAfterSpiderG();
            return true;
        }

        /// <summary>
        /// Recoit les actions de l'avatar actif pour le mode courant.
        /// </summary>
        private void HandleAvatarInputPerformed(InputAction action)
        {
            // Ignored when local control cannot be processed.
            if (action == null || !CanProcessLocalControl)
                return;

            // In Swimming only Dash is handled, by queuing it for the next swim update.
            if (CurrentMovementMode == TORLERIA_MovementMode.Swimming)
            {
                if (
                    MatchesAction(action, TORLERIA_MovementAction.Dash.ToString()) &&
                    IsMovementActionEnabled(TORLERIA_MovementAction.Dash))
                {
                    swimmingDashRequested = true;
                }

                return;
            }

            // In SpiderG only the detach action is handled, and that exit blocks the surface.
            if (CurrentMovementMode == TORLERIA_MovementMode.SpiderG)
            {
                if (MatchesAction(action, spiderGDetachAction))
                    ExitSpiderG(true);

                return;
            }

            // In Standard, the attach action targets the closest fresh ParAction candidate.
            if (
                MatchesAction(action, spiderGAttachAction) &&
                TryGetClosestActionCandidate(out var candidateSurface, out var candidate))
            {
                TryAttachToSpiderG(candidateSurface, candidate);
            }
        }

        /// <summary>
        /// Trouve la surface d'action la plus proche parmi les candidats frais.
        /// </summary>
        private bool TryGetClosestActionCandidate(
            out TORLERIA_SpiderGSurface selectedSurface,
            out SpiderGContactCandidate selectedCandidate)
        {
            selectedSurface = null;
            selectedCandidate = null;
            // Squared distances avoid square roots. Because of the strict comparison below, the
            // first entry found, in dictionary order, wins a tie.
            float closestSquaredDistance = float.PositiveInfinity;

            RemoveStaleCandidates();

            foreach (var entry in spiderGContactCandidates)
            {
                // Skips destroyed surfaces, surfaces not entered by action, and the blocked
                // surface.
                if (
                    entry.Key == null ||
                    entry.Key.EntryProfile != TORLERIA_SpiderGEntryProfile.ParAction ||
                    entry.Key == blockedSpiderGSurface)
                {
                    continue;
                }

                float squaredDistance = (entry.Value.point - transform.position).sqrMagnitude;

                if (squaredDistance >= closestSquaredDistance)
                    continue;

                closestSquaredDistance = squaredDistance;
                selectedSurface = entry.Key;
                selectedCandidate = entry.Value;
            }

            return selectedSurface != null;
        }

        /// <summary>
        /// Recupere un candidat encore considere comme au contact.
        /// </summary>
        private bool TryGetFreshCandidate(
            TORLERIA_SpiderGSurface surface,
            out SpiderGContactCandidate candidate)
        {
            candidate = null;
            RemoveStaleCandidates();
            // Stale entries are removed first, so any entry found is within the freshness window.
            return surface != null && spiderGContactCandidates.TryGetValue(surface, out candidate);
        }

        /// <summary>
        /// Ajoute la surface sous le controleur comme candidat probeable.
        /// </summary>
        private void RegisterGroundSpiderGCandidate()
        {
            // Only while grounded does the floor under the mover become a candidate, and only if
            // its collider carries a surface component.
            if (!mover.IsGrounded())
                return;

            var groundCollider = mover.GetGroundCollider();

            var surface = groundCollider != null
                ? groundCollider.GetComponent<TORLERIA_SpiderGSurface>()
                : null;

            if (surface != null)
            {
                RegisterSpiderGContactCandidate(
                    surface,
                    mover.GetGroundPoint(),
                    mover.GetGroundNormal());
            }
        }

        /// <summary>
        /// Dereference l'exclusion post-detachement lorsque le contact est reellement perdu.
        /// </summary>
        private void RefreshBlockedSpiderGSurface()
        {
            // Lifts the block once the surface has no fresh contact, meaning the character has
            // been off it for longer than the freshness window.
            if (blockedSpiderGSurface == null)
                return;

            RemoveStaleCandidates();

            if (!spiderGContactCandidates.ContainsKey(blockedSpiderGSurface))
                blockedSpiderGSurface = null;
        }

        /// <summary>
        /// Supprime les contacts qui n'ont plus ete vus par les capteurs passifs.
        /// </summary>
        private void RemoveStaleCandidates()
        {
            // The window is at least 0.05 s or 2.5 fixed steps: with a 0.02 step both give 0.05,
            // and with a 0.04 step it is 0.1.
            float freshnessWindow = Mathf.Max(0.05f, Time.fixedDeltaTime * 2.5f);
            // Keys are collected first and removed afterwards, because a dictionary cannot be
            // changed while it is enumerated.
            var staleSurfaces = new List<TORLERIA_SpiderGSurface>();

            foreach (var entry in spiderGContactCandidates)
            {
                if (
                    entry.Key == null ||
                    !entry.Key.IsConfigured ||
                    Time.time - entry.Value.lastSeenTime > freshnessWindow)
                {
                    staleSurfaces.Add(entry.Key);
                }
            }

            for (int i = 0; i < staleSurfaces.Count; i++)
                spiderGContactCandidates.Remove(staleSurfaces[i]);
        }

        /// <summary>
        /// Convertit les inputs WASD en direction cardinale sur le plan de surface.
        /// </summary>
        private Vector3 GetSpiderGMovementDirection(Vector2 input, Vector3 normal)
        {
            // Screen axes are projected onto the surface: camera right gives surface right and
            // camera up gives surface forward, so pressing up moves toward the top of the screen.
            Transform cameraTransform = GetSpiderGCameraTransform();
            Vector3 cameraRight = cameraTransform != null
                ? cameraTransform.right
                : Vector3.right;
            Vector3 cameraUp = cameraTransform != null
                ? cameraTransform.up
                : Vector3.forward;

            Vector3 surfaceRight = Vector3.ProjectOnPlane(cameraRight, normal).normalized;
            Vector3 surfaceForward = Vector3.ProjectOnPlane(cameraUp, normal).normalized;

            // A camera axis lying along the normal projects to zero. It is rebuilt from the other
            // axis with a cross product, and as a last resort from the body's forward.
            if (surfaceRight.sqrMagnitude <= 0.0001f)
                surfaceRight = Vector3.Cross(normal, surfaceForward).normalized;

            if (surfaceForward.sqrMagnitude <= 0.0001f)
                surfaceForward = Vector3.Cross(surfaceRight, normal).normalized;

            if (surfaceRight.sqrMagnitude <= 0.0001f)
                surfaceRight = Vector3.Cross(normal, transform.forward).normalized;

            if (surfaceForward.sqrMagnitude <= 0.0001f)
                surfaceForward = Vector3.Cross(surfaceRight, normal).normalized;

            // Clamped to length 1 so diagonals are not faster.
            return Vector3.ClampMagnitude(
                surfaceRight * input.x + surfaceForward * input.y,
                1f);
        }

        /// <summary>
        /// Camera utilisee comme reference de mouvement pendant SpiderG.
        /// </summary>
        private Transform GetSpiderGCameraTransform()
        {
            if (playerManager != null && playerManager.PlayerCamera != null)
                return playerManager.PlayerCamera.transform;

            // Prefers the player's camera, then the main camera, then movementReference. A null
            // result leaves callers on their world-axis defaults.
            return Camera.main != null ? Camera.main.transform : movementReference;
        }

        /// <summary>
        /// Converti l'input WASD en direction horizontale alignee sur la camera.
        /// </summary>
        private Vector3 GetCameraRelativePlanarDirection(Vector2 input)
        {
            var cameraTransform = GetSpiderGCameraTransform();
            Vector3 cameraRight = cameraTransform != null
                ? cameraTransform.right
                : Vector3.right;
            // Camera up stands in for forward. A camera looking straight down has a forward that
            // projects to zero on the horizontal plane, while its up points toward the top of the
            // screen.
            Vector3 cameraForward = cameraTransform != null
                ? cameraTransform.up
                : Vector3.forward;
            Vector3 right = Vector3.ProjectOnPlane(cameraRight, Vector3.up).normalized;
            Vector3 forward = Vector3.ProjectOnPlane(cameraForward, Vector3.up).normalized;

            // These fallbacks keep a usable basis when the camera is tilted so that one of its
            // axes is vertical.
            if (right.sqrMagnitude <= 0.0001f)
                right = Vector3.right;

            if (forward.sqrMagnitude <= 0.0001f)
                forward = Vector3.Cross(right, Vector3.up).normalized;

            return Vector3.ClampMagnitude(right * input.x + forward * input.y, 1f);
        }

        /// <summary>
        /// Indique si une action de mouvement active est actuellement pressee.
        /// </summary>
        private bool IsActionPressed(TORLERIA_MovementAction action)
        {
            if (!IsMovementActionEnabled(action))
                return false;

            // The pressed state is read only after the action has passed all the enabled checks.
            var inputAction = inputReader.FindAction(action.ToString());
            return inputAction != null && inputAction.IsPressed();
        }

        /// <summary>
        /// Construit les axes locaux utilises pour interpreter l'input en mouvement plan.
        /// </summary>
        private void GetPlanarReferenceAxes(
            Vector3 upDirection,
            out Vector3 right,
            out Vector3 forward)
        {
            right = movementReference != null
                ? Vector3.ProjectOnPlane(movementReference.right, upDirection).normalized
                : Vector3.ProjectOnPlane(Vector3.right, upDirection).normalized;
            forward = movementReference != null
                ? Vector3.ProjectOnPlane(movementReference.forward, upDirection).normalized
                : Vector3.ProjectOnPlane(Vector3.forward, upDirection).normalized;

            // An axis lying along up is rebuilt with a cross product so the pair stays
            // perpendicular to up.
            if (right.sqrMagnitude <= 0.0001f)
                right = Vector3.Cross(upDirection, Vector3.forward).normalized;

            if (forward.sqrMagnitude <= 0.0001f)
                forward = Vector3.Cross(right, upDirection).normalized;
        }

        /// <summary>
        /// Oriente le root vers la direction de deplacement, comme le top-down standard.
        /// </summary>
        private void RotateRootTowardsMovement()
        {
            Vector3 movementDirection = CalculateMovementDirection();

            RotateRootTowards(movementDirection, GetUpDirection(), rotationSpeed);
        }

        /// <summary>
        /// Oriente le root horizontalement autour d'un axe vertical donne.
        /// </summary>
        private void RotateRootTowards(Vector3 movementDirection, Vector3 upDirection, float turnSpeed)
        {
            // The component along up is ignored, so a zero or vertical direction leaves the
            // rotation unchanged.
            Vector3 lookDirection = Vector3.ProjectOnPlane(movementDirection, upDirection).normalized;

            if (lookDirection.sqrMagnitude <= 0.0001f)
                return;

            Quaternion targetRotation = Quaternion.LookRotation(lookDirection, upDirection);
            // Turns by at most turnSpeed × fixedDeltaTime degrees. At 500 and a 0.02 step that is
            // 10 degrees, so a 180-degree turn takes 18 steps.
            Quaternion nextRotation = turnSpeed <= 0f
                ? targetRotation
                : Quaternion.RotateTowards(
                    transform.rotation,
                    targetRotation,
                    turnSpeed * Time.fixedDeltaTime);

            // Goes through the body when there is one, so the rotation is applied as a physics
            // move.
            if (controlledBody != null)
                controlledBody.MoveRotation(nextRotation);
            else
                transform.rotation = nextRotation;
        }

        /// <summary>
        /// Both enter and stay run the check, so pressing against the bank keeps retrying until a
        /// climb can start.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            TryExitSwimmingFromCollision(collision);
        }

        private void OnCollisionStay(Collision collision)
        {
            TryExitSwimmingFromCollision(collision);
        }

        private void TryExitSwimmingFromCollision(Collision collision)
        {
            // Acts only in Swimming, and only for colliders on a layer set in swimmingExitLayers.
            if (CurrentMovementMode != TORLERIA_MovementMode.Swimming || collision == null || collision.collider == null)
                return;

            int layer = collision.collider.gameObject.layer;

            // Bit test on the layer: layer 8, for example, needs the bit with value 256 set in the
            // mask.
            if ((swimmingExitLayers.value & (1 << layer)) == 0)
                return;

            TryStartSwimmingExitTransition();
        }

        private void TryStartSwimmingExitTransition()
        {
            // Only one climb at a time, and only when there is a body.
            if (swimmingTransitionState != SwimmingTransitionState.None || controlledBody == null)
                return;

            PlayerStateConfiguration cinematicState =
                TORLERIA_LadderControllerUtility.FindAvatarState(
                    playerManager,
                    swimmingExitCinematicStateId,
                    swimmingExitCinematicStateName);
            PlayerStateConfiguration targetState =
                TORLERIA_LadderControllerUtility.FindAvatarState(
                    playerManager,
                    swimmingExitTargetStateId,
                    swimmingExitTargetStateName);

            // Needs a player manager and both avatar states; otherwise it warns and the character
            // stays in the water.
            if (playerManager == null || cinematicState == null || targetState == null)
            {
                Debug.LogWarning(
                    "TORLERIA_3DTopDownController : configure les états Avatar Cinématique et Après la sortie d'eau dans le controller.",
                    this);
                return;
            }

            // The exit direction is the horizontal swim velocity, else the body's horizontal
            // facing, else world forward.
            Vector3 outDirection = Vector3.ProjectOnPlane(swimmingVelocity, Vector3.up).normalized;
            if (outDirection.sqrMagnitude <= 0.0001f)
                outDirection = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            if (outDirection.sqrMagnitude <= 0.0001f)
                outDirection = Vector3.forward;

            Vector3 rayOrigin = controlledBody.position +
                outDirection * swimmingExitForwardDistance +
                Vector3.up * (swimmingExitSearchHeight + 0.05f);

            // Casts down from above a point ahead of the body to find the top of the bank,
            // ignoring triggers. With no hit there is no climb, and the next collision tries
            // again.
            if (!Physics.Raycast(
                    rayOrigin,
                    Vector3.down,
                    out RaycastHit hit,
                    swimmingExitSearchHeight * 2f + 0.1f,
                    swimmingExitLayers,
                    QueryTriggerInteraction.Ignore))
            {
                return;
            }

            swimmingExitStartPosition = controlledBody.position;
            // Raises the target by the distance from the body's pivot to the bottom of its
            // colliders, so the feet land on the hit point. A body at y 1.0 with colliders
            // reaching down to 0.1 gives 0.9.
            swimmingExitTargetPosition = hit.point + Vector3.up * GetRootBottomOffset();
            swimmingExitVelocity = Vector3.ProjectOnPlane(swimmingVelocity, Vector3.up);
            swimmingExitTransitionStartTime = Time.time;
            swimmingTransitionState = SwimmingTransitionState.ExitingWater;
            swimmingExitTargetPlayerState = targetState;
            swimmingDashRequested = false;
            swimmingDashUntil = float.NegativeInfinity;
            // From here the climb is driven by interpolation. Velocity is zeroed and the dash
            // cleared, the water volume releases the avatar, the body's colliders are switched
            // off, the body becomes kinematic, and the cinematic state is applied.
            controlledBody.linearVelocity = Vector3.zero;

            // If the volume has no TORLERIA_WaterVolume component, nothing is released.
            var waterVolume = swimmingVolume.GetComponent<TORLERIA_WaterVolume>();
            waterVolume?.ReleaseAvatar(playerManager);
            DisablePhysicalCollidersForSwimmingExit();
            controlledBody.isKinematic = true;
            playerManager.SwitchPlayerState(cinematicState.GetStateNameOrId());
        }

        /// <summary>
        /// Called from the swim update on each step while ExitingWater.
        /// </summary>
        private void UpdateSwimmingExitTransition()
        {
            float duration = swimmingExitTransitionDuration;
            float progress = duration <= 0f
                ? 1f
                : Mathf.Clamp01((Time.time - swimmingExitTransitionStartTime) / duration);
            // The smoothed progress eases in and out: at a quarter of the duration the body is
            // about 0.156 of the way, and at half it is 0.5.
            float smoothProgress = Mathf.SmoothStep(0f, 1f, progress);

            controlledBody.MovePosition(Vector3.Lerp(
                swimmingExitStartPosition,
                swimmingExitTargetPosition,
                smoothProgress));

            // The remaining steps run once, when progress reaches 1.
            if (progress < 1f)
                return;

            // Snaps to the exact target, re-enables the colliders and clears the swim state. It
            // then returns to Standard facing and moving with the stored horizontal velocity, and
            // switches to the target avatar state.
            controlledBody.position = swimmingExitTargetPosition;
            RestorePhysicalCollidersAfterSwimmingExit();
            swimmingTransitionState = SwimmingTransitionState.None;
            // Clearing the volume means Swimming cannot be re-entered without a new
            // EnterSwimmingVolume.
            swimmingVolume = null;
            swimmingVelocity = Vector3.zero;
            SetMovementMode(TORLERIA_3DMovementMode.StandardG);
            AlignImmediatelyToStandard(
                swimmingExitVelocity.sqrMagnitude > 0.0001f
                    ? swimmingExitVelocity
                    : transform.forward);
            SetMomentum(swimmingExitVelocity);
            mover.SetVelocity(swimmingExitVelocity);
            savedVelocity = swimmingExitVelocity;
            savedMovementVelocity = swimmingExitVelocity;

            if (playerManager != null && swimmingExitTargetPlayerState != null)
                playerManager.SwitchPlayerState(swimmingExitTargetPlayerState.GetStateNameOrId());

            swimmingExitTargetPlayerState = null;
        }

        private void DisablePhysicalCollidersForSwimmingExit()
        {
            // Collects only enabled, non-trigger colliders that belong to this body. Colliders
            // that were already disabled are left alone, so restoring does not turn on colliders
            // that were off before.
            swimmingExitDisabledColliders.Clear();

            foreach (var childCollider in GetComponentsInChildren<Collider>(true))
            {
                if (childCollider == null || !childCollider.enabled || childCollider.isTrigger)
                    continue;
                if (childCollider.attachedRigidbody != controlledBody)
                    continue;

                swimmingExitDisabledColliders.Add(childCollider);
                childCollider.enabled = false;
            }
        }

        private void RestorePhysicalCollidersAfterSwimmingExit()
        {
            // Destroyed entries are skipped, and the list is emptied afterwards.
            for (int i = 0; i < swimmingExitDisabledColliders.Count; i++)
            {
                var disabledCollider = swimmingExitDisabledColliders[i];

                if (disabledCollider != null)
                    disabledCollider.enabled = true;
            }

            swimmingExitDisabledColliders.Clear();
        }

        /// <summary>
        /// Does nothing unless a climb is in progress. It undoes the collider and kinematic changes
        /// but keeps the current mode and avatar state.
        /// </summary>
        private void CancelSwimmingExitTransition()
        {
            if (swimmingTransitionState != SwimmingTransitionState.ExitingWater)
                return;

            RestorePhysicalCollidersAfterSwimmingExit();
            swimmingTransitionState = SwimmingTransitionState.None;
            swimmingExitTargetPlayerState = null;

            if (controlledBody != null)
                controlledBody.isKinematic = false;
        }

        private float GetRootBottomOffset()
        {
            // Uses the same collider filter as the climb-out and skips disabled colliders.
            // TryStartSwimmingExitTransition calls it before turning the colliders off.
            var childColliders = GetComponentsInChildren<Collider>();
            float lowest = float.PositiveInfinity;

            for (int i = 0; i < childColliders.Length; i++)
            {
                var childCollider = childColliders[i];

                if (childCollider == null || !childCollider.enabled || childCollider.isTrigger)
                    continue;
                if (childCollider.attachedRigidbody != controlledBody)
                    continue;

                lowest = Mathf.Min(lowest, childCollider.bounds.min.y);
            }

            // Zero when no collider qualifies, and never negative.
            return float.IsPositiveInfinity(lowest)
                ? 0f
                : Mathf.Max(0f, controlledBody.position.y - lowest);
        }

        /// <summary>
        /// Aligne immediatement le root sur le repere du Standard.
        /// </summary>
        private void AlignImmediatelyToStandard(Vector3 preferredForward)
        {
            // Uses the gravity controller's up when there is one, so Standard resumes upright
            // relative to gravity.
            Vector3 upDirection = gravityController != null
                ? gravityController.UpDirection
                : Vector3.up;
            Vector3 forwardDirection = Vector3.ProjectOnPlane(preferredForward, upDirection).normalized;

            // A preferred forward lying along up falls back to world forward.
            if (forwardDirection.sqrMagnitude <= 0.0001f)
                forwardDirection = Vector3.forward;

            Quaternion targetRotation = Quaternion.LookRotation(forwardDirection, upDirection);

            if (controlledBody != null)
            {
                controlledBody.rotation = targetRotation;
                return;
            }

            transform.rotation = targetRotation;
        }

        /// <summary>
        /// Retablit l'etat Avatar precedent si SpiderG l'a temporairement remplace.
        /// </summary>
        private void RestorePlayerStateAfterSpiderG()
        {
            // Switches back only if the manager is still in the SpiderG state, so a state changed
            // by something else during SpiderG is not overwritten. Both fields are cleared either
            // way.
            if (
                playerManager != null &&
                spiderGPlayerState != null &&
                spiderGReturnPlayerState != null &&
                playerManager.CurrentPlayerState == spiderGPlayerState)
            {
                playerManager.SwitchPlayerState(spiderGReturnPlayerState.GetStateNameOrId());
            }

            spiderGPlayerState = null;
            spiderGReturnPlayerState = null;
        }

        /// <summary>
        /// Compare un nom d'action configuree avec l'action de l'Input System.
        /// </summary>
        private static bool MatchesAction(InputAction action, string configuredName)
        {
            // Compares the trimmed configured name, ignoring case.
            return
                action != null &&
                !string.IsNullOrWhiteSpace(configuredName) &&
                string.Equals(action.name, configuredName.Trim(), System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Empeche les turners standards de modifier les enfants pendant SpiderG.
        /// </summary>
        private void DisableVisualTurners()
        {
            // Includes inactive children.
            TORLERIA_TurnControllerVisual[] visualTurners =
                GetComponentsInChildren<TORLERIA_TurnControllerVisual>(true);

            for (int i = 0; i < visualTurners.Length; i++)
            {
                visualTurners[i].enabled = false;
                visualTurners[i].transform.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Contact recent avec une surface, sans imposer un mode.
        /// </summary>
        private sealed class SpiderGContactCandidate
        {
            /// <summary>
            /// Contact point, normal, and the time the contact was last seen; that time is compared
            /// with Time.time to judge freshness.
            /// </summary>
            public Vector3 point;
            public Vector3 normal;
            public float lastSeenTime;
        }

        /// <summary>
        /// Etat de la transition de sortie d'eau.
        /// </summary>
        private enum SwimmingTransitionState
        {
            /// <summary>
            /// None means no climb is in progress.
            /// </summary>
            None = 0,
            ExitingWater = 1
        }
    }
}
