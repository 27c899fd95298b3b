/*
 * Keeps an editor-authored list of avatar states, each with a stable id, a unique name and
 * optional links to an Input System action map and a UI state, plus a reference to the initial
 * state. Sanitize is the central repair pass: it drops null entries, gives fresh ids and unique
 * names to duplicates, trims link fields and re-resolves the initial reference. AddState and
 * SynchronizeActionMaps run it first, and OnValidate runs it whenever Unity validates the asset.
 * SynchronizeActionMaps then rewrites each action map link to the id and name currently found in
 * the assigned InputActionAsset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TORLERIA
{
    /// <summary>
    /// Common asset for ScriptableObjects holding named runtime states.
    /// </summary>
    public abstract class TORLERIA_StateSet : ScriptableObject
    {
    }

    /// <summary>
    /// Groups available avatar states and keeps Input System links authored in the editor.
    /// </summary>
    public sealed class TORLERIA_AvatarStateSet : TORLERIA_StateSet
    {
        [SerializeField] private InputActionAsset inputActions;
        [SerializeField] private List<PlayerStateConfiguration> states = new List<PlayerStateConfiguration>();
        [SerializeField, HideInInspector] private string initialStateId;
        [SerializeField, HideInInspector] private string initialStateName;

        public InputActionAsset InputActions => inputActions;

        public IReadOnlyList<PlayerStateConfiguration> States => states;

        public string InitialStateId => initialStateId;

        public string InitialStateName => initialStateName;

        public void AssignInputActions(InputActionAsset value)
        {
            inputActions = value;
            // Changing the asset re-resolves every state's action map link against it; links the
            // new asset cannot resolve are cleared.
            SynchronizeActionMaps();
        }

        public PlayerStateConfiguration FindState(string stateId, string stateName)
        {
            // The first entry matching either the id or the name is returned, so an earlier state
            // with a matching name wins over a later one with the matching id; Sanitize queries id
            // and name separately to avoid that.
            for (int i = 0; i < states.Count; i++)
            {
                PlayerStateConfiguration candidate = states[i];
                if (candidate == null)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(stateId) && candidate.stateId == stateId)
                {
                    return candidate;
                }

                // Name lookup ignores case while uniqueness elsewhere is ordinal, so "Idle" and
                // "idle" can both exist, and a lookup of either returns whichever comes first.
                if (!string.IsNullOrEmpty(stateName) && string.Equals(candidate.stateName, stateName, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        public PlayerStateConfiguration AddState(string stateName)
        {
            // Sanitizing first makes existing names trimmed and unique, so the new name only has
            // to avoid them.
            Sanitize();

            HashSet<string> usedNames = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < states.Count; i++)
            {
                if (states[i] != null && !string.IsNullOrEmpty(states[i].stateName))
                {
                    usedNames.Add(states[i].stateName);
                }
            }

            PlayerStateConfiguration state = new PlayerStateConfiguration
            {
                stateId = Guid.NewGuid().ToString(),
                stateName = MakeUniqueName(string.IsNullOrWhiteSpace(stateName) ? "Nouvel état" : stateName.Trim(), usedNames)
            };
            states.Add(state);
            return state;
        }

        public void RemoveStateAt(int index)
        {
            if (index < 0 || index >= states.Count)
            {
                return;
            }

            PlayerStateConfiguration removedState = states[index];
            states.RemoveAt(index);

            // A match on either half of the initial reference clears both, so no half-stale
            // reference survives.
            if (removedState != null && (removedState.stateId == initialStateId || removedState.stateName == initialStateName))
            {
                initialStateId = string.Empty;
                initialStateName = string.Empty;
            }
        }

        public void SetInitialState(string stateId, string stateName)
        {
            PlayerStateConfiguration state = FindState(stateId, stateName);
            // An unknown state clears the reference rather than keeping the old one.
            initialStateId = state != null ? state.stateId : string.Empty;
            initialStateName = state != null ? state.stateName : string.Empty;
        }

        public bool Sanitize()
        {
            bool changed = false;
            if (states == null)
            {
                states = new List<PlayerStateConfiguration>();
            }

            var ids = new HashSet<string>();
            var names = new HashSet<string>(StringComparer.Ordinal);
            // Walking backwards lets RemoveAt drop nulls without skipping entries, and means the
            // later of two duplicates keeps its id and name: two entries named "Idle" at indices 0
            // and 1 leave index 1 as "Idle" and rename index 0 to "Idle 2".
            for (int i = states.Count - 1; i >= 0; i--)
            {
                PlayerStateConfiguration state = states[i];
                if (state == null)
                {
                    states.RemoveAt(i);
                    changed = true;
                    continue;
                }

                if (string.IsNullOrEmpty(state.stateId) || !ids.Add(state.stateId))
                {
                    state.stateId = Guid.NewGuid().ToString();
                    ids.Add(state.stateId);
                    changed = true;
                }

                // A blank name becomes "État" plus its 1-based index, e.g. the entry at index 2
                // becomes "État 3".
                string uniqueName = MakeUniqueName(string.IsNullOrWhiteSpace(state.stateName) ? "État " + (i + 1) : state.stateName.Trim(), names);
                if (state.stateName != uniqueName)
                {
                    state.stateName = uniqueName;
                    changed = true;
                }

                // Link fields are trimmed, and null or blank ones become empty, so later empty
                // checks treat them alike.
                changed |= Normalize(ref state.linkedActionMapId);
                changed |= Normalize(ref state.linkedActionMapName);
                changed |= Normalize(ref state.uiStateId);
                changed |= Normalize(ref state.uiStateName);
            }

            // The initial reference is re-resolved after renames so its id and name always
            // describe the same existing state, or are both empty. Its id is matched first, so an
            // earlier state whose name differs only by case does not take its place.
            PlayerStateConfiguration initialState = FindState(initialStateId, null) ?? FindState(null, initialStateName);
            string sanitizedInitialId = initialState != null ? initialState.stateId : string.Empty;
            string sanitizedInitialName = initialState != null ? initialState.stateName : string.Empty;
            if (initialStateId != sanitizedInitialId || initialStateName != sanitizedInitialName)
            {
                initialStateId = sanitizedInitialId;
                initialStateName = sanitizedInitialName;
                changed = true;
            }

            return changed;
        }

        public bool SynchronizeActionMaps()
        {
            bool changed = Sanitize();
            for (int i = 0; i < states.Count; i++)
            {
                PlayerStateConfiguration state = states[i];
                if (state == null)
                {
                    continue;
                }

                InputActionMap actionMap = null;
                // The id is tried first so a renamed action map still resolves; the name is a
                // fallback for links without a valid id.
                if (inputActions != null && !string.IsNullOrEmpty(state.linkedActionMapId))
                {
                    actionMap = inputActions.FindActionMap(state.linkedActionMapId);
                }

                if (actionMap == null && inputActions != null && !string.IsNullOrEmpty(state.linkedActionMapName))
                {
                    actionMap = inputActions.FindActionMap(state.linkedActionMapName);
                }

                // The link is rewritten to the map's current id and name, or to two empty strings
                // when nothing resolves, including when no InputActionAsset is assigned.
                string resolvedId = actionMap != null ? actionMap.id.ToString() : string.Empty;
                string resolvedName = actionMap != null ? actionMap.name : string.Empty;
                if (state.linkedActionMapId != resolvedId || state.linkedActionMapName != resolvedName)
                {
                    state.linkedActionMapId = resolvedId;
                    state.linkedActionMapName = resolvedName;
                    changed = true;
                }
            }

            return changed;
        }

        private void OnValidate()
        {
            Sanitize();
        }

        private static bool Normalize(ref string value)
        {
            // Null or whitespace becomes empty; the return value says whether the field had to
            // change.
            string trimmed = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
            if (value == trimmed)
            {
                return false;
            }

            value = trimmed;
            return true;
        }

        private static string MakeUniqueName(string baseName, HashSet<string> usedNames)
        {
            string candidate = baseName;
            // HashSet.Add both tests and reserves the name, so names returned across calls on the
            // same set never collide; e.g. with "Run" and "Run 2" taken, "Run" yields "Run 3".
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
    }
}
