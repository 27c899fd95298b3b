/*
 * Moves a 2D side-scrolling character's Rigidbody2D in one of six movement modes: standard
 * gravity, zero gravity, flying, swimming, ladder climbing and surface crawling (SpiderG), chosen
 * by the serialized movementMode field. Update only latches a jump press, and FixedUpdate sends
 * each physics step to one per-mode method. That method writes rig.linearVelocity, or moves the
 * body directly while crawling, and records savedVelocity, savedMovementVelocity and
 * facingDirection for the public getters. Mode changes go through TrySetMovementMode or the enter
 * and exit helpers for water volumes, ladders and surfaces, which seed the new mode's velocity
 * from the current one and fall back to RestoreStandardGravity when the needed volume, ladder or
 * attachment is missing. Ladder and SpiderG entries can switch the player manager's avatar state
 * and switch it back on exit, and each can block re-entry for a short delay.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections.Generic;

namespace TORLERIA
{
    /// <summary>
    /// Contrôleur 2D latéral. Un seul composant, plusieurs gravités, même ObjectRG.
    /// </summary>
    public class TORLERIA_2DSideScrollerController : TORLERIA_2DControllerBase, IVE3_MovementController, IVE3_Swimming2DController, IVE3_Ladder2DController, IVE3_SpiderG2DController, IVE3_SpiderG2DContactCandidateReceiver
    {
        /// <summary>
        /// Per-mode masks of the actions this controller handles. SupportsMovementAction tests
        /// requests against them and ImplementedModes publishes them. The Flying mask holds Booster
        /// and Steer but not Move, so flying input is read only through the Steer action.
        /// </summary>
        private const TORLERIA_MovementAction ImplementedStandardActions = TORLERIA_MovementAction.Move | TORLERIA_MovementAction.Sprint | TORLERIA_MovementAction.Jump;
        private const TORLERIA_MovementAction ImplementedZeroGActions = TORLERIA_MovementAction.Move;
        private const TORLERIA_MovementAction ImplementedFlyingActions = TORLERIA_MovementAction.Booster | TORLERIA_MovementAction.Steer;
        private const TORLERIA_MovementAction ImplementedSwimmingActions = TORLERIA_MovementAction.Move | TORLERIA_MovementAction.Sprint | TORLERIA_MovementAction.Jump;
        private const TORLERIA_MovementAction ImplementedLadderActions = TORLERIA_MovementAction.Move | TORLERIA_MovementAction.Sprint | TORLERIA_MovementAction.Jump;
        private const TORLERIA_MovementAction ImplementedSpiderGActions = TORLERIA_MovementAction.Move | TORLERIA_MovementAction.Jump;

        #region ===== FIELD =====

        /// <summary>
        /// The single field that decides which FixedUpdate branch runs. CurrentMovementMode maps it
        /// to the shared mode enum, and the value set in the inspector becomes InitialMovementMode
        /// in Awake.
        /// </summary>
        [Header("Movement Mode")]
        [SerializeField] private TORLERIA_2DSideScrollerMovementMode movementMode;

        #region ===== ENUMS =====
        #endregion

        #region ===== STRUCTS =====
        #endregion

        #region ===== CLASSES =====
        #endregion

        #region ===== PUBLIC FIELDS =====
        #endregion

        #region ===== SERIALIZE FIELDS =====

        [Header("StandardG Actions")]
        [InspectorName("Move")]
        [SerializeField] private bool allowMove = true;

        [InspectorName("Sprint")]
        [SerializeField] private bool allowStandardGSprint = true;

        /// <summary>
        /// Applied only in StandardG while Sprint is held. With the defaults, 7 × 1.5 gives a
        /// horizontal speed of 10.5 units per second, and Min(1) keeps sprinting from being slower
        /// than walking.
        /// </summary>
        [InspectorName("Sprint Speed Multiplier")]
        [SerializeField, Min(1f)] private float standardGSprintMultiplier = 1.5f;

        [InspectorName("Jump")]
        [SerializeField] private bool allowJump = true;

        [Header("ZeroG Actions")]
        [InspectorName("Move")]
        [SerializeField] private bool allowZeroGMove = true;

        [Header("ZeroG Movement")]
        [SerializeField, Min(0f)] private float zeroGravityMaxSpeed = 7f;
        [SerializeField, Min(0f)] private float zeroGravityAcceleration = 12f;
        [SerializeField, Min(0f)] private float zeroGravityDeceleration = 4f;

        [Header("Flying Actions")]
        [InspectorName("Booster")]
        [SerializeField] private bool allowFlyingBooster;
        [InspectorName("Steer")]
        [SerializeField] private bool allowFlyingSteer = true;

        [Header("Flying Movement")]
        [SerializeField] private bool flyingUsesGravity;
        [SerializeField] private bool flyingCanTurnAround;
        /// <summary>
        /// Target speeds for full steer input. Acceleration is used while input is held on an axis
        /// and deceleration when that axis is idle, both in units per second squared.
        /// </summary>
        [SerializeField, Min(0f)] private float flyingHorizontalSpeed = 8f;
        [SerializeField, Min(0f)] private float flyingVerticalSpeed = 8f;
        [SerializeField, Min(0f)] private float flyingAcceleration = 16f;
        [SerializeField, Min(0f)] private float flyingDeceleration = 12f;
        [SerializeField, Min(0f)] private float flyingGravity = 20f;
        /// <summary>
        /// Used only with flyingUsesGravity. Full up input gives a net vertical change of 35 − 20 =
        /// 15 units/s² upward, and no input gives −20 until the fall clamp of
        /// −flyingMaximumFallSpeed is reached.
        /// </summary>
        [SerializeField, Min(0f)] private float flyingVerticalThrust = 35f;
        [SerializeField, Min(0f)] private float flyingMaximumFallSpeed = 12f;
        /// <summary>
        /// The booster multiplies both the target speeds, including the gravity-mode upward clamp,
        /// and the acceleration. Deceleration toward an idle axis is not boosted.
        /// </summary>
        [SerializeField, Min(1f)] private float flyingBoosterSpeedMultiplier = 1.5f;
        [SerializeField, Min(1f)] private float flyingBoosterAccelerationMultiplier = 1.25f;

        [Header("Swimming Actions")]
        [InspectorName("Move")]
        [SerializeField] private bool allowSwimmingMove = true;
        [InspectorName("Sprint")]
        [SerializeField] private bool allowSwimmingSprint = true;
        [InspectorName("Jump / Nager")]
        [SerializeField] private bool allowSwimmingJump = true;

        [Header("Swimming Movement")]
        [SerializeField, Min(0f)] private float swimmingHorizontalSpeed = 5f;
        [SerializeField, Min(0f)] private float swimmingAcceleration = 10f;
        [SerializeField, Min(0f)] private float swimmingResistance = 8f;
        [SerializeField, Min(1f)] private float swimmingSprintMultiplier = 1.5f;
        /// <summary>
        /// A swim jump replaces the vertical velocity with swimmingImpulse, or with
        /// swimmingSurfaceExitImpulse inside the exit zone. That zone runs from
        /// swimmingSurfaceExitZoneDepth below the top of the water volume to
        /// swimmingSurfaceTolerance above it.
        /// </summary>
        [SerializeField, Min(0f)] private float swimmingImpulse = 6f;
        /// <summary>
        /// Sinking lowers the vertical velocity by this many units per second squared, down to
        /// −swimmingMaximumFallSpeed.
        /// </summary>
        [SerializeField, Min(0f)] private float swimmingSinkAcceleration = 8f;
        [SerializeField, Min(0f)] private float swimmingMaximumFallSpeed = 4f;
        [SerializeField, Min(0f)] private float swimmingSurfaceExitZoneDepth = 0.8f;
        [SerializeField, Min(0f)] private float swimmingSurfaceExitImpulse = 8f;
        [SerializeField, Min(0.01f)] private float swimmingSurfaceTolerance = 0.1f;

        [Header("Ladder Actions")]
        [InspectorName("Move")]
        [SerializeField] private bool allowLadderMove = true;
        [InspectorName("Sprint")]
        [SerializeField] private bool allowLadderSprint = true;
        [InspectorName("Jump")]
        [SerializeField] private bool allowLadderJump = true;

        [Header("Ladder Movement")]
        [SerializeField, Min(0f)] private float ladderSpeed = 3f;
        [SerializeField, Min(1f)] private float ladderSprintMultiplier = 1.75f;
        /// <summary>
        /// Rate in units per second at which the body is pulled toward its ladder anchor. Zero or
        /// less snaps the body to the anchor each step.
        /// </summary>
        [SerializeField, Min(0f)] private float ladderPositionAlignmentSpeed = 12f;
        /// <summary>
        /// Added to the ladder point to place the body. On DeProfil ladders its x is mirrored by
        /// the away direction, so the offset stays on the same side relative to the ladder.
        /// </summary>
        [SerializeField] private Vector2 ladderControllerOffset;
        /// <summary>
        /// A ladder jump exits with up speed plus away speed. The away speed is multiplied by
        /// ladderDirectedJumpMultiplier when horizontal input picks the direction.
        /// </summary>
        [SerializeField, Min(0f)] private float ladderJumpUpSpeed = 5f;
        [SerializeField, Min(0f)] private float ladderJumpAwaySpeed = 4f;
        [SerializeField, Min(1f)] private float ladderDirectedJumpMultiplier = 1.5f;
        /// <summary>
        /// Seconds after any ladder exit during which both ladder entry paths refuse.
        /// </summary>
        [SerializeField, Min(0f)] private float ladderReentryDelay = 0.3f;
        /// <summary>
        /// Identifier and name passed to FindAvatarState to choose the avatar state that
        /// contact-based ladder entry switches to.
        /// </summary>
        [SerializeField, HideInInspector] private string ladderAvatarStateId;
        [SerializeField, HideInInspector] private string ladderAvatarStateName;

        [Header("SpiderG Actions")]
        [InspectorName("Move")]
        [SerializeField] private bool allowSpiderGMove = true;
        [InspectorName("Jump / Detach")]
        [SerializeField] private bool allowSpiderGJump = true;

        [Header("SpiderG Movement")]
        [SerializeField, Min(0f)] private float spiderGSpeed = 5f;
        [SerializeField, Min(0f)] private float spiderGSurfaceOffset = 0.5f;
        [SerializeField, Min(0.01f)] private float spiderGProbeDistance = 0.35f;
        /// <summary>
        /// Speed added along the surface normal when jumping off. The reentry delay blocks only the
        /// surface that was left with blockSurface set.
        /// </summary>
        [SerializeField, Min(0f)] private float spiderGJumpImpulse = 5f;
        [SerializeField, Min(0f)] private float spiderGReentryDelay = 0.3f;
        /// <summary>
        /// Identifier and name used to look up the avatar state for contact-based SpiderG entry.
        /// </summary>
        [SerializeField, HideInInspector] private string spiderGAvatarStateId;
        [SerializeField, HideInInspector] private string spiderGAvatarStateName;

        [Header("Cursor")]
        [SerializeField] private bool lockAndHideCursor;

        [Header("Movement")]
        [SerializeField] private float movementSpeed = 7f;
        [SerializeField] private float jumpSpeed = 10f;
        [SerializeField] private float gravity = 30f;
        /// <summary>
        /// Gravity is scaled by the fall multiplier while falling and by the low-jump multiplier
        /// while rising with jump released. With gravity 30, a fall gets 75 units/s² downward,
        /// capped at maxFallSpeed.
        /// </summary>
        [SerializeField] private float fallGravityMultiplier = 2.5f;
        [SerializeField] private float lowJumpGravityMultiplier = 2f;
        [SerializeField] private float maxFallSpeed = 30f;

        [Header("Ground Check")]
        [SerializeField] private Transform groundCheck;
        [SerializeField] private Vector2 groundCheckOffset = new Vector2(0f, -0.55f);
        [SerializeField] private Vector2 groundCheckSize = new Vector2(0.75f, 0.08f);

        #endregion

        #region ===== PRIVATE FIELDS =====

        /// <summary>
        /// Refreshed by CheckGround. It is only reported through IsGrounded while the mode is
        /// StandardG.
        /// </summary>
        private bool isGrounded;
        /// <summary>
        /// Latched in Update and consumed by the next FixedUpdate, so a press is not lost when no
        /// physics step runs in the frame it happened. Every mode step clears it, so a press is
        /// never carried over to a later step.
        /// </summary>
        private bool jumpWasPressed;
        /// <summary>
        /// Last velocity written by a mode step. StandardG reads it before overwriting it, so
        /// OnLand receives the velocity from the step before landing.
        /// </summary>
        private Vector2 savedVelocity;
        /// <summary>
        /// The input-driven part of the motion, kept apart from savedVelocity. In some modes it
        /// holds the target velocity rather than the actual one.
        /// </summary>
        private Vector2 savedMovementVelocity;
        private Vector2 facingDirection = Vector2.right;
        /// <summary>
        /// Root rotation at Awake. Facing flips are composed on top of it, and ExitSpiderG restores
        /// its z angle.
        /// </summary>
        private Quaternion initialRootRotation;
        /// <summary>
        /// Every Collider2D under the root, inactive ones included. It is used by CanActAsGround
        /// and handed to the SpiderG attachment.
        /// </summary>
        private Collider2D[] physicalAvatarColliders = System.Array.Empty<Collider2D>();
        private Vector2 zeroGravityVelocity;
        private Vector2 flyingVelocity;
        private Vector2 swimmingVelocity;
        /// <summary>
        /// Set by EnterSwimmingVolume and cleared by ExitSwimmingVolume. Swimming cannot be entered
        /// or continued without it.
        /// </summary>
        private BoxCollider2D swimmingVolume;
        private TORLERIA_Ladder2D currentLadder;
        /// <summary>
        /// Normalized position along the ladder, where 0 and 1 are the ends at which pushing
        /// further exits.
        /// </summary>
        private float ladderPosition;
        /// <summary>
        /// Signs of ±1: away points from the ladder on DeProfil ladders, and entry is the
        /// horizontal direction the character came from.
        /// </summary>
        private float ladderAwayDirection = 1f;
        private float ladderEntryDirection = 1f;
        /// <summary>
        /// Last step's anchor. Comparing it with the current anchor gives the ladder's own motion.
        /// </summary>
        private Vector2 previousLadderAnchor;
        private bool hasPreviousLadderAnchor;
        private Vector2 currentLadderVelocity;
        /// <summary>
        /// Avatar state set for the ladder and the state to return to.
        /// RestorePlayerStateAfterLadder uses both and then clears them.
        /// </summary>
        private PlayerStateConfiguration ladderPlayerState;
        private PlayerStateConfiguration ladderReturnPlayerState;
        /// <summary>
        /// Starts at negative infinity so the first entry is never blocked.
        /// </summary>
        private float ladderReentryAllowedTime = float.NegativeInfinity;
        private TORLERIA_SpiderGAttachment2D spiderGAttachment;
        /// <summary>
        /// Latest contact point and normal per surface, reported by
        /// RegisterSpiderGContactCandidate. Action-based entry uses an entry only if it is at most
        /// 0.2 s old.
        /// </summary>
        private readonly Dictionary<TORLERIA_SpiderGSurface2D, SpiderGContactCandidate> spiderGContactCandidates = new Dictionary<TORLERIA_SpiderGSurface2D, SpiderGContactCandidate>();
        /// <summary>
        /// Surface that cannot be re-attached until spiderGReentryAllowedTime. Other surfaces are
        /// not blocked.
        /// </summary>
        private TORLERIA_SpiderGSurface2D blockedSpiderGSurface;
        /// <summary>
        /// Mode that was active before attaching, which ExitSpiderG tries to restore when that mode
        /// can be entered again.
        /// </summary>
        private TORLERIA_MovementMode spiderGReturnMode = TORLERIA_MovementMode.StandardG;
        /// <summary>
        /// Side of the surface tangent the character faces, kept while tangent input is idle and
        /// used for the yaw in ApplySpiderGRootOrientation.
        /// </summary>
        private bool spiderGFacingPositiveTangent;
        private float spiderGReentryAllowedTime = float.NegativeInfinity;
        private PlayerStateConfiguration spiderGPlayerState;
        private PlayerStateConfiguration spiderGReturnPlayerState;

        #endregion

        #endregion

        #region ===== PUBLIC PROPERTIES =====

        public TORLERIA_ControllerType ControllerType => TORLERIA_ControllerType.SideScroller2D;
        public TORLERIA_MovementMode InitialMovementMode => initialMovementMode;
        /// <summary>
        /// Copied from the serialized mode in Awake.
        /// </summary>
        private TORLERIA_MovementMode initialMovementMode = TORLERIA_MovementMode.StandardG;

        public TORLERIA_MovementMode CurrentMovementMode
        {
            get
            {
                // Any enum value not listed maps to StandardG, matching the FixedUpdate fallback.
                return movementMode switch
                {
                    TORLERIA_2DSideScrollerMovementMode.ZeroG => TORLERIA_MovementMode.ZeroG,
                    TORLERIA_2DSideScrollerMovementMode.Flying => TORLERIA_MovementMode.Flying,
                    TORLERIA_2DSideScrollerMovementMode.Swimming => TORLERIA_MovementMode.Swimming,
                    TORLERIA_2DSideScrollerMovementMode.Ladder => TORLERIA_MovementMode.Ladder,
                    TORLERIA_2DSideScrollerMovementMode.SpiderG => TORLERIA_MovementMode.SpiderG,
                    _ => TORLERIA_MovementMode.StandardG
                };
            }
        }

        public Transform LadderControllerTransform => transform;
        public TORLERIA_Ladder2D CurrentLadder2D => currentLadder;
        public Transform SpiderGControllerTransform => transform;
        /// <summary>
        /// Null before Awake has created the attachment.
        /// </summary>
        public TORLERIA_SpiderGSurface2D CurrentSpiderGSurface2D => spiderGAttachment?.Surface;
        /// <summary>
        /// Published list pairing each of the six modes with its implemented action mask.
        /// </summary>
        private static readonly TORLERIA_MovementModeCapabilities[] ImplementedModes =
        {
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.StandardG, ImplementedStandardActions),
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.ZeroG, ImplementedZeroGActions),
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.Flying, ImplementedFlyingActions),
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.Swimming, ImplementedSwimmingActions),
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.Ladder, ImplementedLadderActions),
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.SpiderG, ImplementedSpiderGActions)
        };
        public IReadOnlyList<TORLERIA_MovementModeCapabilities> ImplementedMovementModes => ImplementedModes;

        #endregion

        #region ===== UNITY METHODS =====

        protected override void Awake()
        {
            base.Awake();
            // Captured before any facing change, since every later rotation is composed from this
            // value.
            initialRootRotation = tr.rotation;
            physicalAvatarColliders = GetComponentsInChildren<Collider2D>(true);
            // The attachment shares the rigidbody and avatar colliders, so crawling moves the same
            // body that the other modes drive.
            spiderGAttachment = new TORLERIA_SpiderGAttachment2D(rig, physicalAvatarColliders);
            // Read after the serialized field is loaded, so the initial mode is whatever was
            // chosen in the inspector.
            initialMovementMode = CurrentMovementMode;

            // Seed the starting mode's own velocity from the rigidbody, so the first fixed step
            // continues any existing motion instead of starting from zero.
            if (movementMode == TORLERIA_2DSideScrollerMovementMode.ZeroG)
            {
                zeroGravityVelocity = rig.linearVelocity;
            }
            else if (movementMode == TORLERIA_2DSideScrollerMovementMode.Flying)
            {
                flyingVelocity = rig.linearVelocity;
            }
            else if (movementMode == TORLERIA_2DSideScrollerMovementMode.Swimming)
            {
                swimmingVelocity = rig.linearVelocity;
            }

            ApplyCursorMode();
            // Sets isGrounded before the first fixed step, so landing is not reported on frame one
            // when the character starts on the ground.
            CheckGround();
        }

        private void OnEnable()
        {
            // Reapplies the cursor mode whenever local control is gained. The handler is removed
            // again in OnDisable.
            if (playerManager != null)
            {
                playerManager.LocalControlChanged += HandleLocalControlChanged;
            }

            ApplyCursorMode();
        }

        private void OnDisable()
        {
            if (playerManager != null)
            {
                playerManager.LocalControlChanged -= HandleLocalControlChanged;
            }

            // Drops any surface attachment and all remembered contacts. If the mode is still
            // SpiderG on re-enable, SpiderGFixedUpdate finds no attachment and falls back through
            // ExitSpiderG.
            spiderGAttachment?.Detach(false);
            spiderGContactCandidates.Clear();
        }

        private void Update()
        {
            if (!CanProcessLocalControl)
            {
                return;
            }

            // Jump is gated by the current mode's toggle and input action. The latch stays set
            // until a fixed step consumes it.
            if (IsMovementActionEnabled(TORLERIA_MovementAction.Jump) && inputReader.WasJumpPressedThisFrame())
            {
                jumpWasPressed = true;
            }
        }

        private void FixedUpdate()
        {
            if (!CanProcessLocalControl)
            {
                return;
            }

            // Exactly one mode step runs per physics tick, and each returns so no other branch
            // runs.
            if (movementMode == TORLERIA_2DSideScrollerMovementMode.ZeroG)
            {
                ZeroGravityFixedUpdate();
                return;
            }

            if (movementMode == TORLERIA_2DSideScrollerMovementMode.Flying)
            {
                FlyingFixedUpdate();
                return;
            }

            if (movementMode == TORLERIA_2DSideScrollerMovementMode.Swimming)
            {
                SwimmingFixedUpdate();
                return;
            }

            if (movementMode == TORLERIA_2DSideScrollerMovementMode.Ladder)
            {
                LadderFixedUpdate();
                return;
            }

            if (movementMode == TORLERIA_2DSideScrollerMovementMode.SpiderG)
            {
                SpiderGFixedUpdate();
                return;
            }

            // StandardG, and any unlisted mode value, end up here.
            StandardGravityFixedUpdate();
        }

        #endregion

        #region ===== PUBLIC METHODS =====
        #endregion

        #region ===== PRIVATE METHODS =====

        private void StandardGravityFixedUpdate()
        {
            bool wasGrounded = isGrounded;
            CheckGround();

            // Landing is detected as a change from not grounded to grounded across CheckGround.
            if (!wasGrounded && isGrounded)
            {
                OnLand?.Invoke(savedVelocity);
            }

            Vector2 velocity = rig.linearVelocity;
            Vector2 move = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove()
                : Vector2.zero;
            float currentMovementSpeed = movementSpeed * (IsStandardGSprintPressed()
                ? standardGSprintMultiplier
                : 1f);
            // Horizontal speed follows input instantly, so releasing the stick stops the character
            // in one step.
            velocity.x = move.x * currentMovementSpeed;

            // The 0.01 dead zone keeps the last facing while the stick is at rest.
            if (Mathf.Abs(move.x) > 0.01f)
            {
                facingDirection = move.x > 0f ? Vector2.right : Vector2.left;
                ApplyRootFacing();
            }

            savedMovementVelocity = new Vector2(velocity.x, 0f);

            // Clearing downward speed on the ground stops gravity from building up while standing.
            if (isGrounded && velocity.y < 0f)
            {
                velocity.y = 0f;
            }

            // A jump needs ground contact. isGrounded is cleared at once so that the rest of the
            // step treats the body as airborne.
            if (jumpWasPressed && isGrounded)
            {
                velocity.y = jumpSpeed;
                isGrounded = false;
                OnJump?.Invoke(velocity);
            }

            float gravityMultiplier = 1f;

            // Variable jump height at 50 Hz: rising at 10 with jump held loses 30 × 0.02 = 0.6 per
            // step, and with jump released loses 1.2. The inputReader null check is needed because
            // this branch reads input directly.
            if (velocity.y < 0f)
            {
                gravityMultiplier = fallGravityMultiplier;
            }
            else if (velocity.y > 0f && inputReader != null && !inputReader.IsJumpPressed())
            {
                gravityMultiplier = lowJumpGravityMultiplier;
            }

            velocity.y -= gravity * gravityMultiplier * Time.fixedDeltaTime;
            // Caps the fall at −maxFallSpeed after gravity is applied.
            velocity.y = Mathf.Max(velocity.y, -maxFallSpeed);

            rig.linearVelocity = velocity;
            savedVelocity = velocity;
            // Any unused press, such as one made in the air, is discarded rather than buffered.
            jumpWasPressed = false;
        }

        private void ZeroGravityFixedUpdate()
        {
            Vector2 move = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove()
                : Vector2.zero;

            // Only vectors longer than 1 are normalized, so diagonals are not faster and partial
            // stick input keeps its magnitude.
            if (move.sqrMagnitude > 1f)
            {
                move.Normalize();
            }

            Vector2 targetVelocity = move * zeroGravityMaxSpeed;
            // Example: coasting at (7, 0) with no input, deceleration 4 and dt 0.02 removes 0.08
            // per step, so stopping takes about 1.75 s.
            float responseRate = move.sqrMagnitude > 0.0001f
                ? zeroGravityAcceleration
                : zeroGravityDeceleration;

            zeroGravityVelocity = Vector2.MoveTowards(
                zeroGravityVelocity,
                targetVelocity,
                responseRate * Time.fixedDeltaTime);

            // zeroGravityVelocity is never read back from the rigidbody, so changes made by
            // collisions are replaced on the next step.
            rig.linearVelocity = zeroGravityVelocity;
            savedVelocity = zeroGravityVelocity;
            savedMovementVelocity = zeroGravityVelocity;
            jumpWasPressed = false;
            isGrounded = false;

            if (Mathf.Abs(move.x) > 0.01f)
            {
                facingDirection = move.x > 0f ? Vector2.right : Vector2.left;
                ApplyRootFacing();
            }
        }

        private void FlyingFixedUpdate()
        {
            // Flying takes its direction from the Steer action, not the Move action.
            Vector2 move = ReadFlyingSteer();

            if (move.sqrMagnitude > 1f)
            {
                move.Normalize();
            }

            bool booster = IsFlyingBoosterPressed();
            float speedMultiplier = booster ? flyingBoosterSpeedMultiplier : 1f;
            float accelerationMultiplier = booster ? flyingBoosterAccelerationMultiplier : 1f;
            float deltaTime = Time.fixedDeltaTime;
            float targetX = move.x * flyingHorizontalSpeed * speedMultiplier;
            // Each axis uses acceleration, times the booster factor, while input is held on it,
            // and plain deceleration when it is idle.
            float responseX = Mathf.Abs(move.x) > 0.001f
                ? flyingAcceleration * accelerationMultiplier
                : flyingDeceleration;

            flyingVelocity.x = Mathf.MoveTowards(
                flyingVelocity.x,
                targetX,
                responseX * deltaTime);

            if (flyingUsesGravity)
            {
                // Thrust and gravity are integrated as accelerations, so vertical speed keeps
                // changing as long as input is held.
                flyingVelocity.y += (move.y * flyingVerticalThrust - flyingGravity) * deltaTime;
                // Upper bound is flyingVerticalSpeed times the booster factor. The lower bound is
                // the fixed maximum fall speed.
                flyingVelocity.y = Mathf.Clamp(
                    flyingVelocity.y,
                    -flyingMaximumFallSpeed,
                    flyingVerticalSpeed * speedMultiplier);
            }
            else
            {
                // Without gravity the vertical axis works like the horizontal one: it approaches a
                // target speed set by the input.
                float targetY = move.y * flyingVerticalSpeed * speedMultiplier;
                float responseY = Mathf.Abs(move.y) > 0.001f
                    ? flyingAcceleration * accelerationMultiplier
                    : flyingDeceleration;

                flyingVelocity.y = Mathf.MoveTowards(
                    flyingVelocity.y,
                    targetY,
                    responseY * deltaTime);
            }

            rig.linearVelocity = flyingVelocity;
            savedVelocity = flyingVelocity;
            savedMovementVelocity = flyingVelocity;
            jumpWasPressed = false;
            isGrounded = false;

            // Facing changes only when turning around is allowed. Otherwise the character keeps
            // its facing while flying backward.
            if (flyingCanTurnAround && Mathf.Abs(move.x) > 0.01f)
            {
                facingDirection = move.x > 0f ? Vector2.right : Vector2.left;
                ApplyRootFacing();
            }
        }

        /// <summary>
        /// Reads the input action named after the Steer enum value. It returns zero when Steer is
        /// disabled for this mode or the action is not found.
        /// </summary>
        private Vector2 ReadFlyingSteer()
        {
            if (!IsMovementActionEnabled(TORLERIA_MovementAction.Steer))
            {
                return Vector2.zero;
            }

            InputAction action = inputReader.FindAction(TORLERIA_MovementAction.Steer.ToString());
            return action == null ? Vector2.zero : action.ReadValue<Vector2>();
        }

        /// <summary>
        /// True only while the Booster action is enabled for this mode, is found by name, and is
        /// held.
        /// </summary>
        private bool IsFlyingBoosterPressed()
        {
            if (!IsMovementActionEnabled(TORLERIA_MovementAction.Booster))
            {
                return false;
            }

            InputAction action = inputReader.FindAction(TORLERIA_MovementAction.Booster.ToString());
            return action != null && action.IsPressed();
        }

        private void SwimmingFixedUpdate()
        {
            // Losing the water volume, for example when it is destroyed, returns the character to
            // standard gravity with its current velocity.
            if (swimmingVolume == null)
            {
                RestoreStandardGravity(rig.linearVelocity);
                return;
            }

            // A swim jump sets the vertical speed rather than adding to it, so repeated presses do
            // not stack.
            if (jumpWasPressed)
            {
                swimmingVelocity.y = IsInSwimmingSurfaceExitZone()
                    ? swimmingSurfaceExitImpulse
                    : swimmingImpulse;
            }

            Vector2 move = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove()
                : Vector2.zero;
            bool sprint = IsSwimmingSprintPressed();
            float currentSpeed = swimmingHorizontalSpeed * (sprint ? swimmingSprintMultiplier : 1f);
            float targetHorizontal = move.x * currentSpeed;
            float response = Mathf.Abs(move.x) > 0.001f ? swimmingAcceleration : swimmingResistance;

            swimmingVelocity.x = Mathf.MoveTowards(
                swimmingVelocity.x,
                targetHorizontal,
                response * Time.fixedDeltaTime);
            // Sinking example: after an impulse of 6, each step at 50 Hz removes 8 × 0.02 = 0.16,
            // down to the cap of −4.
            swimmingVelocity.y = Mathf.Max(
                swimmingVelocity.y - swimmingSinkAcceleration * Time.fixedDeltaTime,
                -swimmingMaximumFallSpeed);

            rig.linearVelocity = swimmingVelocity;
            savedVelocity = swimmingVelocity;
            // Records the horizontal target rather than the current velocity, and leaves out
            // vertical motion.
            savedMovementVelocity = new Vector2(targetHorizontal, 0f);
            jumpWasPressed = false;
            isGrounded = false;

            if (Mathf.Abs(move.x) > 0.01f)
            {
                facingDirection = move.x > 0f ? Vector2.right : Vector2.left;
                ApplyRootFacing();
            }
        }

        private bool IsSwimmingSprintPressed()
        {
            if (!IsMovementActionEnabled(TORLERIA_MovementAction.Sprint))
            {
                return false;
            }

            InputAction action = inputReader.FindAction(TORLERIA_MovementAction.Sprint.ToString());
            return action != null && action.IsPressed();
        }

        /// <summary>
        /// Example: with the water top at y = 10, depth 0.8 and tolerance 0.1, the zone is 9.2 ≤ y
        /// ≤ 10.1, measured at the rigidbody position.
        /// </summary>
        private bool IsInSwimmingSurfaceExitZone()
        {
            if (swimmingVolume == null)
            {
                return false;
            }

            float surfaceY = swimmingVolume.bounds.max.y;
            float characterY = rig.position.y;

            return characterY >= surfaceY - swimmingSurfaceExitZoneDepth &&
                   characterY <= surfaceY + swimmingSurfaceTolerance;
        }

        private void LadderFixedUpdate()
        {
            // A ladder that is gone or unconfigured ends climbing with the last movement velocity.
            if (currentLadder == null || !currentLadder.IsConfigured)
            {
                ExitLadder(savedMovementVelocity);
                return;
            }

            // Jump takes priority over climbing for this step.
            if (jumpWasPressed)
            {
                jumpWasPressed = false;
                ExitLadderByJump();
                return;
            }

            // The anchor for the unchanged position compared with last step's anchor gives the
            // ladder's own velocity, which is zero for a static ladder and nonzero if it moves.
            Vector2 previousPosition = GetLadderControllerPosition(ladderPosition);
            currentLadderVelocity = hasPreviousLadderAnchor
                ? (previousPosition - previousLadderAnchor) / Time.fixedDeltaTime
                : Vector2.zero;

            float move = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove().y
                : 0f;
            float currentSpeed = ladderSpeed * (IsLadderSprintPressed() ? ladderSprintMultiplier : 1f);
            // Example: speed 3, dt 0.02 and a ladder length of 4 give a step of 0.015 of the
            // ladder per tick.
            float positionDelta = move * currentSpeed * Time.fixedDeltaTime / currentLadder.Length;
            float requestedPosition = ladderPosition + positionDelta;

            // Exits only while pushing past an end. Resting at an end without input keeps the
            // character on the ladder.
            if ((move > 0f && requestedPosition >= 1f) ||
                (move < 0f && requestedPosition <= 0f))
            {
                ladderPosition = Mathf.Clamp01(requestedPosition);
                // Snaps to the end anchor and leaves with the climbing velocity along the ladder
                // axis plus the ladder's own velocity.
                rig.position = GetLadderControllerPosition(ladderPosition);
                Vector2 exitVelocity = currentLadder.Axis * move * currentSpeed + currentLadderVelocity;
                ExitLadder(exitVelocity);
                return;
            }

            ladderPosition = Mathf.Clamp01(requestedPosition);
            Vector2 targetPosition = GetLadderControllerPosition(ladderPosition);
            // MoveTowards limits how fast the body is pulled to the anchor, so after attaching far
            // from it the body slides in over several steps.
            Vector2 nextPosition = ladderPositionAlignmentSpeed <= 0f
                ? targetPosition
                : Vector2.MoveTowards(
                    rig.position,
                    targetPosition,
                    ladderPositionAlignmentSpeed * Time.fixedDeltaTime);
            // The velocity is chosen so the physics step carries the body from its current
            // position to nextPosition.
            Vector2 velocity = (nextPosition - rig.position) / Time.fixedDeltaTime;

            rig.linearVelocity = velocity;
            savedVelocity = velocity;
            // Exit paths that start from savedMovementVelocity inherit this climb velocity plus
            // the ladder's own motion.
            savedMovementVelocity = currentLadder.Axis * move * currentSpeed + currentLadderVelocity;
            previousLadderAnchor = targetPosition;
            hasPreviousLadderAnchor = true;
            isGrounded = false;
        }

        private bool IsLadderSprintPressed()
        {
            if (!IsMovementActionEnabled(TORLERIA_MovementAction.Sprint))
            {
                return false;
            }

            InputAction action = inputReader.FindAction(TORLERIA_MovementAction.Sprint.ToString());
            return action != null && action.IsPressed();
        }

        private void SpiderGFixedUpdate()
        {
            // A lost attachment ends crawling without a jump impulse and without blocking the
            // surface.
            if (spiderGAttachment == null || !spiderGAttachment.IsAttached)
            {
                ExitSpiderG(false, false);
                return;
            }

            if (jumpWasPressed)
            {
                jumpWasPressed = false;
                // A jump detaches with an impulse along the surface normal and blocks this surface
                // for spiderGReentryDelay.
                ExitSpiderG(true, true);
                return;
            }

            Vector2 move = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove()
                : Vector2.zero;
            if (move.sqrMagnitude > 1f)
            {
                move.Normalize();
            }

            Vector2 normal = spiderGAttachment.GetSurfaceNormal();
            // The tangent is the normal rotated +90°: on a floor with normal (0, 1) the tangent is
            // (−1, 0). Input is projected onto it to get the crawl direction.
            Vector2 tangent = new Vector2(-normal.y, normal.x).normalized;
            float tangentInput = Mathf.Clamp(Vector2.Dot(move, tangent), -1f, 1f);

            // If no pose can be found along the surface, the character detaches and the surface is
            // blocked.
            if (!spiderGAttachment.TryGetTargetPose(move, spiderGSpeed, spiderGSurfaceOffset, spiderGProbeDistance, true, Time.fixedDeltaTime,
                out Vector2 targetPosition, out float targetSurfaceAngle))
            {
                ExitSpiderG(false, true);
                return;
            }

            Vector2 previousPosition = rig.position;
            // Velocity is zeroed and the body moved with MovePosition, so its position comes only
            // from the attachment's pose.
            rig.linearVelocity = Vector2.zero;
            rig.MovePosition(targetPosition);

            if (Mathf.Abs(tangentInput) > 0.01f)
            {
                spiderGFacingPositiveTangent = tangentInput > 0f;
            }

            // The body is rotated to the surface angle plus 90°, then yawed according to the
            // tangent side it faces.
            ApplySpiderGRootOrientation(targetSurfaceAngle + 90f);

            // Reported velocity is this step's displacement divided by dt. The movement velocity
            // is the input part along the tangent.
            savedVelocity = (targetPosition - previousPosition) / Time.fixedDeltaTime;
            savedMovementVelocity = tangent * tangentInput * spiderGSpeed;
            // Facing points into the surface, the opposite of its normal.
            facingDirection = -normal;
            isGrounded = false;
        }

        /// <summary>
        /// Stores the avatar state used while crawling and the state to return to, both read by
        /// RestorePlayerStateAfterSpiderG.
        /// </summary>
        public void ConfigureSpiderGStateReturn(PlayerStateConfiguration spiderGState, PlayerStateConfiguration returnState)
        {
            spiderGPlayerState = spiderGState;
            spiderGReturnPlayerState = returnState;
        }

        /// <summary>
        /// The box keeps a fixed angle of 0 even though its centre follows the root's transform.
        /// Grounded becomes true when any overlapping collider passes CanActAsGround.
        /// </summary>
        private void CheckGround()
        {
            Vector2 center = groundCheck != null
                ? (Vector2)groundCheck.position
                : (Vector2)tr.TransformPoint(groundCheckOffset);

            Collider2D[] colliders = Physics2D.OverlapBoxAll(center, groundCheckSize, 0f);

            isGrounded = false;

            for (int i = 0; i < colliders.Length; i++)
            {
                if (CanActAsGround(colliders[i]))
                {
                    isGrounded = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Rejects null, trigger and own colliders, and colliders on layers set to ignore this
        /// object's layer. It then needs at least one enabled, non-trigger avatar collider that is
        /// not set to ignore the hit collider, so with no such avatar collider nothing counts as
        /// ground.
        /// </summary>
        private bool CanActAsGround(Collider2D hitCollider)
        {
            if (hitCollider == null || hitCollider.isTrigger || IsOwnCollider(hitCollider) ||
                Physics2D.GetIgnoreLayerCollision(gameObject.layer, hitCollider.gameObject.layer))
            {
                return false;
            }

            for (int i = 0; i < physicalAvatarColliders.Length; i++)
            {
                Collider2D avatarCollider = physicalAvatarColliders[i];

                if (avatarCollider == null || !avatarCollider.enabled || avatarCollider.isTrigger ||
                    Physics2D.GetIgnoreCollision(avatarCollider, hitCollider))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// A collider counts as the character's own if it is the main collider, is attached to this
        /// rigidbody, or sits under this root in the hierarchy.
        /// </summary>
        private bool IsOwnCollider(Collider2D hitCollider)
        {
            if (hitCollider == col)
            {
                return true;
            }

            if (hitCollider.attachedRigidbody != null && hitCollider.attachedRigidbody == rig)
            {
                return true;
            }

            return hitCollider.transform.IsChildOf(tr);
        }

        /// <summary>
        /// Returns the value recorded by the last mode step, not the live rigidbody velocity.
        /// </summary>
        public override Vector2 GetVelocity2D()
        {
            return savedVelocity;
        }

        public override Vector2 GetMovementVelocity2D()
        {
            return savedMovementVelocity;
        }

        /// <summary>
        /// Always false outside StandardG, even if isGrounded still holds an old value.
        /// </summary>
        public override bool IsGrounded()
        {
            return movementMode == TORLERIA_2DSideScrollerMovementMode.StandardG && isGrounded;
        }

        public override Vector2 GetFacingDirection2D()
        {
            return facingDirection;
        }

        public bool SupportsMovementMode(TORLERIA_MovementMode mode)
        {
            return mode == TORLERIA_MovementMode.StandardG ||
                   mode == TORLERIA_MovementMode.ZeroG ||
                   mode == TORLERIA_MovementMode.Flying ||
                   mode == TORLERIA_MovementMode.Swimming ||
                   mode == TORLERIA_MovementMode.Ladder ||
                   mode == TORLERIA_MovementMode.SpiderG;
        }

        /// <summary>
        /// Every bit of the requested action must be in the mode's mask, and None is always false.
        /// For example, Flying with Move | Steer is false because Flying's mask has no Move.
        /// </summary>
        public bool SupportsMovementAction(TORLERIA_MovementMode mode, TORLERIA_MovementAction action)
        {
            if (action == TORLERIA_MovementAction.None)
            {
                return false;
            }

            TORLERIA_MovementAction supportedActions = mode switch
            {
                TORLERIA_MovementMode.StandardG => ImplementedStandardActions,
                TORLERIA_MovementMode.ZeroG => ImplementedZeroGActions,
                TORLERIA_MovementMode.Flying => ImplementedFlyingActions,
                TORLERIA_MovementMode.Swimming => ImplementedSwimmingActions,
                TORLERIA_MovementMode.Ladder => ImplementedLadderActions,
                TORLERIA_MovementMode.SpiderG => ImplementedSpiderGActions,
                _ => TORLERIA_MovementAction.None
            };

            return (supportedActions & action) == action;
        }

        public bool IsMovementActionEnabled(TORLERIA_MovementAction action)
        {
            // First gate: the inspector toggle for the current mode, not for a mode passed in.
            // Actions a mode does not list are refused.
            bool controllerAllows = CurrentMovementMode switch
            {
                TORLERIA_MovementMode.StandardG => action switch
                {
                    TORLERIA_MovementAction.Move => allowMove,
                    TORLERIA_MovementAction.Sprint => allowStandardGSprint,
                    TORLERIA_MovementAction.Jump => allowJump,
                    _ => false
                },
                TORLERIA_MovementMode.ZeroG => action == TORLERIA_MovementAction.Move && allowZeroGMove,
                TORLERIA_MovementMode.Flying => action switch
                {
                    TORLERIA_MovementAction.Booster => allowFlyingBooster,
                    TORLERIA_MovementAction.Steer => allowFlyingSteer,
                    _ => false
                },
                TORLERIA_MovementMode.Swimming => action switch
                {
                    TORLERIA_MovementAction.Move => allowSwimmingMove,
                    TORLERIA_MovementAction.Sprint => allowSwimmingSprint,
                    TORLERIA_MovementAction.Jump => allowSwimmingJump,
                    _ => false
                },
                TORLERIA_MovementMode.Ladder => action switch
                {
                    TORLERIA_MovementAction.Move => allowLadderMove,
                    TORLERIA_MovementAction.Sprint => allowLadderSprint,
                    TORLERIA_MovementAction.Jump => allowLadderJump,
                    _ => false
                },
                TORLERIA_MovementMode.SpiderG => action switch
                {
                    TORLERIA_MovementAction.Move => allowSpiderGMove,
                    TORLERIA_MovementAction.Jump => allowSpiderGJump,
                    _ => false
                },
                _ => false
            };

            if (!controllerAllows || inputReader == null)
            {
                return false;
            }

            // Second gate: an input action named after the enum value must exist and be enabled.
            InputAction inputAction = inputReader.FindAction(action.ToString());
            return inputAction != null && inputAction.enabled;
        }

        /// <summary>
        /// Sprint speed applies only in StandardG. Swimming and ladder sprint have their own
        /// helpers.
        /// </summary>
        private bool IsStandardGSprintPressed()
        {
            if (CurrentMovementMode != TORLERIA_MovementMode.StandardG ||
                !IsMovementActionEnabled(TORLERIA_MovementAction.Sprint))
            {
                return false;
            }

            InputAction sprintAction = inputReader.FindAction(TORLERIA_MovementAction.Sprint.ToString());
            return sprintAction != null && sprintAction.IsPressed();
        }

        /// <summary>
        /// Swimming, Ladder and SpiderG need their volume, ladder or attachment to be in place
        /// already. Every other supported mode can always be entered.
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
        /// Returns true without touching state when the mode is already active. Ladder keeps the
        /// current rigidbody velocity, SpiderG zeroes it, and anything else restores standard
        /// gravity.
        /// </summary>
        public bool TrySetMovementMode(TORLERIA_MovementMode mode)
        {
            if (!SupportsMovementMode(mode))
            {
                return false;
            }

            if (mode == CurrentMovementMode)
            {
                return true;
            }

            // Read before switching, so the new mode starts from the motion the old mode left
            // behind.
            Vector2 currentVelocity = rig.linearVelocity;

            if (mode == TORLERIA_MovementMode.ZeroG)
            {
                zeroGravityVelocity = currentVelocity;
                movementMode = TORLERIA_2DSideScrollerMovementMode.ZeroG;
                isGrounded = false;
                jumpWasPressed = false;
                return true;
            }

            if (mode == TORLERIA_MovementMode.Flying)
            {
                flyingVelocity = currentVelocity;
                movementMode = TORLERIA_2DSideScrollerMovementMode.Flying;
                isGrounded = false;
                jumpWasPressed = false;
                return true;
            }

            if (mode == TORLERIA_MovementMode.Swimming)
            {
                if (swimmingVolume == null)
                {
                    return false;
                }

                swimmingVelocity = currentVelocity;
                movementMode = TORLERIA_2DSideScrollerMovementMode.Swimming;
                isGrounded = false;
                jumpWasPressed = false;
                return true;
            }

            if (mode == TORLERIA_MovementMode.Ladder)
            {
                if (currentLadder == null || !currentLadder.IsConfigured)
                {
                    return false;
                }

                // Needs currentLadder to be set beforehand, which TryAttachToLadder does before
                // calling here.
                movementMode = TORLERIA_2DSideScrollerMovementMode.Ladder;
                isGrounded = false;
                jumpWasPressed = false;
                return true;
            }

            if (mode == TORLERIA_MovementMode.SpiderG)
            {
                if (spiderGAttachment == null || !spiderGAttachment.IsAttached)
                {
                    return false;
                }

                movementMode = TORLERIA_2DSideScrollerMovementMode.SpiderG;
                rig.linearVelocity = Vector2.zero;
                isGrounded = false;
                jumpWasPressed = false;
                return true;
            }

            // StandardG goes through RestoreStandardGravity, which also refreshes ground contact.
            RestoreStandardGravity(currentVelocity);
            return true;
        }

        public bool EnterSwimmingVolume(BoxCollider2D volume)
        {
            // Refused while gameplay is not active in the scene. Entering a different volume while
            // already swimming replaces the current one.
            if (volume == null || !TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                return false;
            }

            if (CurrentMovementMode == TORLERIA_MovementMode.Swimming && swimmingVolume == volume)
            {
                return true;
            }

            // Water overrides crawling and climbing. The player detaches and the surface or ladder
            // is blocked for a short time.
            if (CurrentMovementMode == TORLERIA_MovementMode.SpiderG)
            {
                ExitSpiderG(false, true);
            }

            if (CurrentMovementMode == TORLERIA_MovementMode.Ladder)
            {
                ExitLadder(rig.linearVelocity);
            }

            swimmingVolume = volume;
            // Seeded after any ladder or crawl exit, so it includes that exit velocity.
            swimmingVelocity = rig.linearVelocity;
            movementMode = TORLERIA_2DSideScrollerMovementMode.Swimming;
            isGrounded = false;
            jumpWasPressed = false;
            return true;
        }

        /// <summary>
        /// Only the volume currently stored is cleared, so leaving some other overlapping volume is
        /// ignored. If the character was not swimming, the volume is just forgotten.
        /// </summary>
        public void ExitSwimmingVolume(BoxCollider2D volume)
        {
            if (volume == null || swimmingVolume != volume)
            {
                return;
            }

            bool wasSwimming = CurrentMovementMode == TORLERIA_MovementMode.Swimming;
            // Leaves water with the swimming velocity. Standard gravity takes over from there.
            Vector2 exitVelocity = swimmingVelocity;

            swimmingVolume = null;
            jumpWasPressed = false;

            if (wasSwimming)
            {
                RestoreStandardGravity(exitVelocity);
            }
        }

        /// <summary>
        /// Action-based entry works only for ladders with the ParAction profile and only after the
        /// reentry delay has passed. It does not switch the avatar state.
        /// </summary>
        public bool TryEnterLadder(TORLERIA_Ladder2D ladder)
        {
            if (ladder == null ||
                ladder.EntryProfile != TORLERIA_LadderEntryProfile.ParAction ||
                Time.time < ladderReentryAllowedTime)
            {
                return false;
            }

            return TryAttachToLadder(ladder);
        }

        public bool TryEnterLadderFromContact(TORLERIA_Ladder2D ladder)
        {
            if (ladder == null || ladder.EntryProfile != TORLERIA_LadderEntryProfile.AuContact ||
                Time.time < ladderReentryAllowedTime)
            {
                return false;
            }

            // Contact entry looks up the avatar state first, so a missing state stops the entry
            // before anything changes.
            PlayerStateConfiguration ladderAvatarState = TORLERIA_LadderControllerUtility.FindAvatarState(
                playerManager,
                ladderAvatarStateId,
                ladderAvatarStateName);

            // Without a player manager the ladder is entered with no avatar state switch.
            if (playerManager != null && ladderAvatarState == null)
            {
                Debug.LogWarning(
                    "TORLERIA_2DSideScrollerController : renseigne un état Avatar Ladder valide dans le controller.",
                    this);
                return false;
            }

            // The return state is captured before attaching, while it is still the state from
            // before climbing.
            PlayerStateConfiguration returnState = playerManager != null
                ? playerManager.CurrentPlayerState
                : null;

            if (!TryAttachToLadder(ladder))
            {
                return false;
            }

            if (playerManager != null)
            {
                playerManager.SwitchPlayerState(ladderAvatarState.GetStateNameOrId());
                // Stores the state that is current after the switch, which
                // RestorePlayerStateAfterLadder compares against on exit.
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
        /// Entry direction comes from the horizontal velocity, then from facing, then defaults to
        /// +1. Away direction comes from the ladder, or is the opposite of entry. Example:
        /// velocity.x = −2 and away 0 give entry −1 and away +1.
        /// </summary>
        private bool TryAttachToLadder(TORLERIA_Ladder2D ladder)
        {
            if (ladder == null || !ladder.TryGetAttachment(
                    rig.position, out float attachedPosition, out float awayDirection))
            {
                return false;
            }

            float entryMove = rig.linearVelocity.x;
            ladderEntryDirection = Mathf.Abs(entryMove) > 0.001f
                ? Mathf.Sign(entryMove)
                : Mathf.Sign(Mathf.Abs(facingDirection.x) > 0.001f ? facingDirection.x : 1f);
            ladderAwayDirection = Mathf.Abs(awayDirection) > 0.001f
                ? Mathf.Sign(awayDirection)
                : -ladderEntryDirection;

            currentLadder = ladder;
            ladderPosition = attachedPosition;
            // The anchor is seeded here, so the first climbing step reports zero ladder velocity.
            previousLadderAnchor = GetLadderControllerPosition(attachedPosition);
            hasPreviousLadderAnchor = true;
            currentLadderVelocity = Vector2.zero;
            // On DeProfil ladders the character faces the ladder, opposite the away direction.
            // Otherwise it faces the direction it came from.
            facingDirection = ladder.View == TORLERIA_Ladder2DView.DeProfil
                ? new Vector2(-ladderAwayDirection, 0f)
                : new Vector2(ladderEntryDirection, 0f);
            ApplyRootFacing();

            // If the mode switch fails, the ladder context is cleared. While already climbing, the
            // call returns true, so this swaps to the new ladder.
            if (!TrySetMovementMode(TORLERIA_MovementMode.Ladder))
            {
                ClearLadderContext();
                return false;
            }

            return true;
        }

        private void ExitLadderByJump()
        {
            if (currentLadder == null)
            {
                return;
            }

            // Reads Move directly rather than through the Move gate, so steering a jump works even
            // when ladder movement is disabled.
            Vector2 move = inputReader != null ? inputReader.ReadMove() : Vector2.zero;
            float direction = currentLadder.View == TORLERIA_Ladder2DView.DeProfil
                ? ladderAwayDirection
                : ladderEntryDirection;
            float awaySpeed = ladderJumpAwaySpeed;

            if (Mathf.Abs(move.x) > 0.001f)
            {
                direction = Mathf.Sign(move.x);
                awaySpeed *= ladderDirectedJumpMultiplier;
            }

            // Example: a static ladder, left input and the defaults give away speed 4 × 1.5 = 6,
            // so the exit velocity is (−6, 5).
            Vector2 exitVelocity = currentLadderVelocity + Vector2.right * direction * awaySpeed +
                                   Vector2.up * ladderJumpUpSpeed;

            facingDirection = new Vector2(direction, 0f);
            ApplyRootFacing();
            ExitLadder(exitVelocity);
        }

        /// <summary>
        /// Falls back to the current body position when there is no ladder.
        /// </summary>
        private Vector2 GetLadderControllerPosition(float normalizedPosition)
        {
            if (currentLadder == null)
            {
                return rig.position;
            }

            Vector2 offset = ladderControllerOffset;

            if (currentLadder.View == TORLERIA_Ladder2DView.DeProfil)
            {
                offset.x *= Mathf.Sign(Mathf.Abs(ladderAwayDirection) > 0.001f ? ladderAwayDirection : 1f);
            }

            return currentLadder.GetPosition(normalizedPosition) + offset;
        }

        /// <summary>
        /// Runs unless the mode is no longer Ladder and no ladder is held. It starts the reentry
        /// delay, clears the context, returns to standard gravity, then restores the avatar state.
        /// </summary>
        private void ExitLadder(Vector2 exitVelocity)
        {
            if (CurrentMovementMode != TORLERIA_MovementMode.Ladder && currentLadder == null)
            {
                return;
            }

            ladderReentryAllowedTime = Time.time + ladderReentryDelay;
            ClearLadderContext();
            RestoreStandardGravity(exitVelocity);
            RestorePlayerStateAfterLadder();
        }

        /// <summary>
        /// Switches back only if the avatar state is still the ladder state, so a state set by
        /// something else meanwhile is kept. The stored pair is cleared either way.
        /// </summary>
        private void RestorePlayerStateAfterLadder()
        {
            if (playerManager != null &&
                ladderPlayerState != null &&
                ladderReturnPlayerState != null &&
                playerManager.CurrentPlayerState == ladderPlayerState)
            {
                playerManager.SwitchPlayerState(ladderReturnPlayerState.GetStateNameOrId());
            }

            ladderPlayerState = null;
            ladderReturnPlayerState = null;
        }

        /// <summary>
        /// ladderPosition is not reset here, since every attach sets it again.
        /// </summary>
        private void ClearLadderContext()
        {
            currentLadder = null;
            hasPreviousLadderAnchor = false;
            currentLadderVelocity = Vector2.zero;
            jumpWasPressed = false;
        }

        /// <summary>
        /// Checks only the profile and a fresh contact. Mode, cooldown and block are checked later
        /// in TryAttachToSpiderG.
        /// </summary>
        public bool CanAttachToSpiderG(TORLERIA_SpiderGSurface2D surface)
        {
            return surface != null &&
                   surface.EntryProfile == TORLERIA_SpiderGEntryProfile.ParAction &&
                   TryGetFreshSpiderGCandidate(surface, out _);
        }

        /// <summary>
        /// Action-based entry uses the stored contact and does not switch the avatar state.
        /// </summary>
        public bool TryEnterSpiderG(TORLERIA_SpiderGSurface2D surface)
        {
            return surface != null &&
                   surface.EntryProfile == TORLERIA_SpiderGEntryProfile.ParAction &&
                   TryGetFreshSpiderGCandidate(surface, out SpiderGContactCandidate candidate) &&
                   TryAttachToSpiderG(surface, candidate, false);
        }

        /// <summary>
        /// Contact entry uses the point and normal passed in as they are, without the normalization
        /// RegisterSpiderGContactCandidate applies, and it does switch the avatar state.
        /// </summary>
        public bool TryEnterSpiderGFromContact(
            TORLERIA_SpiderGSurface2D surface,
            Vector2 contactPoint,
            Vector2 contactNormal)
        {
            if (surface == null || surface.EntryProfile != TORLERIA_SpiderGEntryProfile.AuContact)
            {
                return false;
            }

            return TryAttachToSpiderG(
                surface,
                new SpiderGContactCandidate
                {
                    point = contactPoint,
                    normal = contactNormal,
                    lastSeenTime = Time.time
                },
                true);
        }

        /// <summary>
        /// Skips surfaces that are not configured and normals the surface does not allow. Because
        /// the candidate is a class, changing it after TryGetValue updates the stored entry in
        /// place.
        /// </summary>
        public void RegisterSpiderGContactCandidate(
            TORLERIA_SpiderGSurface2D surface,
            Vector2 contactPoint,
            Vector2 contactNormal)
        {
            if (surface == null || !surface.IsConfigured || !surface.IsNormalAllowed(contactNormal))
            {
                return;
            }

            if (!spiderGContactCandidates.TryGetValue(surface,
                out SpiderGContactCandidate candidate))
            {
                candidate = new SpiderGContactCandidate();
                spiderGContactCandidates.Add(surface, candidate);
            }

            candidate.point = contactPoint;
            candidate.normal = contactNormal.normalized;
            candidate.lastSeenTime = Time.time;
        }

        private bool TryAttachToSpiderG(
            TORLERIA_SpiderGSurface2D surface,
            SpiderGContactCandidate candidate,
            bool switchAvatarState)
        {
            // A block whose delay has run out is removed before the checks below.
            if (Time.time >= spiderGReentryAllowedTime)
            {
                blockedSpiderGSurface = null;
            }

            // Refused while already crawling or climbing, or while this surface is still blocked.
            if (surface == null || candidate == null ||
                CurrentMovementMode == TORLERIA_MovementMode.SpiderG ||
                CurrentMovementMode == TORLERIA_MovementMode.Ladder ||
                (surface == blockedSpiderGSurface && Time.time < spiderGReentryAllowedTime))
            {
                return false;
            }

            PlayerStateConfiguration spiderGAvatarState = null;
            PlayerStateConfiguration returnState = null;

            // The avatar state is resolved before attaching, so a missing state stops the entry
            // with nothing changed.
            if (switchAvatarState && playerManager != null)
            {
                spiderGAvatarState = TORLERIA_LadderControllerUtility.FindAvatarState(
                    playerManager,
                    spiderGAvatarStateId,
                    spiderGAvatarStateName);

                if (spiderGAvatarState == null)
                {
                    Debug.LogWarning(
                        "TORLERIA_2DSideScrollerController : renseigne un état Avatar SpiderG valide dans le controller.",
                        this);
                    return false;
                }

                returnState = playerManager.CurrentPlayerState;
            }

            // Cached before attaching, because the mode switch below changes CurrentMovementMode.
            TORLERIA_MovementMode cachedReturnMode = CurrentMovementMode;

            if (!spiderGAttachment.TryAttachAtContact(surface, candidate.point, candidate.normal))
            {
                return false;
            }

            spiderGReturnMode = cachedReturnMode;

            // If the mode cannot be set, the attachment is undone so no stray attachment is left
            // behind.
            if (!TrySetMovementMode(TORLERIA_MovementMode.SpiderG))
            {
                spiderGAttachment.Detach(false);
                return false;
            }

            if (switchAvatarState && playerManager != null)
            {
                playerManager.SwitchPlayerState(spiderGAvatarState.GetStateNameOrId());
                ConfigureSpiderGStateReturn(playerManager.CurrentPlayerState, returnState);
            }

            return true;
        }

        /// <summary>
        /// Leaves crawling through one path. applyJumpImpulse adds the normal impulse, and
        /// blockSurface starts the reentry block on the surface that was left.
        /// </summary>
        private void ExitSpiderG(bool applyJumpImpulse, bool blockSurface)
        {
            if (CurrentMovementMode != TORLERIA_MovementMode.SpiderG &&
                (spiderGAttachment == null || !spiderGAttachment.IsAttached))
            {
                return;
            }

            // Surface and normal are read before Detach(true), whose return value becomes the base
            // exit velocity.
            TORLERIA_SpiderGSurface2D detachedSurface = spiderGAttachment?.Surface;
            Vector2 normal = spiderGAttachment != null ? spiderGAttachment.GetSurfaceNormal() : Vector2.up;
            Vector2 exitVelocity = spiderGAttachment != null ? spiderGAttachment.Detach(true) : Vector2.zero;

            if (detachedSurface != null)
            {
                // Forgets the contact, so action-based entry needs a new contact report before
                // re-attaching.
                spiderGContactCandidates.Remove(detachedSurface);
            }

            if (applyJumpImpulse)
            {
                // Example: on a ceiling with normal (0, −1) and the default impulse, this adds (0,
                // −5).
                exitVelocity += normal.normalized * spiderGJumpImpulse;
            }

            if (blockSurface)
            {
                blockedSpiderGSurface = detachedSurface;
                spiderGReentryAllowedTime = Time.time + spiderGReentryDelay;
            }

            rig.linearVelocity = exitVelocity;

            // The stored return mode is used once, then reset to StandardG.
            TORLERIA_MovementMode returnMode = spiderGReturnMode;
            spiderGReturnMode = TORLERIA_MovementMode.StandardG;

            // Falls back to StandardG when the old mode was SpiderG, its water is gone, or it can
            // no longer be entered, such as a ladder that has since been cleared.
            bool returnModeUnavailable = returnMode == TORLERIA_MovementMode.SpiderG ||
                (returnMode == TORLERIA_MovementMode.Swimming && swimmingVolume == null) ||
                !SupportsMovementMode(returnMode) ||
                !CanEnterMovementMode(returnMode);

            if (returnModeUnavailable)
            {
                returnMode = TORLERIA_MovementMode.StandardG;
            }

            // Leaving SpiderG first means TrySetMovementMode below sees a real change and seeds
            // the return mode's velocity from the exit velocity already on the rigidbody.
            movementMode = TORLERIA_2DSideScrollerMovementMode.StandardG;

            if (returnMode == TORLERIA_MovementMode.StandardG)
            {
                RestoreStandardGravity(exitVelocity);
            }
            else if (TrySetMovementMode(returnMode))
            {
                // The exit velocity is written again after the switch.
                rig.linearVelocity = exitVelocity;
            }
            else
            {
                RestoreStandardGravity(exitVelocity);
            }

            // Undoes the surface rotation before facing is applied again to the original rotation.
            rig.SetRotation(initialRootRotation.eulerAngles.z);
            ApplyRootFacing();
            RestorePlayerStateAfterSpiderG();
        }

        /// <summary>
        /// A contact counts as fresh when it was reported at most 0.2 s ago in game time.
        /// </summary>
        private bool TryGetFreshSpiderGCandidate(TORLERIA_SpiderGSurface2D surface, out SpiderGContactCandidate candidate)
        {
            if (surface != null &&
                spiderGContactCandidates.TryGetValue(surface, out candidate) &&
                candidate != null &&
                Time.time - candidate.lastSeenTime <= 0.2f)
            {
                return true;
            }

            candidate = null;
            return false;
        }

        /// <summary>
        /// Same rule as the ladder version: switch back only if the crawl state is still current,
        /// then clear the pair.
        /// </summary>
        private void RestorePlayerStateAfterSpiderG()
        {
            if (playerManager != null &&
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
        /// Common fallback for every exit: sets StandardG, writes the velocity, keeps only its
        /// horizontal part as movement, and refreshes ground contact at once.
        /// </summary>
        private void RestoreStandardGravity(Vector2 velocity)
        {
            movementMode = TORLERIA_2DSideScrollerMovementMode.StandardG;
            rig.linearVelocity = velocity;
            savedVelocity = velocity;
            savedMovementVelocity = new Vector2(velocity.x, 0f);
            jumpWasPressed = false;
            CheckGround();
        }

        /// <summary>
        /// Left facing adds a 180° yaw on top of the initial rotation. An x of exactly zero counts
        /// as right.
        /// </summary>
        private void ApplyRootFacing()
        {
            tr.rotation = initialRootRotation * Quaternion.Euler(0f, facingDirection.x >= 0f ? 0f : 180f, 0f);
        }

        /// <summary>
        /// Sets both the rigidbody angle and the full transform rotation. The 180° yaw when facing
        /// the positive tangent turns the model along the surface.
        /// </summary>
        private void ApplySpiderGRootOrientation(float surfaceAngle)
        {
            rig.SetRotation(surfaceAngle);
            tr.rotation = Quaternion.AngleAxis(surfaceAngle, Vector3.forward) *
                          Quaternion.AngleAxis(spiderGFacingPositiveTangent ? 180f : 0f, Vector3.up);
        }

        /// <summary>
        /// Does nothing without local control, so a character that is not locally controlled never
        /// changes the cursor.
        /// </summary>
        private void ApplyCursorMode()
        {
            if (!CanProcessLocalControl)
            {
                return;
            }

            Cursor.visible = !lockAndHideCursor;
            Cursor.lockState = lockAndHideCursor
                ? CursorLockMode.Locked
                : CursorLockMode.None;
        }

        /// <summary>
        /// Only gaining control reapplies the cursor. Losing it leaves the cursor as it is.
        /// </summary>
        private void HandleLocalControlChanged(bool locallyControlled)
        {
            if (locallyControlled)
            {
                ApplyCursorMode();
            }
        }

        /// <summary>
        /// Draws the same box that CheckGround tests, using the same centre rule, when the object
        /// is selected.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            Vector2 center = groundCheck != null
                ? (Vector2)groundCheck.position
                : (Vector2)transform.TransformPoint(groundCheckOffset);

            Gizmos.color = Color.green;
            Gizmos.DrawWireCube(center, groundCheckSize);
        }

        /// <summary>
        /// A reference type, so updates made through a dictionary lookup change the stored entry.
        /// </summary>
        private sealed class SpiderGContactCandidate
        {
            public Vector2 point;
            public Vector2 normal;
            public float lastSeenTime;
        }

        #endregion

        #region ===== COROUTINES =====
        #endregion
    }
}
