/*
 * Tracks time in seconds and drives it every frame from Update while Playing. In Countdown mode it
 * counts down from a goal built from hours, minutes and seconds; in the other mode it counts up
 * from zero toward that goal, or with no goal at all. The state moves from Stopped to Playing, may
 * pause and resume, and ends at GoalReached; Stop and Restart both reset the time. currentTime,
 * state and initialized are shared by every method, and Initialize runs lazily, so public calls
 * made before Awake still start from a valid reset. TimeChanged reports every change in value,
 * while the UnityEvents mark state transitions.
 */
using UnityEngine;
using UnityEngine.Events;

namespace TORLERIA
{
    /// <summary>
    /// Timer component controlled through Play, Pause, Stop and Restart.
    /// The configured mode decides whether the timer counts up or counts down.
    /// </summary>
    public class TORLERIA_Timer : MonoBehaviour
    {
        [SerializeField] private TORLERIA_TimerMode mode = TORLERIA_TimerMode.Countdown;
        [SerializeField, Min(0f)] private int goalHours;
        [SerializeField, Range(0, 59)] private int goalMinutes = 1;
        [SerializeField, Range(0, 59)] private int goalSeconds;
        [SerializeField] private bool stopwatchHasGoal = true;
        [SerializeField] private bool playOnStart;
        [SerializeField] private bool useUnscaledTime;

        [SerializeField] private UnityEvent onStarted = new UnityEvent();
        [SerializeField] private UnityEvent onPaused = new UnityEvent();
        [SerializeField] private UnityEvent onStopped = new UnityEvent();
        [SerializeField] private UnityEvent onGoalReached = new UnityEvent();

        /// <summary>
        /// Holds the remaining seconds in Countdown mode and the elapsed seconds otherwise.
        /// </summary>
        private float currentTime;
        private TORLERIA_TimerState state;
        /// <summary>
        /// Makes Initialize reset the timer only once. RestoreSilently also sets this flag, so a
        /// later Initialize cannot overwrite restored values.
        /// </summary>
        private bool initialized;

        public TORLERIA_TimerMode Mode => mode;
        public TORLERIA_TimerState State => state;
        public float CurrentTime => currentTime;
        /// <summary>
        /// Goal in seconds. For example, 1 h 2 min 3 s gives 3600 + 120 + 3 = 3723.
        /// </summary>
        public float GoalTime => goalHours * 3600f + goalMinutes * 60f + goalSeconds;
        public bool HasGoal => mode == TORLERIA_TimerMode.Countdown || stopwatchHasGoal;
        public bool IsPlaying => state == TORLERIA_TimerState.Playing;

        public event System.Action<TORLERIA_Timer> TimeChanged;

        private void Awake()
        {
            Initialize();
        }

        private void Start()
        {
            // Skips auto-play when a parent TORLERIA_SaveableObject exists (inactive ones included)
            // while a load is in progress, so Play cannot overwrite the state the load restores.
            bool ownedByLoadedSave = TORLERIA_SaveManager.IsLoadInProgress
                && GetComponentInParent<TORLERIA_SaveableObject>(true) != null;
            if (playOnStart && !ownedByLoadedSave)
                Play();
        }

        private void Update()
        {
            if (state != TORLERIA_TimerState.Playing || TORLERIA_SaveManager.IsLoadInProgress)
                return;

            float delta = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            // A zero delta, such as scaled time under a timeScale of 0, skips the update and sends
            // no notification.
            if (delta <= 0f)
                return;

            if (mode == TORLERIA_TimerMode.Countdown)
            {
                // Clamps at zero. For example, 0.01 s remaining with a delta of 0.016 gives 0, and
                // the goal is reached this frame.
                currentTime = Mathf.Max(0f, currentTime - delta);
                NotifyTimeChanged();
                if (currentTime <= 0f)
                    ReachGoal();
            }
            else
            {
                currentTime += delta;
                if (stopwatchHasGoal && currentTime >= GoalTime)
                {
                    // Snaps any overshoot to the goal. For example, with a goal of 60, 59.99 +
                    // 0.02 is shown as 60 rather than 60.01.
                    currentTime = GoalTime;
                    NotifyTimeChanged();
                    ReachGoal();
                }
                else
                {
                    NotifyTimeChanged();
                }
            }
        }

        private void OnValidate()
        {
            // Re-clamps the goal fields and recreates any null events, so later Invoke calls
            // always have a target.
            goalHours = Mathf.Max(0, goalHours);
            goalMinutes = Mathf.Clamp(goalMinutes, 0, 59);
            goalSeconds = Mathf.Clamp(goalSeconds, 0, 59);

            if (onStarted == null) onStarted = new UnityEvent();
            if (onPaused == null) onPaused = new UnityEvent();
            if (onStopped == null) onStopped = new UnityEvent();
            if (onGoalReached == null) onGoalReached = new UnityEvent();

            // Resets only in edit mode, so inspector edits preview the new starting time but never
            // reset a running timer.
            if (!Application.isPlaying)
                ResetCurrentTime();
        }

