/*
 * Base class for a 2D player controller. On Awake it caches its required components, turns off
 * Rigidbody2D gravity and rotation, and then calls Setup as the hook for subclass initialisation.
 */
using UnityEngine;

namespace TORLERIA
{
    [RequireComponent(typeof(Rigidbody2D))]
    [RequireComponent(typeof(Collider2D))]
    [RequireComponent(typeof(TORLERIA_PlayerInputReader))]
    public abstract class TORLERIA_2DControllerBase : MonoBehaviour
    {
        public delegate void Vector2Event(Vector2 velocity);

        public Vector2Event OnJump;
        public Vector2Event OnLand;

        protected Transform tr;
        protected Rigidbody2D rig;
        protected Collider2D col;
        protected TORLERIA_PlayerInputReader inputReader;
        protected TORLERIA_AvatarManager playerManager;

        public abstract Vector2 GetVelocity2D();
        public abstract Vector2 GetMovementVelocity2D();
        public abstract bool IsGrounded();

        /// <summary>
        /// True when no TORLERIA_AvatarManager is attached, so a standalone controller counts as
        /// local; otherwise it follows the manager's flag.
        /// </summary>
        protected bool CanProcessLocalControl => playerManager == null || playerManager.IsLocallyControlled;

        protected virtual void Awake()
        {
            tr = transform;
            rig = GetComponent<Rigidbody2D>();
            col = GetComponent<Collider2D>();
            inputReader = GetComponent<TORLERIA_PlayerInputReader>();
            playerManager = GetComponent<TORLERIA_AvatarManager>();

            rig.gravityScale = 0.0f;
            rig.freezeRotation = true;

            // Setup runs last, so overrides can rely on every cached reference.
            Setup();
        }

        protected virtual void Setup()
        {
        }

        public virtual Vector2 GetFacingDirection2D()
        {
            // Uses world right when tr is unset, such as before Awake.
            return tr != null ? (Vector2)tr.right : Vector2.right;
        }
    }
}
