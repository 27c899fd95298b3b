/*
 * Drives a rigidbody avatar each physics step, either through a grounded state machine (grounded,
 * sliding, falling, rising, jumping) built on accumulated momentum, or through a simpler
 * smoothed-velocity path used by all other movement modes. Update only latches jump key edges.
 * FixedUpdate reads those latched edges, asks the mover for ground contact, updates state and
 * momentum, and hands the final velocity to the mover. It then clears the edges. Nothing runs
 * unless the avatar is locally controlled. SetMovementMode switches paths and hands velocity
 * between the grounded momentum and the free-floating velocity.
 */
using UnityEngine;

namespace TORLERIA
{
	[RequireComponent(typeof(TORLERIA_CeilingDetector))]
	public class TORLERIA_3DWalkerController : TORLERIA_ControllerBase
	{
		/// <summary>
		/// Used only while movementMode is StandardG; Grounded and Sliding both count as on the
		/// ground for IsGrounded.
		/// </summary>
		protected enum ControllerState
		{
			Grounded,
			Sliding,
			Falling,
			Rising,
			Jumping
		}

		[Header("Movement")]
		public float movementSpeed = 7f;
		public float airControlRate = 2f;
		public float jumpSpeed = 10f;
		public float jumpDuration = 0.2f;
		public float airFriction = 0.5f;
		public float groundFriction = 100f;
		public float gravity = 30f;
		[Tooltip("How fast the character will slide down steep slopes.")]
		public float slideGravity = 5f;
		/// <summary>
		/// Angle in degrees between ground normal and up direction above which ground counts as too
		/// steep; with 80, an 85 degree surface makes the character slide.
		/// </summary>
		public float slopeLimit = 80f;

		[Header("Movement Mode")]
		[SerializeField] private TORLERIA_3DMovementMode movementMode = TORLERIA_3DMovementMode.StandardG;
		/// <summary>
		/// When true, the momentum field holds local-space values, so every method that touches it
		/// converts to world space first and back at the end.
		/// </summary>
		public bool useLocalMomentum = false;
		[Tooltip("Optional transform used to orient movement. If null, this object's transform is used.")]
		public Transform movementReference;

		[Header("ZeroG Translation")]
		[SerializeField, Min(0f)] private float zeroGravityMaxSpeed = 7f;
		[SerializeField, Min(0f)] private float zeroGravityAcceleration = 12f;
		[SerializeField, Min(0f)] private float zeroGravityDeceleration = 4f;

		[Header("Cursor")]
		[SerializeField] private bool lockAndHideCursor = false;

		protected TORLERIA_CeilingDetector ceilingDetector;
		protected TORLERIA_GravityController gravityController;

		/// <summary>
		/// StandardG momentum only; the other modes move with zeroGravityVelocity instead.
		/// </summary>
		protected Vector3 momentum = Vector3.zero;
		protected Vector3 savedVelocity = Vector3.zero;
		/// <summary>
		/// Input-derived velocity of the last physics step; OnGroundContactLost reads it to carry
		/// walking speed into the air.
		/// </summary>
		protected Vector3 savedMovementVelocity = Vector3.zero;
		protected Vector3 zeroGravityVelocity = Vector3.zero;
		protected ControllerState currentControllerState = ControllerState.Falling;
		/// <summary>
		/// Jump flags are written per frame by Update and consumed per physics step; the lock stays
		/// set from a jump until the key is released, so holding the key never repeats jumps.
		/// </summary>
		protected bool jumpInputIsLocked = false;
		protected bool jumpKeyWasPressed = false;
		protected bool jumpKeyWasLetGo = false;
		protected bool jumpKeyIsPressed = false;

		/// <summary>
		/// Measured with Time.time and compared against jumpDuration in the Jumping state.
		/// </summary>
		private float currentJumpStartTime = 0f;

		public TORLERIA_3DMovementMode MovementMode => movementMode;
		public float ZeroGravityMaxSpeed => zeroGravityMaxSpeed;
		protected float ZeroGravityAcceleration => zeroGravityAcceleration;
		protected float ZeroGravityDeceleration => zeroGravityDeceleration;

