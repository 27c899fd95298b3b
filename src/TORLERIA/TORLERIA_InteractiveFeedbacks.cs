/*
 * Subscribes to the sibling interactive state only while enabled and routes each of its four
 * states to a matching Trigger method. The Trigger methods are public, so they can also be called
 * directly. Resource changes look up a TORLERIA_ObjectResources on the same GameObject first, then
 * on its parents. If none is found, the resource step is skipped but the UnityEvent still fires.
 * OnValidate keeps the per-state lists free of null entries and negative amounts.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using System.Collections.Generic;

namespace TORLERIA
{
    /// <summary>
    /// One resource change; resourceId is the key passed to TORLERIA_ObjectResources, and entries
    /// with a null or empty id are skipped when applied.
    /// </summary>
    [System.Serializable]
    public class TORLERIA_ResourceFeedback
    {
        [HideInInspector]
        public string resourceId;

        [HideInInspector]
        public string resourceName;

        /// <summary>
        /// Remove is the default and also the fallback for any mode not handled by the switch. Only
        /// Add, Set and Remove read amount; Fill and Empty ignore it.
        /// </summary>
        public TORLERIA_ResourceModificationMode modificationMode = TORLERIA_ResourceModificationMode.Remove;
        public float amount = 1f;
    }

    /// <summary>
    /// Listens to the sibling TORLERIA_InteractiveState and, for each state, applies its resource
    /// changes and then invokes its UnityEvent.
    /// </summary>
    public class TORLERIA_InteractiveFeedbacks : MonoBehaviour
    {
        [SerializeField]
        [HideInInspector]
        private List<TORLERIA_ResourceFeedback> idleResourceFeedbacks = new List<TORLERIA_ResourceFeedback>();

        [SerializeField]
        [HideInInspector]
        private List<TORLERIA_ResourceFeedback> reactingResourceFeedbacks = new List<TORLERIA_ResourceFeedback>();

        [SerializeField]
        [HideInInspector]
        private List<TORLERIA_ResourceFeedback> completedResourceFeedbacks = new List<TORLERIA_ResourceFeedback>();

        [SerializeField]
        [HideInInspector]
        private List<TORLERIA_ResourceFeedback> noneResourceFeedbacks = new List<TORLERIA_ResourceFeedback>();

        public UnityEvent idleFeedbacks = new UnityEvent();
        public UnityEvent reactingFeedbacks = new UnityEvent();
        /// <summary>
        /// Values serialized under the field name executedFeedbacks still load into this field.
        /// </summary>
        [FormerlySerializedAs("executedFeedbacks")]
        public UnityEvent completedFeedbacks = new UnityEvent();
        public UnityEvent noneFeedbacks = new UnityEvent();
        private TORLERIA_InteractiveState interactiveState;

        private void Awake()
        {
            // OnEnable retries the lookup, so a state component missing at Awake can still be
            // picked up on a later enable.
            interactiveState = GetComponent<TORLERIA_InteractiveState>();

        }

        private void OnEnable()
        {

            if (interactiveState == null)
            {
                interactiveState = GetComponent<TORLERIA_InteractiveState>();
            }

            if (interactiveState != null)
            {
                // Paired with the unsubscribe in OnDisable, so repeated enable/disable cycles
                // never register the handler twice.
                interactiveState.StateChanged += HandleStateChanged;
            }
        }

        private void OnDisable()
        {
            if (interactiveState != null)
            {
                interactiveState.StateChanged -= HandleStateChanged;
            }
        }

        public void TriggerIdleFeedbacks()
        {
            // Resources are changed before the UnityEvent runs, so event listeners see the updated
            // values.
            ApplyResourceFeedbacks(idleResourceFeedbacks);
            idleFeedbacks.Invoke();
        }

        public void TriggerReactingFeedbacks()
        {
            ApplyResourceFeedbacks(reactingResourceFeedbacks);
            reactingFeedbacks.Invoke();
        }

        public void TriggerCompletedFeedbacks()
        {
            ApplyResourceFeedbacks(completedResourceFeedbacks);
            completedFeedbacks.Invoke();
        }

        public void TriggerNoneFeedbacks()
        {
            ApplyResourceFeedbacks(noneResourceFeedbacks);
            noneFeedbacks.Invoke();
        }

        private void OnValidate()
        {
            SanitizeResourceFeedbacks(idleResourceFeedbacks);
            SanitizeResourceFeedbacks(reactingResourceFeedbacks);
            SanitizeResourceFeedbacks(completedResourceFeedbacks);
            SanitizeResourceFeedbacks(noneResourceFeedbacks);
        }

        private void ApplyResourceFeedbacks(List<TORLERIA_ResourceFeedback> resourceFeedbacks)
        {
            // Empty lists return before any component lookup happens.
            if (resourceFeedbacks == null || resourceFeedbacks.Count == 0)
            {
                return;
            }

            // The lookup is repeated on every call and never cached, so reparenting between calls
            // changes which resources are affected.
            TORLERIA_ObjectResources objectResources = GetComponent<TORLERIA_ObjectResources>();

            if (objectResources == null)
            {
                objectResources = GetComponentInParent<TORLERIA_ObjectResources>();
            }

            if (objectResources == null)
            {
                return;
            }

            // Entries apply in list order, so a Set followed by an Add works on the value just
            // set.
            for (int i = 0; i < resourceFeedbacks.Count; i++)
            {
                TORLERIA_ResourceFeedback feedback = resourceFeedbacks[i];

                if (feedback == null || string.IsNullOrEmpty(feedback.resourceId))
                {
                    continue;
                }

                switch (feedback.modificationMode)
                {
                    case TORLERIA_ResourceModificationMode.Add:
                        objectResources.AddTo(feedback.resourceId, feedback.amount);
                        break;

                    case TORLERIA_ResourceModificationMode.Set:
                        objectResources.SetResource(feedback.resourceId, feedback.amount);
                        break;

                    case TORLERIA_ResourceModificationMode.Fill:
                        objectResources.Fill(feedback.resourceId);
                        break;

                    case TORLERIA_ResourceModificationMode.Empty:
                        objectResources.Empty(feedback.resourceId);
                        break;

                    // Remove and any unlisted mode both subtract amount.
                    default:
                        objectResources.RemoveFrom(feedback.resourceId, feedback.amount);
                        break;
                }
            }
        }

        private static void SanitizeResourceFeedbacks(List<TORLERIA_ResourceFeedback> resourceFeedbacks)
        {
            if (resourceFeedbacks == null)
            {
                return;
            }

            // Iterating backwards keeps RemoveAt from shifting entries that have not been visited
            // yet.
            for (int i = resourceFeedbacks.Count - 1; i >= 0; i--)
            {
                TORLERIA_ResourceFeedback feedback = resourceFeedbacks[i];

                if (feedback == null)
                {
                    resourceFeedbacks.RemoveAt(i);
                    continue;
                }

                // Amounts are never negative, so the direction of a change comes only from the
                // mode; for example, Add with -3 becomes Add with 0.
                if (feedback.amount < 0f)
                {
                    feedback.amount = 0f;
                }
            }
        }

        private void HandleStateChanged(InteractiveElementStates newState)
        {
            switch (newState)
            {
                case InteractiveElementStates.Idle:
                    TriggerIdleFeedbacks();
                    break;

                case InteractiveElementStates.Reacting:
                    TriggerReactingFeedbacks();
                    break;

                case InteractiveElementStates.Completed:
                    TriggerCompletedFeedbacks();
                    break;

                case InteractiveElementStates.None:
                    TriggerNoneFeedbacks();
                    break;

                // States without a case produce no feedback.
                default:
                    break;
            }
        }


    }
}
