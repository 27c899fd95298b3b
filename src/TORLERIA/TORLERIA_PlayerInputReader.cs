/*
 * Reads move, look, jump and crouch from the PlayerInput on this GameObject, looking up actions by
 * configurable name in whichever action map is current. Action handles are cached and re-resolved
 * whenever PlayerInput's current map reference changes; this is checked every Update and at the
 * start of every read, so reads follow map switches. An action missing from the current map reads
 * as zero or false instead of throwing.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace TORLERIA
{
    [RequireComponent(typeof(PlayerInput))]
    public class TORLERIA_PlayerInputReader : MonoBehaviour
    {
        /// <summary>
        /// Each name is looked up only in the current action map; an empty or whitespace name
        /// resolves to no action.
        /// </summary>
        [SerializeField] private string moveActionName = "Move";
        [SerializeField] private string lookActionName = "Look";
        [SerializeField] private string jumpActionName = "Jump";
        [SerializeField] private string crouchActionName = "Crouch";

        private PlayerInput playerInput;
        /// <summary>
        /// Compared by reference to detect a switch of action map.
        /// </summary>
        private InputActionMap cachedActionMap;
        private InputAction moveAction;
        private InputAction lookAction;
        private InputAction jumpAction;
        private InputAction crouchAction;

        public PlayerInput PlayerInput => playerInput;

        private void Awake()
        {
            playerInput = GetComponent<PlayerInput>();
            // Forcing resolves the actions even when the current map and the cache are both null.
            RefreshCachedActions(force: true);
        }

        private void Update()
        {
            // Refreshing every frame keeps the handles current even on frames with no reads.
            RefreshCachedActions();
        }

        public Vector2 ReadMove()
        {
            RefreshCachedActions();
            // A missing action reads as Vector2.zero.
            return moveAction != null ? moveAction.ReadValue<Vector2>() : Vector2.zero;
        }

        public Vector2 ReadLook()
        {
            RefreshCachedActions();
            return lookAction != null ? lookAction.ReadValue<Vector2>() : Vector2.zero;
        }

        public bool IsJumpPressed()
        {
            RefreshCachedActions();
            return jumpAction != null && jumpAction.IsPressed();
        }

        public bool WasJumpPressedThisFrame()
        {
            RefreshCachedActions();
            return jumpAction != null && jumpAction.WasPressedThisFrame();
        }

        public bool WasJumpReleasedThisFrame()
        {
            RefreshCachedActions();
            return jumpAction != null && jumpAction.WasReleasedThisFrame();
        }

        public bool IsCrouchPressed()
        {
            RefreshCachedActions();
            return crouchAction != null && crouchAction.IsPressed();
        }

        public bool HasAction(string actionName)
        {
            RefreshCachedActions();
            return FindAction(actionName) != null;
        }

        public InputAction FindAction(string actionName)
        {
            RefreshCachedActions();

            // Only null or empty names are rejected here; any other string goes to FindAction,
            // which returns null when nothing matches.
            if (cachedActionMap == null || string.IsNullOrEmpty(actionName))
            {
                return null;
            }

            return cachedActionMap.FindAction(actionName, throwIfNotFound: false);
        }

        public InputAction FindAction(InputActionReference actionReference)
        {
            if (actionReference?.action == null)
            {
                return null;
            }

            if (playerInput == null)
            {
                playerInput = GetComponent<PlayerInput>();
            }

            // The match is by action id across the whole actions asset, not only the current map,
            // and the result is null if PlayerInput or its actions are missing.
            return playerInput?.actions?.FindAction(actionReference.action.id);
        }

        private void RefreshCachedActions(bool force = false)
        {
            if (playerInput == null)
            {
                playerInput = GetComponent<PlayerInput>();
            }

            InputActionMap currentActionMap = playerInput != null ? playerInput.currentActionMap : null;
            // Skips re-resolution unless the current map reference has changed or force is set.
            if (!force && currentActionMap == cachedActionMap)
            {
                return;
            }

            cachedActionMap = currentActionMap;
            moveAction = ResolveAction(moveActionName);
            lookAction = ResolveAction(lookActionName);
            jumpAction = ResolveAction(jumpActionName);
            crouchAction = ResolveAction(crouchActionName);
        }

        private InputAction ResolveAction(string actionName)
        {
            if (cachedActionMap == null || string.IsNullOrWhiteSpace(actionName))
            {
                return null;
            }

            return cachedActionMap.FindAction(actionName, throwIfNotFound: false);
        }
    }
}
