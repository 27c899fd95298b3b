/*
 * Holds an inspector-edited list of avatar rules and, when handed a player state, runs every rule
 * whose state id or name matches it, in list order. Each matching rule first fires its feedback
 * event. Unless the rule has no target, it then resolves an interactive element, either from the
 * avatar manager's proximity, gaze or cursor element or by a ray cast from a chosen origin, and
 * asks that element to change state on behalf of the avatar manager. The list is cleaned on
 * inspector validation and before each run. The avatar manager is cached in Awake and fetched
 * again lazily if missing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TORLERIA
{
    [RequireComponent(typeof(TORLERIA_AvatarManager))]
    public class TORLERIA_AvatarRules : MonoBehaviour
    {
        /// <summary>
        /// Several rules can match the same state, and every match runs, not just the first one
        /// found.
        /// </summary>
        [SerializeField]
        private List<TORLERIA_AvatarRule> rules = new List<TORLERIA_AvatarRule>();

        /// <summary>
        /// The avatar manager is passed as the requester of each state change, and it supplies the
        /// proximity, gaze and cursor targets and the preferred camera.
        /// </summary>
        private TORLERIA_AvatarManager avatarManager;

        public List<TORLERIA_AvatarRule> Rules => rules;

        private void Awake()
        {
            avatarManager = GetComponent<TORLERIA_AvatarManager>();
        }

        private void OnValidate()
        {
            SanitizeRules();
        }

        public void ExecuteRulesForState(PlayerStateConfiguration avatarState)
        {
            if (!TORLERIA_GameManager.IsGameplayActiveInScene() || avatarState == null)
            {
                return;
            }

            // The manager is fetched again in case Awake has not run yet. Without one, no target
            // can be resolved or attributed, so the whole run stops.
            if (avatarManager == null)
            {
                avatarManager = GetComponent<TORLERIA_AvatarManager>();
            }

            if (avatarManager == null)
            {
                return;
            }

            // Sanitizing first means the loop never meets a null entry. It also edits the
            // serialized list at runtime.
            SanitizeRules();

            for (int i = 0; i < rules.Count; i++)
            {
                TORLERIA_AvatarRule rule = rules[i];
                if (!DoesRuleMatchState(rule, avatarState))
                {
                    continue;
                }

                // Feedback fires for every matching rule, even when its target later fails to
                // resolve.
                rule.feedbacks?.Invoke();

                if (rule.targetSource == TORLERIA_AvatarRuleTargetSource.NoTarget)
                {
                    continue;
                }

                // If nothing resolves (no element nearby, or the ray missed), this rule's state
                // change is skipped silently and later rules still run.
                if (TryResolveTarget(rule, out TORLERIA_InteractiveState target))
                {
                    target.RequestStateChange(rule.targetState, avatarManager);
                }
            }
        }

        /// <summary>
        /// Walks backwards so that RemoveAt never shifts an entry not yet visited: in [A, null,
        /// null], index 2 and then index 1 are removed, leaving [A]. A null list becomes empty.
        /// Whitespace-only ids and names become empty strings, which DoesRuleMatchState never
        /// treats as a match.
        /// </summary>
        public void SanitizeRules()
        {
            if (rules == null)
            {
                rules = new List<TORLERIA_AvatarRule>();
                return;
            }

            for (int i = rules.Count - 1; i >= 0; i--)
            {
                TORLERIA_AvatarRule rule = rules[i];
                if (rule == null)
                {
                    rules.RemoveAt(i);
                    continue;
                }

                rule.avatarStateId = NormalizeText(rule.avatarStateId);
                rule.avatarStateName = NormalizeText(rule.avatarStateName);
                if (rule.maxDistance < 0.0f)
                {
                    rule.maxDistance = 0.0f;
                }

                // After this, feedbacks is never null, so the null-conditional call in
                // ExecuteRulesForState is only a second guard.
                rule.feedbacks ??= new UnityEngine.Events.UnityEvent();
            }
        }

        /// <summary>
        /// The id is tried first, and the name is compared only if the id check fails. Example: a
        /// rule with id "a" and name "Run" still matches a state with id "b" named "Run". A rule
        /// with both fields empty matches nothing.
        /// </summary>
        private static bool DoesRuleMatchState(TORLERIA_AvatarRule rule, PlayerStateConfiguration avatarState)
        {
            if (rule == null || avatarState == null)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(rule.avatarStateId) && rule.avatarStateId == avatarState.stateId)
            {
                return true;
            }

            return !string.IsNullOrEmpty(rule.avatarStateName)
                && string.Equals(rule.avatarStateName, avatarState.stateName, StringComparison.Ordinal);
        }

        private bool TryResolveTarget(TORLERIA_AvatarRule rule, out TORLERIA_InteractiveState target)
        {
            target = null;
            if (rule == null)
            {
                return false;
            }

            // Any source value not listed here, NoTarget included, gives null, so the method
            // returns false.
            target = rule.targetSource switch
            {
                TORLERIA_AvatarRuleTargetSource.ProximityTarget => avatarManager.ProximityInteractiveElement,
                TORLERIA_AvatarRuleTargetSource.GazeTarget => avatarManager.GazeInteractiveElement,
                TORLERIA_AvatarRuleTargetSource.CursorTarget => avatarManager.CursorInteractiveElement,
                TORLERIA_AvatarRuleTargetSource.DirectionalAction => ResolveDirectionalTarget(rule),
                _ => null
            };

            return target != null;
        }

        /// <summary>
        /// Casts a ray of length rule.maxDistance from the resolved origin. Only the first collider
        /// hit counts: if neither it nor any of its parents has an interactive state, the result is
        /// null even if an element lies farther along the ray.
        /// </summary>
        private TORLERIA_InteractiveState ResolveDirectionalTarget(TORLERIA_AvatarRule rule)
        {
            Transform originTransform = ResolveOrigin(rule);
            if (originTransform == null)
            {
                return null;
            }

            Vector3 direction = ResolveDirection(rule, originTransform);
            // A zero vector cannot be normalized into a ray direction, so no cast is made.
            if (direction == Vector3.zero)
            {
                return null;
            }

            direction.Normalize();

            // In 2D the Vector3 origin and direction convert to Vector2, dropping z.
            if (ShouldUse2DRaycast())
            {
                RaycastHit2D hit2D = Physics2D.Raycast(originTransform.position, direction, rule.maxDistance);
                return hit2D.collider != null ? hit2D.collider.GetComponentInParent<TORLERIA_InteractiveState>() : null;
            }

            // QueryTriggerInteraction.Collide lets trigger colliders be hit. A trigger volume can
            // therefore become the target, or block elements behind it.
            if (Physics.Raycast(
                    originTransform.position,
                    direction,
                    out RaycastHit hit,
                    rule.maxDistance,
                    Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Collide))
            {
                return hit.collider.GetComponentInParent<TORLERIA_InteractiveState>();
            }

            return null;
        }

        private static bool ShouldUse2DRaycast()
        {
            // 3D physics is used whenever there is no game manager instance.
            return TORLERIA_GameManager.instance != null && TORLERIA_GameManager.instance.CurrentGameDimension == TORLERIA_GameDimension.DeuxD;
        }

        /// <summary>
        /// Origin values not listed here fall back to this component's own transform. A
        /// CustomTransform rule with no customOrigin yields null, which ends the directional
        /// lookup.
        /// </summary>
        private Transform ResolveOrigin(TORLERIA_AvatarRule rule)
        {
            return rule.origin switch
            {
                TORLERIA_AvatarRuleOrigin.MainCamera => ResolvePlayerCameraTransform(),
                TORLERIA_AvatarRuleOrigin.CustomTransform => rule.customOrigin,
                _ => transform
            };
        }

        /// <summary>
        /// The avatar manager's camera is preferred, then Camera.main. With neither, the result is
        /// null.
        /// </summary>
        private Transform ResolvePlayerCameraTransform()
        {
            if (avatarManager != null && avatarManager.PlayerCamera != null)
            {
                return avatarManager.PlayerCamera.transform;
            }

            return Camera.main != null ? Camera.main.transform : null;
        }

        private static Vector3 ResolveDirection(TORLERIA_AvatarRule rule, Transform originTransform)
        {
            // In 2D the forward axis is the depth axis, which has no length on the 2D plane; the
            // 2D controllers turn the right axis toward their facing, so it stands for forward.
            Vector3 forward = ShouldUse2DRaycast() ? originTransform.right : originTransform.forward;

            // A camera origin ignores rule.direction and always casts along forward, or along
            // right in 2D.
            if (rule.origin == TORLERIA_AvatarRuleOrigin.MainCamera)
            {
                return forward;
            }

            // In 2D, OriginRight and the default case both give the right axis.
            return rule.direction switch
            {
                TORLERIA_AvatarRuleDirection.OriginRight => originTransform.right,
                TORLERIA_AvatarRuleDirection.OriginUp => originTransform.up,
                _ => forward
            };
        }

        /// <summary>
        /// Example: "  Idle " becomes "Idle", while null or "   " becomes an empty string.
        /// </summary>
        private static string NormalizeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }
}
