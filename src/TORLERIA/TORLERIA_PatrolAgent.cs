/*
 * Drives a patrol along a TORLERIA_PatrolPath through a TORLERIA_PatrolMotor, using a state
 * machine of Stopped, Moving, Waiting and Paused. Play picks a start index, takes motor control
 * and sends the motor to the current waypoint. Update then polls the motor for arrival, starts the
 * waypoint's wait and fires its onReached event; when the wait runs out it picks the next index by
 * the path's traversal mode. The agent acquires motor control before moving and releases it on
 * stop, completion and disable. RestoreSilently rebuilds a saved state without firing any of the
 * agent's events.
 */
using UnityEngine;
using UnityEngine.Events;

namespace TORLERIA
{
    public class TORLERIA_PatrolAgent : MonoBehaviour
    {
        [SerializeField] private TORLERIA_PatrolPath path;
        [SerializeField] private TORLERIA_PatrolMotor motor;
        [SerializeField] private bool playOnStart;
        [SerializeField] private bool startAtClosestWaypoint = true;
        /// <summary>
        /// Seconds to wait at a waypoint that does not override its own wait time. Zero means the
        /// agent moves on in the same frame as arrival.
        /// </summary>
        [SerializeField, Min(0f)] private float defaultWaitTime;
        /// <summary>
        /// Tolerance passed to the motor's arrival test. The Rigidbody motor also applies its own
        /// floor of 0.01.
        /// </summary>
        [SerializeField, Min(0.01f)] private float arrivalDistance = 0.1f;
        [SerializeField] private UnityEvent onPatrolStarted = new UnityEvent();
        [SerializeField] private UnityEvent onPathCompleted = new UnityEvent();
        [SerializeField] private UnityEvent onPatrolStopped = new UnityEvent();

        private TORLERIA_PatrolAgentState state = TORLERIA_PatrolAgentState.Stopped;
        /// <summary>
        /// State to return to when Play is called on a paused agent. Pause stores only Moving or
        /// Waiting here, and StopPatrol resets it to Stopped.
        /// </summary>
        private TORLERIA_PatrolAgentState stateBeforePause = TORLERIA_PatrolAgentState.Stopped;
        /// <summary>
        /// -1 means no current waypoint, and CurrentWaypoint turns it into null through
        /// GetWaypoint's range check.
        /// </summary>
        private int currentWaypointIndex = -1;
        /// <summary>
        /// Holds +1 or -1. Only PingPong flips it, and RestoreSilently maps any input onto one of
        /// these two values.
        /// </summary>
        private int traversalDirection = 1;
        /// <summary>
        /// Counted down by Update only while Waiting. While Paused it holds still.
        /// </summary>
        private float remainingWaitTime;

        public TORLERIA_PatrolAgentState State => state;

        public TORLERIA_PatrolWaypoint CurrentWaypoint =>
            path != null ? path.GetWaypoint(currentWaypointIndex) : null;

        /// <summary>
        /// Read-only views of the patrol state, matching the values RestoreSilently accepts.
        /// </summary>
        internal TORLERIA_PatrolPath Path => path;
        internal TORLERIA_PatrolAgentState StateBeforePause => stateBeforePause;
        internal int CurrentWaypointIndex => currentWaypointIndex;
        internal int TraversalDirection => traversalDirection;
        internal float RemainingWaitTime => remainingWaitTime;
        /// <summary>
        /// The motor's current speed, or 0 when there is no motor or the motor does not override
        /// CaptureCurrentSpeed.
        /// </summary>
        internal float CurrentMotorSpeed => motor != null ? motor.CaptureCurrentSpeed() : 0f;

        private void Reset()
        {
            motor = GetComponent<TORLERIA_PatrolMotor>();
        }

        private void Start()
        {
            if (playOnStart)
            {
                Play();
            }
        }

        private void Update()
        {
            if (state == TORLERIA_PatrolAgentState.Moving)
            {
                UpdateMovement();
                return;
            }

            if (state == TORLERIA_PatrolAgentState.Waiting)
            {
                // Example: a 1.5 s wait at 60 frames per second ends after about 90 frames. Any
                // overshoot below zero is dropped, since the next arrival sets a fresh wait.
                remainingWaitTime -= Time.deltaTime;
                if (remainingWaitTime <= 0f)
                {
                    AdvanceToNextWaypoint();
                }
            }
        }

