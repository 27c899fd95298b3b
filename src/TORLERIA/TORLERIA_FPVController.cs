/*
 * Moves a Rigidbody-driven first-person character in six movement modes: standard gravity, zero
 * gravity, flying, swimming, surface crawling (SpiderG) and ladder climbing. It overrides the base
 * walker's per-mode updates, which step with Time.fixedDeltaTime. Every input read passes one
 * gate. That gate combines a constant mask of the actions each mode implements, a per-mode
 * inspector toggle, and whether the named input action exists and is enabled. SpiderG and Ladder
 * are entered by attaching first and then switching mode; the attachment is undone if the switch
 * fails. Exits restore a remembered mode, carried momentum and the avatar state. Press-once inputs
 * are caught in Update or from the player manager's started event. A jetpack modifier adds thrust
 * in StandardG, ZeroG and SpiderG.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TORLERIA
{
    /// <summary>
    /// Controleur FPV base sur le Tri-Player.
    /// La locomotion reste dans Rigidbody.FixedUpdate; l'Avatar garde capture, physics et animations.
    /// </summary>
    public class TORLERIA_FPVController
        : TORLERIA_3DWalkerController,
          IVE3_MovementController,
          IVE3_LadderController,
          IVE3_SpiderGController
    {
        /// <summary>
        /// Bit masks of the actions each mode really implements. SupportsMovementAction tests
        /// against them, so an action missing from a mode's mask stays disabled in that mode
        /// whatever its inspector toggle says.
        /// </summary>
        private const TORLERIA_MovementAction ImplementedStandardGActions =
            TORLERIA_MovementAction.Move |
            TORLERIA_MovementAction.Look |
            TORLERIA_MovementAction.Sprint |
            TORLERIA_MovementAction.Jump;

        /// <summary>
        /// ZeroG has no Sprint or Jump; vertical motion comes from Ascend and Descend, and Rolling
        /// spins the body around its forward axis.
        /// </summary>
        private const TORLERIA_MovementAction ImplementedZeroGActions =
            TORLERIA_MovementAction.Move |
            TORLERIA_MovementAction.Look |
            TORLERIA_MovementAction.Ascend |
            TORLERIA_MovementAction.Descend |
            TORLERIA_MovementAction.Rolling;

        /// <summary>
        /// Only Flying has Booster, which scales both the target speed and the acceleration in
        /// FlyingControllerUpdate.
        /// </summary>
        private const TORLERIA_MovementAction ImplementedFlyingActions =
            TORLERIA_MovementAction.Move |
            TORLERIA_MovementAction.Look |
            TORLERIA_MovementAction.Ascend |
            TORLERIA_MovementAction.Descend |
            TORLERIA_MovementAction.Booster;

        /// <summary>
        /// Swimming has the widest mask. Jump and Dash are caught once per frame in Update and
        /// consumed in SwimmingControllerUpdate.
        /// </summary>
        private const TORLERIA_MovementAction ImplementedSwimmingActions =
            TORLERIA_MovementAction.Move |
            TORLERIA_MovementAction.Look |
            TORLERIA_MovementAction.Sprint |
            TORLERIA_MovementAction.Jump |
            TORLERIA_MovementAction.Dash |
            TORLERIA_MovementAction.Ascend |
            TORLERIA_MovementAction.Descend;

        /// <summary>
        /// SpiderG Jump detaches from the surface with an impulse along its normal instead of doing
        /// a normal jump.
        /// </summary>
        private const TORLERIA_MovementAction ImplementedSpiderGActions =
            TORLERIA_MovementAction.Move |
            TORLERIA_MovementAction.Look |
            TORLERIA_MovementAction.Jump |
            TORLERIA_MovementAction.Rolling;

        /// <summary>
        /// On a ladder, Jump and Crouch are exits and Dash is a short timed speed boost; they are
        /// not movement in the usual sense.
        /// </summary>
        private const TORLERIA_MovementAction ImplementedLadderActions =
            TORLERIA_MovementAction.Move |
            TORLERIA_MovementAction.Look |
            TORLERIA_MovementAction.Sprint |
            TORLERIA_MovementAction.Jump |
            TORLERIA_MovementAction.Crouch |
            TORLERIA_MovementAction.Dash;

        /// <summary>
        /// Returned as-is by ImplementedMovementModes. It pairs each mode with its mask, and must
        /// stay in step with the switch in SupportsMovementAction and the pattern in
        /// SupportsMovementMode, which repeat the same six modes.
        /// </summary>
        private static readonly TORLERIA_MovementModeCapabilities[] ImplementedModes =
        {
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.StandardG, ImplementedStandardGActions),
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.ZeroG, ImplementedZeroGActions),
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.Flying, ImplementedFlyingActions),
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.Swimming, ImplementedSwimmingActions),
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.SpiderG, ImplementedSpiderGActions),
            new TORLERIA_MovementModeCapabilities(TORLERIA_MovementMode.Ladder, ImplementedLadderActions)
        };

        /// <summary>
        /// IsActionAllowed reads these three as the StandardG toggles only, despite their
        /// unprefixed names. LockPlayer and UnlockPlayer flip them and leave every other mode's
        /// toggles alone.
        /// </summary>
        [Header("StandardG")]
        [InspectorName("Move")]
        [SerializeField]
        private bool allowMove = true;

        [InspectorName("Look")]
        [SerializeField]
        private bool allowLook = true;

        [InspectorName("Sprint")]
        [SerializeField]
        private bool allowStandardGSprint = true;

        /// <summary>
        /// Used by GetCurrentMovementSpeed while Sprint is held. With a base speed of 4 and the
        /// default 1.5, the result is 6. The Min(1) attribute keeps sprinting from slowing the
        /// player.
        /// </summary>
        [InspectorName("Sprint Speed Multiplier")]
        [SerializeField]
        [Min(1f)] private float standardGSprintMultiplier = 1.5f;

        [InspectorName("Jump")]
        [SerializeField]
        private bool allowJump = true;

        /// <summary>
        /// ZeroG toggles. The unprefixed allowRolling, allowAscend and allowDescend belong to ZeroG
        /// only; Flying, Swimming and SpiderG have their own copies below.
        /// </summary>
        [Header("ZeroG Actions")]
        [InspectorName("Move")]
        [SerializeField]
        private bool allowZeroGMove = true;

        [InspectorName("Look")]
        [SerializeField]
        private bool allowZeroGLook = true;

        [InspectorName("Rolling")]
        [SerializeField]
        private bool allowRolling = true;

        [InspectorName("Ascend")]
        [SerializeField]
        private bool allowAscend = true;

        [InspectorName("Descend")]
        [SerializeField]
        private bool allowDescend = true;

        /// <summary>
        /// Flying toggles, read by IsActionAllowed for the Flying mode only.
        /// </summary>
        [Header("Flying Actions")]
        [InspectorName("Move")]
        [SerializeField]
        private bool allowFlyingMove = true;

        [InspectorName("Look")]
        [SerializeField]
        private bool allowFlyingLook = true;

        [InspectorName("Ascend")]
        [SerializeField]
        private bool allowFlyingAscend = true;

        [InspectorName("Descend")]
        [SerializeField]
        private bool allowFlyingDescend = true;

        [InspectorName("Booster")]
        [SerializeField]
        private bool allowFlyingBooster = true;

        /// <summary>
        /// Swimming toggles. Jump and Dash here also gate whether Update records a request for the
        /// next physics step.
        /// </summary>
        [Header("Swimming Actions")]
        [InspectorName("Move")]
        [SerializeField]
        private bool allowSwimmingMove = true;

        [InspectorName("Look")]
        [SerializeField]
        private bool allowSwimmingLook = true;

        [InspectorName("Sprint")]
        [SerializeField]
        private bool allowSwimmingSprint = true;

        [InspectorName("Jump")]
        [SerializeField]
        private bool allowSwimmingJump = true;

        [InspectorName("Dash")]
        [SerializeField]
        private bool allowSwimmingDash = true;

        [InspectorName("Ascend")]
        [SerializeField]
        private bool allowSwimmingAscend = true;

        [InspectorName("Descend")]
        [SerializeField]
        private bool allowSwimmingDescend = true;

        /// <summary>
        /// SpiderG toggles. allowSpiderGJump also gates detaching through the player manager's
        /// started event.
        /// </summary>
        [Header("SpiderG Actions")]
        [InspectorName("Move")]
        [SerializeField]
        private bool allowSpiderGMove = true;

        [InspectorName("Look")]
        [SerializeField]
        private bool allowSpiderGLook = true;

        [InspectorName("Rolling")]
        [SerializeField]
        private bool allowSpiderGRolling = true;

        [InspectorName("Jump")]
        [SerializeField]
        private bool allowSpiderGJump = true;

        /// <summary>
        /// Ladder toggles. Jump, Crouch and Dash gate the ladder exits and the dash, both from
        /// Update and from HandleAvatarInputStarted.
        /// </summary>
        [Header("Ladder Actions")]
        [InspectorName("Move")]
        [SerializeField]
        private bool allowLadderMove = true;

        [InspectorName("Look")]
        [SerializeField]
        private bool allowLadderLook = true;

        [InspectorName("Sprint")]
        [SerializeField]
        private bool allowLadderSprint = true;

        [InspectorName("Jump")]
        [SerializeField]
        private bool allowLadderJump = true;

        [InspectorName("Crouch")]
        [SerializeField]
        private bool allowLadderCrouch = true;

        [InspectorName("Dash")]
        [SerializeField]
        private bool allowLadderDash = true;

        /// <summary>
        /// Input action names for the four actions whose lookup name can differ from the enum.
        /// Every other action is looked up by its enum name in GetActionName. If a name matches no
        /// action in the input reader, that action counts as disabled everywhere.
        /// </summary>
        [Header("ZeroG Inputs")]
        [SerializeField] private string rollingActionName = "Rolling";
        [SerializeField] private string ascendActionName = "Ascend";
        [SerializeField] private string descendActionName = "Descend";
        [SerializeField] private string boosterActionName = "Booster";

        [Header("ZeroG Rotation")]
        [SerializeField][Min(0f)] private float lookAngularSpeed = 25f;
        [SerializeField][Min(0f)] private float rollingAngularSpeed = 25f;
        [SerializeField][Min(0f)] private float rotationResponse = 12f;
        [SerializeField][Min(0f)] private float maximumRotationTorque = 20f;

        [Header("ZeroG Stabilization")]
        [SerializeField] private bool automaticStabilization = true;
        [SerializeField][Min(0f)] private float linearStabilizationThreshold = 0.5f;
        [SerializeField][Min(0f)] private float angularStabilizationThreshold = 5f;
        [SerializeField][Min(0f)] private float angularStabilizationStrength = 8f;

        [Header("Flying Movement")]
        [SerializeField][Min(0f)] private float flyingSpeed = 8f;
        [SerializeField][Min(0f)] private float flyingAcceleration = 16f;
        [SerializeField][Min(0f)] private float flyingDeceleration = 12f;
        [SerializeField][Min(0f)] private float flyingMaximumFallSpeed = 15f;
        [SerializeField] private bool flyingUsesViewPitch = true;
        [SerializeField][Min(1f)] private float flyingBoosterSpeedMultiplier = 1.5f;
        [SerializeField][Min(1f)] private float flyingBoosterAccelerationMultiplier = 1.25f;

        [Header("Swimming Movement")]
        [SerializeField][Min(0f)] private float swimmingSpeed = 5f;
        [SerializeField][Min(0f)] private float swimmingAcceleration = 10f;
        [SerializeField][Min(0f)] private float swimmingResistance = 8f;
        [SerializeField][Min(1f)] private float swimmingSprintMultiplier = 1.5f;
        [SerializeField][Min(0f)] private float swimmingGravityScale = 0.2f;
        [SerializeField][Min(0f)] private float swimmingBuoyancy = 6f;
        [SerializeField] private bool swimmingUsesViewPitch = true;
        [SerializeField][Min(0f)] private float swimmingJumpSpeed = 6f;
        [SerializeField][Min(0f)] private float swimmingDashSpeed = 10f;
        [SerializeField][Min(0f)] private float swimmingDashCooldown = 0.5f;

        [Header("SpiderG Movement")]
        [SerializeField][Min(0f)] private float spiderGSpeed = 6f;
        [SerializeField][Min(0f)] private float spiderGSurfaceOffset = 0.45f;
        [SerializeField][Min(0f)] private float spiderGAlignmentSpeed = 18f;
        [SerializeField][Min(0.01f)] private float spiderGSurfaceProbeDistance = 0.8f;
        [SerializeField][Min(0f)] private float spiderGSurfaceProbeRadius = 0.15f;
        [SerializeField][Min(0f)] private float spiderGRollingSpeed = 90f;
        [SerializeField][Min(0f)] private float spiderGJumpImpulse = 5f;
        [SerializeField][Min(0.01f)] private float spiderGAttachmentDistance = 100f;
        [SerializeField][Min(0f)] private float spiderGReentryDelay = 0.3f;

        [Header("SpiderG Look")]
        [SerializeField][Range(0f, 179f)] private float spiderGLookYawLimit = 85f;
        [SerializeField][Range(0f, 89f)] private float spiderGLookPitchLimit = 70f;

        [Header("Ladder Movement")]
        [SerializeField][Min(0f)] private float ladderSpeed = 3f;
        [SerializeField][Min(1f)] private float ladderSprintMultiplier = 1.75f;
        [SerializeField][Min(1f)] private float ladderDashMultiplier = 2.5f;
        [SerializeField][Min(0f)] private float ladderDashDuration = 0.25f;
        [SerializeField][Min(0f)] private float ladderDashCooldown = 0.5f;
        [SerializeField][Min(0f)] private float ladderPositionAlignmentSpeed = 12f;
        [SerializeField][Min(0f)] private float ladderRotationSpeed = 18f;
        [SerializeField] [Range(0f, 179f)] private float ladderLookYawLimit = 70f;
        [SerializeField] [Range(0f, 89f)] private float ladderLookPitchLimit = 70f;
        [SerializeField][Min(0f)] private float ladderJumpUpSpeed = 5f;
        [SerializeField][Min(0f)] private float ladderJumpAwaySpeed = 4f;
        [SerializeField][Min(0f)] private float ladderReentryDelay = 0.3f;

        [Header("Locomotion Modifiers")]
        [SerializeField] private TORLERIA_JetpackModifierSettings jetpack = new TORLERIA_JetpackModifierSettings();

        /// <summary>
        /// At the default of zero, flying with no vertical input damps vertical speed to zero and
        /// hovers. Above zero, vertical speed is pulled toward −flyingMaximumFallSpeed at gravity
        /// times this scale.
        /// </summary>
        [SerializeField][Min(0f)] private float flyingGravityScale;

        [Tooltip("Camera controller utilisee comme reference de deplacement. Si assignee, son pivot camera est utilise pour orienter le mouvement.")]
        [SerializeField] private TORLERIA_FPVCameraController fpvCameraController;

        /// <summary>
        /// Hidden id/name pairs used by the contact-entry methods to find the avatar state to
        /// switch to. With a player manager present, entry fails if the lookup finds nothing.
        /// </summary>
        [SerializeField][HideInInspector] private string spiderGAvatarStateId;
        [SerializeField][HideInInspector] private string spiderGAvatarStateName;
        [SerializeField][HideInInspector] private string ladderAvatarStateId;
        [SerializeField][HideInInspector] private string ladderAvatarStateName;

        /// <summary>
        /// Cached in Setup and null-checked by every mode update, which returns or exits the mode
        /// when it is missing.
        /// </summary>
        private Rigidbody controlledBody;
        /// <summary>
        /// Captured in Setup from the mode active at that moment, and exposed through
        /// InitialMovementMode.
        /// </summary>
        private TORLERIA_MovementMode initialMovementMode = TORLERIA_MovementMode.StandardG;
        /// <summary>
        /// Set in Update and cleared after one SwimmingControllerUpdate, so a short press between
        /// physics steps is still seen exactly once.
        /// </summary>
        private bool swimmingJumpRequested;
        private bool swimmingDashRequested;
        /// <summary>
        /// Starts at negative infinity so the first dash always passes the cooldown check.
        /// lastLadderDashTime below works the same way.
        /// </summary>
        private float lastSwimmingDashTime = float.NegativeInfinity;
        private TORLERIA_SpiderGAttachment spiderGAttachment;
        private PlayerStateConfiguration spiderGPlayerState;
        private PlayerStateConfiguration spiderGReturnPlayerState;
        /// <summary>
        /// Mode to return to when SpiderG ends. It is written only after an attachment succeeds, so
        /// a failed entry keeps the previous value.
        /// </summary>
        private TORLERIA_MovementMode spiderGReturnMode = TORLERIA_MovementMode.StandardG;
        /// <summary>
        /// Holds the frame of the last handled started event in SpiderG, so a second event in the
        /// same frame cannot trigger a second detach.
        /// </summary>
        private int lastSpiderGInputFrame = -1;
        /// <summary>
        /// Only one surface is blocked at a time, until spiderGReentryAllowedTime passes;
        /// IsSpiderGSurfaceTemporarilyBlocked then clears it.
        /// </summary>
        private TORLERIA_SpiderGSurface blockedSpiderGSurface;
        private float spiderGReentryAllowedTime = float.NegativeInfinity;
        private TORLERIA_Ladder currentLadder;
        /// <summary>
        /// Normalized position along the current ladder, from 0 to 1. Reaching either end while
        /// moving toward it triggers an exit.
        /// </summary>
        private float ladderPosition;
        /// <summary>
        /// Sign of the ladder side the avatar is on. It scales the ladder's front vector when
        /// jumping off, so the push goes away from that side.
        /// </summary>
        private float ladderSide = 1f;
        /// <summary>
        /// Anchor from the previous ladder step. Subtracting it from the current anchor gives the
        /// ladder's own velocity, so a moving ladder carries the player.
        /// </summary>
        private Vector3 previousLadderAnchor;
        private bool hasPreviousLadderAnchor;
        /// <summary>
        /// Time until which the ladder dash boost applies; it is reset to negative infinity
        /// whenever the ladder context is cleared.
        /// </summary>
        private float ladderDashUntil = float.NegativeInfinity;
        private float lastLadderDashTime = float.NegativeInfinity;
        private int lastLadderInputFrame = -1;
        private float ladderReentryAllowedTime = float.NegativeInfinity;
        private PlayerStateConfiguration ladderPlayerState;
        private PlayerStateConfiguration ladderReturnPlayerState;
        /// <summary>
        /// Created in Setup, and also created on demand by SynchronizeJetpackActionMap if it is
        /// still null.
        /// </summary>
        private TORLERIA_JetpackModifier jetpackModifier;
        /// <summary>
        /// Input map currently registered with the player manager for the jetpack. Comparing
        /// against it keeps registration from being repeated every frame.
        /// </summary>
        private TORLERIA_InteractionInput registeredJetpackInput;

        public TORLERIA_ControllerType ControllerType => TORLERIA_ControllerType.FPV;
        public TORLERIA_MovementMode InitialMovementMode => initialMovementMode;
        /// <summary>
        /// Maps the base controller's mode enum onto the public one. Any base value not listed
        /// reads as StandardG.
        /// </summary>
        public TORLERIA_MovementMode CurrentMovementMode => MovementMode switch
        {
            TORLERIA_3DMovementMode.Flying => TORLERIA_MovementMode.Flying,
            TORLERIA_3DMovementMode.ZeroG => TORLERIA_MovementMode.ZeroG,
            TORLERIA_3DMovementMode.Swimming => TORLERIA_MovementMode.Swimming,
            TORLERIA_3DMovementMode.SpiderG => TORLERIA_MovementMode.SpiderG,
            TORLERIA_3DMovementMode.Ladder => TORLERIA_MovementMode.Ladder,
            _ => TORLERIA_MovementMode.StandardG
        };
        /// <summary>
        /// Exposes the static capability table; the same array instance is shared by all
        /// controllers.
        /// </summary>
        public IReadOnlyList<TORLERIA_MovementModeCapabilities> ImplementedMovementModes => ImplementedModes;

        public TORLERIA_Ladder CurrentLadder => currentLadder;
        public Transform LadderControllerTransform => transform;
        /// <summary>
        /// Null when no attachment exists; otherwise whatever surface the attachment holds.
        /// </summary>
        public TORLERIA_SpiderGSurface CurrentSpiderGSurface => spiderGAttachment?.Surface;
        public Transform SpiderGControllerTransform => transform;
        public float SpiderGLookYawLimit => spiderGLookYawLimit;
        public float SpiderGLookPitchLimit => spiderGLookPitchLimit;
        public float LadderLookYawLimit => ladderLookYawLimit;
        public float LadderLookPitchLimit => ladderLookPitchLimit;
        public TORLERIA_JetpackModifierSettings JetpackSettings => jetpack;

        /// <summary>
        /// Order matters here. The body must be fetched before the SpiderG attachment is built
        /// around it, and the handler must be subscribed before the manual call. That call passes
        /// the current mode as both previous and current, so only the enter-mode branches run: the
        /// camera is reset for ZeroG, Ladder or SpiderG, and swimming requests are cleared
        /// otherwise.
        /// </summary>
        protected override void Setup()
        {
            base.Setup();
            controlledBody = GetComponent<Rigidbody>();
            // The attachment receives every child collider, inactive ones included.
            spiderGAttachment = new TORLERIA_SpiderGAttachment(controlledBody, GetComponentsInChildren<Collider>(true));
            jetpackModifier = new TORLERIA_JetpackModifier(jetpack);
            // Read after base.Setup, so it reflects whatever mode the base set up.
            initialMovementMode = CurrentMovementMode;

            if (fpvCameraController == null)
            {
                fpvCameraController = GetComponentInChildren<TORLERIA_FPVCameraController>(true);
            }

            MovementModeChanged += HandleMovementModeChanged;
            HandleMovementModeChanged(MovementMode, MovementMode);
        }

        /// <summary>
        /// Only the three StandardG toggles change, so a locked player can still act in other modes
        /// if their toggles allow it.
        /// </summary>
        public void LockPlayer()
        {
            allowJump = false;
            allowMove = false;
            allowLook = false;
        }

        public void UnlockPlayer()
        {
            allowJump = true;
            allowMove = true;
            allowLook = true;
        }

        /// <summary>
        /// Subscribes to the manager's started-input event, which is how Ladder and SpiderG
        /// one-shot actions arrive when a manager exists. It then registers the jetpack map if one
        /// is equipped.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            if (playerManager != null)
            {
                // Le Tri-Player possede la Map Player. Le controller observe ses evenements
                // sans consommer ReadValue ou WasPressedThisFrame.
                playerManager.InputActionStarted += HandleAvatarInputStarted;
            }

            SynchronizeJetpackActionMap();
        }

        /// <summary>
        /// Unsubscribes and unregisters before clearing registeredJetpackInput. The next
        /// SynchronizeJetpackActionMap then sees a change and registers again on enable. Detaching
        /// from SpiderG releases the attachment but leaves the movement mode unchanged.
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
        /// Runs before base.Update. Sticky input requests and mode exits then happen before the
        /// base produces its kinematics state for this frame.
        /// </summary>
        protected override void Update()
        {
            // Filled only while movementReference is null, so a reference set elsewhere is never
            // replaced.
            if (fpvCameraController != null && movementReference == null)
            {
                movementReference = fpvCameraController.PlanarMovementReference;
            }

            // Called every frame, so equipping or unequipping the jetpack takes effect without
            // extra calls.
            SynchronizeJetpackActionMap();

            // Le saut est aussi interprete dans Update : une pression trop breve peut disparaitre
            // entre deux FixedUpdate si on ne capture que FixedUpdate.
            if (CurrentMovementMode == TORLERIA_MovementMode.Swimming && CanProcessLocalControl)
            {
                // OR-assignment keeps a request from an earlier frame until the next swimming
                // physics step consumes it. A press during a frame with no physics step is
                // therefore not lost.
                swimmingJumpRequested |= WasPressedThisFrame(TORLERIA_MovementAction.Jump);
                swimmingDashRequested |= WasPressedThisFrame(TORLERIA_MovementAction.Dash);
            }

            // En autonome, Jump/Crouch/Dash peuvent aussi sortir du mode Ladder. En Tri-Player,
            // le PlayerManager consomme VE3Movement et renvoie l'evenement via le callback ci-dessous.
            if (CurrentMovementMode == TORLERIA_MovementMode.Ladder &&
                CanProcessLocalControl &&
                playerManager == null)
            {
                // Only runs without a player manager; with one, HandleAvatarInputStarted handles
                // these actions. The else-if chain gives Jump priority over Crouch, and Crouch
                // over Dash, within one frame.
                if (WasPressedThisFrame(TORLERIA_MovementAction.Jump))
                {
                    ExitLadderByJump();
                }
                else if (WasPressedThisFrame(TORLERIA_MovementAction.Crouch))
                {
                    ExitLadderByCrouch();
                }
                else if (WasPressedThisFrame(TORLERIA_MovementAction.Dash))
                {
                    StartLadderDash();
                }
            }

            // Jump en mode SpiderG autonome. En Tri-Player, CallbackEvent_OnVE3Movement la gere
            // via le PlayerManager afin de ne pas consommer deux fois la meme pression.
            if (CurrentMovementMode == TORLERIA_MovementMode.SpiderG &&
                CanProcessLocalControl &&
                playerManager == null &&
                WasPressedThisFrame(TORLERIA_MovementAction.Jump))
            {
                // Detaching through DetachFromSpiderG applies the jump impulse and blocks reentry
                // to the same surface for spiderGReentryDelay.
                DetachFromSpiderG();
            }

            // Les modifiers s'appuient sur l'etat des Kinematics produit par Update.
            base.Update();
        }

        /// <summary>
        /// The jetpack is reset in Flying, Swimming and Ladder so no thrust carries into a later
        /// mode. StandardG thrust is added after base locomotion; ZeroG and SpiderG thrust is
        /// applied inside their own mode updates.
        /// </summary>
        protected override void ControllerUpdate()
        {
            if (MovementMode != TORLERIA_3DMovementMode.StandardG &&
                MovementMode != TORLERIA_3DMovementMode.ZeroG &&
                MovementMode != TORLERIA_3DMovementMode.SpiderG)
            {
                jetpackModifier?.ResetThrust();
            }

            // Le mode de deplacement peut changer pendant cette methode. La locomotion est bien
            // executee avant le test effectif des callbacks physiques.
            base.ControllerUpdate();

            // Appele apres la locomotion, sur le sol resolu par les capteurs FixedUpdate.
            if (MovementMode == TORLERIA_3DMovementMode.StandardG)
            {
                ApplyJetpackToStandardG();
            }
        }

        public void ActiverJetpack()
        {
            jetpackModifier?.EnableEffect();
        }

        public void DesactiverJetpack()
        {
            jetpackModifier?.DisableEffect();
        }

        /// <summary>
        /// Routes the base controller's action checks through the same three-part gate used
        /// everywhere else in this class.
        /// </summary>
        protected override bool CanUseMovementAction(TORLERIA_MovementAction action)
        {
            return IsMovementActionEnabled(action);
        }

        /// <summary>
        /// Multiplies the base speed while Sprint is pressed. IsPressed checks the current mode's
        /// mask and toggle, so this follows whichever mode is active when the base asks. Example:
        /// base 4, multiplier 1.5, result 6.
        /// </summary>
        protected override float GetCurrentMovementSpeed()
        {
            float speed = base.GetCurrentMovementSpeed();

            // La propriete historique conserve son sens metier: accelerer la marche StandardG.
            // Le sprint ZeroG reste separe dans ses propres reglages.
            if (IsPressed(TORLERIA_MovementAction.Sprint))
            {
                speed *= standardGSprintMultiplier;
            }

            return speed;
        }

        /// <summary>
        /// Lists the same six modes as ImplementedModes; any other enum value is unsupported.
        /// </summary>
        public bool SupportsMovementMode(TORLERIA_MovementMode mode)
        {
            return mode is TORLERIA_MovementMode.StandardG
                or TORLERIA_MovementMode.ZeroG
                or TORLERIA_MovementMode.Flying
                or TORLERIA_MovementMode.Swimming
                or TORLERIA_MovementMode.SpiderG
                or TORLERIA_MovementMode.Ladder;
        }

        /// <summary>
        /// None is rejected explicitly because a zero mask would pass the bit test below. For a
        /// combined flag, every bit must be implemented. Example: Dash in Swimming passes, while
        /// Dash in StandardG gives a masked value of None, which is not Dash, so it returns false.
        /// </summary>
        public bool SupportsMovementAction(TORLERIA_MovementMode mode, TORLERIA_MovementAction action)
        {
            if (action is TORLERIA_MovementAction.None)
            {
                return false;
            }

            TORLERIA_MovementAction implementedActions = mode switch
            {
                TORLERIA_MovementMode.StandardG => ImplementedStandardGActions,
                TORLERIA_MovementMode.ZeroG => ImplementedZeroGActions,
                TORLERIA_MovementMode.Flying => ImplementedFlyingActions,
                TORLERIA_MovementMode.Swimming => ImplementedSwimmingActions,
                TORLERIA_MovementMode.SpiderG => ImplementedSpiderGActions,
                TORLERIA_MovementMode.Ladder => ImplementedLadderActions,
                _ => TORLERIA_MovementAction.None
            };

            // Modes outside the switch get None, so every action fails for them.
            return (implementedActions & action) == action;
        }

        /// <summary>
        /// An action is enabled only if the current mode implements it, its toggle allows it, an
        /// input reader exists and the named action is found and enabled. Callers rely on the false
        /// result when inputReader is null before they call ReadMove or ReadLook.
        /// </summary>
        public bool IsMovementActionEnabled(TORLERIA_MovementAction action)
        {
            if (!SupportsMovementAction(CurrentMovementMode, action) ||
                !IsActionAllowed(CurrentMovementMode, action) ||
                inputReader == null)
            {
                return false;
            }

            // Only whether the action is enabled is checked here; pressed state is read separately
            // in IsPressed and WasPressedThisFrame.
            InputAction inputAction = inputReader.FindAction(GetActionName(action));
            return inputAction != null && inputAction.enabled;
        }

        /// <summary>
        /// Ladder requires a configured current ladder, and SpiderG requires an attachment that is
        /// already attached. Entry paths therefore attach first and switch mode second.
        /// </summary>
        public bool CanEnterMovementMode(TORLERIA_MovementMode mode)
        {
            return SupportsMovementMode(mode) &&
                   (mode != TORLERIA_MovementMode.Ladder || (currentLadder != null && currentLadder.IsConfigured)) &&
                   (mode != TORLERIA_MovementMode.SpiderG || (spiderGAttachment != null && spiderGAttachment.IsAttached));
        }

        /// <summary>
        /// Leaving SpiderG for another mode always goes through ExitSpiderGToMode without the
        /// detach impulse, so the attachment is released and velocity carried over. Ladder and
        /// SpiderG targets are refused with a warning unless their context already exists.
        /// </summary>
        public bool TrySetMovementMode(TORLERIA_MovementMode mode)
        {
            if (CurrentMovementMode == TORLERIA_MovementMode.SpiderG && mode != TORLERIA_MovementMode.SpiderG)
            {
                return ExitSpiderGToMode(mode, false);
            }

            if (!CanEnterMovementMode(mode))
            {
                if (mode == TORLERIA_MovementMode.Ladder)
                {
                    Debug.LogWarning("TORLERIA_FPVController : impossible d'entrer en mode Ladder sans TORLERIA_Ladder configuré.", this);
                }
                else if (mode == TORLERIA_MovementMode.SpiderG)
                {
                    Debug.LogWarning("TORLERIA_FPVController : impossible d'entrer en mode SpiderG sans TORLERIA_SpiderGSurface attachée.", this);
                }

                return false;
            }

            // Maps the public mode to the base enum; StandardG and anything unmatched become the
            // base StandardG.
            TORLERIA_3DMovementMode targetMode = mode switch
            {
                TORLERIA_MovementMode.ZeroG => TORLERIA_3DMovementMode.ZeroG,
                TORLERIA_MovementMode.Flying => TORLERIA_3DMovementMode.Flying,
                TORLERIA_MovementMode.Swimming => TORLERIA_3DMovementMode.Swimming,
                TORLERIA_MovementMode.SpiderG => TORLERIA_3DMovementMode.SpiderG,
                TORLERIA_MovementMode.Ladder => TORLERIA_3DMovementMode.Ladder,
                _ => TORLERIA_3DMovementMode.StandardG
            };

            SetMovementMode(targetMode);
            return true;
        }

        /// <summary>
        /// Reference de retour calcule par le PlayerManager avant le changement d'etat animatoire.
        /// </summary>
        public void ConfigureSpiderGStateReturn(PlayerStateConfiguration spiderGState, PlayerStateConfiguration returnState)
        {
            // RestorePlayerStateAfterSpiderG later switches to returnState only if the manager is
            // still in spiderGState, and then clears both.
            spiderGPlayerState = spiderGState;
            spiderGReturnPlayerState = returnState;
        }

        /// <summary>
        /// Runs the same entry checks as TryEnterSpiderG and also raycasts the surface from the
        /// view ray within spiderGAttachmentDistance. It changes no state except that an expired
        /// reentry block is cleared.
        /// </summary>
        public bool CanAttachToSpiderG(TORLERIA_SpiderGSurface surface)
        {
            return CurrentMovementMode != TORLERIA_MovementMode.SpiderG &&
                   surface != null &&
                   surface.EntryProfile == TORLERIA_SpiderGEntryProfile.ParAction &&
                   !IsSpiderGSurfaceTemporarilyBlocked(surface) &&
                   TryGetSpiderGAttachmentRay(out Ray ray) &&
                   surface.Raycast(ray, spiderGAttachmentDistance, out _);
        }

        /// <summary>
        /// The previous mode is captured before attaching, but spiderGReturnMode is only
        /// overwritten once the attachment succeeds. If the mode switch then fails, the attachment
        /// is undone so no half-entered state remains. The avatar state is not changed here.
        /// </summary>
        public bool TryEnterSpiderG(TORLERIA_SpiderGSurface surface)
        {
            if (controlledBody == null ||
                spiderGAttachment == null ||
                surface == null ||
                surface.EntryProfile != TORLERIA_SpiderGEntryProfile.ParAction ||
                CurrentMovementMode == TORLERIA_MovementMode.SpiderG ||
                IsSpiderGSurfaceTemporarilyBlocked(surface) ||
                !TryGetSpiderGAttachmentRay(out Ray attachmentRay))
            {
                return false;
            }

            // Read before TryAttach, which is then given the body's current up as a reference.
            TORLERIA_MovementMode previousMode = CurrentMovementMode;
            if (!spiderGAttachment.TryAttach(surface, attachmentRay, spiderGAttachmentDistance, transform.up))
            {
                return false;
            }

            // Assigned before TrySetMovementMode, so any exit triggered inside that switch already
            // sees the right return mode.
            spiderGReturnMode = previousMode;
            if (!TrySetMovementMode(TORLERIA_MovementMode.SpiderG))
            {
                spiderGAttachment.Detach(false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Contact entry accepts only AuContact surfaces. It also switches the avatar state itself
        /// when a player manager exists, recording the previous state so it can be restored on
        /// exit.
        /// </summary>
        public bool TryEnterSpiderGFromContact(TORLERIA_SpiderGSurface surface, Vector3 contactPoint, Vector3 contactNormal)
        {
            if (controlledBody == null ||
                spiderGAttachment == null ||
                surface == null ||
                surface.EntryProfile != TORLERIA_SpiderGEntryProfile.AuContact ||
                CurrentMovementMode == TORLERIA_MovementMode.SpiderG ||
                IsSpiderGSurfaceTemporarilyBlocked(surface))
            {
                return false;
            }

            // The SpiderG avatar state is found with the ladder utility's lookup, using this
            // controller's hidden SpiderG id and name.
            PlayerStateConfiguration spiderGAvatarState = TORLERIA_LadderControllerUtility.FindAvatarState(
                playerManager,
                spiderGAvatarStateId,
                spiderGAvatarStateName);

            if (playerManager != null && spiderGAvatarState == null)
            {
                Debug.LogWarning("TORLERIA_FPVController : renseigne un état Avatar SpiderG valide dans le controller.", this);
                return false;
            }

            TORLERIA_MovementMode previousMode = CurrentMovementMode;
            // Captured before any switch, so the return state is the one active before entry.
            PlayerStateConfiguration previousAvatarState = playerManager != null
                ? playerManager.CurrentPlayerState
                : null;

            if (!spiderGAttachment.TryAttachAtContact(surface, contactPoint, contactNormal, transform.up))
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
                // Switched only after the movement mode changed. ConfigureSpiderGStateReturn then
                // records whatever state the manager reports as current, which becomes the state
                // checked on exit.
                playerManager.SwitchPlayerState(spiderGAvatarState.GetStateNameOrId());
                ConfigureSpiderGStateReturn(playerManager.CurrentPlayerState, previousAvatarState);
            }

            return true;
        }

        /// <summary>
        /// Fire-and-forget wrapper whose result is discarded.
        /// </summary>
        public void EnterSpiderG(TORLERIA_SpiderGSurface surface)
        {
            TryEnterSpiderG(surface);
        }

        /// <summary>
        /// Detach triggered by the player: applies the impulse and reentry block, and returns to
        /// the remembered mode.
        /// </summary>
        public void DetachFromSpiderG()
        {
            ExitSpiderGToRememberedMode(true);
        }

        /// <summary>
        /// First tries the remembered mode, then StandardG. The remembered mode can fail, for
        /// example Ladder after the ladder was cleared, so the fallback still ends SpiderG.
        /// </summary>
        private void ExitSpiderGToRememberedMode(bool applyDetachImpulse)
        {
            if (!ExitSpiderGToMode(spiderGReturnMode, applyDetachImpulse) &&
                !ExitSpiderGToMode(TORLERIA_MovementMode.StandardG, applyDetachImpulse))
            {
                return;
            }
        }

        /// <summary>
        /// Refuses when not in SpiderG, when the target is SpiderG, or when the target is
        /// unsupported. A Ladder target also needs a configured ladder.
        /// </summary>
        private bool ExitSpiderGToMode(TORLERIA_MovementMode targetMode, bool applyDetachImpulse)
        {
            if (CurrentMovementMode != TORLERIA_MovementMode.SpiderG ||
                targetMode == TORLERIA_MovementMode.SpiderG ||
                !SupportsMovementMode(targetMode))
            {
                return false;
            }

            if (targetMode == TORLERIA_MovementMode.Ladder &&
                (currentLadder == null || !currentLadder.IsConfigured))
            {
                return false;
            }

            // The surface and normal are read before Detach, so they describe the surface being
            // left.
            TORLERIA_SpiderGSurface exitedSurface = CurrentSpiderGSurface;
            Vector3 exitedSurfaceNormal = spiderGAttachment != null ? spiderGAttachment.GetSurfaceNormal() : Vector3.zero;
            // The body's up while crawling becomes the preferred forward when realigning to
            // standard gravity.
            Vector3 preferredForward = transform.up;
            Vector3 detachedVelocity = spiderGAttachment != null ? spiderGAttachment.Detach(true) : Vector3.zero;
            // The impulse is only applied when a usable normal exists; that same case blocks
            // reentry to this surface. Example: normal straight up, impulse 5, detached velocity 2
            // up, resulting velocity 7 up, and no reentry for 0.3 s by default.
            if (applyDetachImpulse && exitedSurfaceNormal.sqrMagnitude > 0.0001f)
            {
                blockedSpiderGSurface = exitedSurface;
                spiderGReentryAllowedTime = Time.time + spiderGReentryDelay;
                detachedVelocity += exitedSurfaceNormal * spiderGJumpImpulse;
            }

            TORLERIA_3DMovementMode targetMovementMode = targetMode switch
            {
                TORLERIA_MovementMode.ZeroG => TORLERIA_3DMovementMode.ZeroG,
                TORLERIA_MovementMode.Flying => TORLERIA_3DMovementMode.Flying,
                TORLERIA_MovementMode.Swimming => TORLERIA_3DMovementMode.Swimming,
                TORLERIA_MovementMode.Ladder => TORLERIA_3DMovementMode.Ladder,
                _ => TORLERIA_3DMovementMode.StandardG
            };

            // The mode is set before SetMomentum, so the momentum goes through the new mode's
            // rule. StandardG uses the base path; other modes clamp to their free-movement
            // maximum.
            SetMovementMode(targetMovementMode);
            if (targetMovementMode == TORLERIA_3DMovementMode.StandardG)
            {
                if (gravityController != null)
                {
                    gravityController.AlignImmediatelyToGravity(preferredForward);
                }
                else
                {
                    AlignImmediatelyToWorldUp(preferredForward);
                }
            }
            // The detached velocity, plus any impulse, becomes the starting momentum in the new
            // mode.
            SetMomentum(detachedVelocity);
            RestorePlayerStateAfterSpiderG();
            return true;
        }

        /// <summary>
        /// An expired block is cleared lazily here. While active, it blocks only the one stored
        /// surface.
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

        private void RestorePlayerStateAfterSpiderG()
        {
            // Switches back only if the manager is still in the state set at entry. If something
            // else changed the state meanwhile, that change is kept. Both fields are then cleared
            // whatever happened.
            if (playerManager != null &&
                spiderGPlayerState != null &&
                spiderGReturnPlayerState != null &&
                ReferenceEquals(playerManager.CurrentPlayerState, spiderGPlayerState))
            {
                playerManager.SwitchPlayerState(spiderGReturnPlayerState.GetStateNameOrId());
            }

            spiderGPlayerState = null;
            spiderGReturnPlayerState = null;
        }

        /// <summary>
        /// Snaps upright around world up while keeping a heading. The preferred direction is tried
        /// first, then the current forward, then world forward. Example: a preferred direction
        /// straight up projects to zero length and falls through to transform.forward.
        /// </summary>
        private void AlignImmediatelyToWorldUp(Vector3 preferredForward)
        {
            Vector3 forward = Vector3.ProjectOnPlane(preferredForward, Vector3.up).normalized;
            if (forward.sqrMagnitude <= 0.0001f)
            {
                forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            }

            if (forward.sqrMagnitude <= 0.0001f)
            {
                forward = Vector3.forward;
            }

            // Written to the Rigidbody rotation when a body exists, otherwise to the transform.
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);
            if (controlledBody != null)
            {
                controlledBody.rotation = rotation;
            }
            else
            {
                transform.rotation = rotation;
            }
        }

        /// <summary>
        /// The ray starts from the player manager's camera, else the FPV camera pivot, else this
        /// transform, and points along its forward.
        /// </summary>
        private bool TryGetSpiderGAttachmentRay(out Ray ray)
        {
            Transform source = playerManager != null && playerManager.PlayerCamera != null
                ? playerManager.PlayerCamera.transform
                : fpvCameraController != null && fpvCameraController.CameraPivot != null
                    ? fpvCameraController.CameraPivot
                    : transform;

            ray = new Ray(source.position, source.forward);
            // Returns false only for a zero-length forward, which would not form a usable ray.
            return source.forward.sqrMagnitude > 0.0001f;
        }

        /// <summary>
        /// Action entry accepts only ParAction ladders. Like contact entry, it waits out
        /// ladderReentryAllowedTime after the last ladder exit.
        /// </summary>
        public bool TryEnterLadder(TORLERIA_Ladder ladder)
        {
            if (ladder == null || ladder.EntryProfile != TORLERIA_LadderEntryProfile.ParAction || Time.time < ladderReentryAllowedTime)
            {
                return false;
            }

            return TryAttachToLadder(ladder);
        }

        /// <summary>
        /// Contact entry accepts only AuContact ladders. With a player manager, it also requires a
        /// configured avatar state and switches to it after attaching.
        /// </summary>
        public bool TryEnterLadderFromContact(TORLERIA_Ladder ladder)
        {
            if (ladder == null || ladder.EntryProfile != TORLERIA_LadderEntryProfile.AuContact || Time.time < ladderReentryAllowedTime)
            {
                return false;
            }

            PlayerStateConfiguration ladderAvatarState = TORLERIA_LadderControllerUtility.FindAvatarState(
                playerManager,
                ladderAvatarStateId,
                ladderAvatarStateName);

            if (playerManager != null && ladderAvatarState == null)
            {
                Debug.LogWarning("TORLERIA_FPVController : renseigne un état Avatar Ladder valide dans le controller.", this);
                return false;
            }

            PlayerStateConfiguration previousAvatarState = playerManager != null
                ? playerManager.CurrentPlayerState
                : null;

            // The contact flag selects the ladder's contact attachment query instead of the action
            // one.
            if (!TryAttachToLadder(ladder, true))
            {
                return false;
            }

            if (playerManager != null)
            {
                playerManager.SwitchPlayerState(ladderAvatarState.GetStateNameOrId());
                ConfigureLadderStateReturn(playerManager.CurrentPlayerState, previousAvatarState);
            }

            return true;
        }

        public void ConfigureLadderStateReturn(PlayerStateConfiguration ladderState, PlayerStateConfiguration returnState)
        {
            ladderPlayerState = ladderState;
            ladderReturnPlayerState = returnState;
        }

        /// <summary>
        /// Reads position and side from the ladder, stores them, seeds the previous anchor, and
        /// then switches mode. If the switch fails, the context is cleared so no stale ladder
        /// remains.
        /// </summary>
        private bool TryAttachToLadder(TORLERIA_Ladder ladder, bool fromContact = false)
        {
            if (ladder == null)
            {
                return false;
            }

            bool attached = fromContact
                ? ladder.TryGetContactAttachment(transform.position, out float position, out float side)
                : ladder.TryGetAttachment(transform.position, out position, out side);

            if (!attached)
            {
                return false;
            }

            currentLadder = ladder;
            ladderPosition = position;
            ladderSide = side;
            // Seeding the anchor at the attach point makes the first ladder step measure zero
            // ladder motion instead of a jump from an old anchor.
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
        /// Fire-and-forget wrapper; the result is discarded.
        /// </summary>
        public void EnterLadder(TORLERIA_Ladder ladder)
        {
            TryEnterLadder(ladder);
        }

        /// <summary>
        /// Only works while in Ladder mode with a ladder set. Exit velocity is the last climbing
        /// velocity, plus ladderJumpUpSpeed along the ladder axis, plus ladderJumpAwaySpeed along
        /// the ladder front times the side sign.
        /// </summary>
        public void ExitLadderByJump()
        {
            if (MovementMode != TORLERIA_3DMovementMode.Ladder || currentLadder == null)
            {
                return;
            }

            TORLERIA_Ladder exitingLadder = currentLadder;
            // savedMovementVelocity includes the ladder's own motion, so jumping off a moving
            // ladder keeps its velocity. Example: climbing 3 up, jump up 5 and away 4, side −1,
            // giving 8 along the axis and −4 along the front.
            Vector3 exitVelocity = savedMovementVelocity;
            exitVelocity += exitingLadder.Axis * ladderJumpUpSpeed;
            exitVelocity += exitingLadder.GetFront() * ladderSide * ladderJumpAwaySpeed;
            ExitLadder(exitVelocity);
        }

        /// <summary>
        /// Lets go with only the current climbing velocity, with no push up or away.
        /// </summary>
        public void ExitLadderByCrouch()
        {
            if (MovementMode != TORLERIA_3DMovementMode.Ladder || currentLadder == null)
            {
                return;
            }

            // Laisser tomber ne doit pas encore appliquer la gravite du mode quitte cette frame.
            ExitLadder(savedMovementVelocity);
        }

        /// <summary>
        /// Sets the reentry delay and clears the ladder before switching to StandardG. Momentum is
        /// then applied through the StandardG path, and the avatar state is restored last.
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
            if (playerManager != null &&
                ladderPlayerState != null &&
                ladderReturnPlayerState != null &&
                ReferenceEquals(playerManager.CurrentPlayerState, ladderPlayerState))
            {
                playerManager.SwitchPlayerState(ladderReturnPlayerState.GetStateNameOrId());
            }

            ladderPlayerState = null;
            ladderReturnPlayerState = null;
        }

        /// <summary>
        /// In StandardG, or without a body, the base handles momentum. Other modes add straight to
        /// the body velocity, clamped to the mode's free-movement maximum, and mirror it into
        /// zeroGravityVelocity. Example: Flying at 10 plus 5 in the same direction clamps to 8 ×
        /// 1.5 = 12.
        /// </summary>
        public override void AddMomentum(Vector3 addedMomentum)
        {
            if (MovementMode == TORLERIA_3DMovementMode.StandardG || controlledBody == null)
            {
                base.AddMomentum(addedMomentum);
                return;
            }

            float maximumSpeed = GetMaximumFreeMovementSpeed();
            controlledBody.linearVelocity = Vector3.ClampMagnitude(
                controlledBody.linearVelocity + addedMomentum,
                maximumSpeed);
            zeroGravityVelocity = controlledBody.linearVelocity;
        }

        /// <summary>
        /// Same split as AddMomentum, but replaces the body velocity instead of adding to it.
        /// </summary>
        public override void SetMomentum(Vector3 newMomentum)
        {
            if (MovementMode == TORLERIA_3DMovementMode.StandardG || controlledBody == null)
            {
                base.SetMomentum(newMomentum);
                return;
            }

            float maximumSpeed = GetMaximumFreeMovementSpeed();
            controlledBody.linearVelocity = Vector3.ClampMagnitude(newMomentum, maximumSpeed);
            zeroGravityVelocity = controlledBody.linearVelocity;
        }

        /// <summary>
        /// ZeroG thrust uses the body's own axes, so the direction follows full 3D orientation.
        /// With input, it applies acceleration; without it, it damps slow drift. Speed over the
        /// maximum is then eased back, and rotation and jetpack come last. The base jump flags are
        /// cleared so they do not carry into StandardG.
        /// </summary>
        protected override void ZeroGravityControllerUpdate()
        {
            if (controlledBody == null)
            {
                return;
            }

            // No ground or extended sensing in free movement; the same two calls start each
            // non-walking mode.
            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);

            Vector2 horizontalInput = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove()
                : Vector2.zero;
            // Ascend minus Descend gives −1, 0 or 1; holding both cancels to 0.
            float verticalInput = ReadPressed(TORLERIA_MovementAction.Ascend) -
                                  ReadPressed(TORLERIA_MovementAction.Descend);
            Vector3 movementDirection = transform.right * horizontalInput.x +
                                        transform.forward * horizontalInput.y +
                                        transform.up * verticalInput;
            // Diagonals are limited to full input. Example: move (1,1) plus Ascend has length √3 ≈
            // 1.73 and is scaled down to 1.
            movementDirection = Vector3.ClampMagnitude(movementDirection, 1f);

            float maximumSpeed = ZeroGravityMaxSpeed;
            float acceleration = ZeroGravityAcceleration;
            if (movementDirection.sqrMagnitude > 0.0001f)
            {
                controlledBody.AddForce(
                    movementDirection * acceleration,
                    ForceMode.Acceleration);
            }
            else
            {
                // Only runs without input, so the player is never braked while thrusting.
                StabilizeLinearVelocity();
            }

            // Eases speed above the maximum back down rather than cutting it instantly.
            LimitLinearSpeed(maximumSpeed);
            SimulateZeroGRotation();

            ApplyJetpackToZeroG();

            // savedMovementVelocity stores the intended velocity, input times the maximum, while
            // savedVelocity stores the real body velocity.
            zeroGravityVelocity = controlledBody.linearVelocity;
            savedVelocity = zeroGravityVelocity;
            savedMovementVelocity = movementDirection * maximumSpeed;
            jumpKeyWasLetGo = false;
            jumpKeyWasPressed = false;
            jumpKeyIsPressed = false;
            jumpInputIsLocked = false;
            ceilingDetector?.ResetFlags();
        }

        /// <summary>
        /// Flying splits velocity along the gravity up into horizontal and vertical parts, each
        /// with its own rate. Vertical input, or a pitched forward direction, drives the vertical
        /// part; otherwise gravity scale or damping decides it. The result is written to the body
        /// velocity directly.
        /// </summary>
        protected override void FlyingControllerUpdate()
        {
            if (controlledBody == null)
            {
                return;
            }

            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);

            // Le radar reste actif pour conserver le repere d'une planete/surface voisine.
            // Aucune gravite de GavityController ni sol du Kinematics n'agit dans ce mode.
            gravityController?.UpdateGravityOrientation(mover);

            Vector2 horizontalInput = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove()
                : Vector2.zero;
            float verticalInput = ReadPressed(TORLERIA_MovementAction.Ascend) -
                                  ReadPressed(TORLERIA_MovementAction.Descend);

            // movementReference usually comes from the camera, so horizontal input follows the
            // view. Right is flattened so strafing never climbs.
            Transform reference = movementReference != null ? movementReference : transform;
            Vector3 upDirection = GetUpDirection();
            Vector3 forwardReference = flyingUsesViewPitch
                ? reference.forward.normalized
                : Vector3.ProjectOnPlane(reference.forward, upDirection).normalized;
            Vector3 movementDirection = Vector3.ClampMagnitude(
                Vector3.ProjectOnPlane(reference.right, upDirection).normalized * horizontalInput.x +
                forwardReference * horizontalInput.y +
                upDirection * verticalInput,
                1f);

            // With the defaults and Booster held, the target is 8 × 1.5 = 12 and the acceleration
            // 16 × 1.25 = 20. With a 0.02 s physics step, that is 0.4 of change per step.
            bool booster = IsPressed(TORLERIA_MovementAction.Booster);
            float maximumSpeed = flyingSpeed * (booster ? flyingBoosterSpeedMultiplier : 1f);
            float acceleration = flyingAcceleration *
                                 (booster ? flyingBoosterAccelerationMultiplier : 1f);
            Vector3 targetVelocity = movementDirection * maximumSpeed;

            Vector3 currentVelocity = controlledBody.linearVelocity;
            float currentVertical = Vector3.Dot(currentVelocity, upDirection);
            float targetVertical = Vector3.Dot(targetVelocity, upDirection);

            Vector3 currentHorizontal = currentVelocity - upDirection * currentVertical;
            Vector3 targetHorizontal = targetVelocity - upDirection * targetVertical;
            // Accelerates toward a horizontal target when there is one, otherwise decelerates
            // toward zero.
            float horizontalRate = targetHorizontal.sqrMagnitude > 0.0001f
                ? acceleration
                : flyingDeceleration;
            Vector3 nextHorizontal = Vector3.MoveTowards(
                currentHorizontal,
                targetHorizontal,
                horizontalRate * Time.fixedDeltaTime);

            float nextVertical;
            // When flyingUsesViewPitch is on and the view is pitched, pressing forward alone
            // already has a vertical part, so this branch runs and the pitch sets the climb or
            // dive target.
            if (Mathf.Abs(Vector3.Dot(movementDirection, upDirection)) > 0.001f)
            {
                nextVertical = Mathf.MoveTowards(
                    currentVertical,
                    targetVertical,
                    acceleration * Time.fixedDeltaTime);
            }
            else if (flyingGravityScale > 0f)
            {
                // Falls toward −flyingMaximumFallSpeed at gravity times the scale. MoveTowards
                // stops at that limit without overshooting.
                nextVertical = Mathf.MoveTowards(
                    currentVertical,
                    -flyingMaximumFallSpeed,
                    gravity * flyingGravityScale * Time.fixedDeltaTime);
            }
            else
            {
                // With no gravity scale, vertical drift fades to zero and the player hovers.
                nextVertical = Mathf.MoveTowards(
                    currentVertical,
                    0f,
                    flyingDeceleration * Time.fixedDeltaTime);
            }

            Vector3 nextVelocity = nextHorizontal + upDirection * nextVertical;

            controlledBody.linearVelocity = nextVelocity;
            zeroGravityVelocity = nextVelocity;
            savedVelocity = nextVelocity;
            // Stores the target, not the actual velocity, as the movement velocity.
            savedMovementVelocity = targetVelocity;
            jumpKeyWasLetGo = false;
            jumpKeyWasPressed = false;
            jumpKeyIsPressed = false;
            jumpInputIsLocked = false;
            ceilingDetector?.ResetFlags();
        }

        /// <summary>
        /// Swimming eases the whole velocity toward the input target, then adds buoyancy minus
        /// scaled gravity every step, even without input. Sticky jump and dash requests are applied
        /// and always cleared. If gravity were 30, the defaults 6 − 30 × 0.2 would cancel to no net
        /// drift.
        /// </summary>
        protected override void SwimmingControllerUpdate()
        {
            if (controlledBody == null)
            {
                return;
            }

            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);

            // Le radar reste actif pour conserver le repere d'une planete/surface voisine.
            // Aucune gravite de GavityController ni sol du Kinematics n'agit dans ce mode.
            gravityController?.UpdateGravityOrientation(mover);

            Vector2 horizontalInput = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove()
                : Vector2.zero;
            float verticalInput = ReadPressed(TORLERIA_MovementAction.Ascend) -
                                  ReadPressed(TORLERIA_MovementAction.Descend);

            Transform reference = movementReference != null ? movementReference : transform;
            Vector3 upDirection = GetUpDirection();
            Vector3 forwardReference = swimmingUsesViewPitch
                ? reference.forward.normalized
                : Vector3.ProjectOnPlane(reference.forward, upDirection).normalized;
            Vector3 movementDirection = Vector3.ClampMagnitude(
                Vector3.ProjectOnPlane(reference.right, upDirection).normalized * horizontalInput.x +
                forwardReference * horizontalInput.y +
                upDirection * verticalInput,
                1f);

            // Sprint is the only speed multiplier here. Example: 5 × 1.5 gives a target of 7.5.
            bool sprinting = IsPressed(TORLERIA_MovementAction.Sprint);
            float targetSpeed = swimmingSpeed * (sprinting ? swimmingSprintMultiplier : 1f);
            Vector3 targetVelocity = movementDirection * targetSpeed;
            // A single rate: acceleration with input, resistance without it.
            float acceleration = movementDirection.sqrMagnitude > 0.0001f
                ? swimmingAcceleration
                : swimmingResistance;

            Vector3 nextVelocity = Vector3.MoveTowards(
                controlledBody.linearVelocity,
                targetVelocity,
                acceleration * Time.fixedDeltaTime);

            // Gravite surface *gravityScale + poussee vers surface *buoyancy
            nextVelocity += upDirection * (swimmingBuoyancy - gravity * swimmingGravityScale) * Time.fixedDeltaTime;

            // Raises vertical speed to at least swimmingJumpSpeed and never lowers it. Example:
            // vertical 2 and jump 6 adds 4; vertical 8 adds nothing.
            if (swimmingJumpRequested)
            {
                float verticalSpeed = Vector3.Dot(nextVelocity, upDirection);
                nextVelocity += upDirection *
                                (Mathf.Max(verticalSpeed, swimmingJumpSpeed) - verticalSpeed);
            }

            // A dash replaces the whole velocity, drift and jump included. With no input it goes
            // along the view forward. The cooldown counts from the last dash start.
            if (swimmingDashRequested && Time.time >= lastSwimmingDashTime + swimmingDashCooldown)
            {
                Vector3 dashDirection = movementDirection.sqrMagnitude > 0.0001f
                    ? movementDirection
                    : forwardReference;
                nextVelocity = dashDirection.normalized * swimmingDashSpeed;
                lastSwimmingDashTime = Time.time;
            }

            // Cleared even when the dash was on cooldown, so a press during cooldown is dropped
            // rather than queued.
            swimmingJumpRequested = false;
            swimmingDashRequested = false;

            controlledBody.linearVelocity = nextVelocity;
            zeroGravityVelocity = nextVelocity;
            savedVelocity = nextVelocity;
            savedMovementVelocity = targetVelocity;
            jumpKeyWasLetGo = false;
            jumpKeyWasPressed = false;
            jumpKeyIsPressed = false;
            jumpInputIsLocked = false;
            ceilingDetector?.ResetFlags();
        }

        /// <summary>
        /// The attachment computes the pose. The body moves kinematically to it, with position
        /// applied at once and rotation smoothed. Failing to stay attached or to get a pose ends
        /// SpiderG through the remembered mode without an impulse.
        /// </summary>
        protected override void SpiderGControllerUpdate()
        {
            if (controlledBody == null || spiderGAttachment == null || !spiderGAttachment.IsAttached)
            {
                ExitSpiderGToRememberedMode(false);
                return;
            }

            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);

            Vector2 horizontalInput = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove()
                : Vector2.zero;
            // Gated twice: here by IsMovementActionEnabled, and again inside ReadRolling.
            float rollingInput = IsMovementActionEnabled(TORLERIA_MovementAction.Rolling)
                ? ReadRolling()
                : 0f;

            if (!spiderGAttachment.TryGetTargetPose(
                    horizontalInput,
                    spiderGSpeed,
                    rollingInput,
                    spiderGRollingSpeed,
                    spiderGSurfaceOffset,
                    spiderGSurfaceProbeDistance,
                    spiderGSurfaceProbeRadius,
                    Time.fixedDeltaTime,
                    out Vector3 nextPosition,
                    out Quaternion nextRotation))
            {
                ExitSpiderGToRememberedMode(false);
                return;
            }

            // An edge detach blocks reentry to this surface for spiderGReentryDelay before
            // leaving, so the player is not caught again at once.
            if (spiderGAttachment.RequestedEdgeDetach)
            {
                blockedSpiderGSurface = CurrentSpiderGSurface;
                spiderGReentryAllowedTime = Time.time + spiderGReentryDelay;
                ExitSpiderGToRememberedMode(false);
                return;
            }

            // Exponential smoothing factor tied to the step length. At 18 with a 0.02 s step it is
            // 1 − e^−0.36 ≈ 0.30 of the way each step. Zero or less snaps the rotation.
            float alignmentAlpha = spiderGAlignmentSpeed <= 0f
                ? 1f
                : 1f - Mathf.Exp(-spiderGAlignmentSpeed * Time.fixedDeltaTime);

            // MovePosition/MoveRotation passent par le solver physique; la cinématique reste accrochée.
            controlledBody.MovePosition(nextPosition);
            controlledBody.MoveRotation(Quaternion.Slerp(controlledBody.rotation, nextRotation, alignmentAlpha));

            // Runs after the move so jetpack force pushes the surface's body, not the player.
            ApplyJetpackToSpiderG();

            // Movement bookkeeping uses the attachment's relative velocity, which becomes the
            // momentum carried on detach through ExitSpiderGToMode.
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
        /// Keeps the player on a parametric ladder line. The normalized position moves with
        /// vertical input, the body is steered to the ladder's avatar pose, and the ladder's own
        /// motion is added to any exit velocity. Reaching an end while moving toward it, or losing
        /// the ladder, exits to StandardG.
        /// </summary>
        protected override void LadderControllerUpdate()
        {
            if (controlledBody == null || currentLadder == null || !currentLadder.IsConfigured)
            {
                ExitLadder(savedMovementVelocity);
                return;
            }

            mover.ClearGroundState();
            mover.SetExtendSensorRange(false);

            // Both anchors are taken at the same ladderPosition, since the previous one was stored
            // after last step's update. Their difference therefore measures only how the ladder
            // itself moved.
            Vector3 currentAnchor = currentLadder.GetAvatarPosition(ladderPosition, ladderSide);
            Vector3 ladderVelocity = hasPreviousLadderAnchor
                ? (currentAnchor - previousLadderAnchor) / Time.fixedDeltaTime
                : Vector3.zero;

            // Only the vertical axis of Move is used on a ladder.
            float verticalInput = IsMovementActionEnabled(TORLERIA_MovementAction.Move)
                ? inputReader.ReadMove().y
                : 0f;
            float speed = ladderSpeed;

            // StandardG garde la vitesse de marche comme reference. Le sprint est donc un multiplicateur dedie.
            if (IsPressed(TORLERIA_MovementAction.Sprint))
            {
                speed *= ladderSprintMultiplier;
            }

            if (Time.time < ladderDashUntil)
            {
                speed *= ladderDashMultiplier;
                // During a dash, the input is raised to at least full upward, so a dash always
                // climbs even if the player holds down or nothing.
                verticalInput = Mathf.Max(verticalInput, 1f);
            }

            // Very short ladders skip position updates, which avoids dividing by a near-zero
            // length.
            if (currentLadder.Length > 0.001f)
            {
                // Example: speed 3 × sprint 1.75 = 5.25 on a 5-long ladder with a 0.02 s step
                // moves 0.021 per step.
                float nextPosition = ladderPosition + verticalInput * speed * Time.fixedDeltaTime / currentLadder.Length;
                // An exit only happens when moving toward the end crossed, so standing at an end
                // without input keeps the player on.
                if ((verticalInput > 0f && nextPosition >= 1f) ||
                    (verticalInput < 0f && nextPosition <= 0f))
                {
                    ladderPosition = Mathf.Clamp01(nextPosition);
                    Vector3 boundaryExitVelocity = currentLadder.Axis * verticalInput * speed + ladderVelocity;
                    // Snaps to the end point before exiting, so StandardG starts exactly at the
                    // ladder top or bottom.
                    controlledBody.position = currentLadder.GetAvatarPosition(ladderPosition, ladderSide);
                    ExitLadder(boundaryExitVelocity);
                    return;
                }

                ladderPosition = Mathf.Clamp01(nextPosition);
            }

            Vector3 targetPosition = currentLadder.GetAvatarPosition(ladderPosition, ladderSide);
            Quaternion targetRotation = currentLadder.GetAvatarRotation(ladderSide);
            // Moves toward the target at a capped rate instead of teleporting; zero or less snaps.
            Vector3 nextPositionTarget = ladderPositionAlignmentSpeed <= 0f
                ? targetPosition
                : Vector3.MoveTowards(controlledBody.position, targetPosition, ladderPositionAlignmentSpeed * Time.fixedDeltaTime);

            // Expressed as a velocity so the physics step performs the move.
            controlledBody.linearVelocity = (nextPositionTarget - controlledBody.position) / Time.fixedDeltaTime;
            // Slerp clamps its factor at 1, so speed × step of 1 or more snaps fully.
            transform.rotation = ladderRotationSpeed <= 0f
                ? targetRotation
                : Quaternion.Slerp(transform.rotation, targetRotation, ladderRotationSpeed * Time.fixedDeltaTime);

            // savedMovementVelocity stores climbing speed plus ladder motion, which is what the
            // Jump and Crouch exits reuse.
            zeroGravityVelocity = controlledBody.linearVelocity;
            savedVelocity = zeroGravityVelocity;
            savedMovementVelocity = currentLadder.Axis * verticalInput * speed + ladderVelocity;
            // Stores this step's target so the next step's ladder velocity leaves out the climb
            // itself.
            previousLadderAnchor = targetPosition;
            hasPreviousLadderAnchor = true;
            jumpKeyWasLetGo = false;
            jumpKeyWasPressed = false;
            jumpKeyIsPressed = false;
            jumpInputIsLocked = false;
            ceilingDetector?.ResetFlags();
        }

        /// <summary>
        /// Rotation is free only in ZeroG and SpiderG, and the body is kinematic only in SpiderG so
        /// MovePosition and MoveRotation drive it. Other modes also lose any leftover spin.
        /// </summary>
        protected override void ConfigureRigidbody()
        {
            base.ConfigureRigidbody();
            Rigidbody controlledRigidbody = controlledBody != null ? controlledBody : GetComponent<Rigidbody>();
            if (controlledRigidbody == null)
            {
                return;
            }

            controlledRigidbody.constraints = MovementMode is TORLERIA_3DMovementMode.ZeroG or TORLERIA_3DMovementMode.SpiderG
                ? RigidbodyConstraints.None
                : RigidbodyConstraints.FreezeRotation;

            // SpiderG est dirige par cinematique pour suivre les formes arbitraires et le roll.
            controlledRigidbody.isKinematic = MovementMode == TORLERIA_3DMovementMode.SpiderG;

            if (MovementMode != TORLERIA_3DMovementMode.ZeroG &&
                MovementMode != TORLERIA_3DMovementMode.SpiderG)
            {
                controlledRigidbody.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Maps each mode and action pair to exactly one inspector toggle. Any action not listed
        /// for a mode, and any unlisted mode, returns false.
        /// </summary>
        private bool IsActionAllowed(TORLERIA_MovementMode mode, TORLERIA_MovementAction action)
        {
            if (mode == TORLERIA_MovementMode.StandardG)
            {
                return action switch
                {
                    TORLERIA_MovementAction.Move => allowMove,
                    TORLERIA_MovementAction.Look => allowLook,
                    TORLERIA_MovementAction.Sprint => allowStandardGSprint,
                    TORLERIA_MovementAction.Jump => allowJump,
                    _ => false
                };
            }

            if (mode == TORLERIA_MovementMode.ZeroG)
            {
                return action switch
                {
                    TORLERIA_MovementAction.Move => allowZeroGMove,
                    TORLERIA_MovementAction.Look => allowZeroGLook,
                    TORLERIA_MovementAction.Rolling => allowRolling,
                    TORLERIA_MovementAction.Ascend => allowAscend,
                    TORLERIA_MovementAction.Descend => allowDescend,
                    _ => false
                };
            }

            if (mode == TORLERIA_MovementMode.Flying)
            {
                return action switch
                {
                    TORLERIA_MovementAction.Move => allowFlyingMove,
                    TORLERIA_MovementAction.Look => allowFlyingLook,
                    TORLERIA_MovementAction.Ascend => allowFlyingAscend,
                    TORLERIA_MovementAction.Descend => allowFlyingDescend,
                    TORLERIA_MovementAction.Booster => allowFlyingBooster,
                    _ => false
                };
            }

            if (mode == TORLERIA_MovementMode.Swimming)
            {
                return action switch
                {
                    TORLERIA_MovementAction.Move => allowSwimmingMove,
                    TORLERIA_MovementAction.Look => allowSwimmingLook,
                    TORLERIA_MovementAction.Sprint => allowSwimmingSprint,
                    TORLERIA_MovementAction.Jump => allowSwimmingJump,
                    TORLERIA_MovementAction.Dash => allowSwimmingDash,
                    TORLERIA_MovementAction.Ascend => allowSwimmingAscend,
                    TORLERIA_MovementAction.Descend => allowSwimmingDescend,
                    _ => false
                };
            }

            if (mode == TORLERIA_MovementMode.SpiderG)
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

            if (mode != TORLERIA_MovementMode.Ladder)
            {
                return false;
            }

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

        /// <summary>
        /// Only these four use configurable names; Jump, Crouch, Dash, Sprint, Move and Look are
        /// looked up by their enum name.
        /// </summary>
        private string GetActionName(TORLERIA_MovementAction action)
        {
            return action switch
            {
                TORLERIA_MovementAction.Rolling => rollingActionName,
                TORLERIA_MovementAction.Ascend => ascendActionName,
                TORLERIA_MovementAction.Descend => descendActionName,
                TORLERIA_MovementAction.Booster => boosterActionName,
                _ => action.ToString()
            };
        }

        /// <summary>
        /// Repeats the enable gate, so a pressed key in a mode that lacks the action reads as not
        /// pressed.
        /// </summary>
        private bool IsPressed(TORLERIA_MovementAction action)
        {
            if (!IsMovementActionEnabled(action))
            {
                return false;
            }

            InputAction inputAction = inputReader.FindAction(GetActionName(action));
            return inputAction != null && inputAction.IsPressed();
        }

        /// <summary>
        /// One-frame edge test behind the same gate; Update uses it for the sticky swimming
        /// requests and the stand-alone ladder and SpiderG exits.
        /// </summary>
        private bool WasPressedThisFrame(TORLERIA_MovementAction action)
        {
            if (!IsMovementActionEnabled(action))
            {
                return false;
            }

            InputAction inputAction = inputReader.FindAction(GetActionName(action));
            return inputAction != null && inputAction.WasPressedThisFrame();
        }

        /// <summary>
        /// Receives started events from the player manager and matches them by action name. In
        /// SpiderG only Jump counts, and it detaches. On a ladder, Jump then Crouch then Dash are
        /// tried in order. Frame counters let at most one event act per frame in each mode.
        /// </summary>
        private void HandleAvatarInputStarted(InputAction action)
        {
            if (action == null)
            {
                return;
            }

            if (MovementMode == TORLERIA_3DMovementMode.SpiderG)
            {
                if (lastSpiderGInputFrame != Time.frameCount &&
                    action.name == GetActionName(TORLERIA_MovementAction.Jump) &&
                    IsMovementActionEnabled(TORLERIA_MovementAction.Jump))
                {
                    lastSpiderGInputFrame = Time.frameCount;
                    DetachFromSpiderG();
                }

                return;
            }

            if (MovementMode != TORLERIA_3DMovementMode.Ladder ||
                lastLadderInputFrame == Time.frameCount)
            {
                return;
            }

            if (action.name == GetActionName(TORLERIA_MovementAction.Jump) &&
                IsMovementActionEnabled(TORLERIA_MovementAction.Jump))
            {
                lastLadderInputFrame = Time.frameCount;
                ExitLadderByJump();
            }
            else if (action.name == GetActionName(TORLERIA_MovementAction.Crouch) &&
                     IsMovementActionEnabled(TORLERIA_MovementAction.Crouch))
            {
                lastLadderInputFrame = Time.frameCount;
                ExitLadderByCrouch();
            }
            else if (action.name == GetActionName(TORLERIA_MovementAction.Dash) &&
                     IsMovementActionEnabled(TORLERIA_MovementAction.Dash))
            {
                lastLadderInputFrame = Time.frameCount;
                StartLadderDash();
            }
        }

        /// <summary>
        /// The cooldown counts from the start of the last dash. Example: duration 0.25 and cooldown
        /// 0.5 allow a new dash 0.25 s after the boost ends.
        /// </summary>
        private void StartLadderDash()
        {
            if (Time.time < lastLadderDashTime + ladderDashCooldown)
            {
                return;
            }

            ladderDashUntil = Time.time + ladderDashDuration;
            lastLadderDashTime = Time.time;
        }

        /// <summary>
        /// Position and side are left alone because the next attachment overwrites them.
        /// lastLadderDashTime is kept, so the dash cooldown survives leaving and re-entering a
        /// ladder.
        /// </summary>
        private void ClearLadderContext()
        {
            currentLadder = null;
            hasPreviousLadderAnchor = false;
            ladderDashUntil = float.NegativeInfinity;
        }

        /// <summary>
        /// Turns a button into 0 or 1 for the Ascend minus Descend axis.
        /// </summary>
        private float ReadPressed(TORLERIA_MovementAction action)
        {
            return IsPressed(action) ? 1f : 0f;
        }

        /// <summary>
        /// Reads Rolling as an axis clamped to −1..1.
        /// </summary>
        private float ReadRolling()
        {
            if (!IsMovementActionEnabled(TORLERIA_MovementAction.Rolling))
            {
                return 0f;
            }

            InputAction rollingAction = inputReader.FindAction(rollingActionName);
            return rollingAction == null
                ? 0f
                : Mathf.Clamp(rollingAction.ReadValue<float>(), -1f, 1f);
        }

        /// <summary>
        /// Steers angular velocity toward a target set by look and roll input. The error is scaled
        /// by rotationResponse, capped, and applied as angular acceleration. Look x yaws around up,
        /// look y pitches around right with inverted sign, and roll spins around forward.
        /// </summary>
        private void SimulateZeroGRotation()
        {
            Vector2 lookInput = IsMovementActionEnabled(TORLERIA_MovementAction.Look)
                ? inputReader.ReadLook()
                : Vector2.zero;
            float rollingInput = ReadRolling();

            // Example: look x of 1 at 25°/s gives about 0.436 rad/s wanted. From rest, 0.436 × 12
            // ≈ 5.24, which is under the cap of 20.
            Vector3 desiredAngularVelocity =
                transform.up * (lookInput.x * lookAngularSpeed * Mathf.Deg2Rad) +
                transform.right * (-lookInput.y * lookAngularSpeed * Mathf.Deg2Rad) +
                transform.forward * (rollingInput * rollingAngularSpeed * Mathf.Deg2Rad) -
                controlledBody.angularVelocity;

            desiredAngularVelocity = Vector3.ClampMagnitude(
                desiredAngularVelocity * rotationResponse,
                maximumRotationTorque);
            controlledBody.AddTorque(desiredAngularVelocity, ForceMode.Acceleration);

            // With no input, the first torque already pulls spin toward zero. The extra damping
            // below is added only for slow spin.
            if (!automaticStabilization ||
                lookInput.sqrMagnitude > 0.0001f ||
                Mathf.Abs(rollingInput) > 0.001f)
            {
                return;
            }

            float thresholdRadians = angularStabilizationThreshold * Mathf.Deg2Rad;
            if (controlledBody.angularVelocity.sqrMagnitude <= thresholdRadians * thresholdRadians)
            {
                controlledBody.AddTorque(
                    -controlledBody.angularVelocity * angularStabilizationStrength,
                    ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// Damps only slow drift, at or below the threshold. Faster motion with no input keeps
        /// going.
        /// </summary>
        private void StabilizeLinearVelocity()
        {
            if (!automaticStabilization ||
                controlledBody.linearVelocity.sqrMagnitude > linearStabilizationThreshold * linearStabilizationThreshold)
            {
                return;
            }

            controlledBody.linearVelocity = Vector3.MoveTowards(
                controlledBody.linearVelocity,
                Vector3.zero,
                ZeroGravityDeceleration * Time.fixedDeltaTime);
        }

        /// <summary>
        /// Uses ZeroGravityDeceleration as the rate at which excess speed is removed, so a hard hit
        /// can briefly exceed the maximum.
        /// </summary>
        private void LimitLinearSpeed(float maximumSpeed)
        {
            Vector3 velocity = controlledBody.linearVelocity;
            if (velocity.sqrMagnitude <= maximumSpeed * maximumSpeed)
            {
                return;
            }

            controlledBody.linearVelocity = Vector3.MoveTowards(
                velocity,
                velocity.normalized * maximumSpeed,
                ZeroGravityDeceleration * Time.fixedDeltaTime);
        }

        /// <summary>
        /// The highest speed a mode can legitimately reach, used to clamp externally set momentum.
        /// Example: Swimming with defaults is max(5 × 1.5, 10) = 10. Ladder, SpiderG and ZeroG use
        /// ZeroGravityMaxSpeed.
        /// </summary>
        private float GetMaximumFreeMovementSpeed()
        {
            return MovementMode switch
            {
                TORLERIA_3DMovementMode.Flying => flyingSpeed * flyingBoosterSpeedMultiplier,
                TORLERIA_3DMovementMode.Swimming => Mathf.Max(
                    swimmingSpeed * swimmingSprintMultiplier,
                    swimmingDashSpeed),
                _ => ZeroGravityMaxSpeed
            };
        }

        /// <summary>
        /// Resets the camera look on entering ZeroG, Ladder or SpiderG and on leaving Ladder or
        /// SpiderG. Leaving Ladder also clears its context. Swimming requests are dropped in any
        /// mode other than Swimming, so a stale press cannot fire on a later return.
        /// </summary>
        private void HandleMovementModeChanged(TORLERIA_3DMovementMode previousMode, TORLERIA_3DMovementMode currentMode)
        {
            if (currentMode == TORLERIA_3DMovementMode.ZeroG)
            {
                fpvCameraController?.ResetLookRotation();
            }

            if (currentMode == TORLERIA_3DMovementMode.Ladder)
            {
                // Les valeurs de look sont relatives a l'echelle; repartir du centre evite une sortie inconfortable.
                fpvCameraController?.ResetLookRotation();
            }

            if (currentMode == TORLERIA_3DMovementMode.SpiderG)
            {
                // Elevation des pieds plus visible; axes relatifs a la surface.
                fpvCameraController?.ResetLookRotation();
            }

            if (previousMode == TORLERIA_3DMovementMode.Ladder && currentMode != TORLERIA_3DMovementMode.Ladder)
            {
                fpvCameraController?.ResetLookRotation();
                ClearLadderContext();
            }

            if (previousMode == TORLERIA_3DMovementMode.SpiderG && currentMode != TORLERIA_3DMovementMode.SpiderG)
            {
                fpvCameraController?.ResetLookRotation();
            }

            if (currentMode != TORLERIA_3DMovementMode.Swimming)
            {
                swimmingJumpRequested = false;
                swimmingDashRequested = false;
            }
        }

        /// <summary>
        /// Keeps at most one jetpack action map registered for this controller. When the equipped
        /// input changes, the old map is unregistered first and the new one registered. Thrust is
        /// reset whenever no input remains.
        /// </summary>
        private void SynchronizeJetpackActionMap()
        {
            jetpackModifier ??= new TORLERIA_JetpackModifier(jetpack);
            // Only an equipped jetpack contributes its input; otherwise the target is null.
            TORLERIA_InteractionInput nextInput = jetpackModifier.IsEquipped ? jetpack?.Input : null;
            if (nextInput == registeredJetpackInput)
            {
                return;
            }

            if (playerManager != null)
            {
                playerManager.UnregisterSupplementalActionMap(this);
            }

            registeredJetpackInput = nextInput;
            if (playerManager != null && registeredJetpackInput != null)
            {
                playerManager.RegisterSupplementalActionMap(this, registeredJetpackInput);
            }

            if (registeredJetpackInput == null)
            {
                jetpackModifier.ResetThrust();
            }
        }

        /// <summary>
        /// Requires an equipped and enabled modifier, a configured action and an input reader. The
        /// action must then be found, enabled and pressed.
        /// </summary>
        private bool IsJetpackInputPressed()
        {
            if (jetpackModifier == null ||
                !jetpackModifier.IsEquipped ||
                !jetpackModifier.IsEffectEnabled ||
                jetpack?.Input?.Action == null ||
                inputReader == null)
            {
                return false;
            }

            InputAction action = inputReader.FindAction(jetpack.Input.Action);
            return action != null && action.enabled && action.IsPressed();
        }

        /// <summary>
        /// Thrust is evaluated every step, but the input counts only while airborne, so landing
        /// feeds false into the modifier. Positive thrust raises speed along gravity up, capped at
        /// the StandardG maximum without cutting speed already above it.
        /// </summary>
        private void ApplyJetpackToStandardG()
        {
            if (controlledBody == null || jetpackModifier == null)
            {
                return;
            }

            // Le PlayerManager consomme le bouton avant le FixedUpdate physique. La flamme ne doit
            // rester active qu'en vol, sinon le module pilote directement l'animation.
            bool airborne = !IsGrounded();
            float thrust = jetpackModifier.EvaluateThrust(
                airborne && IsJetpackInputPressed(),
                false,
                Time.fixedDeltaTime);
            if (thrust <= 0f)
            {
                return;
            }

            Vector3 upDirection = GetUpDirection();
            Vector3 velocity = controlledBody.linearVelocity;
            // Adds thrust × step along up. Example: thrust 20 with a 0.02 s step adds 0.4 per step
            // until the cap.
            velocity = AddCappedDirectionalSpeed(
                velocity,
                upDirection,
                thrust * Time.fixedDeltaTime,
                jetpack.StandardGMaximumSpeed);
            controlledBody.linearVelocity = velocity;
            // Also passed to SetMomentum, which in StandardG forwards to the base so its own
            // velocity state matches.
            SetMomentum(velocity);
            savedVelocity = velocity;
        }

        /// <summary>
        /// ZeroG thrust pushes along the body's own up, capped at the ZeroG maximum.
        /// </summary>
        private void ApplyJetpackToZeroG()
        {
            if (controlledBody == null || jetpackModifier == null)
            {
                return;
            }

            float thrust = jetpackModifier.EvaluateThrust(
                IsJetpackInputPressed(),
                false,
                Time.fixedDeltaTime);
            if (thrust <= 0f)
            {
                return;
            }

            Vector3 velocity = AddCappedDirectionalSpeed(
                controlledBody.linearVelocity,
                transform.up,
                thrust * Time.fixedDeltaTime,
                jetpack.ZeroGMaximumSpeed);
            controlledBody.linearVelocity = velocity;
        }

        /// <summary>
        /// Pushes the surface's body, and only when that body exists and is not kinematic. The
        /// force is applied at the player's position along the player's up, so it can spin the
        /// surface too. The player is not pushed directly.
        /// </summary>
        private void ApplyJetpackToSpiderG()
        {
            if (jetpackModifier == null)
            {
                return;
            }

            Rigidbody surfaceBody = CurrentSpiderGSurface != null
                ? CurrentSpiderGSurface.AttachedBody
                : null;
            // When there is no dynamic body, the input is fed as false, so the modifier winds down
            // instead of holding thrust.
            bool attached = surfaceBody != null && !surfaceBody.isKinematic;

            float thrust = jetpackModifier.EvaluateThrust(
                attached && IsJetpackInputPressed(),
                true,
                Time.fixedDeltaTime);
            if (thrust <= 0f || !attached)
            {
                return;
            }

            surfaceBody.AddForceAtPosition(
                transform.up * thrust,
                transform.position,
                ForceMode.Force);
        }

        /// <summary>
        /// Adds speed along one direction without cutting speed already above the cap. Example: 3
        /// m/s up, +2 added, cap 4 gives 4 m/s up; 6 m/s up, +2, cap 4 keeps 6. A cap of zero or
        /// less means no cap.
        /// Components across the direction are kept as they are.
        /// </summary>
        private static Vector3 AddCappedDirectionalSpeed(
            Vector3 velocity,
            Vector3 direction,
            float addedSpeed,
            float maximumSpeed)
        {
            // A near-zero direction falls back to world up instead of normalizing to zero.
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.up;
            float alongDirection = Vector3.Dot(velocity, direction);
            // A cap above the current speed bounds the sum; a current speed above the cap becomes
            // the bound, so nothing is removed. Example: cap 0 with 3 + 2 gives 5, uncapped.
            float cappedSpeed = maximumSpeed > 0f
                ? Mathf.Min(alongDirection + addedSpeed, Mathf.Max(maximumSpeed, alongDirection))
                : alongDirection + addedSpeed;
            // Only the component along the direction changes, by the capped difference.
            return velocity + direction * (cappedSpeed - alongDirection);
        }
    }
}
