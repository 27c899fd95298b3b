/*
 * Turns an interaction trigger on this object into the effects of the matching rule from the
 * sibling rules component. TryExecuteTrigger first offers the trigger to TriggerRequested
 * subscribers as a request object. If none marks it handled, ApplyTrigger looks up the one rule
 * for the source avatar's role, actor, trigger kind and input action. That rule can switch this
 * object's interactive state, the avatar's player state and its movement mode, and can request an
 * autosave. A player-state change on an exit trigger is allowed only while the avatar is still in
 * the state set by the paired entry rule.
 */
using System;
using UnityEngine;

namespace TORLERIA
{
    /// <summary>
    /// Carries one trigger's arguments to TriggerRequested handlers. A handler calls MarkHandled to
    /// stop the executor applying the rule itself. IsHandled can only go from false to true.
    /// </summary>
    public sealed class TORLERIA_RuleTriggerRequest
    {
        public TORLERIA_RuleTriggerRequest(
            TORLERIA_RuleExecutor executor,
            RuleActor actor,
            TriggerKind triggerKind,
            string inputActionName,
            TORLERIA_AvatarManager sourceAvatar)
        {
            Executor = executor;
            Actor = actor;
            TriggerKind = triggerKind;
            InputActionName = inputActionName;
            SourceAvatar = sourceAvatar;
        }

        public TORLERIA_RuleExecutor Executor { get; }
        public RuleActor Actor { get; }
        public TriggerKind TriggerKind { get; }
        public string InputActionName { get; }
        public TORLERIA_AvatarManager SourceAvatar { get; }
        public bool IsHandled { get; private set; }

        public void MarkHandled()
        {
            IsHandled = true;
        }
    }

    [RequireComponent(typeof(TORLERIA_Rules))]
    public class TORLERIA_RuleExecutor : MonoBehaviour
    {
        /// <summary>
        /// Handlers run synchronously inside TryExecuteTrigger, before any rule is applied. If any
        /// handler marks the request handled, the default processing is skipped and
        /// TryExecuteTrigger returns true.
        /// </summary>
        public event Action<TORLERIA_RuleTriggerRequest> TriggerRequested;
        /// <summary>
        /// Raised only after a movement mode change has actually taken effect.
        /// </summary>
        public event Action<TORLERIA_AvatarManager, TORLERIA_MovementMode> AvatarMovementModeApplied;

        private TORLERIA_Rules rules;

        private void Awake()
        {
            rules = GetComponent<TORLERIA_Rules>();
        }

        public bool TryExecuteTrigger(RuleActor actor, TriggerKind triggerKind, string inputActionName = "", TORLERIA_AvatarManager sourceAvatar = null)
        {
            if (!TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                return false;
            }

            // A null source avatar passes this check, but ApplyTrigger then finds no role and
            // returns false. Without an avatar, only a handler can act on the trigger.
            if (sourceAvatar != null && !sourceAvatar.AllowsContextualEvents)
            {
                return false;
            }

            TORLERIA_RuleTriggerRequest request = new TORLERIA_RuleTriggerRequest(this, actor, triggerKind, inputActionName, sourceAvatar);
            TriggerRequested?.Invoke(request);
            // The short-circuit means ApplyTrigger is not called at all once a handler has taken
            // the request.
            return request.IsHandled || ApplyTrigger(actor, triggerKind, inputActionName, sourceAvatar);
        }

