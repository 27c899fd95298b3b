/*
 * Abstract motor contract the patrol agent drives: acquire control, send destinations, poll
 * arrival with a tolerance, stop and release. The speed capture, restore and restore-preparation
 * hooks default to returning 0 and to doing nothing, so motors without speed state need not
 * override them.
 */
using UnityEngine;

namespace TORLERIA
{
    public abstract class TORLERIA_PatrolMotor : MonoBehaviour
    {
        public abstract Vector3 Position { get; }
        public abstract bool HasControl { get; }

        public abstract void AcquireControl();
        public abstract bool SetDestination(Vector3 destination);
        public abstract bool HasReachedDestination(float tolerance);
        public abstract void StopMovement();
        public abstract void ReleaseControl();

        internal virtual float CaptureCurrentSpeed()
        {
            return 0f;
        }

        internal virtual void PrepareForSilentRestore()
        {
        }

        internal virtual void RestoreCurrentSpeed(float speed)
        {
        }
    }
}
