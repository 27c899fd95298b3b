/*
 * Stores named numeric resources, each kept between its own min and max, and changes them by id.
 * The add, remove, set, fill and empty calls all look up the resource with FindResource and then
 * go through ApplyResource. ApplyResource clamps the new value and raises events only when the
 * value really changes. It raises the resource's onResourceChanged first, then the static
 * AnyResourceChanged, then onMinReached or onMaxReached when a bound is hit. FindResource cleans
 * the list before every lookup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace TORLERIA
{
    [Serializable]
    public class TORLERIA_ResourceChangedEvent : UnityEvent<float, float>
    {
    }

    [Serializable]
    public class TORLERIA_ObjectResource
    {
        [FormerlySerializedAs("valueId"), HideInInspector] public string resourceId;
        [FormerlySerializedAs("valueName"), HideInInspector] public string resourceName;
        public float min;
        public float current = 100f;
        public float max = 100f;
        /// <summary>
        /// Invoked with the previous value and the new clamped value.
        /// </summary>
        [FormerlySerializedAs("onValueChanged")] public TORLERIA_ResourceChangedEvent onResourceChanged = new TORLERIA_ResourceChangedEvent();
        public UnityEvent onMinReached = new UnityEvent();
        public UnityEvent onMaxReached = new UnityEvent();
    }

    public class TORLERIA_ObjectResources : MonoBehaviour
    {
        [FormerlySerializedAs("values")]
        [SerializeField] private List<TORLERIA_ObjectResource> resources = new List<TORLERIA_ObjectResource>();

        public IReadOnlyList<TORLERIA_ObjectResource> Resources => resources;

        /// <summary>
        /// Raised for a change on any instance. It passes both the owning component and the
        /// resource, so listeners can match both.
        /// </summary>
        public static event Action<TORLERIA_ObjectResources, TORLERIA_ObjectResource> AnyResourceChanged;

        private void OnValidate()
        {
            SanitizeResources();
        }

        public void AddTo(string resourceId, float amount)
        {
            ModifyResource(resourceId, amount);
        }

        public void RemoveFrom(string resourceId, float amount)
        {
            // The amount is negated, so a negative amount adds instead.
            ModifyResource(resourceId, -amount);
        }

        public void SetResource(string resourceId, float amount)
        {
            TORLERIA_ObjectResource resource = FindResource(resourceId);
            if (resource == null)
                return;

            ApplyResource(resource, amount);
        }

        public void Fill(string resourceId)
        {
            TORLERIA_ObjectResource resource = FindResource(resourceId);
            if (resource != null)
                ApplyResource(resource, resource.max);
        }

        public void Empty(string resourceId)
        {
            TORLERIA_ObjectResource resource = FindResource(resourceId);
            if (resource != null)
                ApplyResource(resource, resource.min);
        }

        public TORLERIA_ObjectResource FindResource(string resourceId)
        {
            if (string.IsNullOrEmpty(resourceId))
                return null;

            // Cleans the list before every lookup, so inspector edits or loaded data are made
            // consistent. This means a lookup can also delete bad entries.
            SanitizeResources();
            for (int i = 0; i < resources.Count; i++)
            {
                TORLERIA_ObjectResource resource = resources[i];
                if (resource != null && resource.resourceId == resourceId)
                    return resource;
            }

            return null;
        }

        /// <summary>
        /// Clamps the value but raises none of the change, min or max events, so anything that only
        /// redraws on those events keeps showing the old value.
        /// </summary>
        internal bool RestoreResourceSilently(string resourceId, float value)
        {
            TORLERIA_ObjectResource resource = FindResource(resourceId);
            if (resource == null)
                return false;

            resource.current = Mathf.Clamp(value, resource.min, resource.max);
            return true;
        }

        private void ModifyResource(string resourceId, float delta)
        {
            TORLERIA_ObjectResource resource = FindResource(resourceId);
            if (resource == null)
                return;

            ApplyResource(resource, resource.current + delta);
        }

        /// <summary>
        /// Example: range 0 to 100 and current 90, then AddTo 25. The value 115 is clamped to 100,
        /// onResourceChanged gets (90, 100), AnyResourceChanged fires, and onMaxReached fires.
        /// </summary>
        private void ApplyResource(TORLERIA_ObjectResource resource, float nextValue)
        {
            float previous = resource.current;
            resource.current = Mathf.Clamp(nextValue, resource.min, resource.max);
            // A call that leaves the value where it was raises nothing, for example Fill on a
            // resource that is already full.
            if (Mathf.Approximately(previous, resource.current))
                return;

            resource.onResourceChanged?.Invoke(previous, resource.current);
            AnyResourceChanged?.Invoke(this, resource);

            if (Mathf.Approximately(resource.current, resource.min))
                resource.onMinReached?.Invoke();

            if (Mathf.Approximately(resource.current, resource.max))
                resource.onMaxReached?.Invoke();
        }

        private void SanitizeResources()
        {
            if (resources == null)
                resources = new List<TORLERIA_ObjectResource>();

            HashSet<string> seenIds = new HashSet<string>();
            // Walks backwards, so with duplicate ids the last entry in the list is kept and
            // earlier ones are removed. Entries with no id are removed too. A max below min is
            // raised to min, and current is then clamped into that range.
            for (int i = resources.Count - 1; i >= 0; i--)
            {
                TORLERIA_ObjectResource resource = resources[i];
                if (resource == null || string.IsNullOrEmpty(resource.resourceId) || !seenIds.Add(resource.resourceId))
                {
                    resources.RemoveAt(i);
                    continue;
                }

                if (resource.max < resource.min)
                    resource.max = resource.min;

                resource.current = Mathf.Clamp(resource.current, resource.min, resource.max);
                resource.onResourceChanged ??= new TORLERIA_ResourceChangedEvent();
                resource.onMinReached ??= new UnityEvent();
                resource.onMaxReached ??= new UnityEvent();
            }
        }
    }
}