        /// <summary>
        /// Disabling drops motor control and the state without firing onPatrolStopped. The waypoint
        /// index and direction are left as they were.
        /// </summary>
        private void OnDisable()
        {
            motor?.ReleaseControl();
            state = TORLERIA_PatrolAgentState.Stopped;
        }

        /// <summary>
        /// Editor-time clamps that match the Min attributes. Null events are replaced so the later
        /// Invoke calls have an event to call.
        /// </summary>
        private void OnValidate()
        {
            if (motor == null)
            {
                motor = GetComponent<TORLERIA_PatrolMotor>();
            }

            defaultWaitTime = Mathf.Max(0f, defaultWaitTime);
            arrivalDistance = Mathf.Max(0.01f, arrivalDistance);

            if (onPatrolStarted == null)
            {
                onPatrolStarted = new UnityEvent();
            }

            if (onPathCompleted == null)
            {
                onPathCompleted = new UnityEvent();
            }

            if (onPatrolStopped == null)
            {
                onPatrolStopped = new UnityEvent();
            }
        }

        /// <summary>
        /// Does nothing while Moving or Waiting and resumes a paused agent. Otherwise it starts
        /// with direction +1 at the closest waypoint, or at index 0. Validation runs first in every
        /// case, which also refreshes the path's waypoint list.
        /// </summary>
        public void Play()
        {
            if (!ValidateConfiguration())
            {
                return;
            }

            if (state == TORLERIA_PatrolAgentState.Moving || state == TORLERIA_PatrolAgentState.Waiting)
            {
                return;
            }

            if (state == TORLERIA_PatrolAgentState.Paused)
            {
                ResumeFromPause();
                return;
            }

            traversalDirection = 1;
            currentWaypointIndex = startAtClosestWaypoint ? FindClosestWaypointIndex() : 0;
            motor.AcquireControl();

            // If the motor refuses control, the agent stays Stopped and no event fires.
            if (!motor.HasControl)
            {
                state = TORLERIA_PatrolAgentState.Stopped;
                return;
            }

            MoveToCurrentWaypoint();
            // onPatrolStarted fires only if the first destination was accepted, because
            // MoveToCurrentWaypoint stops the patrol otherwise.
            if (state != TORLERIA_PatrolAgentState.Stopped)
            {
                onPatrolStarted.Invoke();
            }
        }

        /// <summary>
        /// Pausing keeps the waypoint index and the remaining wait. The motor keeps control but
        /// halts.
        /// </summary>
        public void Pause()
        {
            if (state != TORLERIA_PatrolAgentState.Moving && state != TORLERIA_PatrolAgentState.Waiting)
            {
                return;
            }

            stateBeforePause = state;
            state = TORLERIA_PatrolAgentState.Paused;
            motor?.StopMovement();
        }

        public void Stop()
        {
            StopPatrol(true);
        }

        /// <summary>
        /// Stops without firing onPatrolStopped, then plays from a fresh start index. Because
        /// StopPatrol resets the state, a paused agent starts over here instead of resuming.
        /// </summary>
        public void Restart()
        {
            StopPatrol(false);
            Play();
        }