		/// <summary>
		/// Arguments are the previous mode, then the new mode.
		/// </summary>
		public event System.Action<TORLERIA_3DMovementMode, TORLERIA_3DMovementMode> MovementModeChanged;

		/// <summary>
		/// Runs from the base Awake, after tr, mover, inputReader and playerManager are assigned.
		/// </summary>
		protected override void Setup()
		{
			ceilingDetector = GetComponent<TORLERIA_CeilingDetector>();
			gravityController = GetComponent<TORLERIA_GravityController>();
			ConfigureRigidbody();
			ApplyCursorMode();
		}

		protected virtual void OnEnable()
		{
			// Unity calls Awake before OnEnable, so playerManager is already resolved here.
			if (playerManager != null)
			{
				playerManager.LocalControlChanged += HandleLocalControlChanged;
			}

			ApplyCursorMode();
		}

		protected virtual void OnDisable()
		{
			if (playerManager != null)
			{
				playerManager.LocalControlChanged -= HandleLocalControlChanged;
			}
		}

		/// <summary>
		/// Latching press and release edges every frame lets a press shorter than one physics step
		/// still register in the next FixedUpdate.
		/// </summary>
		protected virtual void Update()
		{
			if (!CanProcessLocalControl)
			{
				return;
			}

			if (movementMode != TORLERIA_3DMovementMode.StandardG)
			{
				return;
			}

			// Clearing every flag while jumping is blocked keeps a stale press from firing a jump
			// once it is allowed again.
			if (!CanUseMovementAction(TORLERIA_MovementAction.Jump))
			{
				ResetJumpInput();
				return;
			}

			HandleJumpKeyInput();
		}

		protected virtual void FixedUpdate()
		{
			if (!CanProcessLocalControl)
			{
				return;
			}

			ControllerUpdate();
		}

		protected void HandleJumpKeyInput()
		{
			bool keyIsPressed = IsJumpKeyPressed();

			// A rising edge; it stays latched until ControllerUpdate clears it.
			if (!jumpKeyIsPressed && keyIsPressed)
			{
				jumpKeyWasPressed = true;
			}

			// A release edge also unlocks jumping for the next press.
			if (jumpKeyIsPressed && !keyIsPressed)
			{
				jumpKeyWasLetGo = true;
				jumpInputIsLocked = false;
			}

			jumpKeyIsPressed = keyIsPressed;
		}

		protected virtual void ControllerUpdate()
		{
			if (movementMode == TORLERIA_3DMovementMode.ZeroG)
			{
				ZeroGravityControllerUpdate();
				return;
			}

			if (movementMode == TORLERIA_3DMovementMode.Flying)
			{
				FlyingControllerUpdate();
				return;
			}

			if (movementMode == TORLERIA_3DMovementMode.Swimming)
			{
				SwimmingControllerUpdate();
				return;
			}

			if (movementMode == TORLERIA_3DMovementMode.SpiderG)
			{
				SpiderGControllerUpdate();
				return;
			}

			if (movementMode == TORLERIA_3DMovementMode.Ladder)
			{
				LadderControllerUpdate();
				return;
			}

			// Orientation is updated on both sides of the ground probe, so the state logic below
			// sees the up direction together with this step's ground result.
			gravityController?.UpdateGravityOrientation(mover);
			mover.CheckForGround();
			gravityController?.UpdateGravityOrientation(mover);
			// A successful entry skips the rest of this grounded step.
			if (TryEnterSpiderGFromGround())
			{
				return;
			}

			// Order matters: the state is decided first, so HandleMomentum applies that state's
			// rules, and HandleJumping can then switch a grounded character to Jumping.
			currentControllerState = DetermineControllerState();

			HandleMomentum();
			HandleJumping();

			Vector3 calculatedVelocity = Vector3.zero;

			// Direct input velocity is applied only on solid ground; in the air or while sliding,
			// input acts through momentum.
			if (currentControllerState == ControllerState.Grounded)
			{
				calculatedVelocity = CalculateMovementVelocity();
			}

			Vector3 worldMomentum = momentum;

			if (useLocalMomentum)
			{
				// The Vector3 widens to a Vector4 with w of 0, so translation is ignored while
				// rotation and scale apply.
				worldMomentum = tr.localToWorldMatrix * worldMomentum;
			}

			calculatedVelocity += worldMomentum;

			// The sensor range is extended when grounded or sliding.
			mover.SetExtendSensorRange(IsGrounded());
			mover.SetVelocity(calculatedVelocity);

			savedVelocity = calculatedVelocity;
			// Recomputed from input whatever the state, so a ground-loss transition on the next
			// step can convert it into momentum.
			savedMovementVelocity = CalculateMovementVelocity();

			jumpKeyWasLetGo = false;
			jumpKeyWasPressed = false;
			ceilingDetector?.ResetFlags();
		}

