/*
 * Applies one change to a named resource on whatever it touches. Each of the four 3D and 2D
 * trigger and collision callbacks passes the other GameObject to TryApplyTo. TryApplyTo finds an
 * TORLERIA_ObjectResources on that object or one of its parents and runs the chosen mode with
 * resourceId and amount. With the default settings it removes 1 from the resource once and then
 * destroys its own GameObject.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace TORLERIA
{
    public class TORLERIA_ResourcesModifier : MonoBehaviour
    {
        /// <summary>
        /// Fill and Empty ignore amount. Remove, and any mode not listed in ApplyModification,
        /// subtracts amount.
        /// </summary>
        [SerializeField] private TORLERIA_ResourceModificationMode modificationMode = TORLERIA_ResourceModificationMode.Remove;
        [SerializeField] private float amount = 1f;
        [SerializeField] private bool applyOnTriggers = true;
        [SerializeField] private bool applyOnCollisions = true;
        [SerializeField] private bool applyOnlyOnce = true;
        [SerializeField] private bool destroyAfterApply = true;

        [FormerlySerializedAs("valueId"), SerializeField] private string resourceId;
        [FormerlySerializedAs("valueName"), SerializeField] private string resourceName;
        private bool hasApplied;

        public string ResourceId => resourceId;
        public string ResourceName => resourceName;

        public void SetResourceReference(string id, string displayName)
        {
            // Nulls become empty strings. An empty id makes every contact do nothing.
            resourceId = id ?? string.Empty;
            resourceName = displayName ?? string.Empty;
        }

        private void OnTriggerEnter(Collider other)
        {
            if (applyOnTriggers)
                TryApplyTo(other != null ? other.gameObject : null);
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (applyOnCollisions)
                TryApplyTo(collision != null ? collision.gameObject : null);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (applyOnTriggers)
                TryApplyTo(other != null ? other.gameObject : null);
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            if (applyOnCollisions)
                TryApplyTo(collision != null ? collision.gameObject : null);
        }

        private void TryApplyTo(GameObject targetObject)
        {
            if (targetObject == null || string.IsNullOrEmpty(resourceId))
                return;

            // hasApplied is set only after a target with resources was found, so touching objects
            // that have none does not use up a single-use modifier.
            if (applyOnlyOnce && hasApplied)
                return;

            TORLERIA_ObjectResources target = targetObject.GetComponentInParent<TORLERIA_ObjectResources>();
            if (target == null)
                return;

            ApplyModification(target);
            hasApplied = true;

            // Unity delays Destroy until the end of the frame, so with applyOnlyOnce off, other
            // contacts in the same frame can still apply.
            if (destroyAfterApply)
                Destroy(gameObject);
        }

        private void ApplyModification(TORLERIA_ObjectResources objectResources)
        {
            switch (modificationMode)
            {
                case TORLERIA_ResourceModificationMode.Add:
                    objectResources.AddTo(resourceId, amount);
                    break;
                case TORLERIA_ResourceModificationMode.Set:
                    objectResources.SetResource(resourceId, amount);
                    break;
                case TORLERIA_ResourceModificationMode.Fill:
                    objectResources.Fill(resourceId);
                    break;
                case TORLERIA_ResourceModificationMode.Empty:
                    objectResources.Empty(resourceId);
                    break;
                default:
                    objectResources.RemoveFrom(resourceId, amount);
                    break;
            }
        }
    }
}
