/*
 * Serializable data types that configure player states and the actions that move between them. A
 * state configuration links a state to an action map and a UI state by id and name. An action
 * bundles an input with cooldown, exit delay, targeting, impact spawning, a list of state changes
 * and UnityEvent feedback, plus runtime-only fields that are not saved.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace TORLERIA
{
    [System.Serializable]
    public class PlayerStateConfiguration
    {
        /// <summary>
        /// FormerlySerializedAs lets data saved under the older field names load into these fields,
        /// and both fields are hidden from the Inspector.
        /// </summary>
        [HideInInspector]
        [FormerlySerializedAs("actionMapId")]
        public string stateId;

        [HideInInspector]
        [FormerlySerializedAs("actionMapName")]
        public string stateName;

        public string linkedActionMapId;
        public string linkedActionMapName;
        public bool allowImmediateEvents = true;
        public bool allowContextualEvents = true;
        public PlayerStateGameStateChange gameStateChange;

        public string uiStateId;
        public string uiStateName;

        public string GetStateNameOrId()
        {
            // The id wins whenever it is set; a null or empty id falls back to the name, which may
            // itself be empty.
            return string.IsNullOrEmpty(stateId) ? stateName : stateId;
        }
    }

    [System.Serializable]
    public class PlayerActionStateChange
    {
        public PlayerActionStateTarget target;

        public string targetStateId;
        public string targetStateName;

        public TORLERIA_GameState targetGameState;
        public string returnStateId;
        public string returnStateName;

        public TORLERIA_GameState returnGameState;
    }

    [System.Serializable]
    public class PlayerAction
    {
        public TORLERIA_InteractionInput input;
        public PlayerInputTransitionExitMode exitMode;
        public TORLERIA_AvatarMovementModeChange avatarMovementModeChange;
        public TORLERIA_AvatarRuleTargetSource targetSource;
        public TORLERIA_AvatarRuleOrigin origin;
        public Transform customOrigin;
        public TORLERIA_AvatarRuleDirection direction;
        public float cooldown = 0.2f;
        public float exitDelay = 0.2f;
        public List<PlayerActionStateChange> stateChanges = new List<PlayerActionStateChange>();
        public InteractiveElementStates targetState = InteractiveElementStates.Reacting;
        public float maxDistance = 50f;
        public bool instantiateAtImpact;
        public GameObject impactPrefab;
        public float impactSurfaceOffset = 0.01f;

        public UnityEvent feedbacks = new UnityEvent();
        public UnityEvent onExitState = new UnityEvent();

        /// <summary>
        /// These fields are excluded from serialization, so they are not saved with the asset and
        /// start at their defaults after each load.
        /// </summary>
        [NonSerialized] public float nextAllowedTime;
        [NonSerialized] public Coroutine exitCoroutine;
        [NonSerialized] public bool isWaitingForRelease;
    }
}
