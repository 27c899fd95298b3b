/*
 * Each frame this sensor casts a ray through the viewport centre of the camera on this object and
 * tracks the nearest hit that has a TORLERIA_InteractiveState on it or a parent. In the 2D
 * dimension, the same ray is tested against 2D colliders. Target changes update the avatar
 * manager, then fire DetourneLeRegard on the old target and Regarde on the new one. In 3D, hits on
 * the avatar's current spider-G surface are skipped. A change away from a target on that surface
 * fires no look-away rule.
 */
using UnityEngine;

namespace TORLERIA
{
    /// <summary>
    /// Casts a ray through the center of the attached camera's view to detect
    /// the interactive element the local avatar is looking at.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class TORLERIA_GazeCasterSensor : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private TORLERIA_AvatarManager avatarManager;
        /// <summary>
        /// Zero or a negative value makes the cast use the camera's far clip plane instead.
        /// </summary>
        [SerializeField] private float maxDistance = 100f;
        [SerializeField] private LayerMask gazeLayers = ~(1 << 2);

        /// <summary>
        /// Cached in Awake and fetched again in FindLookedInteractiveState if it is lost.
        /// </summary>
        private Camera targetCamera;
        private TORLERIA_InteractiveState currentLookedInteractiveState;
        private IVE3_SpiderGController spiderGController;

        public LayerMask GazeLayers { get => gazeLayers; set => gazeLayers = value; }

        private void Awake()
        {
            targetCamera = GetComponent<Camera>();
            ResolveAvatarManager();
        }

        private void Update()
        {
            ResolveAvatarManager();

            // Losing the avatar, losing local control or leaving gameplay clears the target and
            // fires its look-away rule. That path has no spider-G exemption.
            if (avatarManager == null || !avatarManager.IsLocallyControlled || !TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                ClearCurrentLookedInteractiveState(true);
                return;
            }

            TORLERIA_InteractiveState foundState = FindLookedInteractiveState();
            // Only a change of target, compared by reference, leads to any trigger.
            if (foundState == currentLookedInteractiveState) return;

            TORLERIA_InteractiveState previousState = currentLookedInteractiveState;
            currentLookedInteractiveState = foundState;
            // Checked before the avatar manager is notified. A previous target lying on, inside or
            // around the avatar's current spider-G surface gets no DetourneLeRegard.
            bool previousIsCurrentSpiderGSurface = IsCurrentSpiderGSurface(previousState);
            avatarManager.SetGazeInteractiveElement(currentLookedInteractiveState);

            // Execute transitions
            if (previousState != null && !previousIsCurrentSpiderGSurface)
            {
                TryExecuteTrigger(previousState, TriggerKind.DetourneLeRegard);
            }
            if (currentLookedInteractiveState != null)
            {
                TryExecuteTrigger(currentLookedInteractiveState, TriggerKind.Regarde);
            }
        }

        private void OnDisable()
        {
            // Disabling clears the avatar's gaze element without running the look-away rule.
            ClearCurrentLookedInteractiveState(false);
        }

        private void ClearCurrentLookedInteractiveState(bool executeLookAwayRule)
        {
            if (currentLookedInteractiveState == null) return;

            TORLERIA_InteractiveState previousState = currentLookedInteractiveState;
            currentLookedInteractiveState = null;

            if (avatarManager != null)
            {
                avatarManager.SetGazeInteractiveElement(null);
            }

            if (executeLookAwayRule)
            {
                TryExecuteTrigger(previousState, TriggerKind.DetourneLeRegard);
            }
        }

