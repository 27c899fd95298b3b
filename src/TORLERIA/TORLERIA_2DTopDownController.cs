/*
 * Moves a Rigidbody2D avatar seen from above in three modes: free standard movement, crawling
 * while attached to a SpiderG surface, and swimming inside a box volume. FixedUpdate hands each
 * physics step to one per-mode routine, which writes the body's velocity or pose plus
 * savedVelocity and facingDirection; the public getters report those two fields. Input events from
 * playerManager drive the one-off actions: a swimming dash request, SpiderG detach, and SpiderG
 * attach, which picks the closest recently registered contact candidate. Swimming ends when a
 * trigger on an exit layer starts a timed kinematic glide, after which Standard resumes. Entering
 * and leaving SpiderG or the water exit also switch the avatar's player state through
 * playerManager.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TORLERIA
{
    public class TORLERIA_2DTopDownController : TORLERIA_2DControllerBase, IVE3_MovementController, IVE3_SpiderG2DController, IVE3_SpiderG2DContactCandidateReceiver, IVE3_Swimming2DController
    {
        /// <summary>
        /// Per-mode action flags; SupportsMovementAction and ImplementedModes both read these, so
        /// adding an action to a mode means changing it here and in IsMovementActionEnabled.
        /// </summary>
        private const TORLERIA_MovementAction ImplementedStandardActions = TORLERIA_MovementAction.Move | TORLERIA_MovementAction.Sprint;
        private const TORLERIA_MovementAction ImplementedSpiderGActions = TORLERIA_MovementAction.Move;
        private const TORLERIA_MovementAction ImplementedSwimmingActions = TORLERIA_MovementAction.Move | TORLERIA_MovementAction.Sprint | TORLERIA_MovementAction.Dash;
        private static readonly TORLERIA_MovementModeCapabilities[] ImplementedModes =
        {
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.Standard, ImplementedStandardActions),
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.SpiderG, ImplementedSpiderGActions),
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.Swimming, ImplementedSwimmingActions)
        };

        [Header("Standard Actions")]
        [InspectorName("Move")]
        [SerializeField] private bool allowMove = true;
        [InspectorName("Sprint")]
        [SerializeField] private bool allowStandardSprint = true;
        [InspectorName("Sprint Speed Multiplier"), SerializeField, Min(1f)] private float standardSprintMultiplier = 1.5f;
        [Header("Movement")]
        [SerializeField] private float movementSpeed = 7f;
        [SerializeField] private float rotationSpeed = 720f;

        [Header("SpiderG Actions")]
        [InspectorName("Move")]
        [SerializeField] private bool allowSpiderGMove = true;
        [SerializeField] private string spiderGAttachAction = "Attach";
        [SerializeField] private string spiderGDetachAction = "Detach";
        [Header("SpiderG Movement")]
        [SerializeField, Min(0f)] private float spiderGSpeed = 5f;
        [SerializeField, Min(0f)] private float spiderGSurfaceOffset = 0.5f;
        [SerializeField, Min(0.01f)] private float spiderGProbeDistance = 0.35f;
        [SerializeField, Min(0f)] private float spiderGReattachDelay = 0.2f;
        [SerializeField, Min(0f)] private float detachedVelocityDeceleration = 20f;

        [Header("Swimming Actions")]
        [InspectorName("Move")]
        [SerializeField] private bool allowSwimmingMove = true;
        [InspectorName("Sprint")]
        [SerializeField] private bool allowSwimmingSprint = true;
        [InspectorName("Dash")]
        [SerializeField] private bool allowSwimmingDash = true;
        [Header("Swimming Movement")]
        [SerializeField, Min(0f)] private float swimmingSpeed = 4f;
        [SerializeField, Min(1f)] private float swimmingSprintMultiplier = 1.5f;
        [SerializeField, Min(0f)] private float swimmingAcceleration = 8f;
        [SerializeField, Min(0f)] private float swimmingDeceleration = 5f;
        [SerializeField, Min(0f)] private float swimmingDashSpeed = 9f;
        [SerializeField, Min(0f)] private float swimmingDashDuration = 0.2f;
        [SerializeField, Min(0f)] private float swimmingDashCooldown = 0.5f;
        [SerializeField, Min(0f)] private float swimmingExitDistance = 1f;
        [SerializeField, Min(0f)] private float swimmingExitTransitionDuration = 0.25f;

        [Header("Movement Mode")]
        [SerializeField] private TORLERIA_2DTopDownMovementMode movementMode;
        [SerializeField, HideInInspector] private string spiderGAvatarStateId;
        [SerializeField, HideInInspector] private string spiderGAvatarStateName;
        [Header("Swimming Exit")]
        [SerializeField] private LayerMask swimmingExitLayers;
        [SerializeField, HideInInspector] private string swimmingExitCinematicStateId;
        [SerializeField, HideInInspector] private string swimmingExitCinematicStateName;
        [SerializeField, HideInInspector] private string swimmingExitTargetStateId;
        [SerializeField, HideInInspector] private string swimmingExitTargetStateName;
        [Header("Cursor")]
        [SerializeField] private bool lockAndHideCursor = false;

        /// <summary>
        /// Velocity reported by GetVelocity2D and GetMovementVelocity2D; each mode step rewrites
        /// it, and OnDisable zeroes it.
        /// </summary>
        private Vector2 savedVelocity;
        /// <summary>
        /// Last non-zero movement direction; RotateTowardFacingDirection turns the transform toward
        /// it.
        /// </summary>
        private Vector2 facingDirection = Vector2.right;
        private TORLERIA_SpiderGAttachment2D spiderGAttachment;
        /// <summary>
        /// A surface left with the detach action is refused until blockedSpiderGUntil, so the
        /// avatar does not grab it again at once.
        /// </summary>
        private TORLERIA_SpiderGSurface2D blockedSpiderGSurface;
        /// <summary>
        /// Velocity handed back by the attachment on detach; StandardFixedUpdate adds it to input
        /// velocity and decays it each step.
        /// </summary>
        private Vector2 detachedSurfaceVelocity;
        /// <summary>
        /// Surfaces currently touched, keyed by surface; entries older than the freshness window
        /// are pruned before any lookup.
        /// </summary>
        private readonly Dictionary<TORLERIA_SpiderGSurface2D, SpiderGContactCandidate> spiderGContactCandidates = new Dictionary<TORLERIA_SpiderGSurface2D, SpiderGContactCandidate>();
        private float blockedSpiderGUntil = float.NegativeInfinity;
        private PlayerStateConfiguration spiderGPlayerState;
        private PlayerStateConfiguration spiderGReturnPlayerState;
        /// <summary>
        /// Water volume the avatar is in; non-null is the precondition for Swimming in
        /// CanEnterMovementMode.
        /// </summary>
        private BoxCollider2D swimmingVolume;
        private Vector2 swimmingVelocity;
        private Vector2 swimmingDashDirection;
        /// <summary>
        /// Dash runs while Time.time is below this; lastSwimmingDashTime gates the cooldown.
        /// </summary>
        private float swimmingDashUntil = float.NegativeInfinity;
        private float lastSwimmingDashTime = float.NegativeInfinity;
        private bool swimmingDashRequested;
        private bool swimmingExitTransitionActive;
        private float swimmingExitTransitionStartTime;
        private Vector2 swimmingExitStartPosition;
        private Vector2 swimmingExitTargetPosition;
        /// <summary>
        /// Body type saved before the exit glide makes the body kinematic; restored when the glide
        /// ends or is cancelled.
        /// </summary>
        private RigidbodyType2D swimmingExitPreviousBodyType;
        private PlayerStateConfiguration swimmingExitTargetPlayerState;
        /// <summary>
        /// Exactly the colliders this controller switched off for the glide, so restoring
        /// re-enables only those.
        /// </summary>
        private readonly List<Collider2D> swimmingExitDisabledColliders = new List<Collider2D>();

        public TORLERIA_ControllerType ControllerType => TORLERIA_ControllerType.TopDown2D;
        public TORLERIA_MovementMode InitialMovementMode => TORLERIA_MovementMode.Standard;

        /// <summary>
        /// Maps the serialized top-down mode enum to the shared movement mode enum; any other value
        /// reads as Standard.
        /// </summary>
        public TORLERIA_MovementMode CurrentMovementMode => movementMode == TORLERIA_2DTopDownMovementMode.SpiderG ? TORLERIA_MovementMode.SpiderG : movementMode == TORLERIA_2DTopDownMovementMode.Swimming ? TORLERIA_MovementMode.Swimming : TORLERIA_MovementMode.Standard;

        public IReadOnlyList<TORLERIA_MovementModeCapabilities> ImplementedMovementModes => ImplementedModes;

        public Transform SpiderGControllerTransform => transform;
        public TORLERIA_SpiderGSurface2D CurrentSpiderGSurface2D => spiderGAttachment?.Surface;
        public LayerMask SwimmingExitLayers => swimmingExitLayers;

        protected override void Awake()
        {
            base.Awake();
            // The attachment gets every child Collider2D, inactive ones included, together with
            // the rigidbody.
            spiderGAttachment = new TORLERIA_SpiderGAttachment2D(rig, GetComponentsInChildren<Collider2D>(true));
            ApplyCursorMode();
        }

        /// <summary>
        /// Subscriptions made here are removed in OnDisable; the pair must stay symmetric or
        /// handlers would run twice after a re-enable.
        /// </summary>
        private void OnEnable()
        {
            if (playerManager != null)
            {
                playerManager.LocalControlChanged += HandleLocalControlChanged;
                playerManager.InputActionPerformed += HandleAvatarInputPerformed;
            }
            ApplyCursorMode();
        }

        private void FixedUpdate()
        {
            // Without local control no mode step runs, so nothing here writes the body's velocity.
            if (!CanProcessLocalControl)
                return;

            if (movementMode == TORLERIA_2DTopDownMovementMode.SpiderG)
            {
                SpiderGFixedUpdate();
                return;
            }

            if (movementMode == TORLERIA_2DTopDownMovementMode.Swimming)
            {
                SwimmingFixedUpdate();
                return;
            }
            StandardFixedUpdate();
        }

        /// <summary>
        /// Input is clamped to length 1 so diagonals are not faster; e.g. (1,1) becomes about
        /// (0.707,0.707), giving 7 units/s, or 10.5 with the 1.5 sprint multiplier.
        /// </summary>
        private void StandardFixedUpdate()
        {
            Vector2 inputVector = IsMovementActionEnabled(TORLERIA_MovementAction.Move) ? inputReader.ReadMove() : Vector2.zero;
            if (inputVector.sqrMagnitude > 1f)
                inputVector.Normalize();

            float sprintMultiplier = IsStandardSprintPressed() ? standardSprintMultiplier : 1f;
            float speed = movementSpeed * sprintMultiplier;
            // Carry-over from a SpiderG detach is added on top of input velocity.
            savedVelocity = inputVector * speed + detachedSurfaceVelocity;
            rig.linearVelocity = savedVelocity;
            // With deceleration 20 and a 0.02 s step the carry-over loses 0.4 units/s per step, so
            // 4 units/s fades out in 10 steps.
            detachedSurfaceVelocity = Vector2.MoveTowards(detachedSurfaceVelocity, Vector2.zero, detachedVelocityDeceleration * Time.fixedDeltaTime);

            // Facing only changes on real input, so releasing the stick keeps the last direction.
            if (inputVector.sqrMagnitude > 0.0001f)
            {
                facingDirection = inputVector.normalized;
                RotateTowardFacingDirection();
            }
        }

        private void SpiderGFixedUpdate()
        {
            // Losing the attachment drops back to Standard without blocking the surface.
            if (spiderGAttachment == null || !spiderGAttachment.IsAttached)
            {
                ExitSpiderG(false);
                return;
            }

            Vector2 input = IsMovementActionEnabled(TORLERIA_MovementAction.Move) ? inputReader.ReadMove() : Vector2.zero;
            if (input.sqrMagnitude > 1f) input.Normalize();
            // A failed pose query, for example when the probe loses the surface, also ends SpiderG
            // without a reattach delay.
            if (!spiderGAttachment.TryGetTargetPose(input, spiderGSpeed, spiderGSurfaceOffset, spiderGProbeDistance, false, Time.fixedDeltaTime, out Vector2 nextPosition, out float nextRotation))
            {
                ExitSpiderG(false);
                return;
            }

            // Velocity is zeroed and the pose is driven by MovePosition/MoveRotation, so the
            // attachment alone decides where the body goes.
            rig.linearVelocity = Vector2.zero;
            rig.MovePosition(nextPosition);
            rig.MoveRotation(nextRotation);
            // MovePosition takes effect in the physics step, so rig.position still holds the old
            // position here and this is the per-second displacement.
            savedVelocity = (nextPosition - rig.position) / Time.fixedDeltaTime;
            // Facing points into the surface, opposite its normal.
            facingDirection = -GetCurrentSpiderGNormal();
        }

        private void SwimmingFixedUpdate()
        {
            // Swimming without a volume does nothing, leaving the body's last velocity untouched.
            if (swimmingVolume == null)
                return;

            // During the exit glide normal swimming input is ignored.
            if (swimmingExitTransitionActive)
            {
                UpdateSwimmingExitTransition();
                return;
            }

            Vector2 input = IsMovementActionEnabled(TORLERIA_MovementAction.Move) ? inputReader.ReadMove() : Vector2.zero;
            if (input.sqrMagnitude > 1f)
                input.Normalize();

            float maxSpeed = swimmingSpeed;
            if (IsActionPressed(TORLERIA_MovementAction.Sprint))
                maxSpeed *= swimmingSprintMultiplier;

            // Cooldown counts from the start of the previous dash: with 0.5 s cooldown and 0.2 s
            // duration the next dash can start 0.3 s after the last one ends.
            if (swimmingDashRequested && Time.time >= lastSwimmingDashTime + swimmingDashCooldown)
            {
                // With no input the dash goes along transform.right, which follows facing because
                // swimming rotates the body toward its velocity.
                swimmingDashDirection = input.sqrMagnitude > 0.0001f ? input.normalized : (Vector2)transform.right;
                swimmingDashUntil = Time.time + swimmingDashDuration;
                lastSwimmingDashTime = Time.time;
            }
            // The request is cleared every step, so a press during cooldown is dropped rather than
            // queued.
            swimmingDashRequested = false;

            if (Time.time < swimmingDashUntil)
            {
                // A dash overrides steering and acceleration for its whole duration.
                swimmingVelocity = swimmingDashDirection * swimmingDashSpeed;
            }
            else
            {
                Vector2 targetVelocity = input * maxSpeed;
                // Speeding up and slowing down use separate rates; from rest toward 4 units/s at 8
                // units/s² and a 0.02 s step, speed gains 0.16 per step and reaches full in 25
                // steps.
                float acceleration = targetVelocity.sqrMagnitude > 0.0001f ? swimmingAcceleration : swimmingDeceleration;
                swimmingVelocity = Vector2.MoveTowards(swimmingVelocity, targetVelocity, acceleration * Time.fixedDeltaTime);
            }

            rig.linearVelocity = swimmingVelocity;
            savedVelocity = swimmingVelocity;
            if (swimmingVelocity.sqrMagnitude > 0.0001f)
            {
                facingDirection = swimmingVelocity.normalized;
                RotateTowardFacingDirection();
            }
        }

        private void OnDisable()
        {
            if (playerManager != null)
            {
                playerManager.LocalControlChanged -= HandleLocalControlChanged;
                playerManager.InputActionPerformed -= HandleAvatarInputPerformed;
            }
            // movementMode is not changed here; if it was SpiderG, the next SpiderGFixedUpdate
            // after re-enabling finds no attachment and calls ExitSpiderG.
            spiderGAttachment?.Detach(false);
            spiderGContactCandidates.Clear();
            // Gives back colliders and body type if the avatar is disabled mid-glide.
            CancelSwimmingExitTransition();
            if (rig != null) rig.linearVelocity = Vector2.zero;
            savedVelocity = Vector2.zero;
        }

        public override Vector2 GetVelocity2D() => savedVelocity;
        public override Vector2 GetMovementVelocity2D() => savedVelocity;
        /// <summary>
        /// Top-down movement has no falling, so the avatar always counts as grounded.
        /// </summary>
        public override bool IsGrounded() => true;
        public override Vector2 GetFacingDirection2D() => facingDirection;
        public bool SupportsMovementMode(TORLERIA_MovementMode mode) => mode == TORLERIA_MovementMode.Standard || mode == TORLERIA_MovementMode.SpiderG || mode == TORLERIA_MovementMode.Swimming;
        /// <summary>
        /// Combined flags must all be implemented: Move|Sprint is true for Standard, Move|Dash is
        /// false.
        /// </summary>
        public bool SupportsMovementAction(TORLERIA_MovementMode mode, TORLERIA_MovementAction action)
        {
            if (action == TORLERIA_MovementAction.None) return false;
            TORLERIA_MovementAction implementedActions = mode == TORLERIA_MovementMode.Standard ? ImplementedStandardActions : mode == TORLERIA_MovementMode.SpiderG ? ImplementedSpiderGActions : mode == TORLERIA_MovementMode.Swimming ? ImplementedSwimmingActions : TORLERIA_MovementAction.None;
            return (implementedActions & action) == action;
        }

        /// <summary>
        /// True only when the inspector toggle for this action in the current mode is on and the
        /// input reader has an enabled action named exactly like the enum value.
        /// </summary>
        public bool IsMovementActionEnabled(TORLERIA_MovementAction action)
        {
            bool configured;
            switch (CurrentMovementMode)
            {
                case TORLERIA_MovementMode.Standard:
                    configured = action == TORLERIA_MovementAction.Move ? allowMove : action == TORLERIA_MovementAction.Sprint ? allowStandardSprint : false;
                    break;
                case TORLERIA_MovementMode.SpiderG:
                    configured = action == TORLERIA_MovementAction.Move && allowSpiderGMove;
                    break;
                case TORLERIA_MovementMode.Swimming:
                    configured = action == TORLERIA_MovementAction.Move ? allowSwimmingMove : action == TORLERIA_MovementAction.Sprint ? allowSwimmingSprint : action == TORLERIA_MovementAction.Dash ? allowSwimmingDash : false;
                    break;
                default:
                    configured = false;
                    break;
            }
            if (!configured || inputReader == null) return false;
            InputAction input = inputReader.FindAction(action.ToString());
            return input != null && input.enabled;
        }

        private bool IsStandardSprintPressed()
        {
            // Sprint is only read in Standard; swimming sprint goes through IsActionPressed.
            if (CurrentMovementMode != TORLERIA_MovementMode.Standard || !IsMovementActionEnabled(TORLERIA_MovementAction.Sprint)) return false;
            InputAction sprint = inputReader.FindAction(TORLERIA_MovementAction.Sprint.ToString());
            return sprint != null && sprint.IsPressed();
        }

        /// <summary>
        /// Standard is always allowed; SpiderG needs a live attachment and Swimming a stored
        /// volume.
        /// </summary>
        public bool CanEnterMovementMode(TORLERIA_MovementMode mode) => mode == TORLERIA_MovementMode.Standard || (mode == TORLERIA_MovementMode.SpiderG && spiderGAttachment != null && spiderGAttachment.IsAttached) || (mode == TORLERIA_MovementMode.Swimming && swimmingVolume != null);

        /// <summary>
        /// Asking for Standard always returns true; the other modes only flip movementMode once
        /// CanEnterMovementMode allows it, with no attach or volume setup done here.
        /// </summary>
        public bool TrySetMovementMode(TORLERIA_MovementMode mode)
        {
            if (mode == TORLERIA_MovementMode.Standard)
            {
                if (CurrentMovementMode == TORLERIA_MovementMode.SpiderG) return ExitSpiderG(false);
                if (CurrentMovementMode == TORLERIA_MovementMode.Swimming)
                {
                    // Forcing Standard drops the volume and gives back a running exit's colliders
                    // and body type. Entering the same water again will need a fresh
                    // EnterSwimmingVolume.
                    CancelSwimmingExitTransition();
                    swimmingVolume = null;
                    swimmingVelocity = Vector2.zero;
                    movementMode = TORLERIA_2DTopDownMovementMode.Standard;
                    return true;
                }
                return true;
            }

            if (!CanEnterMovementMode(mode)) return false;
            movementMode = mode == TORLERIA_MovementMode.SpiderG ? TORLERIA_2DTopDownMovementMode.SpiderG : TORLERIA_2DTopDownMovementMode.Swimming;
            return true;
        }

        public bool EnterSwimmingVolume(BoxCollider2D volume)
        {
            // Water cannot be entered while attached to a SpiderG surface or when gameplay is not
            // active in the scene.
            if (volume == null || CurrentMovementMode == TORLERIA_MovementMode.SpiderG || !TORLERIA_GameManager.IsGameplayActiveInScene())
                return false;

            // Re-entering the current volume is a no-op, so repeated trigger calls do not reset
            // dash or velocity.
            if (CurrentMovementMode == TORLERIA_MovementMode.Swimming && swimmingVolume == volume)
                return true;

            swimmingVolume = volume;
            // The current body velocity becomes the starting swim velocity, so entering water does
            // not stop the avatar dead.
            swimmingVelocity = rig.linearVelocity;
            swimmingDashRequested = false;
            swimmingDashUntil = float.NegativeInfinity;
            CancelSwimmingExitTransition();
            detachedSurfaceVelocity = Vector2.zero;
            movementMode = TORLERIA_2DTopDownMovementMode.Swimming;
            return true;
        }

        /// <summary>
        /// Leaving the trigger only forgets the volume when not swimming; while swimming the volume
        /// is kept until the exit glide or a forced Standard.
        /// </summary>
        public void ExitSwimmingVolume(BoxCollider2D volume)
        {
            if (volume == null || swimmingVolume != volume)
                return;

            if (CurrentMovementMode != TORLERIA_MovementMode.Swimming)
                swimmingVolume = null;
        }

        /// <summary>
        /// Only surfaces of the ParAction profile that the avatar touched within the freshness
        /// window qualify.
        /// </summary>
        public bool CanAttachToSpiderG(TORLERIA_SpiderGSurface2D surface)
        {
            return surface != null
                && surface.EntryProfile == TORLERIA_SpiderGEntryProfile.ParAction
                && TryGetFreshCandidate(surface, out _);
        }

        public bool TryEnterSpiderG(TORLERIA_SpiderGSurface2D surface)
        {
            return surface != null
                && surface.EntryProfile == TORLERIA_SpiderGEntryProfile.ParAction
                && TryGetFreshCandidate(surface, out SpiderGContactCandidate candidate)
                && TryAttachToSpiderG(surface, candidate);
        }

        /// <summary>
        /// AuContact surfaces attach straight from the reported contact; the registry and freshness
        /// window are skipped and the normal is passed on without normalizing.
        /// </summary>
        public bool TryEnterSpiderGFromContact(TORLERIA_SpiderGSurface2D surface, Vector2 contactPoint, Vector2 contactNormal)
        {
            if (surface == null || surface.EntryProfile != TORLERIA_SpiderGEntryProfile.AuContact)
                return false;

            return TryAttachToSpiderG(surface, new SpiderGContactCandidate { point = contactPoint, normal = contactNormal, lastSeenTime = Time.time });
        }

        /// <summary>
        /// Unconfigured surfaces and contacts whose normal the surface rejects are never recorded.
        /// </summary>
        public void RegisterSpiderGContactCandidate(TORLERIA_SpiderGSurface2D surface, Vector2 contactPoint, Vector2 contactNormal)
        {
            if (surface == null || !surface.IsConfigured || !surface.IsNormalAllowed(contactNormal))
                return;

            if (!spiderGContactCandidates.TryGetValue(surface, out SpiderGContactCandidate candidate))
            {
                candidate = new SpiderGContactCandidate();
                spiderGContactCandidates.Add(surface, candidate);
            }

            // The candidate is a class, so writing its fields updates the entry already stored in
            // the dictionary.
            candidate.point = contactPoint;
            candidate.normal = contactNormal.normalized;
            candidate.lastSeenTime = Time.time;
        }

        /// <summary>
        /// TryAttachToSpiderG overwrites both values whenever playerManager exists, so this setting
        /// only lasts until the next attach.
        /// </summary>
        public void ConfigureSpiderGStateReturn(PlayerStateConfiguration spiderGState, PlayerStateConfiguration returnState)
        {
            spiderGPlayerState = spiderGState;
            spiderGReturnPlayerState = returnState;
        }

        private bool TryAttachToSpiderG(TORLERIA_SpiderGSurface2D surface, SpiderGContactCandidate candidate)
        {
            // Attaching is only possible from Standard, which also rules out attaching while
            // swimming, and not to the blocked surface before its delay runs out.
            if (CurrentMovementMode != TORLERIA_MovementMode.Standard || surface == null || candidate == null || (surface == blockedSpiderGSurface && Time.time < blockedSpiderGUntil))
                return false;

            // With a playerManager a valid SpiderG avatar state is required; without one,
            // attaching still works but no state switch happens.
            PlayerStateConfiguration configuredState = TORLERIA_LadderControllerUtility.FindAvatarState(playerManager, spiderGAvatarStateId, spiderGAvatarStateName);
            if (playerManager != null && configuredState == null)
            {
                Debug.LogWarning("TORLERIA_2DTopDownController : renseigne un état Avatar SpiderG valide dans le controller.", this);
                return false;
            }
            // The state to return to is captured before the switch below changes it.
            PlayerStateConfiguration returnState = playerManager != null ? playerManager.CurrentPlayerState : null;
            // The physical attach is tried before any mode or state change, so a failure leaves
            // everything as it was.
            if (!spiderGAttachment.TryAttachAtContact(surface, candidate.point, candidate.normal)) return false;

            movementMode = TORLERIA_2DTopDownMovementMode.SpiderG;
            detachedSurfaceVelocity = Vector2.zero;
            if (playerManager != null)
            {
                playerManager.SwitchPlayerState(configuredState.GetStateNameOrId());
                // The state actually active after the switch is stored, so the restore can check
                // that the avatar is still in it.
                spiderGPlayerState = playerManager.CurrentPlayerState;
                spiderGReturnPlayerState = returnState;
            }
            return true;
        }

        /// <summary>
        /// Returns false when not in SpiderG; blockSurface is true only for the detach input, so
        /// automatic exits allow an immediate reattach.
        /// </summary>
        private bool ExitSpiderG(bool blockSurface)
        {
            if (CurrentMovementMode != TORLERIA_MovementMode.SpiderG)
                return false;

            TORLERIA_SpiderGSurface2D exitedSurface = CurrentSpiderGSurface2D;
            detachedSurfaceVelocity = spiderGAttachment != null ? spiderGAttachment.Detach(true) : Vector2.zero;
            if (blockSurface)
            {
                blockedSpiderGSurface = exitedSurface;
                // With the 0.2 s default, exiting at t = 3.0 blocks the same surface until t =
                // 3.2.
                blockedSpiderGUntil = Time.time + spiderGReattachDelay;
            }
            movementMode = TORLERIA_2DTopDownMovementMode.Standard;
            // The body leaves with the velocity returned by Detach, which StandardFixedUpdate then
            // decays.
            rig.linearVelocity = detachedSurfaceVelocity;
            RestorePlayerStateAfterSpiderG();
            return true;
        }

        /// <summary>
        /// One input event maps to at most one action, chosen by the current mode: dash while
        /// swimming, detach while attached, attach otherwise.
        /// </summary>
        private void HandleAvatarInputPerformed(InputAction action)
        {
            if (action == null || !CanProcessLocalControl)
                return;

            if (CurrentMovementMode == TORLERIA_MovementMode.Swimming)
            {
                if (MatchesAction(action, TORLERIA_MovementAction.Dash.ToString()) && IsMovementActionEnabled(TORLERIA_MovementAction.Dash))
                    swimmingDashRequested = true;
                return;
            }

            if (CurrentMovementMode == TORLERIA_MovementMode.SpiderG)
            {
                if (MatchesAction(action, spiderGDetachAction))
                    ExitSpiderG(true);
                return;
            }

            // The attach input picks the nearest fresh ParAction candidate; nothing happens when
            // none is touched.
            if (!MatchesAction(action, spiderGAttachAction) || !TryGetClosestActionCandidate(out TORLERIA_SpiderGSurface2D surface, out SpiderGContactCandidate candidate))
                return;

            TryAttachToSpiderG(surface, candidate);
        }

        private bool IsActionPressed(TORLERIA_MovementAction action)
        {
            if (!IsMovementActionEnabled(action))
                return false;
            InputAction input = inputReader.FindAction(action.ToString());
            return input != null && input.IsPressed();
        }

        private void OnTriggerEnter2D(Collider2D other) { TryStartSwimmingExitTransition(other); }
        /// <summary>
        /// Stay is handled too, so an exit contact that began before swimming, or while a check
        /// failed, still starts the glide once conditions hold.
        /// </summary>
        private void OnTriggerStay2D(Collider2D other) { TryStartSwimmingExitTransition(other); }

        private void TryStartSwimmingExitTransition(Collider2D contactedCollider)
        {
            if (CurrentMovementMode != TORLERIA_MovementMode.Swimming || swimmingExitTransitionActive || contactedCollider == null)
                return;

            int layer = contactedCollider.gameObject.layer;
            // Layer bit test: a collider on layer 8 needs bit 256 set in swimmingExitLayers.
            if ((swimmingExitLayers.value & (1 << layer)) == 0)
                return;

            PlayerStateConfiguration cinematicState = TORLERIA_LadderControllerUtility.FindAvatarState(playerManager, swimmingExitCinematicStateId, swimmingExitCinematicStateName);
            PlayerStateConfiguration targetState = TORLERIA_LadderControllerUtility.FindAvatarState(playerManager, swimmingExitTargetStateId, swimmingExitTargetStateName);
            // Both the cinematic and the after-exit avatar states must resolve, or no glide
            // starts.
            if (playerManager == null || cinematicState == null || targetState == null)
            {
                Debug.LogWarning("TORLERIA_2DTopDownController : configure les états Avatar Cinématique et Après la sortie d'eau dans le controller.", this);
                return;
            }

            // The glide goes along the body's current right vector, which swimming keeps aimed at
            // the swim direction.
            Vector2 exitDirection = transform.right;
            if (exitDirection.sqrMagnitude <= 0.0001f)
                exitDirection = Vector2.right;
            exitDirection.Normalize();
            swimmingExitStartPosition = rig.position;
            swimmingExitTargetPosition = rig.position + exitDirection * swimmingExitDistance;
            swimmingExitTransitionStartTime = Time.time;
            swimmingExitTargetPlayerState = targetState;
            swimmingExitTransitionActive = true;
            swimmingVelocity = Vector2.zero;
            swimmingDashRequested = false;
            swimmingDashUntil = float.NegativeInfinity;
            rig.linearVelocity = Vector2.zero;
            // The water volume component, if the stored collider has one, is asked to release the
            // avatar before the glide.
            TORLERIA_WaterVolume2D volume = swimmingVolume.GetComponent<TORLERIA_WaterVolume2D>();
            volume?.ReleaseAvatar(playerManager);
            // Solid colliders go off and the body turns kinematic so MovePosition can carry it
            // over the shore edge unblocked; the previous body type is read before the change so
            // it can be put back.
            DisablePhysicalCollidersForSwimmingExit();
            swimmingExitPreviousBodyType = rig.bodyType;
            rig.bodyType = RigidbodyType2D.Kinematic;
            playerManager.SwitchPlayerState(cinematicState.GetStateNameOrId());
        }

        /// <summary>
        /// Progress runs from 0 to 1 over the duration and is eased by SmoothStep; with 0.25 s,
        /// after 0.0625 s progress is 0.25 and the eased factor 0.15625, and after 0.125 s both are
        /// 0.5.
        /// </summary>
        private void UpdateSwimmingExitTransition()
        {
            // A zero duration finishes on the first step.
            float progress = swimmingExitTransitionDuration <= 0f ? 1f : Mathf.Clamp01((Time.time - swimmingExitTransitionStartTime) / swimmingExitTransitionDuration);
            float eased = Mathf.SmoothStep(0f, 1f, progress);
            rig.MovePosition(Vector2.Lerp(swimmingExitStartPosition, swimmingExitTargetPosition, eased));
            // Until progress hits 1 only the position moves; the finish below runs once.
            if (progress < 1f) return;
            // The final position is set directly so the body ends exactly on target.
            rig.position = swimmingExitTargetPosition;
            RestorePhysicalCollidersAfterSwimmingExit();
            rig.bodyType = swimmingExitPreviousBodyType;
            swimmingExitTransitionActive = false;
            swimmingVolume = null;
            swimmingVelocity = Vector2.zero;
            movementMode = TORLERIA_2DTopDownMovementMode.Standard;
            rig.linearVelocity = Vector2.zero;
            savedVelocity = Vector2.zero;
            // The after-exit state is switched last, once the body is back in Standard with
            // colliders restored.
            if (playerManager != null && swimmingExitTargetPlayerState != null)
                playerManager.SwitchPlayerState(swimmingExitTargetPlayerState.GetStateNameOrId());
            swimmingExitTargetPlayerState = null;
        }

        /// <summary>
        /// Only enabled, non-trigger colliders on this rigidbody are turned off; triggers stay on,
        /// and colliders already off are not recorded, so restoring leaves them off.
        /// </summary>
        private void DisablePhysicalCollidersForSwimmingExit()
        {
            swimmingExitDisabledColliders.Clear();
            Collider2D[] colliders = GetComponentsInChildren<Collider2D>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider2D collider = colliders[i];
                if (collider == null || !collider.enabled || collider.isTrigger || collider.attachedRigidbody != rig)
                    continue;
                swimmingExitDisabledColliders.Add(collider);
                collider.enabled = false;
            }
        }

        private void RestorePhysicalCollidersAfterSwimmingExit()
        {
            for (int i = 0; i < swimmingExitDisabledColliders.Count; i++)
            {
                Collider2D collider = swimmingExitDisabledColliders[i];
                // Colliders destroyed during the glide are skipped.
                if (collider != null)
                    collider.enabled = true;
            }
            swimmingExitDisabledColliders.Clear();
        }

        /// <summary>
        /// Restores colliders and body type only; position, swim velocity and movementMode are left
        /// to the caller.
        /// </summary>
        private void CancelSwimmingExitTransition()
        {
            if (!swimmingExitTransitionActive) return;
            RestorePhysicalCollidersAfterSwimmingExit();
            rig.bodyType = swimmingExitPreviousBodyType;
            swimmingExitTransitionActive = false;
            swimmingExitTargetPlayerState = null;
        }

        /// <summary>
        /// Distance is measured from the body position to each stored contact point; on a tie the
        /// entry met first keeps its place because the comparison is &gt;=.
        /// </summary>
        private bool TryGetClosestActionCandidate(out TORLERIA_SpiderGSurface2D selectedSurface, out SpiderGContactCandidate selectedCandidate)
        {
            selectedSurface = null;
            selectedCandidate = null;
            float bestSquaredDistance = float.PositiveInfinity;
            RemoveStaleCandidates();

            foreach (KeyValuePair<TORLERIA_SpiderGSurface2D, SpiderGContactCandidate> pair in spiderGContactCandidates)
            {
                TORLERIA_SpiderGSurface2D surface = pair.Key;
                if (surface == null || surface.EntryProfile != TORLERIA_SpiderGEntryProfile.ParAction || (surface == blockedSpiderGSurface && Time.time < blockedSpiderGUntil))
                    continue;
                float squaredDistance = (pair.Value.point - rig.position).sqrMagnitude;
                if (squaredDistance >= bestSquaredDistance)
                    continue;
                bestSquaredDistance = squaredDistance;
                selectedSurface = surface;
                selectedCandidate = pair.Value;
            }
            return selectedSurface != null;
        }

        /// <summary>
        /// Pruning first means a candidate older than the window is never returned.
        /// </summary>
        private bool TryGetFreshCandidate(TORLERIA_SpiderGSurface2D surface, out SpiderGContactCandidate candidate)
        {
            candidate = null;
            RemoveStaleCandidates();
            return surface != null && spiderGContactCandidates.TryGetValue(surface, out candidate);
        }

        /// <summary>
        /// The window is the larger of 0.05 s and 2.5 fixed steps: 0.05 s at a 0.02 s step, 0.1 s
        /// at a 0.04 s step.
        /// </summary>
        private void RemoveStaleCandidates()
        {
            float freshnessWindow = Mathf.Max(0.05f, Time.fixedDeltaTime * 2.5f);
            // Keys are gathered first because a Dictionary cannot be changed while it is being
            // enumerated.
            List<TORLERIA_SpiderGSurface2D> staleSurfaces = new List<TORLERIA_SpiderGSurface2D>();
            foreach (KeyValuePair<TORLERIA_SpiderGSurface2D, SpiderGContactCandidate> pair in spiderGContactCandidates)
            {
                if (pair.Key == null || !pair.Key.IsConfigured || Time.time - pair.Value.lastSeenTime > freshnessWindow)
                    staleSurfaces.Add(pair.Key);
            }
            for (int i = 0; i < staleSurfaces.Count; i++)
                spiderGContactCandidates.Remove(staleSurfaces[i]);
        }

        /// <summary>
        /// Falls back to Vector2.right when detached, which makes SpiderG facing point left.
        /// </summary>
        private Vector2 GetCurrentSpiderGNormal()
        {
            if (spiderGAttachment == null || !spiderGAttachment.IsAttached)
                return Vector2.right;
            return spiderGAttachment.GetSurfaceNormal();
        }

        /// <summary>
        /// The return state is applied only if the avatar is still in the state SpiderG switched
        /// to, so a state changed by something else meanwhile is left alone; both fields are
        /// cleared either way.
        /// </summary>
        private void RestorePlayerStateAfterSpiderG()
        {
            if (playerManager != null && spiderGPlayerState != null && spiderGReturnPlayerState != null && playerManager.CurrentPlayerState == spiderGPlayerState)
                playerManager.SwitchPlayerState(spiderGReturnPlayerState.GetStateNameOrId());
            spiderGPlayerState = null;
            spiderGReturnPlayerState = null;
        }

        /// <summary>
        /// Case-insensitive match against the trimmed configured name; a blank configured name
        /// never matches.
        /// </summary>
        private static bool MatchesAction(InputAction action, string configuredName)
        {
            return action != null && !string.IsNullOrWhiteSpace(configuredName) && string.Equals(action.name, configuredName.Trim(), System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Facing (0,1) gives 90°; at 720°/s and a 0.02 s step the body turns at most 14.4° per
        /// step, and a speed of zero or less snaps at once.
        /// </summary>
        private void RotateTowardFacingDirection()
        {
            float angle = Mathf.Atan2(facingDirection.y, facingDirection.x) * Mathf.Rad2Deg;
            Quaternion targetRotation = Quaternion.Euler(0f, 0f, angle);
            if (rotationSpeed <= 0f)
            {
                tr.rotation = targetRotation;
                return;
            }
            tr.rotation = Quaternion.RotateTowards(tr.rotation, targetRotation, rotationSpeed * Time.fixedDeltaTime);
        }

        /// <summary>
        /// Only the locally controlled avatar touches the global cursor.
        /// </summary>
        private void ApplyCursorMode()
        {
            if (!CanProcessLocalControl)
                return;

            Cursor.visible = !lockAndHideCursor;
            Cursor.lockState = lockAndHideCursor ? CursorLockMode.Locked : CursorLockMode.None;
        }

        /// <summary>
        /// Losing local control leaves the cursor as it is.
        /// </summary>
        private void HandleLocalControlChanged(bool locallyControlled)
        {
            if (locallyControlled)
                ApplyCursorMode();
        }

        /// <summary>
        /// A class rather than a struct, so RegisterSpiderGContactCandidate can update stored
        /// entries in place.
        /// </summary>
        private sealed class SpiderGContactCandidate
        {
            public Vector2 point;
            public Vector2 normal;
            public float lastSeenTime;
        }
    }
}
