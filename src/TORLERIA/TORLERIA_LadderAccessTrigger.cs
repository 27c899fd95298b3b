/*
 * Marks the zone around a TORLERIA_Ladder where entry by action is offered, and its collider is enabled
 * only while the parent ladder uses ParAction. Entering sets the ladder's interactive state as the
 * local avatar's proximity element and fires the SApproche rule trigger. Leaving fires SEloigne
 * and clears that element. References come from parent components and are resolved on demand, so
 * the editor callbacks and the ladder's OnValidate can call RefreshAvailability before Awake has
 * run.
 */
using UnityEngine;

namespace TORLERIA
{
    [RequireComponent(typeof(Collider))]
    public sealed class TORLERIA_LadderAccessTrigger : MonoBehaviour
    {
        private TORLERIA_Ladder ladder;

        private TORLERIA_InteractiveState interactiveState;

        private TORLERIA_RuleExecutor ruleExecutor;

        private Collider accessCollider;

        private void Awake()
        {
            ResolveReferences();
            RefreshAvailability();
        }

        private void Reset()
        {
            ResolveReferences();
            if (accessCollider != null)
            {
                accessCollider.isTrigger = true;
            }
            RefreshAvailability();
        }

        private void OnValidate()
        {
            ResolveReferences();
            if (accessCollider != null)
            {
                accessCollider.isTrigger = true;
            }
            RefreshAvailability();
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!IsAvailable || !TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                return;
            }

            TORLERIA_AvatarManager avatar = TORLERIA_AvatarRegistry.FindForTransform(other != null ? other.transform : null);
            if (avatar == null || !avatar.IsLocallyControlled)
            {
                return;
            }

            avatar.SetProximityInteractiveElement(interactiveState);
            // A missing rule executor skips only the rule; the proximity element has already been
            // set.
            ruleExecutor?.TryExecuteTrigger(RuleActor.Avatar, TriggerKind.SApproche, "", avatar);
        }

        private void OnTriggerExit(Collider other)
        {
            if (!IsAvailable)
            {
                return;
            }

            TORLERIA_AvatarManager avatar = TORLERIA_AvatarRegistry.FindForTransform(other != null ? other.transform : null);
            if (avatar == null || !avatar.IsLocallyControlled)
            {
                return;
            }

            // SEloigne fires only during active gameplay, but the proximity element below is
            // cleared either way.
            if (TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                ruleExecutor?.TryExecuteTrigger(RuleActor.Avatar, TriggerKind.SEloigne, "", avatar);
            }

            // The element is cleared only when the avatar still points at this state, which leaves
            // alone an element set since then by another trigger.
            if (avatar.ProximityInteractiveElement == interactiveState)
            {
                avatar.SetProximityInteractiveElement(null);
            }
        }

        internal void RefreshAvailability()
        {
            ResolveReferences();
            if (accessCollider != null)
            {
                // A disabled collider raises no trigger events, so ladders with any other profile
                // offer no proximity entry.
                accessCollider.enabled = ladder != null && ladder.EntryProfile == TORLERIA_LadderEntryProfile.ParAction;
            }
        }

        private bool IsAvailable
        {
            get { return ladder != null && ladder.EntryProfile == TORLERIA_LadderEntryProfile.ParAction; }
        }

        private void ResolveReferences()
        {
            // ReferenceEquals tests the managed reference rather than Unity's destroyed-object
            // check, so each lookup runs only while its field has never been set.
            // GetComponentInParent also searches this object first.
            if (ReferenceEquals(ladder, null))
            {
                ladder = GetComponentInParent<TORLERIA_Ladder>();
            }
            if (ReferenceEquals(interactiveState, null))
            {
                interactiveState = GetComponentInParent<TORLERIA_InteractiveState>();
            }
            if (ReferenceEquals(ruleExecutor, null))
            {
                ruleExecutor = GetComponentInParent<TORLERIA_RuleExecutor>();
            }
            if (ReferenceEquals(accessCollider, null))
            {
                accessCollider = GetComponent<Collider>();
            }
        }
    }
}