		/// <summary>
		/// Only applies when this instance also implements IVE3_SpiderGController and is not
		/// already on a surface; the ground collider must carry a surface with the AuContact entry
		/// profile whose rule accepts the contact normal. The spider controller then makes the
		/// final decision.
		/// </summary>
		private bool TryEnterSpiderGFromGround()
		{
			if (!mover.IsGrounded() || this is not IVE3_SpiderGController spiderController)
			{
				return false;
			}

			Collider groundCollider = mover.GetGroundCollider();
			TORLERIA_SpiderGSurface surface = groundCollider != null ? groundCollider.GetComponent<TORLERIA_SpiderGSurface>() : null;
			if (surface == null ||
				surface.EntryProfile != TORLERIA_SpiderGEntryProfile.AuContact ||
				spiderController.CurrentSpiderGSurface != null)
			{
				return false;
			}

			Vector3 contactNormal = mover.GetGroundNormal();
			return surface.IsNormalAllowed(contactNormal) &&
				spiderController.TryEnterSpiderGFromContact(surface, mover.GetGroundPoint(), contactNormal);
		}

		/// <summary>
		/// Jump pushes along up and crouch along down, and holding both cancels out; with all
		/// inputs held the raw length is about 1.73, and ClampMagnitude brings it to 1.
		/// </summary>
		protected virtual Vector3 CalculateZeroGravityMovementDirection()
		{
			if (inputReader == null)
			{
				return Vector3.zero;
			}

			Vector2 moveInput = inputReader.ReadMove();
			Transform referenceTransform = GetZeroGravityMovementReference();
			Vector3 up = tr.up;
			// Uses tr.up directly rather than the gravity controller's up direction.
			Vector3 right = Vector3.ProjectOnPlane(referenceTransform.right, up).normalized;
			Vector3 forward = Vector3.ProjectOnPlane(referenceTransform.forward, up).normalized;
			float verticalInput = (inputReader.IsJumpPressed() ? 1f : 0f) -
				(inputReader.IsCrouchPressed() ? 1f : 0f);
			Vector3 direction = right * moveInput.x +
				forward * moveInput.y +
				up * verticalInput;
			return Vector3.ClampMagnitude(direction, 1f);
		}

		protected virtual Transform GetZeroGravityMovementReference()
		{
			return tr;
		}

		/// <summary>
		/// Reference axes are flattened onto the plane perpendicular to the current up direction,
		/// so looking up or down does not slow horizontal movement.
		/// </summary>
		protected virtual Vector3 CalculateMovementDirection()
		{
			if (inputReader == null || !CanUseMovementAction(TORLERIA_MovementAction.Move))
			{
				return Vector3.zero;
			}

			Vector2 moveInput = inputReader.ReadMove();

			Vector3 direction = Vector3.zero;

			Transform referenceTransform = movementReference != null ? movementReference : tr;
			Vector3 upDirection = GetUpDirection();

			direction += Vector3.ProjectOnPlane(referenceTransform.right, upDirection).normalized * moveInput.x;
			direction += Vector3.ProjectOnPlane(referenceTransform.forward, upDirection).normalized * moveInput.y;

			// Diagonal input (1, 1) gives length about 1.414 and is normalized to about 0.707 per
			// axis, while partial stick input below length 1 is kept as is.
			if (direction.magnitude > 1f)
			{
				direction.Normalize();
			}

			return direction;
		}

