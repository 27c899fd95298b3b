/*
 * Drives a scene's UI as named states, each made of GameObject roots that are switched on together
 * plus enter and exit UnityEvents. The activeRoots list records what the current state turned on,
 * so the next switch can turn exactly those off before activating the new state's roots. Inspector
 * data is repaired by SanitizeStates, which keeps ids and names unique and the initial-state
 * reference consistent. The same singleton, kept across scene loads, also shows the current
 * interaction prompt, refreshed each frame to time its pressed look, drives a fade Animator and
 * loads scenes by name.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TORLERIA
{
    /// <summary>
    /// One UI state: stateId is a generated GUID string, stateName is unique within the manager's
    /// list, and either can be used to select the state.
    /// </summary>
    [Serializable]
    public class TORLERIA_UIStateConfiguration
    {
        [HideInInspector] public string stateId;
        public string stateName;
        public GameObject primaryRoot;
        public List<GameObject> secondaryRoots = new List<GameObject>();
        public UnityEvent onEnterState;
        public UnityEvent onExitState;
    }

    public class TORLERIA_UIManager : MonoBehaviour
    {
        [SerializeField] private List<TORLERIA_UIStateConfiguration> uiStates = new List<TORLERIA_UIStateConfiguration>();
        [SerializeField] private string initialStateId;
        [SerializeField] private string initialStateName;
        [SerializeField] private bool triggerCurrentStateEventsOnEnable;

        [Header("Interaction Input")]
        [SerializeField] private Image interactionInputImage;
        [SerializeField] private TMP_Text interactionInputText;
        [SerializeField, Min(0f)] private float pressedInteractionInputDuration = 0.12f;

        /// <summary>
        /// currentState is the state the manager treats as shown; activeRoots holds the roots it
        /// will turn off on the next switch, whether it turned them on or only recorded them.
        /// </summary>
        private TORLERIA_UIStateConfiguration currentState;
        private TORLERIA_InteractionInput currentInteractionInput;
        /// <summary>
        /// Unscaled time until which the prompt shows its pressed icon; 0 means not pressed.
        /// </summary>
        private float interactionInputPressedUntil;
        private readonly List<GameObject> activeRoots = new List<GameObject>();

        public static TORLERIA_UIManager instance;

        public IReadOnlyList<TORLERIA_UIStateConfiguration> UIStates => uiStates;
        public TORLERIA_UIStateConfiguration CurrentState => currentState;
        public string CurrentStateName => currentState != null ? currentState.stateName : string.Empty;

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                // A later duplicate destroys its whole GameObject, including any UI under it,
                // leaving the first instance in charge.
                Destroy(gameObject);
                return;
            }

            instance = this;
            SanitizeStates();
            DontDestroyOnLoad(gameObject);
        }

        private void OnEnable()
        {
            // Runs on every enable, so re-enabling the manager re-selects the initial state.
            InitializeState();
        }

        private void Start()
        {
            // Start sets the Animator's FadeOut bool to true, after OnEnable has picked the UI
            // state.
            FadeOut();
        }

        private void OnValidate()
        {
            SanitizeStates();
        }

        private void Update()
        {
            // The per-frame refresh is what returns a pressed prompt to its released icon once the
            // press time runs out, and it follows device changes.
            RefreshInteractionInputDisplay();
        }

        /// <summary>
        /// Changement d'état UI via Unity Event (nom de l'état ou GUID).
        /// </summary>
        public void SwitchUIState(string stateNameOrId)
        {
            if (string.IsNullOrWhiteSpace(stateNameOrId))
            {
                return;
            }

            // The same text is tried as both id and name, so callers may pass either.
            TORLERIA_UIStateConfiguration nextState = FindState(stateNameOrId, stateNameOrId);
            if (nextState == null)
            {
                return;
            }

            // Selecting the current state again re-applies its roots but runs no events.
            if (currentState == nextState)
            {
                ApplyStateRoots(nextState);
                return;
            }

            // The order matters: the old state's exit event runs while its roots are still active,
            // and the enter event runs after the new roots are on.
            currentState?.onExitState?.Invoke();
            currentState = nextState;
            ApplyStateRoots(nextState);
            currentState.onEnterState?.Invoke();
        }

        /// <summary>
        /// Restaure un état UI sans rejouer ses Unity Events.
        /// </summary>
        internal bool RestoreUIStateSilently(string stateNameOrId)
        {
            if (string.IsNullOrWhiteSpace(stateNameOrId))
            {
                return false;
            }

            TORLERIA_UIStateConfiguration nextState = FindState(stateNameOrId, stateNameOrId);
            if (nextState == null)
            {
                return false;
            }

            // Unlike SwitchUIState, no exit or enter event runs, even when the state changes.
            currentState = nextState;
            ApplyStateRoots(nextState);
            return true;
        }

        /// <summary>
        /// Vérifie qu'un état UI existe dans cette scène.
        /// </summary>
        public bool HasUIState(string stateNameOrId)
        {
            if (string.IsNullOrWhiteSpace(stateNameOrId))
            {
                return false;
            }

            return FindState(stateNameOrId, stateNameOrId) != null;
        }

        public void LoadScene(string sceneName)
        {
            if (string.IsNullOrWhiteSpace(sceneName))
            {
                Debug.LogError("TORLERIA_UIManager : aucun nom de scene n'a ete renseigne.", this);
                return;
            }

            sceneName = sceneName.Trim();
            // The trimmed name must be loadable from the build settings; otherwise an error is
            // logged and nothing loads.
            if (!Application.CanStreamedLevelBeLoaded(sceneName))
            {
                Debug.LogError("TORLERIA_UIManager : la scene '" + sceneName + "' est introuvable ou absente des Build Settings.", this);
                return;
            }

            SceneManager.LoadScene(sceneName);
        }

        public void QuitGame()
        {
            Application.Quit();
        }

        public void FadeIn()
        {
            SetFadeOut(false);
        }

        public void FadeOut()
        {
            SetFadeOut(true);
        }

        /// <summary>
        /// Affiche l'icône et le libellé de l'action interactive actuellement sélectionnée.
        /// </summary>
        public void SetInteractionInput(TORLERIA_InteractionInput interactionInput)
        {
            // Passing the prompt already shown keeps its pressed timer; a different one, or null,
            // resets the timer and redraws at once.
            if (currentInteractionInput == interactionInput)
            {
                return;
            }

            currentInteractionInput = interactionInput;
            interactionInputPressedUntil = 0f;
            RefreshInteractionInputDisplay();
        }

        private void SetFadeOut(bool fadeOut)
        {
            // Needs an Animator on this same GameObject with a bool parameter named "FadeOut";
            // without the Animator the call does nothing.
            Animator animator = GetComponent<Animator>();
            if (animator == null)
            {
                return;
            }

            animator.SetBool("FadeOut", fadeOut);
        }

        public void ClearInteractionInput()
        {
            SetInteractionInput(null);
        }

        /// <summary>
        /// Affiche l'état pressé correspondant au dispositif courant, puis rétablit l'état relâché.
        /// </summary>
        public void PressInteractionInput(TORLERIA_InteractionInput interactionInput)
        {
            if (interactionInput == null)
            {
                return;
            }

            // Pressing also selects the prompt. The timer uses unscaled time, so it still expires
            // while paused at time scale 0; with the default 0.12 s, a press at t = 10 shows the
            // pressed icon until t = 10.12.
            currentInteractionInput = interactionInput;
            interactionInputPressedUntil = Time.unscaledTime + pressedInteractionInputDuration;
            RefreshInteractionInputDisplay();
        }

        public TORLERIA_UIStateConfiguration AddState(string stateName)
        {
            // Existing names are sanitized first, so the new name only has to avoid trimmed,
            // unique ones; the events and list are created here so the new state is usable at
            // once.
            SanitizeStates();

            HashSet<string> usedNames = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < uiStates.Count; i++)
            {
                if (uiStates[i] != null && !string.IsNullOrEmpty(uiStates[i].stateName))
                {
                    usedNames.Add(uiStates[i].stateName);
                }
            }

            TORLERIA_UIStateConfiguration state = new TORLERIA_UIStateConfiguration
            {
                stateId = Guid.NewGuid().ToString(),
                stateName = MakeUniqueName(string.IsNullOrWhiteSpace(stateName) ? "Nouvel etat UI" : stateName.Trim(), usedNames),
                secondaryRoots = new List<GameObject>(),
                onEnterState = new UnityEvent(),
                onExitState = new UnityEvent()
            };

            uiStates.Add(state);
            return state;
        }

        public void RemoveStateAt(int index)
        {
            if (index < 0 || index >= uiStates.Count)
            {
                return;
            }

            // If the current state is removed, currentState is cleared but its roots stay in
            // activeRoots, so the next switch still turns them off.
            if (currentState == uiStates[index])
            {
                currentState = null;
            }

            uiStates.RemoveAt(index);
            // Re-sanitizing clears the initial reference if it pointed at the removed state.
            SanitizeStates();
        }

        public void SetInitialState(string stateId, string stateName)
        {
            // Null becomes empty, then the pair is resolved against the list, so an unknown state
            // clears both fields and a known one gets its real id and name.
            initialStateId = stateId ?? string.Empty;
            initialStateName = stateName ?? string.Empty;
            SanitizeInitialStateReference();
        }

        public string GetInitialStateNameOrId()
        {
            // The id is preferred since renames leave it unchanged; the name is returned only when
            // no id is stored.
            return string.IsNullOrEmpty(initialStateId) ? initialStateName : initialStateId;
        }

        public bool SanitizeStates()
        {
            if (uiStates == null)
            {
                // A missing list is replaced and reported as changed; the initial reference is not
                // checked on this path.
                uiStates = new List<TORLERIA_UIStateConfiguration>();
                return true;
            }

            bool changed = false;
            HashSet<string> ids = new HashSet<string>();
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

            // Backwards iteration lets nulls be removed in place and lets the later of two
            // duplicates keep its id and name; e.g. two "Menu" entries at indices 0 and 1 leave
            // index 1 as "Menu" and rename index 0 to "Menu 2".
            for (int i = uiStates.Count - 1; i >= 0; i--)
            {
                TORLERIA_UIStateConfiguration state = uiStates[i];
                if (state == null)
                {
                    uiStates.RemoveAt(i);
                    changed = true;
                    continue;
                }

                if (string.IsNullOrEmpty(state.stateId) || !ids.Add(state.stateId))
                {
                    state.stateId = Guid.NewGuid().ToString();
                    ids.Add(state.stateId);
                    changed = true;
                }

                string preferredName = string.IsNullOrWhiteSpace(state.stateName) ? "Etat UI " + (i + 1) : state.stateName.Trim();
                string uniqueName = MakeUniqueName(preferredName, names);
                if (state.stateName != uniqueName)
                {
                    state.stateName = uniqueName;
                    changed = true;
                }

                // Missing event and list objects are created so later code can use them, but this
                // alone is not reported as a change.
                if (state.onEnterState == null)
                {
                    state.onEnterState = new UnityEvent();
                }

                if (state.onExitState == null)
                {
                    state.onExitState = new UnityEvent();
                }

                if (state.secondaryRoots == null)
                {
                    state.secondaryRoots = new List<GameObject>();
                }

                HashSet<string> rootIds = new HashSet<string>();
                // Nulls, repeated roots (matched by entity id, keeping the last occurrence) and
                // any copy of the primary root are removed, so each root is activated once per
                // state.
                for (int c = state.secondaryRoots.Count - 1; c >= 0; c--)
                {
                    GameObject root = state.secondaryRoots[c];
                    if (root == null)
                    {
                        state.secondaryRoots.RemoveAt(c);
                        changed = true;
                        continue;
                    }

                    string rootId = root.GetEntityId().ToString();
                    if (!rootIds.Add(rootId) || root == state.primaryRoot)
                    {
                        state.secondaryRoots.RemoveAt(c);
                        changed = true;
                    }
                }
            }

            changed |= SanitizeInitialStateReference();
            return changed;
        }

        private void InitializeState()
        {
            SanitizeStates();

            TORLERIA_UIStateConfiguration nextState = null;
            if (!string.IsNullOrEmpty(initialStateId) || !string.IsNullOrEmpty(initialStateName))
            {
                nextState = FindState(initialStateId, initialStateName);
            }

            if (nextState == null && uiStates.Count > 0)
            {
                nextState = uiStates[0];
            }

            if (nextState == null)
            {
                return;
            }

            currentState = nextState;
            // Roots are only recorded, not activated or deactivated, so whatever the scene shows
            // is kept; recording them lets the first switch turn them off.
            TrackStateRoots(nextState);

            // Enter events replay on enable only when triggerCurrentStateEventsOnEnable is set,
            // and no exit event runs for the previous state.
            if (triggerCurrentStateEventsOnEnable)
            {
                nextState.onEnterState?.Invoke();
            }
        }

        private TORLERIA_UIStateConfiguration FindState(string stateId, string stateName)
        {
            // Names are unique only case-sensitively, so an exact name wins over a name that
            // differs by case, which is kept as the fallback.
            TORLERIA_UIStateConfiguration caseInsensitiveMatch = null;
            // Per entry, an id or exact-name match returns at once, so an earlier exact-name entry
            // wins over a later id match; e.g. with "Menu" and "Pause", a query of "menu" yields
            // "Menu" only through the case-insensitive fallback.
            for (int i = 0; i < uiStates.Count; i++)
            {
                TORLERIA_UIStateConfiguration candidate = uiStates[i];
                if (candidate == null)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(stateId) && candidate.stateId == stateId)
                {
                    return candidate;
                }

                if (!string.IsNullOrEmpty(stateName) && string.Equals(candidate.stateName, stateName, StringComparison.Ordinal))
                {
                    return candidate;
                }

                if (caseInsensitiveMatch == null && !string.IsNullOrEmpty(stateName) && string.Equals(candidate.stateName, stateName, StringComparison.OrdinalIgnoreCase))
                {
                    caseInsensitiveMatch = candidate;
                }
            }

            return caseInsensitiveMatch;
        }

        private bool SanitizeInitialStateReference()
        {
            // Both fields are rewritten from the one state found, so they never point at different
            // states; nothing found empties both.
            TORLERIA_UIStateConfiguration state = FindState(initialStateId, initialStateName);
            string resolvedId = state != null ? state.stateId : string.Empty;
            string resolvedName = state != null ? state.stateName : string.Empty;
            if (initialStateId == resolvedId && initialStateName == resolvedName)
            {
                return false;
            }

            initialStateId = resolvedId;
            initialStateName = resolvedName;
            return true;
        }

        private static string MakeUniqueName(string baseName, HashSet<string> usedNames)
        {
            // A blank base becomes "Etat UI", and suffixes start at 2; e.g. "Menu" with "Menu" and
            // "Menu 2" taken gives "Menu 3".
            string candidate = string.IsNullOrWhiteSpace(baseName) ? "Etat UI" : baseName.Trim();
            if (usedNames.Add(candidate))
            {
                return candidate;
            }

            int suffix = 2;
            while (!usedNames.Add(candidate + " " + suffix))
            {
                suffix++;
            }

            return candidate + " " + suffix;
        }

        private void ApplyStateRoots(TORLERIA_UIStateConfiguration state)
        {
            // Everything from the previous state is turned off first, so a root shared by both
            // states is switched off and back on, firing its disable and enable callbacks.
            DisableActiveRoots();
            if (state == null)
            {
                return;
            }

            TryActivateRoot(state.primaryRoot);
            for (int i = 0; i < state.secondaryRoots.Count; i++)
            {
                TryActivateRoot(state.secondaryRoots[i]);
            }
        }

        private void DisableActiveRoots()
        {
            // Roots destroyed since they were recorded compare equal to null and are skipped.
            for (int i = activeRoots.Count - 1; i >= 0; i--)
            {
                GameObject root = activeRoots[i];
                if (root != null)
                {
                    root.SetActive(false);
                }
            }

            activeRoots.Clear();
        }

        private void TryActivateRoot(GameObject root)
        {
            // Skipping roots already listed keeps activeRoots free of repeats.
            if (root == null || activeRoots.Contains(root))
            {
                return;
            }

            root.SetActive(true);
            activeRoots.Add(root);
        }

        private void TrackStateRoots(TORLERIA_UIStateConfiguration state)
        {
            activeRoots.Clear();
            if (state == null)
            {
                return;
            }

            TrackRoot(state.primaryRoot);
            for (int i = 0; i < state.secondaryRoots.Count; i++)
            {
                TrackRoot(state.secondaryRoots[i]);
            }
        }

        private void TrackRoot(GameObject root)
        {
            if (root == null || activeRoots.Contains(root))
            {
                return;
            }

            activeRoots.Add(root);
        }

        private void RefreshInteractionInputDisplay()
        {
            if (currentInteractionInput == null)
            {
                SetInteractionInputDisplay(null, string.Empty, false);
                return;
            }

            // Without a device manager, the keyboard and mouse icon is shown.
            TORLERIA_InputDevice device = TORLERIA_DeviceManager.instance != null ? TORLERIA_DeviceManager.instance.CurrentInputDevice : TORLERIA_InputDevice.KeyboardMouse;
            bool pressed = Time.unscaledTime < interactionInputPressedUntil;
            SetInteractionInputDisplay(currentInteractionInput.GetIcon(device, pressed), currentInteractionInput.DisplayText, true);
        }

        private void SetInteractionInputDisplay(Sprite icon, string label, bool visible)
        {
            if (interactionInputImage != null)
            {
                interactionInputImage.sprite = icon;
                // The image is hidden when there is no icon and the text when the label is blank,
                // even while a prompt is set.
                interactionInputImage.gameObject.SetActive(visible && icon != null);
            }

            if (interactionInputText != null)
            {
                interactionInputText.text = visible ? label : string.Empty;
                interactionInputText.gameObject.SetActive(visible && !string.IsNullOrWhiteSpace(label));
            }
        }
    }
}
