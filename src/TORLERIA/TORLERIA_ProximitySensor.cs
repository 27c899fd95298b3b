/*
 * This trigger-collider sensor sits on an interactive object. When a locally controlled avatar's
 * 3D or 2D collider enters, it becomes that avatar's proximity element and the SApproche rule
 * runs. On exit the SEloigne rule runs, and the proximity element is cleared only if it still
 * points at this object. Entry is ignored outside active gameplay, while exit still clears the
 * proximity element outside gameplay and only skips the rule.
 */
using UnityEngine;

namespace TORLERIA
{
    public class TORLERIA_ProximitySensor : MonoBehaviour
    {
        /// <summary>
        /// Both are read from this GameObject in Awake; the executor is fetched again lazily if it
        /// is missing.
        /// </summary>
        private TORLERIA_InteractiveState interactiveState;
        private TORLERIA_RuleExecutor ruleExecutor;

        private void Awake()
        {
            interactiveState = GetComponent<TORLERIA_InteractiveState>();
            ruleExecutor = GetComponent<TORLERIA_RuleExecutor>();
        }

        private void OnTriggerEnter(Collider other)
        {
            HandleEnter(other != null ? other.transform : null);
        }

        private void OnTriggerExit(Collider other)
        {
            HandleExit(other != null ? other.transform : null);
        }

        private void OnTriggerEnter2D(Collider2D collision)
        {
            HandleEnter(collision != null ? collision.transform : null);
        }

        private void OnTriggerExit2D(Collider2D collision)
        {
            HandleExit(collision != null ? collision.transform : null);
        }

        private void HandleEnter(Transform collisionTransform)
        {
            if (!TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                return;
            }

            // The registry maps the entering collider's transform to an avatar; a null transform
            // is passed through as is.
            TORLERIA_AvatarManager avatar = TORLERIA_AvatarRegistry.FindForTransform(collisionTransform);
            if (avatar == null || !avatar.IsLocallyControlled)
            {
                return;
            }

            avatar.SetProximityInteractiveElement(interactiveState);
            TryExecuteApproachRule(avatar);
        }

        private void HandleExit(Transform collisionTransform)
        {
            TORLERIA_AvatarManager avatar = TORLERIA_AvatarRegistry.FindForTransform(collisionTransform);
            if (avatar == null || !avatar.IsLocallyControlled)
            {
                return;
            }

            if (TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                TryExecuteLeaveRule(avatar);
            }
            // Without this check, leaving this zone after entering an overlapping one would wipe
            // the other object's proximity element.
            if (avatar.ProximityInteractiveElement == interactiveState)
            {
                avatar.SetProximityInteractiveElement(null);
            }
        }

        /// <summary>
        /// The result is true only when an executor exists and its TryExecuteTrigger returns true;
        /// callers here ignore it.
        /// </summary>
        private bool TryExecuteApproachRule(TORLERIA_AvatarManager sourceAvatar)
        {
            if (ruleExecutor == null)
            {
                ruleExecutor = GetComponent<TORLERIA_RuleExecutor>();
            }

            return ruleExecutor != null &&
                ruleExecutor.TryExecuteTrigger(RuleActor.Avatar, TriggerKind.SApproche, string.Empty, sourceAvatar);
        }

        private bool TryExecuteLeaveRule(TORLERIA_AvatarManager sourceAvatar)
        {
            if (ruleExecutor == null)
            {
                ruleExecutor = GetComponent<TORLERIA_RuleExecutor>();
            }

            return ruleExecutor != null &&
                ruleExecutor.TryExecuteTrigger(RuleActor.Avatar, TriggerKind.SEloigne, string.Empty, sourceAvatar);
        }
    }
}