		protected virtual Vector3 CalculateMovementVelocity()
		{
			return CalculateMovementDirection() * GetCurrentMovementSpeed();
		}

		protected virtual float GetCurrentMovementSpeed()
		{
			return movementSpeed;
		}

		protected virtual bool IsJumpKeyPressed()
		{
			return inputReader != null && inputReader.IsJumpPressed();
		}

		/// <summary>
		/// Hook for derived controllers to block Move or Jump; here every action is allowed.
		/// </summary>
		protected virtual bool CanUseMovementAction(TORLERIA_MovementAction action)
		{
			return true;
		}

		private void ResetJumpInput()
		{
			jumpInputIsLocked = false;
			jumpKeyWasPressed = false;
			jumpKeyWasLetGo = false;
			jumpKeyIsPressed = false;
		}

		/// <summary>
		/// Free-floating movement: velocity moves toward the input target at a constant rate per
		/// step. With acceleration 12 and a 0.02 s step it gains 0.24 per step and reaches 7 in
		/// about 29 steps. With no input it loses 0.08 per step and takes 1.75 s to stop from 7.
		/// </summary>
		protected virtual void ZeroGravityControllerUpdate()
		{
			mover.ClearGroundState();

			Vector3 direction = CalculateZeroGravityMovementDirection();
			Vector3 targetVelocity = direction * zeroGravityMaxSpeed;
			// Any non-negligible input uses the acceleration rate, even when the target is slower
			// than the current velocity.
			float rate = direction.sqrMagnitude > 0.0001f ?
				zeroGravityAcceleration :
				zeroGravityDeceleration;
			zeroGravityVelocity = Vector3.MoveTowards(
				zeroGravityVelocity,
				targetVelocity,
				rate * Time.fixedDeltaTime);

			mover.SetExtendSensorRange(false);
			mover.SetVelocity(zeroGravityVelocity);

			savedVelocity = zeroGravityVelocity;
			savedMovementVelocity = targetVelocity;

			// Jump flags are cleared every step, so a press made while floating does not carry
			// into grounded mode.
			jumpKeyWasLetGo = false;
			jumpKeyWasPressed = false;
			jumpKeyIsPressed = false;
			jumpInputIsLocked = false;
			ceilingDetector?.ResetFlags();
		}

		protected virtual void FlyingControllerUpdate()
		{
			// Flying, Swimming, SpiderG and Ladder all reuse the free-floating update unless a
			// derived controller overrides them.
			ZeroGravityControllerUpdate();
		}

		protected virtual void SwimmingControllerUpdate()
		{
			ZeroGravityControllerUpdate();
		}

		protected virtual void SpiderGControllerUpdate()
		{
			ZeroGravityControllerUpdate();
		}

		protected virtual void LadderControllerUpdate()
		{
			ZeroGravityControllerUpdate();
		}