        /// <summary>
        /// Rebuilds a saved patrol without firing events. The state stays Stopped unless the motor
        /// grants control. It then becomes Waiting or Paused as saved, or Moving only if the saved
        /// waypoint still exists and the motor accepts it as a destination. The index is taken as
        /// given, so an out-of-range index makes CurrentWaypoint null.
        /// </summary>
        internal void RestoreSilently(
            TORLERIA_PatrolPath restoredPath,
            TORLERIA_PatrolAgentState restoredState,
            TORLERIA_PatrolAgentState restoredStateBeforePause,
            int restoredWaypointIndex,
            int restoredTraversalDirection,
            float restoredWaitTime,
            float restoredSpeed)
        {
            path = restoredPath;
            if (motor == null)
            {
                motor = GetComponent<TORLERIA_PatrolMotor>();
            }

            state = TORLERIA_PatrolAgentState.Stopped;
            stateBeforePause = restoredStateBeforePause;
            currentWaypointIndex = restoredWaypointIndex;
            // Any negative value becomes -1; anything else, zero included, becomes +1.
            traversalDirection = restoredTraversalDirection < 0 ? -1 : 1;
            remainingWaitTime = Mathf.Max(0f, restoredWaitTime);

            if (motor == null || path == null)
            {
                return;
            }

            path.RefreshWaypoints();
            // Lets the motor prepare its own state before the restore. The base motor does nothing
            // here.
            motor.PrepareForSilentRestore();

            if (restoredState == TORLERIA_PatrolAgentState.Stopped)
            {
                motor.ReleaseControl();
                return;
            }

            motor.AcquireControl();
            if (!motor.HasControl)
            {
                return;
            }

            if (restoredState == TORLERIA_PatrolAgentState.Waiting)
            {
                motor.StopMovement();
                state = TORLERIA_PatrolAgentState.Waiting;
                return;
            }

            if (restoredState == TORLERIA_PatrolAgentState.Paused)
            {
                motor.StopMovement();
                state = TORLERIA_PatrolAgentState.Paused;
                return;
            }

            TORLERIA_PatrolWaypoint waypoint = CurrentWaypoint;
            if (waypoint == null || !motor.SetDestination(waypoint.Position))
            {
                motor.ReleaseControl();
                return;
            }

            // The saved speed is applied only when movement resumes. The Waiting and Paused
            // branches leave the motor stopped.
            motor.RestoreCurrentSpeed(restoredSpeed);
            state = TORLERIA_PatrolAgentState.Moving;
        }

        /// <summary>
        /// Returns to the state Pause saved. Moving resends the current destination; Waiting keeps
        /// the remaining wait, which Update then counts down again.
        /// </summary>
        private void ResumeFromPause()
        {
            motor.AcquireControl();
            state = stateBeforePause;

            if (state == TORLERIA_PatrolAgentState.Moving)
            {
                MoveToCurrentWaypoint();
            }
        }

        /// <summary>
        /// Polled each frame while Moving. A missing waypoint or motor ends the patrol with
        /// onPatrolStopped.
        /// </summary>
        private void UpdateMovement()
        {
            TORLERIA_PatrolWaypoint waypoint = CurrentWaypoint;
            if (waypoint == null || motor == null)
            {
                StopPatrol(true);
                return;
            }

            if (!motor.HasReachedDestination(arrivalDistance))
            {
                return;
            }

            // Movement stops and the wait starts before onReached fires, so listeners see the agent
            // waiting on the waypoint, and a Pause they make resumes the wait.
            motor.StopMovement();
            // A waypoint's override wins even when its WaitTime is 0. Example: override on with 0
            // s and a default of 2 s gives no wait.
            float waitTarget = waypoint.OverridesWaitTime ? waypoint.WaitTime : defaultWaitTime;
            remainingWaitTime = waitTarget;
            state = TORLERIA_PatrolAgentState.Waiting;
            waypoint.NotifyReached();

            // A Stop, Pause or Restart made by a listener is kept.
            if (waitTarget > 0f || state != TORLERIA_PatrolAgentState.Waiting)
            {
                return;
            }

            // With a zero wait, the next destination is sent in the same frame as arrival.
            AdvanceToNextWaypoint();
        }

        private void AdvanceToNextWaypoint()
        {
            // Zero or one waypoint completes the path rather than cycling onto the same point.
            if (path == null || path.WaypointCount <= 1)
            {
                CompletePath();
                return;
            }

            switch (path.TraversalMode)
            {
                case TORLERIA_PatrolTraversalMode.Once:
                    // Example with 3 waypoints: indices 0 and 1 step forward, and index 2
                    // completes the path.
                    if (currentWaypointIndex >= path.WaypointCount - 1)
                    {
                        CompletePath();
                        return;
                    }

                    currentWaypointIndex++;
                    break;

                case TORLERIA_PatrolTraversalMode.PingPong:
                    // Direction flips at either end before the step, so 3 waypoints run 0, 1, 2,
                    // 1, 0, 1 and so on.
                    if (currentWaypointIndex >= path.WaypointCount - 1)
                    {
                        traversalDirection = -1;
                    }
                    else if (currentWaypointIndex <= 0)
                    {
                        traversalDirection = 1;
                    }

                    currentWaypointIndex += traversalDirection;
                    break;

                case TORLERIA_PatrolTraversalMode.Random:
                    currentWaypointIndex = GetRandomWaypointIndex(currentWaypointIndex, path.WaypointCount);
                    break;

                default:
                    // Loop and any other mode wrap to index 0 after the last one, giving 0, 1, 2,
                    // 0 for 3 waypoints.
                    currentWaypointIndex = (currentWaypointIndex + 1) % path.WaypointCount;
                    break;
            }

            MoveToCurrentWaypoint();
        }