        public void Play()
        {
            Initialize();
            if (state == TORLERIA_TimerState.Playing)
                return;

            // Playing after the goal has been reached starts a fresh run instead of staying at the
            // goal.
            if (state == TORLERIA_TimerState.GoalReached)
                ResetCurrentTime();

            bool wasPaused = state == TORLERIA_TimerState.Paused;
            state = TORLERIA_TimerState.Playing;

            // Resuming from Paused fires no second onStarted.
            if (!wasPaused)
                onStarted.Invoke();

            // A goal of zero is reached immediately. For example, with all goal fields at 0, Play
            // fires onStarted and then onGoalReached at once.
            if (HasGoal && GoalTime <= 0f)
                ReachGoal();
        }

        public void Pause()
        {
            // Pausing works only from Playing. Any other state ignores the call and fires no
            // event.
            if (state != TORLERIA_TimerState.Playing)
                return;

            state = TORLERIA_TimerState.Paused;
            onPaused.Invoke();
        }

        public void Stop()
        {
            Initialize();
            // onStopped fires on every call, even when the timer is already stopped.
            state = TORLERIA_TimerState.Stopped;
            ResetCurrentTime();
            onStopped.Invoke();
        }

        public void Restart()
        {
            Initialize();
            // Forcing Stopped first keeps Play from returning early when the timer is already
            // playing, so onStarted always fires.
            state = TORLERIA_TimerState.Stopped;
            ResetCurrentTime();
            Play();
        }

        public void AddTime(float amount)
        {
            // AddTime always increases currentTime and RemoveTime always decreases it, whatever
            // the sign of the argument. In Countdown mode, adding time gives more time remaining.
            ModifyTime(Mathf.Abs(amount));
        }

        public void RemoveTime(float amount)
        {
            ModifyTime(-Mathf.Abs(amount));
        }

        public bool TryGetGaugeValue(out float value)
        {
            value = 0f;
            if (!HasGoal || GoalTime <= 0f)
                return false;

            // In Countdown mode this is the fraction of time remaining; otherwise it is the
            // fraction of the goal elapsed. For example, 15 s against a 60 s goal gives 0.25.
            value = Mathf.Clamp01(currentTime / GoalTime);
            return true;
        }

        internal void RestoreSilently(float restoredTime, TORLERIA_TimerState restoredState)
        {
            initialized = true;
            // Applies the same bounds as ModifyTime. The state is taken as given and may be
            // Playing with no transition event fired.
            currentTime = mode == TORLERIA_TimerMode.Countdown || stopwatchHasGoal
                ? Mathf.Clamp(restoredTime, 0f, GoalTime)
                : Mathf.Max(0f, restoredTime);

            state = restoredState;
            TimeChanged?.Invoke(this);
        }

        private void Initialize()
        {
            if (initialized)
                return;

            initialized = true;
            state = TORLERIA_TimerState.Stopped;
            ResetCurrentTime();
        }

        private void ModifyTime(float delta)
        {
            Initialize();

            float previous = currentTime;

            // The value is kept within 0 and GoalTime whenever a goal exists. For example, a
            // countdown with a 60 s goal and 50 s remaining plus AddTime(20) gives 60.
            if (mode == TORLERIA_TimerMode.Countdown || stopwatchHasGoal)
                currentTime = Mathf.Clamp(currentTime + delta, 0f, GoalTime);
            else
                currentTime = Mathf.Max(0f, currentTime + delta);

            // A change absorbed by the clamp, such as adding time at a full countdown, does
            // nothing and notifies no one.
            if (Mathf.Approximately(previous, currentTime))
                return;

            // Moving off the goal after it was reached sets the timer to Stopped, so Play is
            // needed to run again.
            if (state == TORLERIA_TimerState.GoalReached && !IsAtGoal())
                state = TORLERIA_TimerState.Stopped;

            NotifyTimeChanged();
            // Reaching the goal by hand while playing, such as RemoveTime down to zero in a
            // countdown, fires onGoalReached just as Update would.
            if (state == TORLERIA_TimerState.Playing && IsAtGoal())
                ReachGoal();
        }

        private bool IsAtGoal()
        {
            if (!HasGoal)
                return false;

            // A stopwatch without a goal is never at its goal.
            return mode == TORLERIA_TimerMode.Countdown
                ? currentTime <= 0f
                : currentTime >= GoalTime;
        }

        private void ReachGoal()
        {
            // Guards against firing onGoalReached twice for the same run.
            if (state == TORLERIA_TimerState.GoalReached)
                return;

            state = TORLERIA_TimerState.GoalReached;
            onGoalReached.Invoke();
        }

        private void ResetCurrentTime()
        {
            // A countdown starts full at GoalTime; a stopwatch starts at zero.
            currentTime = mode == TORLERIA_TimerMode.Countdown ? GoalTime : 0f;
            NotifyTimeChanged();
        }

        private void NotifyTimeChanged()
        {
            TimeChanged?.Invoke(this);
        }
    }
}