		protected ControllerState DetermineControllerState()
		{
			Vector3 upDirection = GetUpDirection();
			// True only when vertical momentum exceeds 0.001 in length and points along up;
			// downward motion never counts here.
			bool isRising = IsRisingOrFalling() && TORLERIA_VectorMath.GetDotProduct(GetMomentum(), upDirection) > 0f;
			bool isSliding = mover.IsGrounded() && IsGroundTooSteep();

			// Checks run in priority order: upward motion, then loss of ground, then steepness.
			// Leaving Grounded for any other state converts walking velocity into momentum first.
			if (currentControllerState == ControllerState.Grounded)
			{
				if (isRising)
				{
					OnGroundContactLost();
					return ControllerState.Rising;
				}
				else if (!mover.IsGrounded())
				{
					OnGroundContactLost();
					return ControllerState.Falling;
				}
				else if (isSliding)
				{
					OnGroundContactLost();
					return ControllerState.Sliding;
				}
				return ControllerState.Grounded;
			}
			else if (currentControllerState == ControllerState.Falling)
			{
				if (isRising)
				{
					return ControllerState.Rising;
				}
				else if (mover.IsGrounded() && !isSliding)
				{
					OnGroundContactRegained();
					return ControllerState.Grounded;
				}
				else if (isSliding)
				{
					return ControllerState.Sliding;
				}
				return ControllerState.Falling;
			}
			else if (currentControllerState == ControllerState.Sliding)
			{
				if (isRising)
				{
					OnGroundContactLost();
					return ControllerState.Rising;
				}
				else if (!mover.IsGrounded())
				{
					OnGroundContactLost();
					return ControllerState.Falling;
				}
				else if (mover.IsGrounded() && !isSliding)
				{
					OnGroundContactRegained();
					return ControllerState.Grounded;
				}

				return ControllerState.Sliding;
			}

			// Rising resolves to a ground state only once upward motion has stopped; until then
			// only a ceiling hit ends it.
			if (currentControllerState == ControllerState.Rising)
			{
				if (!isRising)
				{
					if (mover.IsGrounded() && !isSliding)
					{
						OnGroundContactRegained();
						return ControllerState.Grounded;
					}
					else if (isSliding)
					{
						return ControllerState.Sliding;
					}
					else if (!mover.IsGrounded())
					{
						return ControllerState.Falling;
					}
				}

				if (ceilingDetector != null && ceilingDetector.HitCeiling())
				{
					OnCeilingContact();
					return ControllerState.Falling;
				}

				return ControllerState.Rising;
			}
			else if (currentControllerState == ControllerState.Jumping)
			{
				// With jumpDuration 0.2 and a 0.02 s step, a held jump keeps its fixed upward
				// speed for about 10 steps; releasing the key ends it early.
				if (Time.time - currentJumpStartTime > jumpDuration)
				{
					return ControllerState.Rising;
				}
				else if (jumpKeyWasLetGo)
				{
					return ControllerState.Rising;
				}
				else if (ceilingDetector != null && ceilingDetector.HitCeiling())
				{
					OnCeilingContact();
					return ControllerState.Falling;
				}

				return ControllerState.Jumping;
			}
			// Any unmatched state falls back to Falling.
			return ControllerState.Falling;
		}

		protected void HandleJumping()
		{
			if (currentControllerState != ControllerState.Grounded)
			{
				return;
			}

			// A held key retriggers only after a release has cleared the lock, so holding through
			// a landing does not bounce.
			if (jumpKeyIsPressed || jumpKeyWasPressed)
			{
				if (!jumpInputIsLocked)
				{
					OnGroundContactLost();
					OnJumpStart();
					currentControllerState = ControllerState.Jumping;
				}
			}
		}