        /// <summary>
        /// Moving is set before SetDestination, so a refused destination goes through StopPatrol as
        /// an active patrol and fires onPatrolStopped.
        /// </summary>
        private void MoveToCurrentWaypoint()
        {
            TORLERIA_PatrolWaypoint waypoint = CurrentWaypoint;
            if (waypoint == null || motor == null)
            {
                StopPatrol(true);
                return;
            }

            state = TORLERIA_PatrolAgentState.Moving;
            if (!motor.SetDestination(waypoint.Position))
            {
                StopPatrol(true);
            }
        }

        /// <summary>
        /// Ends the patrol at its natural end, firing onPathCompleted and then onPatrolStopped.
        /// Unlike StopPatrol, it leaves the waypoint index and direction unchanged.
        /// </summary>
        private void CompletePath()
        {
            motor?.ReleaseControl();
            state = TORLERIA_PatrolAgentState.Stopped;
            remainingWaitTime = 0f;
            onPathCompleted.Invoke();
            onPatrolStopped.Invoke();
        }

        /// <summary>
        /// onPatrolStopped fires only when the patrol was Moving, Waiting or Paused, so stopping an
        /// idle agent is silent. The index goes back to -1, so the next Play picks a new start.
        /// </summary>
        private void StopPatrol(bool invokeEvent)
        {
            bool wasActive = state != TORLERIA_PatrolAgentState.Stopped;
            motor?.ReleaseControl();
            state = TORLERIA_PatrolAgentState.Stopped;
            stateBeforePause = TORLERIA_PatrolAgentState.Stopped;
            currentWaypointIndex = -1;

            traversalDirection = 1;
            remainingWaitTime = 0f;

            if (invokeEvent && wasActive)
            {
                onPatrolStopped.Invoke();
            }
        }

        /// <summary>
        /// Refreshes the path's waypoint list before counting it, so Play sees children added since
        /// the last refresh. A missing motor is filled from the same GameObject.
        /// </summary>
        private bool ValidateConfiguration()
        {
            if (path == null)
            {
                Debug.LogWarning("TORLERIA_PatrolAgent : aucun chemin de patrouille n'est assigné.", this);
                return false;
            }

            path.RefreshWaypoints();
            if (path.WaypointCount == 0)
            {
                Debug.LogWarning("TORLERIA_PatrolAgent : le chemin ne contient aucun waypoint.", this);
                return false;
            }

            if (motor == null)
            {
                motor = GetComponent<TORLERIA_PatrolMotor>();
            }

            if (motor == null)
            {
                Debug.LogWarning("TORLERIA_PatrolAgent : aucun moteur de patrouille n'est assigné.", this);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares squared distances to the motor's position, which avoids square roots. Null
        /// waypoints are skipped, ties keep the lower index, and index 0 is returned when no
        /// waypoint is usable.
        /// </summary>
        private int FindClosestWaypointIndex()
        {
            int closestIndex = 0;
            float closestSquaredDistance = float.PositiveInfinity;

            for (int index = 0; index < path.WaypointCount; index++)
            {
                TORLERIA_PatrolWaypoint waypoint = path.GetWaypoint(index);
                if (waypoint == null)
                {
                    continue;
                }

                float squaredDistance = (waypoint.Position - motor.Position).sqrMagnitude;
                if (squaredDistance < closestSquaredDistance)
                {
                    closestSquaredDistance = squaredDistance;
                    closestIndex = index;
                }
            }

            return closestIndex;
        }

        /// <summary>
        /// Picks uniformly among the other indices. Random.Range with int bounds excludes the upper
        /// bound, so it draws one of count-1 values and shifts those at or above the current index
        /// up by one. Example: with 4 waypoints and current index 1, draws 0, 1 and 2 map to 0, 2
        /// and 3.
        /// </summary>
        private static int GetRandomWaypointIndex(int currentIndex, int waypointCount)
        {
            int randomIndex = Random.Range(0, waypointCount - 1);
            return randomIndex >= currentIndex ? randomIndex + 1 : randomIndex;
        }
    }
}