        private TORLERIA_InteractiveState FindLookedInteractiveState()
        {
            if (targetCamera == null)
            {
                targetCamera = GetComponent<Camera>();
            }
            if (targetCamera == null) return null;

            // Viewport (0.5, 0.5) is the screen centre; with maxDistance 100 the ray is 100 units
            // long whatever the far clip plane is.
            float distance = maxDistance > 0f ? maxDistance : targetCamera.farClipPlane;
            Ray centerRay = targetCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            if (GetCurrentGameDimension() == TORLERIA_GameDimension.DeuxD)
            {
                return FindLookedInteractiveState2D(centerRay, distance);
            }

            // Trigger colliders are included. The hits are unordered, so they are sorted so that
            // the nearest usable interactive state wins.
            RaycastHit[] hits = Physics.RaycastAll(centerRay, distance, gazeLayers, QueryTriggerInteraction.Collide);
            if (hits == null || hits.Length == 0) return null;

            System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));

            for (int index = 0; index < hits.Length; index++)
            {
                Collider hitCollider = hits[index].collider;
                // Only the spider-G surface is filtered; colliders of the avatar or the camera
                // itself are not.
                if (hitCollider == null || IsCurrentSpiderGSurface(hitCollider)) continue;

                TORLERIA_InteractiveState interactiveState = hitCollider.GetComponentInParent<TORLERIA_InteractiveState>();
                if (interactiveState != null)
                {
                    return interactiveState;
                }
            }

            return null;
        }

        private TORLERIA_InteractiveState FindLookedInteractiveState2D(Ray ray, float distance)
        {
            // GetRayIntersectionAll finds 2D colliders crossed by the 3D ray, measuring distance
            // along that ray.
            RaycastHit2D[] hits = Physics2D.GetRayIntersectionAll(ray, distance, gazeLayers);
            if (hits == null || hits.Length == 0) return null;

            System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));

            for (int index = 0; index < hits.Length; index++)
            {
                Collider2D hitCollider = hits[index].collider;
                if (hitCollider == null) continue;

                TORLERIA_InteractiveState interactiveState = hitCollider.GetComponentInParent<TORLERIA_InteractiveState>();
                if (interactiveState != null)
                {
                    return interactiveState;
                }
            }

            return null;
        }

        private static TORLERIA_GameDimension GetCurrentGameDimension()
        {
            return TORLERIA_GameManager.instance != null
                ? TORLERIA_GameManager.instance.CurrentGameDimension
                : TORLERIA_GameDimension.TroisD;
        }

        private void TryExecuteTrigger(TORLERIA_InteractiveState interactiveState, TriggerKind triggerKind)
        {
            if (interactiveState == null) return;
            TORLERIA_RuleExecutor ruleExecutor = interactiveState.GetComponent<TORLERIA_RuleExecutor>();
            if (ruleExecutor != null)
            {
                ruleExecutor.TryExecuteTrigger(RuleActor.Avatar, triggerKind, string.Empty, avatarManager);
            }
        }

        public void SetAvatarManager(TORLERIA_AvatarManager value)
        {
            avatarManager = value;
            spiderGController = null;
        }

        private void ResolveAvatarManager()
        {
            if (avatarManager == null || !avatarManager.gameObject.scene.IsValid())
            {
                avatarManager = TORLERIA_AvatarRegistry.ResolveLocalAvatar(this);
                spiderGController = null;
            }
        }

        /// <summary>
        /// Taking a Component lets this check both hit colliders and interactive states. Collider
        /// equality is tested only when the component is a Collider; otherwise the transform
        /// relationship decides.
        /// </summary>
        private bool IsCurrentSpiderGSurface(Component component)
        {
            if (component == null || avatarManager == null) return false;
            if (spiderGController == null)
            {
                spiderGController = FindSpiderGController();
            }

            if (spiderGController == null || spiderGController.CurrentSpiderGSurface == null)
            {
                return false;
            }

            TORLERIA_SpiderGSurface spiderGSurface = spiderGController.CurrentSpiderGSurface;
            if (spiderGSurface == null) return false;

            Collider componentCollider = component as Collider;
            if (componentCollider != null && componentCollider == spiderGSurface.SurfaceCollider)
            {
                return true;
            }

            Transform componentTransform = component.transform;
            Transform surfaceTransform = spiderGSurface.transform;
            return componentTransform == surfaceTransform || componentTransform.IsChildOf(surfaceTransform) || surfaceTransform.IsChildOf(componentTransform);
        }

        private IVE3_SpiderGController FindSpiderGController()
        {
            if (avatarManager == null) return null;

            // The avatar hierarchy, including inactive objects, is searched for the first
            // behaviour implementing the controller interface.
            foreach (MonoBehaviour behaviour in avatarManager.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is IVE3_SpiderGController controller)
                {
                    return controller;
                }
            }

            return null;
        }
    }
}
