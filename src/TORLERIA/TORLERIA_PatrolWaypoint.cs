/*
 * Marks a point on a patrol path, with an optional per-point wait and an event the agent fires
 * through NotifyReached on arrival. WaitTime is clamped to zero or more when read, as well as in
 * the editor.
 */
using UnityEngine;
using UnityEngine.Events;

namespace TORLERIA
{
    public class TORLERIA_PatrolWaypoint : MonoBehaviour
    {
        [SerializeField] private bool overrideWaitTime;
        [SerializeField, Min(0f)] private float waitTime;
        [SerializeField] private UnityEvent onReached = new UnityEvent();

        public Vector3 Position => transform.position;
        public bool OverridesWaitTime => overrideWaitTime;
        public float WaitTime => Mathf.Max(0f, waitTime);

        private void OnValidate()
        {
            waitTime = Mathf.Max(0f, waitTime);

            if (onReached == null)
            {
                onReached = new UnityEvent();
            }
        }

        internal void NotifyReached()
        {
            onReached.Invoke();
        }
    }
}
