/*
 * Stores the serialized interaction rules for one object and keeps them in a canonical form. Each
 * Rule ties a trigger (role, actor, trigger kind and optional input action) to its effects: an
 * interactive state, an optional avatar state by id or name, a movement-mode change and an
 * autosave flag. SanitizeRules runs on validation, before every lookup and after every edit. It
 * fills default labels, trims text, clears fields that do not apply to the trigger kind, migrates
 * the old target list, and drops nulls and duplicate trigger keys. As a result, a lookup's first
 * match is the only match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TORLERIA
{
    /// <summary>
    /// Old per-target shape, kept so that serialized data in this form can still be read and folded
    /// into Rule.targetState.
    /// </summary>
    [Serializable]
    internal sealed class LegacyRuleTarget
    {
        public InteractiveElementStates targetState;
    }

    [Serializable]
    public class Rule
    {
        /// <summary>
        /// Hidden legacy list, emptied by MigrateLegacyTargets on the first sanitize.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private List<LegacyRuleTarget> targets = new List<LegacyRuleTarget>();
        public TORLERIA_AvatarRole triggerRole;
        public RuleActor actor;
        public TriggerKind triggerKind;
        public string triggerLabel;
        public string inputActionName;
        public string avatarStateId;
        public string avatarStateName;
        public TORLERIA_AvatarMovementModeChange avatarMovementModeChange;
        public bool autosaveOnApproach;
        public InteractiveElementStates targetState;

        /// <summary>
        /// Copies only the first entry's state and discards the rest. A null first entry leaves
        /// targetState unchanged but still clears the list. Returns true whenever it cleared
        /// something, so the sanitize reports a change.
        /// </summary>
        internal bool MigrateLegacyTargets()
        {
            if (targets == null || targets.Count == 0)
            {
                return false;
            }

            if (targets[0] != null)
            {
                targetState = targets[0].targetState;
            }

            targets.Clear();
            return true;
        }
    }
    public class TORLERIA_Rules : MonoBehaviour
    {
        /// <summary>
        /// SanitizeRules may assign a new list here, so a reference taken from RulesList before a
        /// sanitize may no longer be the live list.
        /// </summary>
        [SerializeField]
        private List<Rule> rules = new List<Rule>();
        public List<Rule> RulesList => rules;
        private void OnValidate()
        {
            SanitizeRules();
        }

        /// <summary>
        /// Roles are compared with != and input actions after trimming. Because sanitizing removes
        /// duplicate keys, at most one rule can match; -1 means none. Rules of kinds other than
        /// AppuieSur always have an empty action, so passing a non-empty name for those kinds finds
        /// nothing.
        /// </summary>
        public int GetRuleIndexForTrigger(TORLERIA_AvatarRole triggerRole, RuleActor actor, TriggerKind triggerKind, string inputActionName)
        {
            SanitizeRules();

            for (int i = 0; i < rules.Count; i++)
            {
                Rule rule = rules[i];
                if (rule == null
                    || rule.triggerRole != triggerRole
                    || rule.actor != actor
                    || rule.triggerKind != triggerKind
                    || NormalizeInputActionName(rule.inputActionName) != NormalizeInputActionName(inputActionName))
                {
                    continue;
                }

                return i;
            }

            return -1;
        }

        /// <summary>
        /// The new rule goes last, and sanitizing keeps the last rule of each key. Example: [A(k),
        /// B] plus C(k) becomes [B, C].
        /// </summary>
        public void AddRule(Rule rule)
        {
            if (rule == null)
            {
                return;
            }

            rules.Add(rule);
            SanitizeRules();
        }

        public void RemoveRuleAt(int index)
        {
            if (index < 0 || index >= rules.Count)
            {
                return;
            }

            rules.RemoveAt(index);
            SanitizeRules();
        }

        /// <summary>
        /// The same last-wins rule applies: the replacement is dropped if a later rule shares its
        /// key, and an earlier rule with its key is dropped instead.
        /// </summary>
        public void ReplaceRuleAt(int index, Rule rule)
        {
            if (rule == null || index < 0 || index >= rules.Count)
            {
                return;
            }

            rules[index] = rule;
            SanitizeRules();
        }

        /// <summary>
        /// Checks whether at least one rule of a given trigger type exists on this object.
        /// </summary>
        public bool HasAnyRuleForTrigger(TriggerKind triggerKind)
        {
            return HasAnyRuleForTrigger(triggerKind, null, false);
        }

        /// <summary>
        /// Checks whether at least one rule of a given trigger type exists on this object for a specific role.
        /// </summary>
        public bool HasAnyRuleForTrigger(TriggerKind triggerKind, TORLERIA_AvatarRole triggerRole)
        {
            return HasAnyRuleForTrigger(triggerKind, triggerRole, true);
        }

        /// <summary>
        /// With filterByRole true, the role must be exactly equal, so a null role matches only
        /// rules whose role is null.
        /// </summary>
        private bool HasAnyRuleForTrigger(TriggerKind triggerKind, TORLERIA_AvatarRole triggerRole, bool filterByRole)
        {
            SanitizeRules();

            for (int i = 0; i < rules.Count; i++)
            {
                Rule rule = rules[i];
                if (rule == null)
                {
                    continue;
                }

                if (rule.triggerKind != triggerKind)
                {
                    continue;
                }

                if (!filterByRole || rule.triggerRole == triggerRole)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks backwards so that the last occurrence of each key survives, then reverses to
        /// restore the original order. Returns true if any rule was edited, dropped, or the list
        /// was replaced.
        /// </summary>
        public bool SanitizeRules()
        {
            bool changed = false;

            if (rules == null)
            {
                rules = new List<Rule>();
                return true;
            }

            List<Rule> sanitizedRules = new List<Rule>(rules.Count);
            HashSet<string> seenKeys = new HashSet<string>();

            for (int i = rules.Count - 1; i >= 0; i--)
            {
                Rule rule = rules[i];
                if (!SanitizeRule(rule, out bool ruleChanged))
                {
                    changed = true;
                    continue;
                }

                changed |= ruleChanged;

                // The key is built after SanitizeRule, so it uses the already trimmed input
                // action.
                string key = BuildRuleKey(rule.triggerRole, rule.actor, rule.triggerKind, rule.inputActionName);
                if (!seenKeys.Add(key))
                {
                    changed = true;
                    continue;
                }

                sanitizedRules.Add(rule);
            }

            sanitizedRules.Reverse();

            // The list instance is swapped only when entries were actually dropped.
            if (!AreSameRuleReferences(rules, sanitizedRules))
            {
                rules = sanitizedRules;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Kinds not listed here get their enum name as the label.
        /// </summary>
        public static string GetDefaultTriggerLabel(TriggerKind triggerKind)
        {
            switch (triggerKind)
            {
                case TriggerKind.Regarde:
                    return "regarde-vise";
                case TriggerKind.DetourneLeRegard:
                    return "detourne le regard-viseur de";
                case TriggerKind.SApproche:
                    return "s'approche de";
                case TriggerKind.SEloigne:
                    return "s'eloigne de";
                case TriggerKind.Survole:
                    return "survole";
                case TriggerKind.NeSurvolePlus:
                    return "ne survole plus";
                case TriggerKind.CliqueSur:
                    return "clique sur";
                case TriggerKind.AppuieSur:
                    return "appuie sur";
                default:
                    return triggerKind.ToString();
            }
        }

        /// <summary>
        /// Edits the rule in place. Returns false only for a null rule, which the caller then
        /// drops; the out flag reports whether any field changed.
        /// </summary>
        private static bool SanitizeRule(Rule rule, out bool changed)
        {
            changed = false;
            if (rule == null)
            {
                return false;
            }

            string sanitizedTriggerLabel = string.IsNullOrWhiteSpace(rule.triggerLabel)
                ? GetDefaultTriggerLabel(rule.triggerKind)
                : rule.triggerLabel.Trim();
            if (rule.triggerLabel != sanitizedTriggerLabel)
            {
                rule.triggerLabel = sanitizedTriggerLabel;
                changed = true;
            }

            // Only AppuieSur rules keep an input action. For every other kind it is cleared, so
            // such rules share one key per role, actor and kind.
            string sanitizedActionName = rule.triggerKind == TriggerKind.AppuieSur
                ? NormalizeInputActionName(rule.inputActionName)
                : string.Empty;
            if (rule.inputActionName != sanitizedActionName)
            {
                rule.inputActionName = sanitizedActionName;
                changed = true;
            }

            if (rule.triggerKind != TriggerKind.SApproche && rule.autosaveOnApproach)
            {
                rule.autosaveOnApproach = false;
                changed = true;
            }

            changed |= rule.MigrateLegacyTargets();

            string normalizedAvatarStateName = NormalizeInputActionName(rule.avatarStateName);
            if (rule.avatarStateName != normalizedAvatarStateName)
            {
                rule.avatarStateName = normalizedAvatarStateName;
                changed = true;
            }

            string normalizedAvatarStateId = NormalizeInputActionName(rule.avatarStateId);
            if (rule.avatarStateId != normalizedAvatarStateId)
            {
                rule.avatarStateId = normalizedAvatarStateId;
                changed = true;
            }

            return true;
        }

        /// <summary>
        /// Compares references, position by position, so the same rules in a different order count
        /// as different.
        /// </summary>
        private static bool AreSameRuleReferences(IReadOnlyList<Rule> left, IReadOnlyList<Rule> right)
        {
            if (left == null || right == null)
            {
                return ReferenceEquals(left, right);
            }

            if (left.Count != right.Count)
            {
                return false;
            }

            for (int i = 0; i < left.Count; i++)
            {
                if (!ReferenceEquals(left[i], right[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Example: a role with RoleId "r1" and action " Jump " gives "r1|actor|kind|Jump", with
        /// the actor and kind written by name. Because roles are keyed by RoleId here, two role
        /// objects with the same RoleId count as duplicates. A null role contributes an empty
        /// string.
        /// </summary>
        private static string BuildRuleKey(TORLERIA_AvatarRole triggerRole, RuleActor actor, TriggerKind triggerKind, string inputActionName)
        {
            string roleId = triggerRole != null ? triggerRole.RoleId : string.Empty;
            return roleId + "|" + actor + "|" + triggerKind + "|" + NormalizeInputActionName(inputActionName);
        }

        /// <summary>
        /// Null or empty gives an empty string. Otherwise the value is trimmed, so whitespace-only
        /// input also ends up empty.
        /// </summary>
        private static string NormalizeInputActionName(string inputActionName)
        {
            return string.IsNullOrEmpty(inputActionName) ? string.Empty : inputActionName.Trim();
        }

    }
}
