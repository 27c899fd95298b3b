/*
 * Holds the current state of an interactive element and announces each change through
 * StateChanged. RequestStateChange first offers the change to StateChangeRequested listeners; if
 * none marks it handled, ApplyState commits it. Entering Reacting or Completed can schedule a
 * coroutine that requests a return state after a delay, and this return also passes through the
 * listeners. The save system reads the remaining delay with TryGetPendingAutoReturn and restores
 * state and pending return through RestoreStateSilently without firing StateChanged. The Passer
 * methods are further entry points into the same request path.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace TORLERIA
{
    /// <summary>
    /// IsHandled can only go from false to true; any listener calling MarkHandled suppresses the
    /// default ApplyState, and the change is left to that listener.
    /// </summary>
    public sealed class TORLERIA_InteractiveStateChangeRequest
    {
        public TORLERIA_InteractiveStateChangeRequest(
            TORLERIA_InteractiveState target,
            InteractiveElementStates requestedState,
            TORLERIA_AvatarManager sourceAvatar)
        {
            Target = target;
            RequestedState = requestedState;
            SourceAvatar = sourceAvatar;
        }

        public TORLERIA_InteractiveState Target { get; }
        public InteractiveElementStates RequestedState { get; }
        public TORLERIA_AvatarManager SourceAvatar { get; }
        public bool IsHandled { get; private set; }

        public void MarkHandled()
        {
            IsHandled = true;
        }
    }

    public class TORLERIA_InteractiveState : MonoBehaviour
    {
        [SerializeField]
        [FormerlySerializedAs("etatDeLElementInteractif")]
        [HideInInspector]
        private InteractiveElementStates initialState;

        /// <summary>
        /// Return delays are in seconds; OnValidate clamps both to zero or more.
        /// </summary>
        [HideInInspector]
        [SerializeField] private float reactingReturnDelay = 0.2f;
        [HideInInspector]
        [SerializeField] private bool autoReturnFromReacting;
        [HideInInspector]
        [SerializeField] private InteractiveElementStates reactingReturnState;
        [HideInInspector]
        [SerializeField] private TORLERIA_InteractionInput reactingInteractionInput;

        [HideInInspector]
        [SerializeField] private float completedReturnDelay = 0.2f;
        [HideInInspector]
        [SerializeField] private bool autoReturnFromCompleted;
        [HideInInspector]
        [SerializeField] private InteractiveElementStates completedReturnState;

        public bool debugObject;

        private InteractiveElementStates currentState;
        private Coroutine autoReturnCoroutine;
        private InteractiveElementStates autoReturnTargetState;
        /// <summary>
        /// While false, no return is scheduled and a restored return is left pending.
        /// </summary>
        private bool automaticTransitionsEnabled = true;
        /// <summary>
        /// -1 means nothing is scheduled; otherwise this is the Time.time at which the running
        /// return fires.
        /// </summary>
        private float autoReturnDueTime = -1;
        /// <summary>
        /// Set when a restored return could not start yet, because the component was inactive or
        /// transitions were off; it is consumed by OnEnable.
        /// </summary>
        private bool hasPendingRestoredAutoReturn;
        private float pendingRestoredAutoReturnDelay;
        /// <summary>
        /// Set by RestoreStateSilently so Start does not announce the initial state over the
        /// restored one.
        /// </summary>
        private bool stateRestoredBeforeStart;

        public InteractiveElementStates InitialState { get => initialState; set { initialState = value; } }
        public InteractiveElementStates CurrentState => currentState;
        public TORLERIA_InteractionInput ReactingInteractionInput => reactingInteractionInput;

        public event Action<TORLERIA_InteractiveStateChangeRequest> StateChangeRequested;
        public event Action<InteractiveElementStates> StateChanged;

        private void OnEnable()
        {
            // OnEnable runs on first activation, before Start, and on every re-enable; the
            // restored return starts only when transitions are enabled, otherwise it stays
            // pending.
            if (!hasPendingRestoredAutoReturn || !automaticTransitionsEnabled)
            {
                return;
            }

            hasPendingRestoredAutoReturn = false;
            StartAutoReturn(pendingRestoredAutoReturnDelay, autoReturnTargetState);
        }
        private void Awake()
        {
            // The state is assigned without an event; the first StateChanged is raised in Start.
            currentState = initialState;
        }
        private void Start()
        {
            if (debugObject)
            {
                print("OBJET : " + currentState);
            }

            // Start skips the initial announcement after a silent restore, or while a save load is
            // running for an object under a TORLERIA_SaveableObject; the true argument also finds
            // inactive parents.
            if (stateRestoredBeforeStart || (TORLERIA_SaveManager.IsLoadInProgress && GetComponentInParent<TORLERIA_SaveableObject>(true) != null))
            {
                return;
            }

            StateChanged?.Invoke(currentState);
        }

        public void PasserLElementInteractifA(InteractiveElementStates nouvelEtat)
        {
            RequestStateChange(nouvelEtat);
        }

        public void RequestStateChange(
            InteractiveElementStates requestedState,
            TORLERIA_AvatarManager sourceAvatar = null)
        {
            // A request for the current state is dropped before any listener sees it.
            if (requestedState == currentState)
            {
                return;
            }

            var request = new TORLERIA_InteractiveStateChangeRequest(
                this,
                requestedState,
                sourceAvatar);
            StateChangeRequested?.Invoke(request);

            // Listeners run synchronously inside Invoke, so IsHandled already reflects their
            // decision here.
            if (!request.IsHandled)
            {
                ApplyState(requestedState);
            }
        }

        public void ApplyState(InteractiveElementStates newState)
        {
            // Cancellation happens before the equality check, so ApplyState with the current state
            // still cancels a scheduled return; RequestStateChange drops that case before reaching
            // this point.
            StopAutoReturn();
            CancelInvoke();

            if (newState == currentState)
            {
                return;
            }

            currentState = newState;

            if (debugObject)
            {
                print("OBJET : " + currentState);
            }

            StateChanged?.Invoke(currentState);
            // The return is scheduled from currentState after the listeners have run.
            if (automaticTransitionsEnabled)
            {
                TryStartAutoReturn(currentState);
            }
        }

        public void SetAutomaticTransitionsEnabled(bool value)
        {
            automaticTransitionsEnabled = value;
            // Turning transitions off drops a running return and any pending restored one; turning
            // them back on does not restart either.
            if (!automaticTransitionsEnabled)
            {
                StopAutoReturn();
            }
        }

        /// <summary>
        /// A pending restored return takes priority; otherwise the remaining time is dueTime minus
        /// Time.time, clamped at zero. For example, due at 12.5 and queried at 12.0 gives 0.5.
        /// targetState is written even when the method returns false.
        /// </summary>
        internal bool TryGetPendingAutoReturn(
            out InteractiveElementStates targetState,
            out float remainingDelay)
        {
            targetState = autoReturnTargetState;

            if (hasPendingRestoredAutoReturn)
            {
                remainingDelay = Mathf.Max(0f, pendingRestoredAutoReturnDelay);
                return true;
            }

            if (autoReturnCoroutine == null || autoReturnDueTime < 0f)
            {
                remainingDelay = 0f;
                return false;
            }

            remainingDelay = Mathf.Max(0f, autoReturnDueTime - Time.time);
            return true;
        }

        /// <summary>
        /// The state is set without raising StateChanged. When the component is active and
        /// transitions are on, the return starts now; otherwise it waits for OnEnable.
        /// </summary>
        internal void RestoreStateSilently(
            InteractiveElementStates restoredState,
            bool restoreAutoReturn,
            InteractiveElementStates returnState,
            float remainingDelay)
        {
            StopAutoReturn();
            currentState = restoredState;
            stateRestoredBeforeStart = true;
            autoReturnTargetState = returnState;
            pendingRestoredAutoReturnDelay = Mathf.Max(0f, remainingDelay);
            hasPendingRestoredAutoReturn = restoreAutoReturn;

            if (hasPendingRestoredAutoReturn && isActiveAndEnabled && automaticTransitionsEnabled)
            {
                hasPendingRestoredAutoReturn = false;
                StartAutoReturn(pendingRestoredAutoReturnDelay, autoReturnTargetState);
            }
        }

        public void PasserEnIdle()
        {
            PasserLElementInteractifA(InteractiveElementStates.Idle);
        }

        public void PasserEnReacting()
        {
            PasserLElementInteractifA(InteractiveElementStates.Reacting);
        }

        public void PasserEnCompleted()
        {
            PasserLElementInteractifA(InteractiveElementStates.Completed);
        }

        public void PasserEnNone()
        {
            PasserLElementInteractifA(InteractiveElementStates.None);
        }

        private void OnValidate()
        {
            if (reactingReturnDelay < 0f)
            {
                reactingReturnDelay = 0f;
            }

            if (completedReturnDelay < 0f)
            {
                completedReturnDelay = 0f;
            }
        }

        private void OnDisable()
        {
            StopAutoReturn();
        }

        private void TryStartAutoReturn(InteractiveElementStates state)
        {
            // StartCoroutine needs an active, enabled behaviour, so an inactive element schedules
            // no return for this state.
            if (!isActiveAndEnabled)
            {
                return;
            }

            if (state == InteractiveElementStates.Reacting && autoReturnFromReacting)
            {
                StartAutoReturn(reactingReturnDelay, reactingReturnState);
                return;
            }

            if (state == InteractiveElementStates.Completed && autoReturnFromCompleted)
            {
                StartAutoReturn(completedReturnDelay, completedReturnState);
            }
        }

        /// <summary>
        /// With a zero delay nothing is yielded, so the body runs to completion inside
        /// StartCoroutine.
        /// </summary>
        private System.Collections.IEnumerator ReturnAfterDelay(float delay, InteractiveElementStates targetState)
        {
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
            }

            // The handle and due time are cleared before the request, so the StopAutoReturn run by
            // the resulting ApplyState does not stop this coroutine.
            autoReturnCoroutine = null;
            autoReturnDueTime = -1f;
            // The return goes through the request path, so StateChangeRequested listeners can
            // intercept or take over an automatic return.
            PasserLElementInteractifA(targetState);
        }

        private void StartAutoReturn(float delay, InteractiveElementStates targetState)
        {
            autoReturnTargetState = targetState;
            // Negative delays are treated as zero; the due time feeds TryGetPendingAutoReturn.
            autoReturnDueTime = Time.time + Mathf.Max(0f, delay);
            Coroutine coroutine = StartCoroutine(
                ReturnAfterDelay(Mathf.Max(0f, delay), targetState)
            );

            // A zero delay has already finished inside StartCoroutine; a return that its target
            // state started there keeps its own handle, so later cancels still stop it.
            if (delay > 0f)
            {
                autoReturnCoroutine = coroutine;
            }
        }

        /// <summary>
        /// Clears every form of pending return: Invoke calls, a restored return not yet started,
        /// the due time and the running coroutine.
        /// </summary>
        private void StopAutoReturn()
        {
            CancelInvoke();
            hasPendingRestoredAutoReturn = false;
            autoReturnDueTime = -1f;

            if (autoReturnCoroutine == null)
            {
                return;
            }

            StopCoroutine(autoReturnCoroutine);
            autoReturnCoroutine = null;
        }
    }
}
