/*
 * Forwards pointer hover events on this object to the local avatar manager and to an optional rule
 * executor on the same GameObject. On enter, while gameplay is active, it hands the avatar manager
 * this object's interactive state and fires the cursor hover trigger. On exit it clears that
 * element and fires the stop-hovering trigger. The avatar manager is re-resolved before use when
 * unset or when its object's scene is not valid. The rule executor is looked up again lazily when
 * Awake found none.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace TORLERIA
{
    public class TORLERIA_CursorHoverSensor : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler
    {
        [SerializeField]
        private TORLERIA_AvatarManager avatarManager;

        private TORLERIA_RuleExecutor ruleExecutor;
        
        private void Awake()
        {
            ruleExecutor = GetComponent<TORLERIA_RuleExecutor>();
            ResolveAvatarManager();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!TORLERIA_GameManager.IsGameplayActiveInScene())
                return;

            ResolveAvatarManager();
            if (avatarManager == null)
                return;

            TORLERIA_InteractiveState interactiveState = GetComponent<TORLERIA_InteractiveState>();
            // A null state is passed through when this object has no TORLERIA_InteractiveState, which
            // clears the hovered element.
            avatarManager.SetCursorInteractiveElement(interactiveState);
            
            if (ruleExecutor == null)
                ruleExecutor = GetComponent<TORLERIA_RuleExecutor>();
            
            if (ruleExecutor != null)
            {
                // The trigger carries an empty string argument and the resolved manager; it only
                // runs if a rule executor exists on this GameObject.
                ruleExecutor.TryExecuteTrigger(RuleActor.Curseur, TriggerKind.Survole, "", avatarManager);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (!TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                // With gameplay inactive, exit still clears any element the manager holds, but it
                // neither re-resolves the manager nor fires a trigger.
                if (avatarManager != null)
                    avatarManager.SetCursorInteractiveElement(null);
                return;
            }

            ResolveAvatarManager();
            if (avatarManager != null)
            {
                avatarManager.SetCursorInteractiveElement(null);
            }
            
            if (ruleExecutor == null)
                ruleExecutor = GetComponent<TORLERIA_RuleExecutor>();
            
            if (ruleExecutor != null)
            {
                // This fires even when no avatar manager was resolved, in which case null is
                // passed as the last argument.
                ruleExecutor.TryExecuteTrigger(RuleActor.Curseur, TriggerKind.NeSurvolePlus, "", avatarManager);
            }
        }

        /// <summary>
        /// A manager set here is still replaced by the registry lookup on the next hover if its
        /// object's scene is not valid.
        /// </summary>
        public void SetAvatarManager(TORLERIA_AvatarManager value)
        {
            avatarManager = value;
        }

        private void ResolveAvatarManager()
        {
            // The registry is queried both when no manager is set and when the current one's scene
            // is not valid.
            if (avatarManager == null || !avatarManager.gameObject.scene.IsValid())
                avatarManager = TORLERIA_AvatarRegistry.ResolveLocalAvatar(this, null);
        }
    }
}