		/// <summary>
		/// Splits momentum into vertical and horizontal parts along the current up direction,
		/// changes each according to the current state, and recombines them.
		/// </summary>
		protected void HandleMomentum()
		{
			if (useLocalMomentum)
			{
				momentum = tr.localToWorldMatrix * momentum;
			}

			Vector3 verticalMomentum = Vector3.zero;
			Vector3 horizontalMomentum = Vector3.zero;

			if (momentum != Vector3.zero)
			{
				verticalMomentum = TORLERIA_VectorMath.ExtractDotVector(momentum, GetUpDirection());

				horizontalMomentum = momentum - verticalMomentum;
			}

			Vector3 upDirection = GetUpDirection();
			// Gravity 30 with a 0.02 s step removes 0.6 units of upward speed per step.
			verticalMomentum -= upDirection * gravity * Time.deltaTime;

			// On solid ground, downward momentum is dropped so gravity does not build up while
			// standing.
			if (currentControllerState == ControllerState.Grounded && TORLERIA_VectorMath.GetDotProduct(verticalMomentum, upDirection) < 0f)
			{
				verticalMomentum = Vector3.zero;
			}

			if (!IsGrounded())
			{
				Vector3 movementVelocity = CalculateMovementVelocity();
				float currentMovementSpeed = GetCurrentMovementSpeed();

				// Above movement speed, input can only steer or brake: its component along the
				// current motion is removed and the rest is applied at a quarter of the air
				// control rate. Below that speed, input adds freely but the result is capped at
				// movement speed.
				if (horizontalMomentum.magnitude > currentMovementSpeed)
				{
					if (TORLERIA_VectorMath.GetDotProduct(movementVelocity, horizontalMomentum.normalized) > 0f)
					{
						movementVelocity = TORLERIA_VectorMath.RemoveDotVector(movementVelocity, horizontalMomentum.normalized);
					}

					horizontalMomentum += movementVelocity * Time.deltaTime * (airControlRate * 0.25f);
				}
				else
				{
					horizontalMomentum += movementVelocity * Time.deltaTime * airControlRate;

					horizontalMomentum = Vector3.ClampMagnitude(horizontalMomentum, currentMovementSpeed);
				}
			}

			// While sliding, input along the downhill direction is removed, so the player can only
			// steer sideways.
			if (currentControllerState == ControllerState.Sliding)
			{
				Vector3 normal = mover.GetGroundNormal();
				Vector3 slideDirection = Vector3.ProjectOnPlane(normal, upDirection).normalized;

				Vector3 slideInput = CalculateMovementVelocity();
				slideInput = TORLERIA_VectorMath.RemoveDotVector(slideInput, slideDirection);

				horizontalMomentum += slideInput * Time.fixedDeltaTime;
			}

			// Friction pulls horizontal momentum toward zero at a rate set by ground or air
			// friction.
			horizontalMomentum = currentControllerState == ControllerState.Grounded ?
				TORLERIA_VectorMath.IncrementVectorTowardTargetVector(horizontalMomentum, groundFriction, Time.deltaTime, Vector3.zero) :
				TORLERIA_VectorMath.IncrementVectorTowardTargetVector(horizontalMomentum, airFriction, Time.deltaTime, Vector3.zero);

			momentum = horizontalMomentum + verticalMomentum;

			if (currentControllerState == ControllerState.Sliding)
			{
				// Momentum is kept along the slope surface, and any upward part is stripped so a
				// slide cannot carry the character uphill.
				momentum = Vector3.ProjectOnPlane(momentum, mover.GetGroundNormal());

				if (TORLERIA_VectorMath.GetDotProduct(momentum, upDirection) > 0f)
				{
					momentum = TORLERIA_VectorMath.RemoveDotVector(momentum, upDirection);
				}

				Vector3 downSlopeDirection = Vector3.ProjectOnPlane(-upDirection, mover.GetGroundNormal()).normalized;
				momentum += downSlopeDirection * slideGravity * Time.deltaTime;
			}

			// During Jumping, the vertical part is replaced by a constant jumpSpeed each step, so
			// gravity has no effect until the state becomes Rising.
			if (currentControllerState == ControllerState.Jumping)
			{
				momentum = TORLERIA_VectorMath.RemoveDotVector(momentum, upDirection);
				momentum += upDirection * jumpSpeed;
			}

			if (useLocalMomentum)
			{
				momentum = tr.worldToLocalMatrix * momentum;
			}
		}

		protected void OnJumpStart()
		{
			if (useLocalMomentum)
			{
				momentum = tr.localToWorldMatrix * momentum;
			}

			// Adds to existing momentum, so upward momentum already present stacks with jumpSpeed
			// on the first step.
			momentum += GetUpDirection() * jumpSpeed;

			currentJumpStartTime = Time.time;

			jumpInputIsLocked = true;
			// OnJump receives world-space momentum because the conversion back to local space
			// happens afterward.
			OnJump?.Invoke(momentum);

			if (useLocalMomentum)
			{
				momentum = tr.worldToLocalMatrix * momentum;
			}
		}