        /// <summary>
        /// Can be called directly, skipping TriggerRequested, so it repeats the gameplay and
        /// contextual-event guards. Returns true if at least one effect was applied.
        /// </summary>
        public bool ApplyTrigger(RuleActor actor, TriggerKind triggerKind, string inputActionName = "", TORLERIA_AvatarManager sourceAvatar = null)
        {
            if (!TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                return false;
            }

            if (sourceAvatar != null && !sourceAvatar.AllowsContextualEvents)
            {
                return false;
            }

            if (rules == null)
            {
                rules = GetComponent<TORLERIA_Rules>();
            }

            if (rules == null || rules.RulesList == null)
            {
                return false;
            }

            TORLERIA_AvatarRole triggerRole = sourceAvatar != null ? sourceAvatar.AvatarRole : null;
            if (triggerRole == null)
            {
                return false;
            }

            // GetRuleIndexForTrigger sanitizes the list before searching, so the index refers to
            // the list as it stands afterwards.
            int ruleIndex = rules.GetRuleIndexForTrigger(triggerRole, actor, triggerKind, inputActionName);
            if (ruleIndex < 0 || ruleIndex >= rules.RulesList.Count)
            {
                return false;
            }

            Rule rule = rules.RulesList[ruleIndex];
            if (rule == null)
            {
                return false;
            }

            bool anyEffectApplied = false;

            // Having an interactive state at all counts as an applied effect, whatever
            // RequestStateChange then does with the request.
            TORLERIA_InteractiveState interactiveState = GetComponent<TORLERIA_InteractiveState>();
            if (interactiveState != null)
            {
                interactiveState.RequestStateChange(rule.targetState, sourceAvatar);
                anyEffectApplied = true;
            }

            // Called whether or not this object has an interactive state, so null may be passed.
            sourceAvatar.RefreshContextualInteractiveElement(GetComponent<TORLERIA_InteractiveState>());

            // The id takes precedence over the name. If both are empty, no player-state change is
            // attempted.
            string targetAvatarStateKey = !string.IsNullOrEmpty(rule.avatarStateId)
                ? rule.avatarStateId
                : rule.avatarStateName;
            if (!string.IsNullOrEmpty(targetAvatarStateKey) && CanApplyAvatarStateChange(rule, sourceAvatar) && sourceAvatar.HasPlayerState(targetAvatarStateKey))
            {
                sourceAvatar.SwitchPlayerState(targetAvatarStateKey);
                anyEffectApplied = true;
            }

            if (rule.avatarMovementModeChange != TORLERIA_AvatarMovementModeChange.None)
            {
                // Any change value not listed maps to StandardG.
                IVE3_MovementController movementController = TORLERIA_MovementControllerUtility.FindIn(sourceAvatar.gameObject);
                TORLERIA_MovementMode targetMode = rule.avatarMovementModeChange switch
                {
                    TORLERIA_AvatarMovementModeChange.ZeroG => TORLERIA_MovementMode.ZeroG,
                    TORLERIA_AvatarMovementModeChange.Flying => TORLERIA_MovementMode.Flying,
                    TORLERIA_AvatarMovementModeChange.Swimming => TORLERIA_MovementMode.Swimming,
                    TORLERIA_AvatarMovementModeChange.SpiderG => TORLERIA_MovementMode.SpiderG,
                    TORLERIA_AvatarMovementModeChange.Ladder => TORLERIA_MovementMode.Ladder,
                    _ => TORLERIA_MovementMode.StandardG
                };

                // The controller is tried first. Only when it is missing or refuses, and the mode
                // is ZeroG or StandardG, does the 3D walker act as fallback. The walker search
                // includes inactive children.
                bool applied = movementController != null && movementController.TrySetMovementMode(targetMode);
                if (!applied
                    && targetMode != TORLERIA_MovementMode.Flying
                    && targetMode != TORLERIA_MovementMode.Swimming
                    && targetMode != TORLERIA_MovementMode.SpiderG
                    && targetMode != TORLERIA_MovementMode.Ladder)
                {
                    TORLERIA_3DWalkerController walker3d = sourceAvatar.GetComponentInChildren<TORLERIA_3DWalkerController>(true);
                    if (walker3d != null)
                    {
                        walker3d.SetMovementMode(targetMode == TORLERIA_MovementMode.ZeroG ? TORLERIA_3DMovementMode.ZeroG : TORLERIA_3DMovementMode.StandardG);
                        applied = true;
                    }
                }

                if (applied)
                {
                    AvatarMovementModeApplied?.Invoke(sourceAvatar, targetMode);
                    anyEffectApplied = true;
                }
            }

            // Sanitizing already clears autosaveOnApproach for every other trigger kind. The extra
            // kind check also keeps an autosave from firing when nothing was applied.
            if (anyEffectApplied && triggerKind == TriggerKind.SApproche && rule.autosaveOnApproach)
            {
                TORLERIA_SaveManager.RequestAutosaveInScene();
            }

            return anyEffectApplied;
        }

        /// <summary>
        /// For an exit kind, finds the rule with the paired entry kind, the same role, actor and
        /// input action. If that entry rule sets a player state, the avatar must currently be in
        /// it. Example: a Regarde rule sets "Aim" and a DetourneLeRegard rule sets "Idle"; the
        /// switch to "Idle" happens only while the avatar is in "Aim". Kinds with no pair, a
        /// missing entry rule, or an entry rule without a state all allow the change.
        /// </summary>
        private bool CanApplyAvatarStateChange(Rule rule, TORLERIA_AvatarManager sourceAvatar)
        {
            if (!TryGetEntryTrigger(rule.triggerKind, out TriggerKind entryTrigger))
            {
                return true;
            }

            int entryRuleIndex = rules.GetRuleIndexForTrigger(rule.triggerRole, rule.actor, entryTrigger, rule.inputActionName);
            if (entryRuleIndex < 0 || entryRuleIndex >= rules.RulesList.Count)
            {
                return true;
            }

            Rule entryRule = rules.RulesList[entryRuleIndex];
            if (entryRule == null || (string.IsNullOrEmpty(entryRule.avatarStateId) && string.IsNullOrEmpty(entryRule.avatarStateName)))
            {
                return true;
            }

            PlayerStateConfiguration currentState = sourceAvatar.CurrentPlayerState;
            if (currentState == null)
            {
                // An avatar with no current state can never be in the entry state, so the change
                // is refused.
                return false;
            }

            // Compares by name only when the entry rule has no id, mirroring the id-first key used
            // in ApplyTrigger.
            if (string.IsNullOrEmpty(entryRule.avatarStateId))
            {
                return string.Equals(currentState.stateName, entryRule.avatarStateName, StringComparison.Ordinal);
            }

            return string.Equals(currentState.stateId, entryRule.avatarStateId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only these three kinds have an entry pair. Every other kind returns false.
        /// </summary>
        private static bool TryGetEntryTrigger(TriggerKind exitTrigger, out TriggerKind entryTrigger)
        {
            switch (exitTrigger)
            {
                case TriggerKind.DetourneLeRegard:
                    entryTrigger = TriggerKind.Regarde;
                    return true;
                case TriggerKind.SEloigne:
                    entryTrigger = TriggerKind.SApproche;
                    return true;
                case TriggerKind.NeSurvolePlus:
                    entryTrigger = TriggerKind.Survole;
                    return true;
                default:
                    entryTrigger = TriggerKind.Regarde;
                    return false;
            }
        }
    }
}
