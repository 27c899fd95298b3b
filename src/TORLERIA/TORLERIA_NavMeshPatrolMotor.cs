/*
 * Moves a patroller over a NavMesh by implementing TORLERIA_PatrolMotor on a NavMeshAgent. Callers
 * must call AcquireControl first; SetDestination and HasReachedDestination refuse to act without
 * control, and ReleaseControl stops the agent and drops control. Inspector values are pushed onto
 * the agent on Reset, Awake, OnValidate, AcquireControl and silent restore, so these fields
 * override the agent's own speed and stopping settings. For saves, the agent's current speed is
 * captured; on restore, the agent is warped to the transform and the speed is reapplied along its
 * steering direction.
 */
using UnityEngine;
using UnityEngine.AI;

namespace TORLERIA
{
    [RequireComponent(typeof(NavMeshAgent))]
    public class TORLERIA_NavMeshPatrolMotor : TORLERIA_PatrolMotor
    {
        /// <summary>
        /// If left unassigned, CacheAgent falls back to the NavMeshAgent on this GameObject.
        /// </summary>
        [SerializeField] private NavMeshAgent targetAgent;
        [SerializeField, Min(0f)] private float maximumSpeed = 3.5f;
        [SerializeField, Min(0.01f)] private float acceleration = 8f;
        [SerializeField, Min(0f)] private float rotationSpeed = 120f;
        [SerializeField, Min(0f)] private float stoppingDistance = 0.1f;
        [SerializeField] private TORLERIA_PatrolOrientationMode orientationMode =
            TORLERIA_PatrolOrientationMode.FaceMovement;

        /// <summary>
        /// Becomes true only when AcquireControl finds an enabled agent placed on a NavMesh.
        /// </summary>
        private bool hasControl;
        /// <summary>
        /// Becomes true only after a successful SetDestination; StopMovement clears it, so reach
        /// checks then report false.
        /// </summary>
        private bool hasDestination;

        /// <summary>
        /// Reads the agent's own transform, which can differ from this component's transform when
        /// targetAgent is assigned elsewhere.
        /// </summary>
        public override Vector3 Position => targetAgent != null ? targetAgent.transform.position : transform.position;
        public override bool HasControl => hasControl;
        public float CurrentSpeed => targetAgent != null ? targetAgent.velocity.magnitude : 0f;

        private void Reset()
        {
            targetAgent = GetComponent<NavMeshAgent>();
            ApplySettings();
        }

        private void Awake()
        {
            CacheAgent();
            ApplySettings();
        }

        private void OnValidate()
        {
            CacheAgent();
            maximumSpeed = Mathf.Max(0f, maximumSpeed);
            acceleration = Mathf.Max(0.01f, acceleration);
            rotationSpeed = Mathf.Max(0f, rotationSpeed);
            stoppingDistance = Mathf.Max(0f, stoppingDistance);
            ApplySettings();
        }

        public override void AcquireControl()
        {
            CacheAgent();
            ApplySettings();

            // Every failed path leaves hasControl false, so movement calls keep returning false
            // until control is acquired again.
            if (targetAgent == null || !targetAgent.isActiveAndEnabled)
            {
                hasControl = false;
                return;
            }

            if (!targetAgent.isOnNavMesh)
            {
                Debug.LogWarning(
                    "TORLERIA_NavMeshPatrolMotor : le patrouilleur n'est pas placé sur un NavMesh.", this);
                hasControl = false;
                return;
            }

            hasControl = true;
        }

        public override bool SetDestination(Vector3 destination)
        {
            if (!hasControl || targetAgent == null || !targetAgent.isOnNavMesh)
            {
                return false;
            }

            // Clears the stop set by StopMovement before a new path is requested.
            targetAgent.isStopped = false;
            hasDestination = targetAgent.SetDestination(destination);
            if (!hasDestination)
            {
                Debug.LogWarning(
                    "TORLERIA_NavMeshPatrolMotor : le waypoint ne peut pas être utilisé comme destination NavMesh.", this);
            }

            return hasDestination;
        }

        public override bool HasReachedDestination(float tolerance)
        {
            if (!hasControl || !hasDestination || targetAgent == null || !targetAgent.isOnNavMesh)
            {
                return false;
            }

            // While a path is still being computed, remainingDistance is not reliable, so the
            // destination counts as not reached.
            if (targetAgent.pathPending || targetAgent.pathStatus == NavMeshPathStatus.PathInvalid)
            {
                return false;
            }

            // The threshold is the larger of stoppingDistance and tolerance, floored at 0.01. For
            // example, stopping 0.1 with tolerance 0.5 gives 0.5, and tolerance 0 gives 0.1.
            float reachedDistance = Mathf.Max(stoppingDistance, Mathf.Max(0.01f, tolerance));
            return targetAgent.remainingDistance <= reachedDistance;
        }

        public override void StopMovement()
        {
            // The flag is cleared even when the agent cannot be touched, so HasReachedDestination
            // reports false afterwards.
            hasDestination = false;
            if (targetAgent == null || !targetAgent.isActiveAndEnabled || !targetAgent.isOnNavMesh)
            {
                return;
            }

            targetAgent.isStopped = true;
            // isStopped halts the agent and ResetPath drops its path; the next SetDestination sets
            // isStopped back to false.
            targetAgent.ResetPath();
        }

        public override void ReleaseControl()
        {
            StopMovement();
            hasControl = false;
        }

        internal override float CaptureCurrentSpeed()
        {
            return CurrentSpeed;
        }

        internal override void PrepareForSilentRestore()
        {
            CacheAgent();
            ApplySettings();
            if (targetAgent != null && targetAgent.isActiveAndEnabled)
            {
                // Warp teleports the agent to the transform without pathing, syncing it with a
                // restored position before a speed is reapplied.
                targetAgent.Warp(transform.position);
            }
        }

        internal override void RestoreCurrentSpeed(float speed)
        {
            if (targetAgent == null || !targetAgent.isActiveAndEnabled || !targetAgent.isOnNavMesh)
            {
                return;
            }

            // The speed is clamped to maximumSpeed and pointed at the next steering point. For
            // example, 5 with a maximum of 3.5 gives 3.5; if the steering point is practically at
            // the agent, the velocity becomes zero.
            Vector3 steering = targetAgent.steeringTarget - targetAgent.transform.position;
            targetAgent.velocity = steering.sqrMagnitude > 0.0001f
                ? steering.normalized * Mathf.Clamp(speed, 0f, maximumSpeed)
                : Vector3.zero;
        }

        private void CacheAgent()
        {
            if (targetAgent == null)
            {
                targetAgent = GetComponent<NavMeshAgent>();
            }
        }

        private void ApplySettings()
        {
            if (targetAgent == null)
            {
                return;
            }

            targetAgent.speed = maximumSpeed;
            targetAgent.acceleration = acceleration;
            targetAgent.angularSpeed = rotationSpeed;
            targetAgent.stoppingDistance = stoppingDistance;
            // Auto-braking slows the agent as it nears the destination.
            targetAgent.autoBraking = true;
            // In any other orientation mode, the agent does not rotate the transform.
            targetAgent.updateRotation = orientationMode == TORLERIA_PatrolOrientationMode.FaceMovement;
        }
    }
}