		/// <summary>
		/// Carries the last walking velocity into momentum without counting it twice. With forward
		/// velocity 7 and forward momentum 3, the projection is 3, so 4 is added and forward
		/// momentum becomes 7. With momentum 8 forward, nothing is added. Momentum pointing against
		/// the velocity gets the full velocity added.
		/// </summary>
		protected void OnGroundContactLost()
		{
			if (useLocalMomentum)
			{
				momentum = tr.localToWorldMatrix * momentum;
			}

			Vector3 velocity = GetMovementVelocity();

			if (velocity.sqrMagnitude >= 0f && momentum.sqrMagnitude > 0f)
			{
				Vector3 projectedMomentum = Vector3.Project(momentum, velocity.normalized);

				float dot = TORLERIA_VectorMath.GetDotProduct(projectedMomentum.normalized, velocity.normalized);

				if (projectedMomentum.sqrMagnitude >= velocity.sqrMagnitude && dot > 0f)
				{
					velocity = Vector3.zero;
				}
				else if (dot > 0f)
				{
					velocity -= projectedMomentum;
				}
			}

			momentum += velocity;

			if (useLocalMomentum)
			{
				momentum = tr.worldToLocalMatrix * momentum;
			}
		}

		/// <summary>
		/// Called before HandleMomentum zeroes grounded vertical momentum, so OnLand receives the
		/// impact velocity in world space.
		/// </summary>
		protected void OnGroundContactRegained()
		{
			if (OnLand != null)
			{
				Vector3 collisionVelocity = momentum;

				if (useLocalMomentum)
				{
					collisionVelocity = tr.localToWorldMatrix * collisionVelocity;
				}

				OnLand(collisionVelocity);
			}
		}

		protected void OnCeilingContact()
		{
			if (useLocalMomentum)
			{
				momentum = tr.localToWorldMatrix * momentum;
			}

			// The whole component along up is removed, so upward speed is cancelled and the
			// character starts falling from zero vertical speed.
			momentum = TORLERIA_VectorMath.RemoveDotVector(momentum, GetUpDirection());

			if (useLocalMomentum)
			{
				momentum = tr.worldToLocalMatrix * momentum;
			}
		}

		private bool IsRisingOrFalling()
		{
			Vector3 velocity = TORLERIA_VectorMath.ExtractDotVector(GetMomentum(), GetUpDirection());

			return velocity.magnitude > 0.001f;
		}

		private bool IsGroundTooSteep()
		{
			if (!mover.IsGrounded())
			{
				return true;
			}

			// Vector3.Angle returns 0 to 180 degrees, so ground facing against up always counts as
			// too steep.
			return (Vector3.Angle(mover.GetGroundNormal(), GetUpDirection()) > slopeLimit);
		}

		public override Vector3 GetVelocity()
		{
			return savedVelocity;
		}

		public override Vector3 GetMovementVelocity()
		{
			return savedMovementVelocity;
		}

		public Vector3 GetMomentum()
		{
			// Outside grounded mode, the free-floating velocity is reported as momentum.
			if (movementMode != TORLERIA_3DMovementMode.StandardG)
			{
				return zeroGravityVelocity;
			}

			Vector3 worldMomentum = momentum;

			if (useLocalMomentum)
			{
				worldMomentum = tr.localToWorldMatrix * worldMomentum;
			}

			return worldMomentum;
		}

		/// <summary>
		/// Always false outside grounded mode.
		/// </summary>
		public override bool IsGrounded()
		{
			if (movementMode != TORLERIA_3DMovementMode.StandardG)
			{
				return false;
			}

			return (currentControllerState == ControllerState.Grounded || currentControllerState == ControllerState.Sliding);
		}

		public bool IsSliding()
		{
			return movementMode == TORLERIA_3DMovementMode.StandardG && currentControllerState == ControllerState.Sliding;
		}

		public virtual void AddMomentum(Vector3 addedMomentum)
		{
			// Outside grounded mode, the added momentum is capped at zeroGravityMaxSpeed.
			if (movementMode != TORLERIA_3DMovementMode.StandardG)
			{
				zeroGravityVelocity = Vector3.ClampMagnitude(
					zeroGravityVelocity + addedMomentum,
					zeroGravityMaxSpeed);
				return;
			}

			if (useLocalMomentum)
			{
				momentum = tr.localToWorldMatrix * momentum;
			}

			momentum += addedMomentum;

			if (useLocalMomentum)
			{
				momentum = tr.worldToLocalMatrix * momentum;
			}
		}

