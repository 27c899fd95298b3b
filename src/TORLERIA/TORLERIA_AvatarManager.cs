using System;
using System.Collections;
using System.Collections.Generic;
using AK.Wwise;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace TORLERIA
{
    [RequireComponent(typeof(PlayerInput))]
    public class TORLERIA_AvatarManager : MonoBehaviour
    {
        private const string DiscussionStateName = "Discussion";
        private const int MaxQueuedPlayerStateSwitches = 8;

        public bool debugPlayer;
        [Header("Avatar Context")]
        [SerializeField]
        private TORLERIA_AvatarRole avatarRole;
        [SerializeField]
        private TORLERIA_UIManager uiManager;
        [SerializeField]
        private bool locallyControlled = true;
        [SerializeField]
        private List<PlayerAction> playerActions = new List<PlayerAction>();

        private TORLERIA_InteractiveState currentInteractiveElement;
        private TORLERIA_InteractiveState proximityInteractiveElement;
        private TORLERIA_InteractiveState gazeInteractiveElement;
        private TORLERIA_InteractiveState cursorInteractiveElement;
        private TORLERIA_InteractiveState contextualInteractiveElement;
        private TORLERIA_InteractionInput contextualInteractionInput;
        private readonly Dictionary<UnityEngine.Object, TORLERIA_InteractionInput> supplementalInputs = new Dictionary<UnityEngine.Object, TORLERIA_InteractionInput>();
        private PlayerInput myPlayerInput;
        private InputActionMap currentActionMap;
        private InputActionAsset subscribedActionsAsset;
        private PlayerStateConfiguration currentPlayerState;
        private PlayerStateConfiguration previousPlayerState;
        private TORLERIA_AvatarRules avatarRules;
        private string previousStateBeforeDiscussionId;
        private string previousStateBeforeDiscussionName;
        private bool hasInitializedPlayerState;
        private bool isSwitchingPlayerState;
        private bool isProcessingQueuedPlayerStateSwitch;
        private string queuedPlayerStateSwitch;

        /// <summary>Gets PlayerInput native attaché à cet avatar.</summary>
        public PlayerInput MyPlayerInput => myPlayerInput;

        /// <summary>Gets configuration d'avatar utilisée par ce joueur.</summary>
        public TORLERIA_AvatarRole AvatarRole => avatarRole;

        /// <summary>Gets a value indicating whether cet avatar lit directement les inputs locaux.</summary>
        public bool IsLocallyControlled => locallyControlled;

        /// <summary>Gets Camera associée à ce joueur quand PlayerInput en expose une.</summary>
        public Camera PlayerCamera => myPlayerInput != null ? myPlayerInput.camera : null;

        /// <summary>Gets actionMap actuellement activée pour ce joueur.</summary>
        public InputActionMap CurrentActionMap => currentActionMap;

        /// <summary>Gets états disponibles dans la configuration assignée.</summary>
        public IReadOnlyList<PlayerStateConfiguration> PlayerStates => avatarRole != null && avatarRole.StateSet != null ? avatarRole.StateSet.States : Array.Empty<PlayerStateConfiguration>();

        /// <summary>Gets actions joueur réactives configurées pour cet avatar.</summary>
        public List<PlayerAction> PlayerActions => playerActions;

        /// <summary>Gets état joueur actif.</summary>
        public PlayerStateConfiguration CurrentPlayerState => currentPlayerState;

        /// <summary>Gets état joueur actif précédent.</summary>
        public PlayerStateConfiguration PreviousPlayerState => previousPlayerState;

        /// <summary>Gets nom de l'état joueur actif.</summary>
        public string CurrentPlayerStateName => currentPlayerState != null ? currentPlayerState.stateName : string.Empty;

        /// <summary>Gets élément actuellement prioritaire utilisé par les actions avatar.</summary>
        public TORLERIA_InteractiveState CurrentInteractiveElement => currentInteractiveElement;

        /// <summary>Gets élément interactif proche.</summary>
        public TORLERIA_InteractiveState ProximityInteractiveElement => proximityInteractiveElement;

        /// <summary>Gets élément interactif actuellement regardé via gaze.</summary>
        public TORLERIA_InteractiveState GazeInteractiveElement => gazeInteractiveElement;

        /// <summary>Gets élément interactif actuellement visé via cursor.</summary>
        public TORLERIA_InteractiveState CursorInteractiveElement => cursorInteractiveElement;

        /// <summary>Gets élément de regard-visée actuellement contextuel.</summary>
        public TORLERIA_InteractiveState ContextualInteractiveElement => contextualInteractiveElement;

        /// <summary>Declares l'événement déclenché quand le contrôle local change.</summary>
        public event Action<bool> LocalControlChanged;

        /// <summary>Declares l'événement déclenché quand un état joueur devient actif.</summary>
        public event Action<PlayerStateConfiguration, PlayerStateConfiguration> PlayerStateChanged;

        /// <summary>Declares l'événement déclenché quand une action InputSystem démarre.</summary>
        public event Action<InputAction> InputActionStarted;

        /// <summary>Declares l'événement déclenché quand une action InputSystem termine son cycle.</summary>
        public event Action<InputAction> InputActionPerformed;

        /// <summary>Declares l'événement déclenché quand une action InputSystem est annulée.</summary>
        public event Action<InputAction> InputActionCanceled;

        /// <summary>Gets a value indicating whether l'état joueur actif autorise les actions immédiates.</summary>
        public bool AllowsImmediateEvents => currentPlayerState == null || currentPlayerState.allowImmediateEvents;

        /// <summary>Gets a value indicating whether l'état joueur actif autorise les actions contextuelles.</summary>
        public bool AllowsContextualEvents => currentPlayerState == null || currentPlayerState.allowContextualEvents;

        #region Cycle de vie

        // Prépare les références InputSystem de l'avatar.
        private void Awake()
        {
            myPlayerInput = GetComponent<PlayerInput>();
            avatarRules = GetComponent<TORLERIA_AvatarRules>();
        }

        // Nettoie les actions invalides quand le composant est modifié dans l'inspecteur.
        private void OnValidate()
        {
            SanitizePlayerActions();
        }

        // Active les abonnements locaux et enregistre l'avatar dans le registre.
        private void OnEnable()
        {
            CachePlayerInput();
            TORLERIA_AvatarRegistry.Register(this);
            ApplyLocalControlState();
        }

        // Retire les listeners, désactive les maps complémentaires et désenregistre l'avatar.
        private void OnDisable()
        {
            // The contextual element's StateChanged handler must be removed before disabling.
            // Otherwise the element keeps a reference to this avatar and calls it while it is
            // disabled.
            SetContextualInteractiveElement(null);
            DisableSupplementalActionMaps();
            UnsubscribeFromActions();
            TORLERIA_AvatarRegistry.Unregister(this);
        }

        // Synchronise les transitions et les inputs UI contextuels activés par TORLERIA_AvatarRules.
        private void Update()
        {
            // The contextual element is cleared when the element is destroyed. Unity's overloaded
            // null check then makes the stale input visible here, and the UI prompt is removed on
            // the next frame.
            if (contextualInteractiveElement == null && contextualInteractionInput != null)
            {
                contextualInteractionInput = null;
                ResolveUIManager()?.ClearInteractionInput();
            }

            // Map sync runs every frame because PlayerInput can switch maps without notifying this
            // component.
            if (locallyControlled)
            {
                RefreshCurrentActionMap();
                RefreshSupplementalActionMaps();
            }
        }

        #endregion

        #region Configuration

        /// <summary>Active ou désactive la lecture directe du PlayerInput local.</summary>
        /// <param name="value">Nouvel état de contrôle local.</param>
        public void SetLocallyControlled(bool value)
        {
            if (locallyControlled == value)
            {
                return;
            }

            locallyControlled = value;

            if (isActiveAndEnabled)
            {
                ApplyLocalControlState();
            }

            LocalControlChanged?.Invoke(locallyControlled);
        }

        /// <summary>Associe un UIManager dédié à cet avatar.</summary>
        /// <param name="value">UIManager souhaité pour cet avatar local.</param>
        public void SetUIManager(TORLERIA_UIManager value)
        {
            uiManager = value;
        }

        /// <summary>Active ou désactive les références locales directes.</summary>
        private void ApplyLocalControlState()
        {
            CachePlayerInput();

            if (myPlayerInput == null)
            {
                return;
            }

            // Releasing local control unsubscribes first, so no callback can fire while input is
            // shutting down. It also disables PlayerInput, so this avatar stops reading devices
            // entirely.
            if (!locallyControlled)
            {
                UnsubscribeFromActions();
                // DeactivateInput is called before enabled is set to false, so the active map is
                // disabled on purpose rather than left in whatever state disabling the component
                // produces.
                myPlayerInput.DeactivateInput();
                myPlayerInput.enabled = false;
                currentActionMap = null;
                DisableSupplementalActionMaps();
                return;
            }

            if (!myPlayerInput.enabled)
            {
                myPlayerInput.enabled = true;
            }

            if (!myPlayerInput.inputIsActive)
            {
                myPlayerInput.ActivateInput();
            }

            // Subscribing happens before state initialization, so callbacks from the map activated
            // by the initial state are already received.
            SubscribeToActions();
            InitializePlayerState();
            RefreshSupplementalActionMaps();
        }

        /// <summary>Récupère les composants d'entrée locaux si nécessaire.</summary>
        private void CachePlayerInput()
        {
            if (myPlayerInput == null)
            {
                myPlayerInput = GetComponent<PlayerInput>();
            }

            if (avatarRules == null)
            {
                avatarRules = GetComponent<TORLERIA_AvatarRules>();
            }
        }

        /// <summary>Synchronise l'état actif avec la map native actuellement active.</summary>
        private void InitializePlayerState()
        {
            CachePlayerInput();

            if (!locallyControlled || myPlayerInput == null)
            {
                return;
            }

            currentActionMap = myPlayerInput.currentActionMap;

            PlayerStateConfiguration initialState = null;
            TORLERIA_AvatarStateSet stateSet = avatarRole != null ? avatarRole.StateSet : null;

            // The state set's configured initial state takes priority. After that comes the state
            // linked to PlayerInput's current map, then the first declared state.
            if (stateSet != null && (!string.IsNullOrEmpty(stateSet.InitialStateId) || !string.IsNullOrEmpty(stateSet.InitialStateName)))
            {
                initialState = FindStateConfiguration(stateSet.InitialStateId, stateSet.InitialStateName);
            }

            if (initialState == null && currentActionMap != null)
            {
                initialState = FindStateConfigurationByActionMap(currentActionMap);
            }

            if (initialState == null && PlayerStates.Count > 0)
            {
                initialState = PlayerStates[0];
            }

            if (initialState != null)
            {
                PlayerStateConfiguration previousState = currentPlayerState;

                previousPlayerState = previousState;
                currentPlayerState = initialState;
                // During initialization, the map is activated before the outputs so that the new
                // state's map is live when its game and UI side effects and rules run.
                ActivateLinkedActionMap(initialState);
                ApplyStateOutputs(initialState);
                ExecuteAvatarRules(initialState);
                PlayerStateChanged?.Invoke(previousState, currentPlayerState);
            }

            // This flag is set even when no state was found. Otherwise RefreshCurrentActionMap
            // would call InitializePlayerState again on every frame.
            hasInitializedPlayerState = true;

            if (debugPlayer)
            {
                string stateName = currentPlayerState != null ? currentPlayerState.stateName : "[Aucun]";
                string actionMapName = currentActionMap != null ? currentActionMap.name : "[Aucune]";
                print($"JOUEUR : Etat={stateName} | ActionMap={actionMapName}");
            }
        }

        /// <summary>Met à jour l'état d'avatar à partir de la map native réellement active.</summary>
        private void RefreshCurrentActionMap()
        {
            if (myPlayerInput == null)
            {
                return;
            }

            InputActionMap activeActionMap = myPlayerInput.currentActionMap;

            // The first Update after enabling, or the first one while locally controlled, performs
            // full initialization rather than a diff. This covers a PlayerInput whose map was not
            // yet available during OnEnable.
            if (!hasInitializedPlayerState)
            {
                InitializePlayerState();
                return;
            }

            // Maps are compared by reference. A map switched from outside (another script or
            // PlayerInput itself) is detected here and adopted as the player state that links to
            // it.
            if (ReferenceEquals(activeActionMap, currentActionMap))
            {
                return;
            }

            currentActionMap = activeActionMap;

            PlayerStateConfiguration stateForActionMap = FindStateConfigurationByActionMap(activeActionMap);
            // A map linked to no state, or to the state already active, only updates the cache. It
            // produces no transition.
            if (stateForActionMap == null || ReferenceEquals(stateForActionMap, currentPlayerState))
            {
                return;
            }

            // If a state's OnEnter or OnExit switches the map while a transition is running, the
            // sync is refused to prevent a loop between map and state.
            if (isSwitchingPlayerState)
            {
                Debug.LogWarning($"TORLERIA_AvatarManager : synchronisation d'état ignorée pour éviter une boucle de transition vers '{stateForActionMap.stateName}'. Vérifie les UnityEvents OnEnter/OnExit des états de l'avatar.", this);
                return;
            }

            isSwitchingPlayerState = true;
            PlayerStateConfiguration previousState = currentPlayerState;

            try
            {
                previousPlayerState = previousState;
                currentPlayerState = stateForActionMap;
                ApplyStateOutputs(currentPlayerState);
                ExecuteAvatarRules(currentPlayerState);
                PlayerStateChanged?.Invoke(previousState, currentPlayerState);
            }
            finally
            {
                isSwitchingPlayerState = false;
            }

            if (debugPlayer)
            {
                string stateName = currentPlayerState != null ? currentPlayerState.stateName : "[Aucun]";
                string actionMapName = currentActionMap != null ? currentActionMap.name : "[Aucune]";
                print($"JOUEUR : Etat={stateName} | ActionMap={actionMapName}");
            }

            // A switch requested by this transition's outputs, rules or listeners was queued.
            ProcessQueuedPlayerStateSwitches();
        }

        #endregion

        #region Actions InputSystem

        /// <summary>S'abonne aux actions natives exposées par l'asset du joueur.</summary>
        private void SubscribeToActions()
        {
            if (myPlayerInput == null)
            {
                return;
            }

            InputActionAsset actionsAsset = myPlayerInput.actions;

            // Subscribing is idempotent per asset. A new actions asset first drops the handlers on
            // the old one, so no callback is ever registered twice.
            if (actionsAsset == null || subscribedActionsAsset == actionsAsset)
            {
                return;
            }

            UnsubscribeFromActions();

            subscribedActionsAsset = actionsAsset;

            // Every action in every map is subscribed. Filtering to the active map happens later,
            // in CanHandleInputAction.
            foreach (InputActionMap actionMap in subscribedActionsAsset.actionMaps)
            {
                foreach (InputAction action in actionMap.actions)
                {
                    action.started += OnActionStarted;
                    action.performed += OnActionPerformed;
                    action.canceled += OnActionCanceled;
                }
            }
        }

        /// <summary>Retire les abonnements aux actions natives actuellement suivies.</summary>
        private void UnsubscribeFromActions()
        {
            if (subscribedActionsAsset == null)
            {
                return;
            }

            foreach (InputActionMap actionMap in subscribedActionsAsset.actionMaps)
            {
                foreach (InputAction action in actionMap.actions)
                {
                    action.started -= OnActionStarted;
                    action.performed -= OnActionPerformed;
                    action.canceled -= OnActionCanceled;
                }
            }

            subscribedActionsAsset = null;
        }

        /// <summary>Reçoit le démarrage d'une action native.</summary>
        /// <param name="context">Contexte InputSystem de l'action démarrée.</param>
        private void OnActionStarted(InputAction.CallbackContext context)
        {
            if (!CanHandleInputAction(context))
            {
                return;
            }

            InputActionStarted?.Invoke(context.action);

            // The UI press feedback fires in both Started and Performed, so one press can signal
            // it twice.
            TryPressInteractionInput(context);

            TryExecuteInputTransition(context.action, true);
        }

        /// <summary>Reçoit l'exécution d'une action native.</summary>
        /// <param name="context">Contexte InputSystem de l'action exécutée.</param>
        private void OnActionPerformed(InputAction.CallbackContext context)
        {
            HandlePerformedAction(context);
        }

        /// <summary>Reçoit l'annulation d'une action native.</summary>
        /// <param name="context">Contexte InputSystem de l'action annulée.</param>
        private void OnActionCanceled(InputAction.CallbackContext context)
        {
            HandleCanceledAction(context);
        }

        /// <summary>Traite l'exécution d'une action native autorisée.</summary>
        /// <param name="context">Contexte InputSystem de l'action exécutée.</param>
        private void HandlePerformedAction(InputAction.CallbackContext context)
        {
            if (!CanHandleInputAction(context))
            {
                return;
            }

            InputActionPerformed?.Invoke(context.action);

            TryPressInteractionInput(context);

            TryExecuteInputTransition(context.action, false);
        }

        /// <summary>Traite l'annulation d'une action native autorisée.</summary>
        /// <param name="context">Contexte InputSystem de l'action annulée.</param>
        private void HandleCanceledAction(InputAction.CallbackContext context)
        {
            if (!CanHandleInputAction(context))
            {
                return;
            }

            InputActionCanceled?.Invoke(context.action);

            TryExitInputTransitionOnCanceled(context.action);
        }

        /// <summary>Vérifie qu'une action native provient de la map active du joueur.</summary>
        /// <param name="context">Contexte InputSystem à vérifier.</param>
        /// <returns>Vrai si l'action appartient à la map active et si l'état du jeu autorise ce joueur.</returns>
        private bool CanHandleInputAction(InputAction.CallbackContext context)
        {
            if (!CanAvatarHandleInputInCurrentGameState())
            {
                return false;
            }

            if (myPlayerInput == null || context.action == null || context.action.actionMap == null)
            {
                return false;
            }

            // Only callbacks from the map that is currently active are handled. Actions in
            // supplemental maps that are enabled alongside it are ignored here.
            return ReferenceEquals(myPlayerInput.currentActionMap, context.action.actionMap);
        }

        /// <summary>Détermine si le jeu laisse actuellement l'avatar traiter les entrées gameplay.</summary>
        private bool CanAvatarHandleInputInCurrentGameState()
        {
            if (!locallyControlled)
            {
                return false;
            }

            if (TORLERIA_GameManager.instance == null)
            {
                return true;
            }

            TORLERIA_GameState gameState = TORLERIA_GameManager.instance.CurrentGameState;
            // Input is handled in Gameplay and in Pause. Loading, GameOver and any other game
            // state block all avatar input. With no game manager, input is always allowed.
            return gameState == TORLERIA_GameState.Gameplay || gameState == TORLERIA_GameState.Pause;
        }

        private void TryPressInteractionInput(InputAction.CallbackContext context)
        {
            if (!AllowsImmediateEvents)
            {
                return;
            }

            if (contextualInteractionInput == null || contextualInteractionInput.Action == null || contextualInteractionInput.Action.action == null || context.action == null)
            {
                return;
            }

            // Comparing by action id, not by reference, lets an InputActionReference from an asset
            // match the per-player clone PlayerInput uses.
            if (contextualInteractionInput.Action.action.id == context.action.id)
            {
                ResolveUIManager()?.PressInteractionInput(contextualInteractionInput);
            }
        }

        #endregion

        #region Actions joueur

        /// <summary>Recherche un état déclaré par nom ou identifiant stable.</summary>
        /// <param name="stateId">Identifiant souhaité, prioritaire si non vide.</param>
        /// <param name="stateName">Nom souhaité, utilisé si l'identifiant est absent.</param>
        private PlayerStateConfiguration FindStateConfiguration(string stateId, string stateName)
        {
            IReadOnlyList<PlayerStateConfiguration> states = PlayerStates;

            for (int i = 0; i < states.Count; i++)
            {
                PlayerStateConfiguration state = states[i];

                if (state == null)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(stateId) && state.stateId == stateId)
                {
                    return state;
                }

                if (!string.IsNullOrEmpty(stateName) && string.Equals(state.stateName, stateName, StringComparison.Ordinal))
                {
                    return state;
                }
            }

            return null;
        }

        /// <summary>Retrouve l'état qui référence une map InputSystem donnée.</summary>
        /// <param name="actionMap">Map employée comme clé de correspondance.</param>
        private PlayerStateConfiguration FindStateConfigurationByActionMap(InputActionMap actionMap)
        {
            if (actionMap == null)
            {
                return null;
            }

            string actionMapId = actionMap.id.ToString();
            IReadOnlyList<PlayerStateConfiguration> states = PlayerStates;

            for (int i = 0; i < states.Count; i++)
            {
                PlayerStateConfiguration state = states[i];

                // Matching here is by id only, compared exactly. A state linked by name alone is
                // never found by map.
                if (state != null && state.linkedActionMapId == actionMapId)
                {
                    return state;
                }
            }

            return null;
        }

        /// <summary>Définit l'élément interactif actuellement proche de l'avatar.</summary>
        /// <param name="newInteractiveElement">Élément proche à prioriser pour les actions avatar.</param>
        public void SetCurrentInteractiveElement(TORLERIA_InteractiveState newInteractiveElement)
        {
            SetProximityInteractiveElement(newInteractiveElement);
        }

        /// <summary>Définit l'élément interactif comme cible de proximité.</summary>
        /// <param name="newInteractiveElement">Élément interactif proche, ou null pour l'enlever.</param>
        public void SetProximityInteractiveElement(TORLERIA_InteractiveState newInteractiveElement)
        {
            if (proximityInteractiveElement == newInteractiveElement)
            {
                return;
            }

            proximityInteractiveElement = newInteractiveElement;
            RefreshCurrentInteractiveElement();
        }

        /// <summary>Définit l'élément interactif comme cible du regard.</summary>
        /// <param name="newInteractiveElement">Élément interactif regardé, ou null pour l'enlever.</param>
        public void SetGazeInteractiveElement(TORLERIA_InteractiveState newInteractiveElement)
        {
            if (gazeInteractiveElement == newInteractiveElement)
            {
                return;
            }

            gazeInteractiveElement = newInteractiveElement;
            RefreshCurrentInteractiveElement();
        }

        /// <summary>Définit l'élément interactif comme cible du cursor.</summary>
        /// <param name="newInteractiveElement">Élément interactif visé, ou null pour l'enlever.</param>
        public void SetCursorInteractiveElement(TORLERIA_InteractiveState newInteractiveElement)
        {
            if (cursorInteractiveElement == newInteractiveElement)
            {
                return;
            }

            cursorInteractiveElement = newInteractiveElement;
            RefreshCurrentInteractiveElement();
        }

        /// <summary>Synchronise l'élément contextuel avec son état interactif courant.</summary>
        /// <param name="interactiveElement">Élément interactif à comparer avec le cache.</param>
        internal void RefreshContextualInteractiveElement(TORLERIA_InteractiveState interactiveElement)
        {
            if (interactiveElement == null)
            {
                return;
            }

            // A Reacting element always becomes the contextual element, replacing any previous
            // one. A non-Reacting element clears the cache only if it is the element currently
            // cached.
            if (interactiveElement.CurrentState == InteractiveElementStates.Reacting)
            {
                SetContextualInteractiveElement(interactiveElement);
                return;
            }

            if (ReferenceEquals(contextualInteractiveElement, interactiveElement))
            {
                SetContextualInteractiveElement(null);
            }
        }

        /// <summary>Associe l'élément fournissant les inputs contextuels actuels.</summary>
        /// <param name="interactiveElement">Élément portant les inputs contextuels actuels.</param>
        private void SetContextualInteractiveElement(TORLERIA_InteractiveState interactiveElement)
        {
            // Setting the same element again only refreshes its input. This avoids unsubscribing
            // and resubscribing the StateChanged handler.
            if (ReferenceEquals(contextualInteractiveElement, interactiveElement))
            {
                RefreshContextualInteractionInput();
                return;
            }

            if (contextualInteractiveElement != null)
            {
                contextualInteractiveElement.StateChanged -= HandleContextualInteractiveStateChanged;
            }

            contextualInteractiveElement = interactiveElement;

            if (contextualInteractiveElement != null)
            {
                contextualInteractiveElement.StateChanged += HandleContextualInteractiveStateChanged;
            }

            RefreshContextualInteractionInput();
        }

        /// <summary>Ferme l'UI contextuelle quand l'élément source quitte son état Reacting.</summary>
        /// <param name="newState">Nouvel état de l'élément interactif observé.</param>
        private void HandleContextualInteractiveStateChanged(InteractiveElementStates newState)
        {
            if (newState != InteractiveElementStates.Reacting)
            {
                SetContextualInteractiveElement(null);
                return;
            }

            RefreshContextualInteractionInput();
        }

        /// <summary>Applique les inputs UI exposés par l'élément contextuel.</summary>
        private void RefreshContextualInteractionInput()
        {
            // The input is exposed only while the element is Reacting, so the UI prompt disappears
            // as soon as the element moves to Idle or Completed.
            contextualInteractionInput = contextualInteractiveElement != null && contextualInteractiveElement.CurrentState == InteractiveElementStates.Reacting
                ? contextualInteractiveElement.ReactingInteractionInput
                : null;

            if (locallyControlled)
            {
                ResolveUIManager()?.SetInteractionInput(contextualInteractionInput);
            }
        }

        /// <summary>Applique localement l'état interactif à toutes les cibles actives.</summary>
        /// <param name="nouvelEtat">Nom de l'état exposé par les feedbacks TORLERIA.</param>
        public void PasserLElementInteractifA(string nouvelEtat)
        {
            if (string.IsNullOrEmpty(nouvelEtat))
            {
                return;
            }

            // Only the exact, case-sensitive names Idle, Reacting and Completed have an effect.
            // Any other value is ignored without a message.
            switch (nouvelEtat)
            {
                case "Idle":
                    ApplyInteractiveElementStateToInteractionTargets(InteractiveElementStates.Idle);
                    break;
                case "Reacting":
                    ApplyInteractiveElementStateToInteractionTargets(InteractiveElementStates.Reacting);
                    break;
                case "Completed":
                    ApplyInteractiveElementStateToInteractionTargets(InteractiveElementStates.Completed);
                    break;
            }
        }

        /// <summary>Active un état joueur local et exécute ses sorties synchrones.</summary>
        /// <param name="stateNameOrId">Nom ou identifiant de l'état joueur souhaité.</param>
        public void SwitchPlayerState(string stateNameOrId)
        {
            if (string.IsNullOrEmpty(stateNameOrId))
            {
                return;
            }

            // The same text is tried both as an id and as a name. Within a single state, id is
            // checked first, but an earlier state matching by name wins over a later state
            // matching by id.
            PlayerStateConfiguration newState = FindStateConfiguration(stateNameOrId, stateNameOrId);

            if (newState == null)
            {
                return;
            }

            // Every switch, including a switch back to the current state, cancels pending delayed
            // exits and all Invoke calls on this component. Return states scheduled by earlier
            // actions will then not fire.
            StopAllPlayerActionExits();
            CancelInvoke();

            // Re-entering the current state reapplies its action map, outputs and rules. It does
            // not raise PlayerStateChanged and does not touch the Discussion memory.
            if (ReferenceEquals(newState, currentPlayerState))
            {
                ActivateLinkedActionMap(newState);
                ApplyStateOutputs(newState);
                ExecuteAvatarRules(newState);
                return;
            }

            // A switch requested while another switch is in progress, for example from OnEnter or
            // OnExit events or from rules, is deferred. Only the latest request is kept; earlier
            // queued names are overwritten.
            if (isSwitchingPlayerState)
            {
                queuedPlayerStateSwitch = stateNameOrId;
                return;
            }

            PlayerStateConfiguration previousState = currentPlayerState;
            // The flag is set before any outputs run, so re-entrant calls from events are queued
            // instead of nesting. The finally block guarantees it is cleared even if a listener
            // throws.
            isSwitchingPlayerState = true;

            try
            {
                RememberPreviousStateIfEnteringDiscussion(newState);

                previousPlayerState = previousState;
                currentPlayerState = newState;

                ActivateLinkedActionMap(newState);
                ApplyStateOutputs(newState);
                ExecuteAvatarRules(newState);
                PlayerStateChanged?.Invoke(previousState, currentPlayerState);
            }
            finally
            {
                isSwitchingPlayerState = false;
            }

            if (debugPlayer)
            {
                string actionMapName = currentActionMap != null ? currentActionMap.name : "[Aucune]";
                print($"JOUEUR : Etat={currentPlayerState.stateName} | ActionMap={actionMapName}");
            }

            // The queue is drained only after the flag has been cleared. Each queued switch can
            // queue another one, and the loop below limits how long that chain can run.
            ProcessQueuedPlayerStateSwitches();
        }

        /// <summary>
        /// Restaure un état au démarrage d'une scène sans relancer ses side effects d'entrée :
        /// aucun OnEnter de l'état, aucun changement de jeu ou d'UI et aucun feedback local.
        /// </summary>
        /// <param name="stateId">Identifiant de l'état joueur à restaurer.</param>
        /// <param name="stateName">Nom de l'état joueur à restaurer quand l'identifiant est vide.</param>
        /// <returns>Vrai si l'état demandé existe sur cet avatar.</returns>
        internal bool RestorePlayerStateSilently(string stateId, string stateName)
        {
            PlayerStateConfiguration newState = FindStateConfiguration(stateId, stateName);

            if (newState == null)
            {
                return false;
            }

            StopAllPlayerActionExits();
            CancelInvoke();
            // A silent restore also discards any deferred switch, so it cannot replay after the
            // restore has finished.
            queuedPlayerStateSwitch = string.Empty;

            previousPlayerState = currentPlayerState;
            currentPlayerState = newState;

            // The action map is still switched here, but outputs, rules and PlayerStateChanged are
            // skipped. The game state is not changed, and the UI state is restored silently
            // instead of through SwitchUIState.
            ActivateLinkedActionMap(newState);

            if (locallyControlled)
            {
                TORLERIA_UIManager resolvedUIManager = ResolveUIManager();
                string uiStateNameOrId = !string.IsNullOrEmpty(newState.uiStateId) ? newState.uiStateId : newState.uiStateName;

                if (!string.IsNullOrEmpty(uiStateNameOrId) && resolvedUIManager != null)
                {
                    resolvedUIManager.RestoreUIStateSilently(uiStateNameOrId);
                }

                RefreshContextualInteractionInput();
            }

            return true;
        }

        private void ProcessQueuedPlayerStateSwitches()
        {
            if (isSwitchingPlayerState || isProcessingQueuedPlayerStateSwitch)
            {
                return;
            }

            // This guard stops nested SwitchPlayerState calls from starting a second drain loop
            // while the outer loop is still running.
            isProcessingQueuedPlayerStateSwitch = true;

            try
            {
                // At most MaxQueuedPlayerStateSwitches chained switches (8) are processed. A ninth
                // request that is still pending is then dropped and a warning is logged, which
                // breaks cycles such as A→B→A between states.
                for (int processedSwitches = 0; !string.IsNullOrEmpty(queuedPlayerStateSwitch) && processedSwitches < MaxQueuedPlayerStateSwitches; processedSwitches++)
                {
                    string queuedStateNameOrId = queuedPlayerStateSwitch;
                    queuedPlayerStateSwitch = string.Empty;

                    SwitchPlayerState(queuedStateNameOrId);
                }

                if (!string.IsNullOrEmpty(queuedPlayerStateSwitch))
                {
                    Debug.LogWarning("TORLERIA_AvatarManager : trop de changements d'état enchaînés. La dernière transition a été ignorée.", this);
                    queuedPlayerStateSwitch = string.Empty;
                }
            }
            finally
            {
                isProcessingQueuedPlayerStateSwitch = false;
            }
        }

        /// <summary>Revient à l'état mémorisé avant Discussion, sans mémoriser Discussion comme nouvel état précédent.</summary>
        public void ReturnToStateBeforeDiscussion()
        {
            // This acts only while the current state's name is exactly "Discussion". The
            // remembered id and name are cleared before switching, so a later return cannot replay
            // them.
            if (currentPlayerState == null || !string.Equals(currentPlayerState.stateName, DiscussionStateName, StringComparison.Ordinal))
            {
                return;
            }

            PlayerStateConfiguration previousState = FindStateConfiguration(previousStateBeforeDiscussionId, previousStateBeforeDiscussionName);

            if (previousState == null || ReferenceEquals(previousState, currentPlayerState))
            {
                return;
            }

            previousStateBeforeDiscussionId = string.Empty;
            previousStateBeforeDiscussionName = string.Empty;
            SwitchPlayerState(previousState.GetStateNameOrId());
        }

        /// <summary>Mémorise l'état quitté seulement lors de l'entrée en Discussion depuis un autre état.</summary>
        /// <param name="nextState">État que l'avatar va adopter.</param>
        private void RememberPreviousStateIfEnteringDiscussion(PlayerStateConfiguration nextState)
        {
            // The state left is remembered only when entering Discussion from a different,
            // non-Discussion state. Discussion to Discussion keeps the original state to return
            // to.
            if (nextState == null || currentPlayerState == null || ReferenceEquals(currentPlayerState, nextState))
            {
                return;
            }

            if (!string.Equals(nextState.stateName, DiscussionStateName, StringComparison.Ordinal) || string.Equals(currentPlayerState.stateName, DiscussionStateName, StringComparison.Ordinal))
            {
                return;
            }

            previousStateBeforeDiscussionId = currentPlayerState.stateId;
            previousStateBeforeDiscussionName = currentPlayerState.stateName;
        }

        /// <summary>Vérifie si un état joueur existe dans la configuration de l'avatar.</summary>
        /// <param name="stateNameOrId">Nom ou identifiant d'état à rechercher.</param>
        /// <returns>Vrai si l'état existe dans la configuration de l'avatar.</returns>
        public bool HasPlayerState(string stateNameOrId)
        {
            if (string.IsNullOrEmpty(stateNameOrId))
            {
                return false;
            }

            return FindStateConfiguration(stateNameOrId, stateNameOrId) != null;
        }

        /// <summary>Active une map InputSystem locale par nom ou identifiant.</summary>
        /// <param name="actionMapNameOrId">Nom ou GUID de l'action map à activer.</param>
        public void SwitchCurrentActionMap(string actionMapNameOrId)
        {
            if (!locallyControlled || myPlayerInput == null || string.IsNullOrEmpty(actionMapNameOrId))
            {
                return;
            }

            // The map is switched only when input is live, because PlayerInput cannot switch maps
            // while its input is inactive.
            if (!myPlayerInput.isActiveAndEnabled || !myPlayerInput.inputIsActive)
            {
                return;
            }

            myPlayerInput.SwitchCurrentActionMap(actionMapNameOrId);
            currentActionMap = myPlayerInput.currentActionMap;
            // After switching, supplemental maps are re-enabled, because the switch disables every
            // map except the new current one.
            RefreshSupplementalActionMaps();
        }

        /// <summary>
        /// Garde une map complémentaire active tant qu'une zone/dialogue contextuel en a besoin.
        /// </summary>
        public void RegisterSupplementalActionMap(UnityEngine.Object owner, TORLERIA_InteractionInput input)
        {
            if (owner == null)
            {
                return;
            }

            // One entry is kept per owner. Registering again replaces the previous input for that
            // owner.
            supplementalInputs[owner] = input;
            RefreshSupplementalActionMaps();
        }

        /// <summary>Retire l'enregistrement d'une map complémentaire et la désactive si plus aucun enregistrement ne l'utilise.</summary>
        public void UnregisterSupplementalActionMap(UnityEngine.Object owner)
        {
            if (owner == null)
            {
                return;
            }

            if (!supplementalInputs.TryGetValue(owner, out TORLERIA_InteractionInput removedInput))
            {
                return;
            }

            // The entry is removed before the usage check. Otherwise the check below would still
            // find the removed input and keep its map enabled.
            supplementalInputs.Remove(owner);
            DisableSupplementalActionMapIfUnused(removedInput);
        }

        /// <summary>Résout l'action demandée dans les actions du PlayerInput de ce joueur.</summary>
        public InputAction ResolvePlayerInputAction(InputActionReference actionReference)
        {
            CachePlayerInput();
            // The action is looked up by id in this player's own actions asset, so each local
            // player enables its own copy of a shared InputActionReference.
            return actionReference?.action == null || myPlayerInput?.actions == null
                ? null
                : myPlayerInput.actions.FindAction(actionReference.action.id);
        }

        private void RefreshSupplementalActionMaps()
        {
            if (!locallyControlled || myPlayerInput == null || !myPlayerInput.isActiveAndEnabled || !myPlayerInput.inputIsActive)
            {
                return;
            }

            foreach (KeyValuePair<UnityEngine.Object, TORLERIA_InteractionInput> pair in supplementalInputs)
            {
                InputAction action = ResolvePlayerInputAction(pair.Value?.Action);
                // The current map and maps linked to states are never enabled or disabled here.
                // They belong to the state machine, and touching them could cut the active
                // controls.
                if (action?.actionMap != null && action.actionMap != currentActionMap && !IsStateActionMap(action.actionMap))
                {
                    action.actionMap.Enable();
                }
            }
        }

        private void DisableSupplementalActionMaps()
        {
            foreach (KeyValuePair<UnityEngine.Object, TORLERIA_InteractionInput> pair in supplementalInputs)
            {
                InputAction action = ResolvePlayerInputAction(pair.Value?.Action);
                if (action?.actionMap != null && action.actionMap != currentActionMap && !IsStateActionMap(action.actionMap))
                {
                    action.actionMap.Disable();
                }
            }
        }

        private void DisableSupplementalActionMapIfUnused(TORLERIA_InteractionInput removedInput)
        {
            InputAction removedAction = ResolvePlayerInputAction(removedInput?.Action);
            InputActionMap removedMap = removedAction?.actionMap;

            // Maps used by states or as the current map are left alone. A supplemental map is
            // disabled only after the last owner still using it is gone.
            if (removedMap == null || ReferenceEquals(removedMap, currentActionMap) || IsStateActionMap(removedMap))
            {
                return;
            }

            foreach (KeyValuePair<UnityEngine.Object, TORLERIA_InteractionInput> pair in supplementalInputs)
            {
                InputAction remainingAction = ResolvePlayerInputAction(pair.Value?.Action);
                if (remainingAction?.actionMap == removedMap)
                {
                    return;
                }
            }

            removedMap.Disable();
        }

        private bool IsStateActionMap(InputActionMap actionMap)
        {
            if (actionMap == null)
            {
                return false;
            }

            IReadOnlyList<PlayerStateConfiguration> states = PlayerStates;
            for (int i = 0; i < states.Count; i++)
            {
                PlayerStateConfiguration state = states[i];
                // A state with an id matches case-insensitively by GUID. A state without an id
                // falls back to an exact name match.
                if (state != null && (string.Equals(state.linkedActionMapId, actionMap.id.ToString(), StringComparison.OrdinalIgnoreCase)
                    || (string.IsNullOrEmpty(state.linkedActionMapId) && string.Equals(state.linkedActionMapName, actionMap.name, StringComparison.Ordinal))))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Nettoie la liste d'actions pour éviter les valeurs invalides après édition.
        /// </summary>
        /// <returns>Vrai si la liste a été modifiée par le nettoyage.</returns>
        public bool SanitizePlayerActions()
        {
            bool hasChanged = false;

            if (playerActions == null)
            {
                playerActions = new List<PlayerAction>();
                return true;
            }

            // The list is walked backwards so RemoveAt does not skip the element that follows a
            // removed one.
            for (int i = playerActions.Count - 1; i >= 0; i--)
            {
                PlayerAction playerAction = playerActions[i];

                if (playerAction == null)
                {
                    playerActions.RemoveAt(i);
                    hasChanged = true;
                    continue;
                }

                if (playerAction.cooldown < 0f)
                {
                    playerAction.cooldown = 0f;
                    hasChanged = true;
                }

                if (playerAction.exitDelay < 0f)
                {
                    playerAction.exitDelay = 0f;
                    hasChanged = true;
                }

                if (playerAction.maxDistance < 0f)
                {
                    playerAction.maxDistance = 0f;
                    hasChanged = true;
                }

                if (playerAction.impactSurfaceOffset < 0f)
                {
                    playerAction.impactSurfaceOffset = 0f;
                    hasChanged = true;
                }

                // Serialized enum values that no longer exist, for example after the enum was
                // edited, are reset to None.
                if (!Enum.IsDefined(typeof(TORLERIA_AvatarMovementModeChange), playerAction.avatarMovementModeChange))
                {
                    playerAction.avatarMovementModeChange = TORLERIA_AvatarMovementModeChange.None;
                    hasChanged = true;
                }

                // Creating a missing UnityEvent does not set hasChanged, so these replacements
                // alone report no modification.
                if (playerAction.feedbacks == null)
                {
                    playerAction.feedbacks = new UnityEvent();
                }

                if (playerAction.onExitState == null)
                {
                    playerAction.onExitState = new UnityEvent();
                }

                if (playerAction.stateChanges == null)
                {
                    playerAction.stateChanges = new List<PlayerActionStateChange>();
                    hasChanged = true;
                }

                for (int stateChangeIndex = playerAction.stateChanges.Count - 1; stateChangeIndex >= 0; stateChangeIndex--)
                {
                    PlayerActionStateChange stateChange = playerAction.stateChanges[stateChangeIndex];

                    if (stateChange == null)
                    {
                        playerAction.stateChanges.RemoveAt(stateChangeIndex);
                        hasChanged = true;
                        continue;
                    }

                    stateChange.targetStateId = NormalizeText(stateChange.targetStateId);
                    stateChange.targetStateName = NormalizeText(stateChange.targetStateName);
                    stateChange.returnStateId = NormalizeText(stateChange.returnStateId);
                    stateChange.returnStateName = NormalizeText(stateChange.returnStateName);
                }
            }

            return hasChanged;
        }

        /// <summary>
        /// Ajoute une action joueur nettoyée depuis l'éditeur TORLERIA.
        /// </summary>
        /// <returns>Action joueur créée et ajoutée à l'avatar.</returns>
        public PlayerAction AddPlayerAction()
        {
            SanitizePlayerActions();

            PlayerAction playerAction = new PlayerAction();
            playerActions.Add(playerAction);

            return playerAction;
        }

        /// <summary>
        /// Supprime une action joueur par index depuis l'éditeur TORLERIA.
        /// </summary>
        /// <param name="index">Index de l'action joueur à supprimer.</param>
        public void RemovePlayerActionAt(int index)
        {
            if (playerActions == null || index < 0 || index >= playerActions.Count)
            {
                return;
            }

            // A delayed exit is stopped before its action is removed. Otherwise the coroutine
            // would later fire return states for an action that is no longer in the list.
            StopPlayerActionExit(playerActions[index]);
            playerActions.RemoveAt(index);
        }

        /// <summary>Active la map liée à l'état si l'avatar peut contrôler les inputs.</summary>
        /// <param name="stateConfiguration">État dont la map InputSystem doit être activée.</param>
        private void ActivateLinkedActionMap(PlayerStateConfiguration stateConfiguration)
        {
            if (stateConfiguration == null)
            {
                return;
            }

            // A linked map id takes priority over the linked map name.
            string actionMapNameOrId = !string.IsNullOrEmpty(stateConfiguration.linkedActionMapId) ? stateConfiguration.linkedActionMapId : stateConfiguration.linkedActionMapName;

            if (!string.IsNullOrEmpty(actionMapNameOrId))
            {
                SwitchCurrentActionMap(actionMapNameOrId);
            }
        }

        /// <summary>Applique toutes les sorties synchrones de l'état joueur.</summary>
        /// <param name="stateConfiguration">État dont les sorties doivent être synchronisées.</param>
        private void ApplyStateOutputs(PlayerStateConfiguration stateConfiguration)
        {
            if (!locallyControlled || stateConfiguration == null)
            {
                return;
            }

            // Unknown values and the default value give false here, which leaves the global game
            // state unchanged.
            if (TORLERIA_GameManager.instance != null && TryResolveGameState(stateConfiguration.gameStateChange, out TORLERIA_GameState resolvedGameState))
            {
                TORLERIA_GameManager.instance.SwitchGameState(resolvedGameState);
            }

            TORLERIA_UIManager resolvedUIManager = ResolveUIManager();
            string uiStateNameOrId = !string.IsNullOrEmpty(stateConfiguration.uiStateId) ? stateConfiguration.uiStateId : stateConfiguration.uiStateName;

            if (!string.IsNullOrEmpty(uiStateNameOrId) && resolvedUIManager != null)
            {
                resolvedUIManager.SwitchUIState(uiStateNameOrId);
            }

            RefreshContextualInteractionInput();
        }

        /// <summary>Exécute les règles d'avatar après l'application d'un état.</summary>
        /// <param name="stateConfiguration">État joueur actif pour la résolution des règles.</param>
        private void ExecuteAvatarRules(PlayerStateConfiguration stateConfiguration)
        {
            if (!locallyControlled)
            {
                return;
            }

            if (avatarRules == null)
            {
                avatarRules = GetComponent<TORLERIA_AvatarRules>();
            }

            if (avatarRules != null)
            {
                avatarRules.ExecuteRulesForState(stateConfiguration);
            }
        }

        /// <summary>Déclenche l'entrée d'une action joueur réactive.</summary>
        /// <param name="action">Action InputSystem pressée ou relâchée.</param>
        /// <param name="isStartedPhase">Vrai pendant la phase Started, sinon phase Performed.</param>
        private void TryExecuteInputTransition(InputAction action, bool isStartedPhase)
        {
            if (action == null || playerActions == null)
            {
                return;
            }

            if (!AllowsImmediateEvents)
            {
                return;
            }

            // A matching contextual element takes over the input completely. Once this returns
            // true, no global action bound to the same input runs, even when the contextual action
            // itself was refused.
            if (TryExecuteContextualPlayerAction(action, isStartedPhase))
            {
                return;
            }

            for (int i = 0; i < playerActions.Count; i++)
            {
                PlayerAction playerAction = playerActions[i];

                // Actions whose source is proximity, gaze or cursor are skipped in this loop. They
                // may run only through the contextual path, which supplies an already resolved
                // target.
                if (playerAction == null || IsContextualTargetSource(playerAction.targetSource))
                {
                    continue;
                }

                if (!CanExecutePlayerAction(playerAction, action, isStartedPhase))
                {
                    continue;
                }

                // Only the first eligible action in list order runs for a given input. List order
                // is therefore the priority order between actions that share an input.
                ExecutePlayerAction(playerAction, null, null, null, null, null, null, null, null, null);
                return;
            }
        }

        /// <summary>Exécute uniquement l'action contextuelle proposée par l'objet regardé-visé.</summary>
        private bool TryExecuteContextualPlayerAction(InputAction action, bool isStartedPhase)
        {
            // The contextual path applies only while the cached element is still Reacting and
            // offers this exact InputSystem action. The comparison is by action id, not by
            // reference.
            if (contextualInteractiveElement == null || contextualInteractiveElement.CurrentState != InteractiveElementStates.Reacting || contextualInteractionInput == null || contextualInteractionInput.Action?.action == null || contextualInteractionInput.Action.action.id != action.id)
            {
                return false;
            }

            for (int i = 0; i < playerActions.Count; i++)
            {
                PlayerAction playerAction = playerActions[i];

                // The action must reference the same TORLERIA_InteractionInput instance the element
                // exposes, not merely the same InputSystem action. Two inputs bound to the same
                // key are told apart this way.
                if (playerAction == null || playerAction.input != contextualInteractionInput || !DoesPlayerActionUseAction(playerAction, action))
                {
                    continue;
                }

                if (!CanExecutePlayerAction(playerAction, action, isStartedPhase))
                {
                    // A refused contextual action still returns true so the input is consumed.
                    // This stops a global action on the same key from firing as a fallback during
                    // cooldown or in the wrong phase.
                    return true;
                }

                IVE3_LadderController immediateLadderController = null;
                TORLERIA_Ladder immediateLadder = null;
                IVE3_Ladder2DController immediateLadder2DController = null;
                TORLERIA_Ladder2D immediateLadder2D = null;
                // Ladder and SpiderG entry are validated before anything is applied. If attachment
                // is impossible, no state change, cooldown or feedback takes place.
                if (playerAction.avatarMovementModeChange == TORLERIA_AvatarMovementModeChange.Ladder && !TryResolveImmediateLadderContext(contextualInteractiveElement, out immediateLadderController, out immediateLadder, out immediateLadder2DController, out immediateLadder2D))
                {
                    return true;
                }

                IVE3_SpiderGController immediateSpiderGController = null;
                TORLERIA_SpiderGSurface immediateSpiderGSurface = null;
                IVE3_SpiderG2DController immediateSpiderG2DController = null;
                TORLERIA_SpiderGSurface2D immediateSpiderG2DSurface = null;
                if (playerAction.avatarMovementModeChange == TORLERIA_AvatarMovementModeChange.SpiderG && !TryResolveImmediateSpiderGContext(contextualInteractiveElement, out immediateSpiderGController, out immediateSpiderGSurface, out immediateSpiderG2DController, out immediateSpiderG2DSurface))
                {
                    return true;
                }

                ExecutePlayerAction(playerAction, contextualInteractiveElement, immediateLadderController, immediateLadder, immediateLadder2DController, immediateLadder2D, immediateSpiderGController, immediateSpiderGSurface, immediateSpiderG2DController, immediateSpiderG2DSurface);
                return true;
            }

            // The warning is logged only in the Performed phase, so each press gives one warning
            // instead of two, Started then Performed.
            if (!isStartedPhase)
            {
                Debug.LogWarning($"TORLERIA_AvatarManager : la cible contextuelle propose l'action '{contextualInteractionInput.DisplayText}', mais aucune action de l'avatar n'utilise ce TORLERIA_InteractionInput.", contextualInteractiveElement);
            }

            return true;
        }

        private static bool IsContextualTargetSource(TORLERIA_AvatarRuleTargetSource targetSource)
        {
            return targetSource == TORLERIA_AvatarRuleTargetSource.ProximityTarget || targetSource == TORLERIA_AvatarRuleTargetSource.GazeTarget || targetSource == TORLERIA_AvatarRuleTargetSource.CursorTarget;
        }

        /// <summary>Applique une action de l'avatar sur la cible contextuelle déjà résolue.</summary>
        private void ExecutePlayerAction(PlayerAction playerAction, TORLERIA_InteractiveState contextualTarget, IVE3_LadderController ladderController, TORLERIA_Ladder targetedLadder, IVE3_Ladder2DController ladder2DController, TORLERIA_Ladder2D targetedLadder2D, IVE3_SpiderGController spiderGController, TORLERIA_SpiderGSurface targetedSpiderGSurface, IVE3_SpiderG2DController spiderG2DController, TORLERIA_SpiderGSurface2D targetedSpiderGSurface2D)
        {
            // Captured before the state changes run. Ladder and SpiderG controllers use it as the
            // state to return to when the action changed the avatar state.
            PlayerStateConfiguration avatarStateBeforeAction = currentPlayerState;

            // The cooldown is measured in unscaled time, so a paused or slowed timescale does not
            // stretch it. For example, an action fired at 10.0 s with a 0.5 s cooldown is refused
            // until unscaled time reaches 10.5 s.
            playerAction.nextAllowedTime = Time.unscaledTime + playerAction.cooldown;
            // Only release-mode actions wait for the cancel callback. Every other exit mode clears
            // the flag here, so a stale release from an earlier press cannot exit them.
            playerAction.isWaitingForRelease = playerAction.exitMode == PlayerInputTransitionExitMode.AuRelachement;

            // Stopping a pending delayed exit before rescheduling keeps at most one exit coroutine
            // per action. Without it, an earlier timer could fire its return states in the middle
            // of the new activation.
            StopPlayerActionExit(playerAction);
            ApplyPlayerActionStateChanges(playerAction, false);
            ApplyPlayerActionMovementMode(playerAction, ladderController, targetedLadder, ladder2DController, targetedLadder2D, spiderGController, targetedSpiderGSurface, spiderG2DController, targetedSpiderGSurface2D, avatarStateBeforeAction);
            ExecutePlayerActionEffects(playerAction, contextualTarget);
            SchedulePlayerActionExit(playerAction);
        }

        private bool TryResolveImmediateLadderContext(TORLERIA_InteractiveState contextualTarget, out IVE3_LadderController ladderController, out TORLERIA_Ladder ladder, out IVE3_Ladder2DController ladder2DController, out TORLERIA_Ladder2D ladder2D)
        {
            ladderController = null;
            ladder = null;
            ladder2DController = null;
            ladder2D = null;

            if (contextualTarget != null)
            {
                ladder = contextualTarget.GetComponent<TORLERIA_Ladder>();
                if (ladder == null) ladder = contextualTarget.GetComponentInParent<TORLERIA_Ladder>();
                if (ladder == null) ladder = contextualTarget.GetComponentInChildren<TORLERIA_Ladder>(true);
                ladder2D = contextualTarget.GetComponent<TORLERIA_Ladder2D>();
                if (ladder2D == null) ladder2D = contextualTarget.GetComponentInParent<TORLERIA_Ladder2D>();
                if (ladder2D == null) ladder2D = contextualTarget.GetComponentInChildren<TORLERIA_Ladder2D>(true);
            }

            // If both exist, the 3D ladder wins. The 2D ladder is looked at only when no 3D
            // component is found on the target, its parents or its children.
            if (ladder != null)
            {
                ladderController = FindLadderController();
                if (ladderController == null)
                {
                    Debug.LogWarning("TORLERIA_AvatarManager : l'action Ladder 3D exige un controller compatible sur l'avatar.", this);
                    return false;
                }

                // Attachment is tested at the controller's current position, so the action is
                // refused while the avatar is out of reach.
                if (!ladder.IsConfigured || !ladder.TryGetAttachment(ladderController.LadderControllerTransform.position, out _, out _))
                {
                    Debug.LogWarning("TORLERIA_AvatarManager : l'avatar ne peut pas s'accrocher à cette échelle 3D.", ladder);
                    return false;
                }

                return true;
            }

            if (ladder2D != null)
            {
                ladder2DController = FindLadder2DController();
                if (ladder2DController == null)
                {
                    Debug.LogWarning("TORLERIA_AvatarManager : l'action Ladder 2D exige un controller compatible sur l'avatar.", this);
                    return false;
                }

                if (!ladder2D.IsConfigured || !ladder2D.TryGetAttachment((Vector2)ladder2DController.LadderControllerTransform.position, out _, out _))
                {
                    Debug.LogWarning("TORLERIA_AvatarManager : l'avatar ne peut pas s'accrocher à cette échelle 2D.", ladder2D);
                    return false;
                }

                return true;
            }

            Debug.LogWarning("TORLERIA_AvatarManager : la cible contextuelle ne possède aucune échelle TORLERIA configurée.", contextualTarget);
            return false;
        }

        private IVE3_LadderController FindLadderController()
        {
            // Inactive children are included, and the first component implementing the interface
            // in hierarchy order is used.
            MonoBehaviour[] behaviours = GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour is IVE3_LadderController controller)
                {
                    return controller;
                }
            }

            return null;
        }

        private IVE3_Ladder2DController FindLadder2DController()
        {
            MonoBehaviour[] behaviours = GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour is IVE3_Ladder2DController controller)
                {
                    return controller;
                }
            }

            return null;
        }

        /// <summary>Récupère la surface SpiderG contextuelle et valide l'accroche sans modifier l'état joueur.</summary>
        private bool TryResolveImmediateSpiderGContext(TORLERIA_InteractiveState contextualTarget, out IVE3_SpiderGController spiderGController, out TORLERIA_SpiderGSurface surface, out IVE3_SpiderG2DController spiderG2DController, out TORLERIA_SpiderGSurface2D surface2D)
        {
            spiderGController = null;
            surface = null;
            spiderG2DController = null;
            surface2D = null;

            if (contextualTarget != null)
            {
                surface = contextualTarget.GetComponent<TORLERIA_SpiderGSurface>();
                if (surface == null) surface = contextualTarget.GetComponentInParent<TORLERIA_SpiderGSurface>();
                if (surface == null) surface = contextualTarget.GetComponentInChildren<TORLERIA_SpiderGSurface>(true);
                surface2D = contextualTarget.GetComponent<TORLERIA_SpiderGSurface2D>();
                if (surface2D == null) surface2D = contextualTarget.GetComponentInParent<TORLERIA_SpiderGSurface2D>();
                if (surface2D == null) surface2D = contextualTarget.GetComponentInChildren<TORLERIA_SpiderGSurface2D>(true);
            }

            if (surface != null)
            {
                spiderGController = FindSpiderGController();
                if (spiderGController == null || !surface.IsConfigured || !spiderGController.CanAttachToSpiderG(surface))
                {
                    Debug.LogWarning("TORLERIA_AvatarManager : la surface SpiderG 3D n'est pas valide ou à portée.", contextualTarget);
                    return false;
                }
                return true;
            }

            if (surface2D != null)
            {
                spiderG2DController = FindSpiderG2DController();
                if (spiderG2DController == null || !surface2D.IsConfigured || !spiderG2DController.CanAttachToSpiderG(surface2D))
                {
                    Debug.LogWarning("TORLERIA_AvatarManager : la surface SpiderG 2D n'est pas valide ou le controller est incompatible.", contextualTarget);
                    return false;
                }
                return true;
            }

            Debug.LogWarning("TORLERIA_AvatarManager : la cible regardée-visée ne possède aucune surface SpiderG TORLERIA.", contextualTarget);
            return false;
        }

        private IVE3_SpiderGController FindSpiderGController()
        {
            MonoBehaviour[] behaviours = GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour is IVE3_SpiderGController controller)
                {
                    return controller;
                }
            }

            return null;
        }

        private IVE3_SpiderG2DController FindSpiderG2DController()
        {
            MonoBehaviour[] behaviours = GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour is IVE3_SpiderG2DController controller)
                {
                    return controller;
                }
            }

            return null;
        }

        /// <summary>Termine une action disponible uniquement à la libération de sa valeur.</summary>
        /// <param name="action">Action InputSystem annulée lors de sa libération.</param>
        private void TryExitInputTransitionOnCanceled(InputAction action)
        {
            if (action == null || playerActions == null)
            {
                return;
            }

            for (int i = 0; i < playerActions.Count; i++)
            {
                PlayerAction playerAction = playerActions[i];

                if (playerAction == null || playerAction.exitMode != PlayerInputTransitionExitMode.AuRelachement)
                {
                    continue;
                }

                if (!playerAction.isWaitingForRelease || !DoesPlayerActionUseAction(playerAction, action))
                {
                    continue;
                }

                ExitPlayerAction(playerAction);
                return;
            }
        }

        /// <summary>Vérifie si une action de l'avatar peut s'exécuter maintenant.</summary>
        /// <param name="playerAction">Action de l'avatar à vérifier.</param>
        /// <param name="action">Action InputSystem reçue.</param>
        /// <param name="isStartedPhase">Vrai pendant la phase Started, sinon phase Performed.</param>
        /// <returns>Vrai si l'action peut entrer maintenant.</returns>
        private bool CanExecutePlayerAction(PlayerAction playerAction, InputAction action, bool isStartedPhase)
        {
            if (playerAction == null || !DoesPlayerActionUseAction(playerAction, action))
            {
                return false;
            }

            // Release-mode actions enter on Started and then exit on Canceled. All other modes
            // enter on Performed, so each press enters exactly once through one of the two phases.
            bool inputPhaseMatchesExitMode = playerAction.exitMode == PlayerInputTransitionExitMode.AuRelachement ? isStartedPhase : !isStartedPhase;
            if (!inputPhaseMatchesExitMode)
            {
                return false;
            }

            if (Time.unscaledTime < playerAction.nextAllowedTime)
            {
                return false;
            }

            // An action with nothing to do is refused: no state change, no movement mode, no
            // target and a null feedback event. SanitizePlayerActions replaces null feedbacks with
            // an empty UnityEvent, so after sanitizing, the feedbacks test alone never refuses.
            if ((playerAction.stateChanges == null || playerAction.stateChanges.Count <= 0)
                && playerAction.avatarMovementModeChange == TORLERIA_AvatarMovementModeChange.None
                && playerAction.feedbacks == null
                && playerAction.targetSource == TORLERIA_AvatarRuleTargetSource.NoTarget)
            {
                return false;
            }

            return true;
        }

        /// <summary>Vérifie si l'action de jouabilité utilise l'action InputSystem reçue.</summary>
        /// <param name="playerAction">Action de jouabilité à vérifier.</param>
        /// <param name="action">Action InputSystem reçue.</param>
        /// <returns>Vrai si les deux actions référencent le même élément.</returns>
        private static bool DoesPlayerActionUseAction(PlayerAction playerAction, InputAction action)
        {
            InputAction playerActionInputAction = playerAction?.input != null ? playerAction.input.Action?.action : null;
            return playerActionInputAction != null && action != null && playerActionInputAction.id == action.id;
        }

        /// <summary>Planifie le retour ou la sortie d'une action selon son délai.</summary>
        /// <param name="playerAction">Action dont le retour doit être planifié.</param>
        private void SchedulePlayerActionExit(PlayerAction playerAction)
        {
            if (playerAction == null || playerAction.exitMode != PlayerInputTransitionExitMode.ApresDelai)
            {
                return;
            }

            playerAction.exitCoroutine = StartCoroutine(ExitPlayerActionAfterDelay(playerAction, playerAction.exitDelay));
        }

        /// <summary>Attend les secondes réelles demandées avant de sortir d'une action.</summary>
        /// <param name="playerAction">Action de l'avatar à sortir.</param>
        /// <param name="delay">Délai de sortie en secondes réelles.</param>
        private IEnumerator ExitPlayerActionAfterDelay(PlayerAction playerAction, float delay)
        {
            // A zero delay skips the wait, but the exit still runs through the coroutine. It
            // happens at the first resumption, which can be later in the same frame, not inside
            // the call that scheduled it.
            if (delay > 0f)
            {
                yield return new WaitForSecondsRealtime(delay);
            }

            // The handle is cleared before the exit runs. If the exit switches player state,
            // StopAllPlayerActionExits will not try to stop this coroutine while it is finishing.
            if (playerAction != null)
            {
                playerAction.exitCoroutine = null;
            }

            ExitPlayerAction(playerAction);
        }

        /// <summary>Retire une action de l'avatar.</summary>
        /// <param name="playerAction">Action dont la sortie doit être appliquée.</param>
        private void ExitPlayerAction(PlayerAction playerAction)
        {
            if (playerAction == null)
            {
                return;
            }

            // The flag is cleared before the return states are applied. A release arriving during
            // the nested state switch therefore cannot exit the same action a second time.
            playerAction.isWaitingForRelease = false;
            ApplyPlayerActionStateChanges(playerAction, true);
            playerAction.onExitState?.Invoke();
        }

        /// <summary>Annule une sortie planifiée d'une action si elle existe.</summary>
        /// <param name="playerAction">Action dont la sortie planifiée doit être annulée.</param>
        private void StopPlayerActionExit(PlayerAction playerAction)
        {
            if (playerAction == null || playerAction.exitCoroutine == null)
            {
                return;
            }

            StopCoroutine(playerAction.exitCoroutine);
            playerAction.exitCoroutine = null;
        }

        /// <summary>Annule toutes les sorties planifiées d'actions de l'avatar.</summary>
        private void StopAllPlayerActionExits()
        {
            if (playerActions == null)
            {
                return;
            }

            for (int i = 0; i < playerActions.Count; i++)
            {
                StopPlayerActionExit(playerActions[i]);
            }
        }

        /// <summary>Applique les changements d'états définis sur une transition joueur.</summary>
        /// <param name="playerAction">Action contenant les changements d'états à appliquer.</param>
        /// <param name="useReturnState">Vrai pour appliquer les états de retour, faux pour les états cibles.</param>
        private void ApplyPlayerActionStateChanges(PlayerAction playerAction, bool useReturnState)
        {
            if (playerAction?.stateChanges == null)
            {
                return;
            }

            for (int i = 0; i < playerAction.stateChanges.Count; i++)
            {
                ApplyPlayerActionStateChange(playerAction.stateChanges[i], useReturnState);
            }
        }

        /// <summary>Applique le mode d'avatar demandé par une action joueur.</summary>
        /// <param name="playerAction">Action contenant le mode d'avatar demandé.</param>
        /// <param name="ladderController">Controller cible quand le mode demandé est Ladder.</param>
        /// <param name="targetedLadder">Échelle regardée-visée quand le mode demandé est Ladder.</param>
        /// <param name="spiderGController">Controller cible quand le mode demandé est SpiderG.</param>
        /// <param name="targetedSpiderGSurface">Surface SpiderG regardée-visée quand le mode demandé est SpiderG.</param>
        /// <param name="avatarStateBeforeAction">État joueur avant l'action, utilisé pour dissocier mouvement et sortie.</param>
        private void ApplyPlayerActionMovementMode(PlayerAction playerAction, IVE3_LadderController ladderController, TORLERIA_Ladder targetedLadder, IVE3_Ladder2DController ladder2DController, TORLERIA_Ladder2D targetedLadder2D, IVE3_SpiderGController spiderGController, TORLERIA_SpiderGSurface targetedSpiderGSurface, IVE3_SpiderG2DController spiderG2DController, TORLERIA_SpiderGSurface2D targetedSpiderGSurface2D, PlayerStateConfiguration avatarStateBeforeAction)
        {
            if (playerAction == null || playerAction.avatarMovementModeChange == TORLERIA_AvatarMovementModeChange.None)
            {
                return;
            }

            if (playerAction.avatarMovementModeChange == TORLERIA_AvatarMovementModeChange.Ladder)
            {
                bool uses3DLadder = ladderController != null && targetedLadder != null && ladderController.TryEnterLadder(targetedLadder);
                bool uses2DLadder = !uses3DLadder && ladder2DController != null && targetedLadder2D != null && ladder2DController.TryEnterLadder(targetedLadder2D);

                if (!uses3DLadder && !uses2DLadder)
                {
                    Debug.LogWarning("TORLERIA_AvatarManager : impossible d'entrer en mode Ladder avec l'objet regardé-visé.", this);
                    return;
                }
                // The return path is handed to the controller only when this action really changed
                // the avatar state. Leaving the ladder or surface then restores the state the
                // avatar had before the action.
                if (HasAvatarStateChange(playerAction) && !ReferenceEquals(currentPlayerState, avatarStateBeforeAction))
                {
                    if (uses3DLadder) ladderController.ConfigureLadderStateReturn(currentPlayerState, avatarStateBeforeAction);
                    else ladder2DController.ConfigureLadderStateReturn(currentPlayerState, avatarStateBeforeAction);
                }
                return;
            }

            if (playerAction.avatarMovementModeChange == TORLERIA_AvatarMovementModeChange.SpiderG)
            {
                bool uses3DSpider = spiderGController != null && targetedSpiderGSurface != null && spiderGController.TryEnterSpiderG(targetedSpiderGSurface);
                bool uses2DSpider = !uses3DSpider && spiderG2DController != null && targetedSpiderGSurface2D != null && spiderG2DController.TryEnterSpiderG(targetedSpiderGSurface2D);

                if (!uses3DSpider && !uses2DSpider)
                {
                    Debug.LogWarning("TORLERIA_AvatarManager : impossible d'entrer en mode SpiderG avec l'objet regardé-visé.", this);
                    return;
                }
                if (HasAvatarStateChange(playerAction) && !ReferenceEquals(currentPlayerState, avatarStateBeforeAction))
                {
                    if (uses3DSpider) spiderGController.ConfigureSpiderGStateReturn(currentPlayerState, avatarStateBeforeAction);
                    else spiderG2DController.ConfigureSpiderGStateReturn(currentPlayerState, avatarStateBeforeAction);
                }
                return;
            }

            // The ladder and SpiderG branches have already returned, so in practice only ZeroG,
            // Flying, Swimming and StandardG reach this mapping. Any unlisted enum value falls
            // back to StandardG.
            IVE3_MovementController movementController = TORLERIA_MovementControllerUtility.FindIn(gameObject);
            TORLERIA_MovementMode requestedMode = playerAction.avatarMovementModeChange == TORLERIA_AvatarMovementModeChange.ZeroG
                ? TORLERIA_MovementMode.ZeroG
                : playerAction.avatarMovementModeChange == TORLERIA_AvatarMovementModeChange.Flying ? TORLERIA_MovementMode.Flying
                : playerAction.avatarMovementModeChange == TORLERIA_AvatarMovementModeChange.Swimming ? TORLERIA_MovementMode.Swimming
                : playerAction.avatarMovementModeChange == TORLERIA_AvatarMovementModeChange.SpiderG ? TORLERIA_MovementMode.SpiderG
                : playerAction.avatarMovementModeChange == TORLERIA_AvatarMovementModeChange.Ladder ? TORLERIA_MovementMode.Ladder : TORLERIA_MovementMode.StandardG;
            if (movementController != null)
            {
                movementController.TrySetMovementMode(requestedMode);
                return;
            }

            // This fallback runs only when no IVE3_MovementController is found. It handles just
            // ZeroG and StandardG; other modes are left unchanged.
            TORLERIA_3DWalkerController walkerController = GetComponentInChildren<TORLERIA_3DWalkerController>(true);
            if (walkerController != null && requestedMode != TORLERIA_MovementMode.Flying && requestedMode != TORLERIA_MovementMode.Swimming && requestedMode != TORLERIA_MovementMode.SpiderG && requestedMode != TORLERIA_MovementMode.Ladder)
            {
                walkerController.SetMovementMode(requestedMode == TORLERIA_MovementMode.ZeroG ? TORLERIA_3DMovementMode.ZeroG : TORLERIA_3DMovementMode.StandardG);
            }
        }

        /// <summary>Vérifie si une action joueur doit piloter un état avatar après la sortie de l'action.</summary>
        /// <param name="playerAction">Action joueur à vérifier.</param>
        /// <returns>Vrai si au moins un changement cible l'état joueur principal.</returns>
        private static bool HasAvatarStateChange(PlayerAction playerAction)
        {
            if (playerAction?.stateChanges == null)
            {
                return false;
            }

            for (int i = 0; i < playerAction.stateChanges.Count; i++)
            {
                PlayerActionStateChange stateChange = playerAction.stateChanges[i];
                if (stateChange != null && stateChange.target == PlayerActionStateTarget.Avatar)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Applique un changement d'état UI ou avatar défini sur une action joueur.</summary>
        /// <param name="stateChange">Changement d'état source, cible ou retour.</param>
        /// <param name="useReturnState">Vrai pour appliquer l'état de retour, faux pour l'état cible.</param>
        private void ApplyPlayerActionStateChange(PlayerActionStateChange stateChange, bool useReturnState)
        {
            if (stateChange == null)
            {
                return;
            }

            switch (stateChange.target)
            {
                case PlayerActionStateTarget.UIManager:
                    ApplyUIStateChange(stateChange, useReturnState);
                    break;
                case PlayerActionStateTarget.GameManager:
                    ApplyGameStateChange(stateChange, useReturnState);
                    break;
                default:
                    ApplyAvatarStateChange(stateChange, useReturnState);
                    break;
            }
        }

        /// <summary>Applique un changement d'état de jeu gameplay, pause, chargement ou fin.</summary>
        /// <param name="stateChange">Changement d'état du jeu cible, retour et condition.</param>
        /// <param name="useReturnState">Vrai pour appliquer l'état de retour, faux pour l'état cible.</param>
        private static void ApplyGameStateChange(PlayerActionStateChange stateChange, bool useReturnState)
        {
            if (TORLERIA_GameManager.instance == null)
            {
                return;
            }

            TORLERIA_GameState requestedGameState = useReturnState ? stateChange.returnGameState : stateChange.targetGameState;

            // The return state is applied only if the game is still in the target state this
            // action set. If something else has changed the game state in the meantime, it is not
            // overwritten.
            if (useReturnState && TORLERIA_GameManager.instance.CurrentGameState != stateChange.targetGameState)
            {
                return;
            }

            TORLERIA_GameManager.instance.SwitchGameState(requestedGameState);
        }

        /// <summary>Applique un changement d'état joueur déclenché par une transition.</summary>
        /// <param name="stateChange">Changement d'état source, cible ou retour.</param>
        /// <param name="useReturnState">Vrai pour appliquer l'état de retour, faux pour l'état cible.</param>
        private void ApplyAvatarStateChange(PlayerActionStateChange stateChange, bool useReturnState)
        {
            // The same guard applies to the avatar state: the return switch is skipped once the
            // avatar has left the action's target state.
            if (useReturnState && !IsCurrentAvatarState(stateChange.targetStateId, stateChange.targetStateName))
            {
                return;
            }

            string stateNameOrId = useReturnState ? GetStateNameOrId(stateChange.returnStateId, stateChange.returnStateName) : GetStateNameOrId(stateChange.targetStateId, stateChange.targetStateName);

            if (!string.IsNullOrEmpty(stateNameOrId))
            {
                SwitchPlayerState(stateNameOrId);
            }
        }

        /// <summary>Applique un changement d'état UI déclenché par une transition.</summary>
        /// <param name="stateChange">Changement d'état source, cible ou retour.</param>
        /// <param name="useReturnState">Vrai pour appliquer l'état de retour, faux pour l'état cible.</param>
        private void ApplyUIStateChange(PlayerActionStateChange stateChange, bool useReturnState)
        {
            // UI state changes from actions always go to the global TORLERIA_UIManager instance, not to
            // the per-avatar manager returned by ResolveUIManager.
            if (TORLERIA_UIManager.instance == null)
            {
                return;
            }

            // The UI guard compares only the target state's name with ordinal comparison. A change
            // configured only by id will therefore never apply its return UI state.
            if (useReturnState && !string.Equals(TORLERIA_UIManager.instance.CurrentStateName, stateChange.targetStateName, StringComparison.Ordinal))
            {
                return;
            }

            string stateNameOrId = useReturnState ? GetStateNameOrId(stateChange.returnStateId, stateChange.returnStateName) : GetStateNameOrId(stateChange.targetStateId, stateChange.targetStateName);

            if (!string.IsNullOrEmpty(stateNameOrId))
            {
                TORLERIA_UIManager.instance.SwitchUIState(stateNameOrId);
            }
        }

        /// <summary>Vérifie si l'état avatar actuel correspond à une cible configurée.</summary>
        /// <param name="stateId">Identifiant cible éventuel.</param>
        /// <param name="stateName">Nom cible éventuel.</param>
        /// <returns>Vrai si l'état joueur courant correspond à la cible.</returns>
        private bool IsCurrentAvatarState(string stateId, string stateName)
        {
            if (currentPlayerState == null)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(stateId) && currentPlayerState.stateId == stateId)
            {
                return true;
            }

            return !string.IsNullOrEmpty(stateName) && string.Equals(currentPlayerState.stateName, stateName, StringComparison.Ordinal);
        }

        /// <summary>Choisit l'identifiant stable prioritaire sur le nom lisible.</summary>
        /// <param name="stateId">Identifiant prioritaire.</param>
        /// <param name="stateName">Nom de secours.</param>
        /// <returns>Nom ou identifiant utilisable par les managers.</returns>
        private static string GetStateNameOrId(string stateId, string stateName)
        {
            return string.IsNullOrEmpty(stateId) ? stateName : stateId;
        }

        /// <summary>Exécute les effets d'une action joueur après ses changements d'états.</summary>
        /// <param name="playerAction">Action contenant les effets à exécuter.</param>
        /// <param name="contextualTarget">Élément regardé-visé déjà résolu, ou null pour les autres sources.</param>
        private void ExecutePlayerActionEffects(PlayerAction playerAction, TORLERIA_InteractiveState contextualTarget = null)
        {
            // Nothing runs, not even feedbacks, when gameplay is not active in the scene. The
            // state changes and movement mode applied earlier are not rolled back.
            if (playerAction == null || !TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                return;
            }

            playerAction.feedbacks?.Invoke();

            if (playerAction.targetSource == TORLERIA_AvatarRuleTargetSource.NoTarget)
            {
                return;
            }

            if (playerAction.targetSource == TORLERIA_AvatarRuleTargetSource.DirectionalAction)
            {
                if (!TryResolvePlayerActionDirectionalHit(playerAction, out TORLERIA_InteractiveState target, out Vector3 hitPoint, out Vector3 hitNormal))
                {
                    return;
                }

                if (playerAction.instantiateAtImpact && playerAction.impactPrefab != null)
                {
                    // The prefab is placed slightly off the surface, along the normal. For
                    // example, a hit at (0,1,0) with normal (0,0,1) and an offset of 0.05 gives
                    // (0,1,0.05). The prefab's own rotation is used, not one aligned to the
                    // surface.
                    Vector3 impactPosition = hitPoint + hitNormal * playerAction.impactSurfaceOffset;
                    UnityEngine.Object.Instantiate(playerAction.impactPrefab, impactPosition, playerAction.impactPrefab.transform.rotation);
                }

                // A hit on a collider with no TORLERIA_InteractiveState still spawns the impact, but no
                // state change is sent.
                if (target != null)
                {
                    target.RequestStateChange(playerAction.targetState, this);
                }
                return;
            }

            if (contextualTarget != null)
            {
                contextualTarget.RequestStateChange(playerAction.targetState, this);
                return;
            }

            if (TryResolvePlayerActionTarget(playerAction, out TORLERIA_InteractiveState interactiveTarget))
            {
                interactiveTarget.RequestStateChange(playerAction.targetState, this);
            }
        }

        /// <summary>Résout la cible d'un effet de l'avatar depuis la source de cible choisie.</summary>
        /// <param name="playerAction">Action contenant la source de cible à utiliser.</param>
        /// <param name="target">Cible interactive résolue par le manager.</param>
        /// <returns>Vrai si une cible interactive a pu être résolue.</returns>
        private bool TryResolvePlayerActionTarget(PlayerAction playerAction, out TORLERIA_InteractiveState target)
        {
            target = null;

            if (playerAction == null)
            {
                return false;
            }

            target = playerAction.targetSource switch
            {
                TORLERIA_AvatarRuleTargetSource.ProximityTarget => proximityInteractiveElement,
                TORLERIA_AvatarRuleTargetSource.GazeTarget => gazeInteractiveElement,
                TORLERIA_AvatarRuleTargetSource.CursorTarget => cursorInteractiveElement,
                _ => null
            };

            return target != null;
        }

        /// <summary>Résout une cible de précision visible dans la direction de l'avatar.</summary>
        /// <param name="playerAction">Action contenant origine, direction et distance.</param>
        /// <param name="target">Cible interactive touchée par le raycast.</param>
        /// <param name="hitPoint">Point d'impact du raycast.</param>
        /// <param name="hitNormal">Normale de la surface touchée.</param>
        /// <returns>Vrai si un collider a été touché.</returns>
        private bool TryResolvePlayerActionDirectionalHit(PlayerAction playerAction, out TORLERIA_InteractiveState target, out Vector3 hitPoint, out Vector3 hitNormal)
        {
            target = null;
            hitPoint = Vector3.zero;
            hitNormal = Vector3.zero;

            Transform originTransform = ResolvePlayerActionOrigin(playerAction);

            if (originTransform == null)
            {
                return false;
            }

            Vector3 direction = ResolvePlayerActionDirection(playerAction, originTransform);

            // A zero vector cannot be normalized. An origin with no usable direction gives no hit.
            if (direction == Vector3.zero)
            {
                return false;
            }

            direction.Normalize();

            if (ShouldUse2DRaycast())
            {
                // The 3D direction is converted to Vector2, so its z part is dropped. With a max
                // distance of 0 the ray has no length.
                RaycastHit2D hit = Physics2D.Raycast(originTransform.position, direction, playerAction.maxDistance);

                if (hit.collider == null)
                {
                    return false;
                }

                hitPoint = hit.point;
                hitNormal = hit.normal;
                target = hit.collider.GetComponentInParent<TORLERIA_InteractiveState>();
                return true;
            }

            // Triggers are included, so trigger-only interactive zones can be targeted.
            if (!Physics.Raycast(originTransform.position, direction, out RaycastHit hitInfo, playerAction.maxDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide))
            {
                return false;
            }

            hitPoint = hitInfo.point;
            hitNormal = hitInfo.normal;
            target = hitInfo.collider.GetComponentInParent<TORLERIA_InteractiveState>();
            return true;
        }

        /// <summary>Vérifie si la visée doit utiliser un raycast 2D.</summary>
        /// <returns>Vrai si TORLERIA_GameManager indique une dimension gameplay 2D.</returns>
        private static bool ShouldUse2DRaycast()
        {
            return TORLERIA_GameManager.instance != null && TORLERIA_GameManager.instance.CurrentGameDimension == TORLERIA_GameDimension.DeuxD;
        }

        /// <summary>Résout l'origine demandée par une action de précision.</summary>
        /// <param name="playerAction">Action contenant l'origine demandée.</param>
        /// <returns>Transform servant de base au raycast.</returns>
        private Transform ResolvePlayerActionOrigin(PlayerAction playerAction)
        {
            return playerAction.origin switch
            {
                TORLERIA_AvatarRuleOrigin.MainCamera => ResolvePlayerCameraTransform(),
                TORLERIA_AvatarRuleOrigin.CustomTransform => playerAction.customOrigin,
                _ => transform
            };
        }

        /// <summary>Résout la Camera associée au joueur ou à la Camera principale.</summary>
        /// <returns>Transform de la Camera du joueur ou de la Camera principale.</returns>
        private Transform ResolvePlayerCameraTransform()
        {
            if (PlayerCamera != null)
            {
                return PlayerCamera.transform;
            }

            return Camera.main != null ? Camera.main.transform : null;
        }

        /// <summary>Retourne l'UIManager local configuré ou le fallback global.</summary>
        private TORLERIA_UIManager ResolveUIManager()
        {
            return uiManager != null ? uiManager : TORLERIA_UIManager.instance;
        }

        /// <summary>Convertit la direction demandée en vecteur world.</summary>
        /// <param name="playerAction">Action contenant la direction demandée.</param>
        /// <param name="originTransform">Transform d'origine utilisé pour interpréter la direction.</param>
        /// <returns>Vecteur direction avant normalisation.</returns>
        private static Vector3 ResolvePlayerActionDirection(PlayerAction playerAction, Transform originTransform)
        {
            // In 2D the forward axis is the depth axis, which has no length on the 2D plane; the
            // 2D controllers turn the right axis toward their facing, so it stands for forward.
            Vector3 forward = ShouldUse2DRaycast() ? originTransform.right : originTransform.forward;

            if (playerAction.origin == TORLERIA_AvatarRuleOrigin.MainCamera)
            {
                // The camera origin always aims along the camera's forward vector. The configured
                // direction is ignored in that case.
                return forward;
            }

            return playerAction.direction switch
            {
                TORLERIA_AvatarRuleDirection.OriginRight => originTransform.right,
                TORLERIA_AvatarRuleDirection.OriginUp => originTransform.up,
                _ => forward
            };
        }

        /// <summary>Prépare l'état de jeu global désiré depuis la configuration de l'état joueur.</summary>
        /// <param name="stateChange">Option d'état de jeu déclarée dans l'état joueur.</param>
        /// <param name="gameState">État de jeu global résolu.</param>
        /// <returns>Vrai si la configuration demande un changement global.</returns>
        private static bool TryResolveGameState(PlayerStateGameStateChange stateChange, out TORLERIA_GameState gameState)
        {
            gameState = stateChange switch
            {
                PlayerStateGameStateChange.Gameplay => TORLERIA_GameState.Gameplay,
                PlayerStateGameStateChange.Pause => TORLERIA_GameState.Pause,
                PlayerStateGameStateChange.Loading => TORLERIA_GameState.Loading,
                PlayerStateGameStateChange.GameOver => TORLERIA_GameState.GameOver,
                _ => TORLERIA_GameState.Gameplay
            };

            return stateChange == PlayerStateGameStateChange.Gameplay
                || stateChange == PlayerStateGameStateChange.Pause
                || stateChange == PlayerStateGameStateChange.Loading
                || stateChange == PlayerStateGameStateChange.GameOver;
        }

        /// <summary>Met à jour l'élément prioritaire selon proximité, gaze puis cursor.</summary>
        private void RefreshCurrentInteractiveElement()
        {
            // Proximity takes priority over gaze, and gaze over cursor. A null source passes
            // priority to the next one.
            currentInteractiveElement = proximityInteractiveElement != null ? proximityInteractiveElement : gazeInteractiveElement != null ? gazeInteractiveElement : cursorInteractiveElement;
        }

        /// <summary>Envoie un état interactif commun à toutes les cibles actuellement connues.</summary>
        /// <param name="targetState">Nouvel état à appliquer à proximity, gaze et cursor.</param>
        private void ApplyInteractiveElementStateToInteractionTargets(InteractiveElementStates targetState)
        {
            List<TORLERIA_InteractiveState> targets = GatherInteractionTargets();

            for (int i = 0; i < targets.Count; i++)
            {
                targets[i].RequestStateChange(targetState, this);
            }
        }

        /// <summary>Collecte les cibles distinctes actuellement connues.</summary>
        /// <returns>Liste des éléments interactifs actifs à synchroniser.</returns>
        private List<TORLERIA_InteractiveState> GatherInteractionTargets()
        {
            // The same element found through more than one source receives the state request only
            // once.
            List<TORLERIA_InteractiveState> targets = new List<TORLERIA_InteractiveState>(3);
            AddUniqueInteractionTarget(targets, proximityInteractiveElement);
            AddUniqueInteractionTarget(targets, gazeInteractiveElement);
            AddUniqueInteractionTarget(targets, cursorInteractiveElement);
            return targets;
        }

        /// <summary>Ajoute une cible interactive si elle n'existe pas déjà dans la liste.</summary>
        /// <param name="targets">Liste cible des éléments collectés.</param>
        /// <param name="target">Élément interactif potentiellement ajouté.</param>
        private static void AddUniqueInteractionTarget(List<TORLERIA_InteractiveState> targets, TORLERIA_InteractiveState target)
        {
            if (target == null || targets.Contains(target))
            {
                return;
            }

            targets.Add(target);
        }

        /// <summary>Normalise un identifiant optionnel pour l'édition.</summary>
        /// <param name="value">Texte optionnel à normaliser.</param>
        /// <returns>Texte nettoyé ou chaîne vide si la valeur est absente.</returns>
        private static string NormalizeText(string value)
        {
            // Whitespace-only values become empty, so IsNullOrEmpty checks treat them as absent.
            // Surrounding spaces are trimmed so ordinal comparisons still match.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        #endregion
    }
}
