/*
 * Moves a Rigidbody toward one destination at a time in FixedUpdate with MovePosition and
 * MoveRotation, implementing the patrol motor contract. A destination is accepted only while the
 * motor has control, and movement runs only while both control and a destination are set. Each
 * step picks a direction by movement mode and a speed by speed mode, and never moves past the
 * remaining distance. hasReceivedDestination outlives StopMovement, so the agent can still test
 * arrival after the body halts; only ReleaseControl clears it.
 */
using UnityEngine;

namespace TORLERIA
{
    [RequireComponent(typeof(Rigidbody))]
    public class TORLERIA_RigidbodyPatrolMotor : TORLERIA_PatrolMotor
    {
        [SerializeField] private Rigidbody targetRigidbody;
        /// <summary>
        /// Units per second. A value of 0 keeps the body in place, though it can still turn.
        /// </summary>
        [SerializeField, Min(0f)] private float maximumSpeed = 3f;
        /// <summary>
        /// Units per second squared, used only when speedMode is not Constant.
        /// </summary>
        [SerializeField, Min(0.01f)] private float acceleration = 5f;
        [SerializeField, Min(0.01f)] private float deceleration = 5f;
        [SerializeField] private TORLERIA_PatrolMovementMode movementMode = TORLERIA_PatrolMovementMode.DirectToWaypoint;
        [SerializeField] private TORLERIA_PatrolSpeedMode speedMode = TORLERIA_PatrolSpeedMode.Constant;
        [SerializeField] private TORLERIA_PatrolOrientationMode orientationMode = TORLERIA_PatrolOrientationMode.FaceMovement;
        /// <summary>
        /// Degrees per second, passed to Quaternion.RotateTowards once per physics step.
        /// </summary>
        [SerializeField, Min(0f)] private float rotationSpeed = 360f;

        private Vector3 destination;
        private float currentSpeed;
        private bool hasDestination;
        private bool hasReceivedDestination;
        private bool hasControl;

        public override Vector3 Position => targetRigidbody != null ? targetRigidbody.position : transform.position;
        public override bool HasControl => hasControl;
        public float CurrentSpeed => currentSpeed;

        private void Reset()
        {
            targetRigidbody = GetComponent<Rigidbody>();
        }

        private void Awake()
        {
            CacheRigidbody();
        }

        private void OnValidate()
        {
            CacheRigidbody();
            maximumSpeed = Mathf.Max(0f, maximumSpeed);
            acceleration = Mathf.Max(0.01f, acceleration);
            deceleration = Mathf.Max(0.01f, deceleration);
            rotationSpeed = Mathf.Max(0f, rotationSpeed);
        }

        private void FixedUpdate()
        {
            if (!hasControl || !hasDestination || targetRigidbody == null)
            {
                return;
            }

            Vector3 offset = destination - targetRigidbody.position;
            float remainingDistance = offset.magnitude;
            // Within 0.0001 units the body snaps to the destination and stops, which also avoids
            // dividing by a near-zero distance.
            if (remainingDistance <= 0.0001f)
            {
                targetRigidbody.MovePosition(destination);
                StopMovement();
                return;
            }

            Vector3 targetDirection = offset / remainingDistance;
            Vector3 movementDirection = targetDirection;
            float speedMultiplier = 1f;

            // ForwardSteering moves along the body's facing after the turn and scales speed by how
            // closely that facing matches the target. Example: a 60 degree gap gives half speed,
            // and facing 90 degrees or more away gives no forward motion until the turn catches
            // up.
            if (movementMode == TORLERIA_PatrolMovementMode.ForwardSteering)
            {
                Quaternion orientation = RotateTowardsDirection(targetDirection);
                movementDirection = orientation * Vector3.forward;
                speedMultiplier = Mathf.Clamp01(Vector3.Dot(movementDirection, targetDirection));
            }
            else if (orientationMode == TORLERIA_PatrolOrientationMode.FaceMovement)
            {
                RotateTowardsDirection(targetDirection);
            }

            UpdateSpeed(remainingDistance, speedMultiplier);
            // Capped at the remaining distance so a step never passes the destination. Example: 3
            // u/s with a 0.02 s step moves 0.06 u, or only 0.04 u if that is all that remains.
            float distanceToMove = Mathf.Min(currentSpeed * Time.fixedDeltaTime, remainingDistance);
            Vector3 displacement = movementDirection * distanceToMove;
            targetRigidbody.MovePosition(targetRigidbody.position + displacement);

            // Only direct movement stops itself here. Under forward steering the step is not along
            // the target line, so reaching this length does not mean arrival.
            if (movementMode == TORLERIA_PatrolMovementMode.DirectToWaypoint && distanceToMove >= remainingDistance)
            {
                StopMovement();
            }
        }