		public virtual void SetMomentum(Vector3 newMomentum)
		{
			if (movementMode != TORLERIA_3DMovementMode.StandardG)
			{
				zeroGravityVelocity = Vector3.ClampMagnitude(newMomentum, zeroGravityMaxSpeed);
				return;
			}

			// Input is world space and is stored in local space when useLocalMomentum is set.
			momentum = useLocalMomentum ? tr.worldToLocalMatrix * newMomentum : newMomentum;
		}

		public void SetMovementMode(TORLERIA_3DMovementMode newMode)
		{
			if (movementMode == newMode)
			{
				return;
			}

			// A prefab asset has no valid scene, so mode changes are refused there.
			if (!gameObject.scene.IsValid())
			{
				Debug.LogError("TORLERIA_3DWalkerController : impossible de changer le mode sur un prefab asset. Configure ce changement comme une action de regle sur l'avatar declencheur.", this);
				return;
			}

			if (mover == null)
			{
				Debug.LogError("TORLERIA_3DWalkerController : aucun TORLERIA_Mover initialise sur l'avatar.", this);
				return;
			}

			TORLERIA_3DMovementMode previousMode = movementMode;

			// Entering a free mode carries the last velocity, capped at zeroGravityMaxSpeed, so
			// motion continues without a jolt.
			if (newMode != TORLERIA_3DMovementMode.StandardG)
			{
				zeroGravityVelocity = Vector3.ClampMagnitude(GetVelocity(), zeroGravityMaxSpeed);
				momentum = Vector3.zero;
				mover.ClearGroundState();
			}
			else
			{
				// Returning to grounded mode starts from rest in Falling, so the next ground
				// contact goes through the landing path and fires OnLand.
				zeroGravityVelocity = Vector3.zero;
				momentum = Vector3.zero;
				savedVelocity = Vector3.zero;
				savedMovementVelocity = Vector3.zero;
				currentControllerState = ControllerState.Falling;
				mover.ClearGroundState();
				mover.SetVelocity(Vector3.zero);
				mover.SetExtendSensorRange(true);
			}

			movementMode = newMode;
			ConfigureRigidbody();
			// Listeners are notified only after the new mode is stored and the rigidbody is
			// configured.
			MovementModeChanged?.Invoke(previousMode, movementMode);
		}

		public void SetMovementSpeed(float newMovementSpeed)
		{
			// Negative speeds are clamped to 0.
			movementSpeed = Mathf.Max(0f, newMovementSpeed);
		}

		public void SetZeroGravityEnabled(bool enabled)
		{
			SetMovementMode(enabled ?
				TORLERIA_3DMovementMode.ZeroG :
				TORLERIA_3DMovementMode.StandardG);
		}

		protected Vector3 GetUpDirection()
		{
			// The gravity controller's up direction takes priority; otherwise the transform's up
			// is used.
			return gravityController != null ? gravityController.UpDirection : tr.up;
		}

		protected virtual void ConfigureRigidbody()
		{
			Rigidbody body = GetComponent<Rigidbody>();

			if (body == null)
			{
				return;
			}

			// The mover's velocity supplies gravity, so the rigidbody's own gravity is turned off
			// and the body stays dynamic.
			body.useGravity = false;
			body.isKinematic = false;
		}

		private void ApplyCursorMode()
		{
			if (!CanProcessLocalControl)
			{
				return;
			}

			// Applied only for the local player, so a remote avatar never changes the cursor.
			Cursor.visible = !lockAndHideCursor;
			Cursor.lockState = lockAndHideCursor ? CursorLockMode.Locked : CursorLockMode.None;
		}

		private void HandleLocalControlChanged(bool locallyControlled)
		{
			// Losing local control leaves the cursor as it is.
			if (locallyControlled)
			{
				ApplyCursorMode();
			}
		}
	}
}