        public override void AcquireControl()
        {
            CacheRigidbody();
            hasControl = targetRigidbody != null;
        }

        /// <summary>
        /// Without control the destination is stored but not followed, and false is returned, which
        /// makes the agent end its patrol.
        /// </summary>
        public override bool SetDestination(Vector3 newDestination)
        {
            destination = newDestination;
            hasDestination = hasControl;
            hasReceivedDestination = hasControl;
            return hasDestination;
        }

        public override bool HasReachedDestination(float tolerance)
        {
            // The tolerance has a floor of 0.01 units. Before any destination has been accepted,
            // the result is false.
            return hasReceivedDestination && Vector3.Distance(Position, destination) <= Mathf.Max(0.01f, tolerance);
        }

        /// <summary>
        /// Keeps control and the received flag, so HasReachedDestination still answers for the last
        /// target.
        /// </summary>
        public override void StopMovement()
        {
            hasDestination = false;
            currentSpeed = 0f;
        }

        public override void ReleaseControl()
        {
            StopMovement();
            hasReceivedDestination = false;
            hasControl = false;
        }

        internal override float CaptureCurrentSpeed()
        {
            return currentSpeed;
        }

        internal override void RestoreCurrentSpeed(float speed)
        {
            // Clamped to the range 0 to maximumSpeed, so a saved speed above a lowered maximum is
            // cut down.
            currentSpeed = Mathf.Clamp(speed, 0f, maximumSpeed);
        }

        /// <summary>
        /// Constant mode jumps straight to the target speed. Otherwise speed is capped by sqrt(2 x
        /// deceleration x distance), the highest speed from which deceleration still stops at the
        /// destination, and moves toward the desired speed by acceleration or deceleration each
        /// step. Example: deceleration 5 with 0.4 u left gives a cap of 2 u/s.
        /// </summary>
        private void UpdateSpeed(float remainingDistance, float speedMultiplier)
        {
            float clampedMultiplier = Mathf.Clamp01(speedMultiplier);
            float targetSpeed = maximumSpeed * clampedMultiplier;

            if (speedMode == TORLERIA_PatrolSpeedMode.Constant)
            {
                currentSpeed = targetSpeed;
                return;
            }

            float brakingSpeed = Mathf.Sqrt(2f * deceleration * remainingDistance);
            float desiredSpeed = Mathf.Min(targetSpeed, brakingSpeed);
            float targetAcceleration = desiredSpeed >= currentSpeed ? acceleration : deceleration;
            currentSpeed = Mathf.MoveTowards(currentSpeed, desiredSpeed, targetAcceleration * Time.fixedDeltaTime);
        }

        /// <summary>
        /// Finds an up axis perpendicular to the target direction by trying the body's current up,
        /// then world up, then world forward, so LookRotation always gets an up axis that is not
        /// parallel to the direction. The turn is limited by rotationSpeed. The new orientation is
        /// returned so ForwardSteering can move along it in the same step.
        /// </summary>
        private Quaternion RotateTowardsDirection(Vector3 targetDirection)
        {
            if (targetDirection.sqrMagnitude <= 0.0001f)
            {
                return targetRigidbody.rotation;
            }

            Vector3 upAxis = Vector3.ProjectOnPlane(targetRigidbody.rotation * Vector3.up, targetDirection);
            if (upAxis.sqrMagnitude <= 0.0001f)
            {
                upAxis = Vector3.ProjectOnPlane(Vector3.up, targetDirection);
            }

            if (upAxis.sqrMagnitude <= 0.0001f)
            {
                upAxis = Vector3.ProjectOnPlane(Vector3.forward, targetDirection);
            }

            Quaternion desiredOrientation = Quaternion.LookRotation(targetDirection, upAxis.normalized);
            Quaternion newOrientation = Quaternion.RotateTowards(
                targetRigidbody.rotation,
                desiredOrientation,
                rotationSpeed * Time.fixedDeltaTime);
            targetRigidbody.MoveRotation(newOrientation);
            return newOrientation;
        }

        /// <summary>
        /// Falls back to the Rigidbody on this GameObject only when none is assigned.
        /// </summary>
        private void CacheRigidbody()
        {
            if (targetRigidbody == null)
            {
                targetRigidbody = GetComponent<Rigidbody>();
            }
        }
    }
}
