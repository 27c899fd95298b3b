/*
 * Each frame, while the resolved avatar is locally controlled and gameplay is active, this sensor
 * casts a ray or sphere from an offset origin along a reference transform's forward axis. It
 * reports the nearest hit whose collider or a parent carries a TORLERIA_InteractiveState. In the
 * 2D dimension it uses Physics2D casts instead, aimed by a 2D controller's facing or the
 * reference's right axis. When the target changes, the avatar manager is updated, then the old
 * target gets a DetourneLeRegard trigger and the new one a Regarde trigger. Hits under the ignored
 * root are skipped, and in 3D so are hits on the avatar's current spider-G surface.
 */
using UnityEngine;

namespace TORLERIA
{
    /// <summary>
    /// A directional raycast/spherecast gaze sensor that ignores its own hierarchy and the avatar's current
    /// spider-G surface, and triggers gaze rules on the interactive state found in the hit collider's parents.
    /// </summary>
    public class TORLERIA_DirectionalGazeSensor : MonoBehaviour
    {
        public enum DirectionSource
        {
            AvatarForward,
            CustomTransform
        }

        public enum CastType
        {
            Raycast,
            Spherecast
        }

        [Header("References")]
        [SerializeField] private TORLERIA_AvatarManager avatarManager;
        [SerializeField] private DirectionSource directionSource = DirectionSource.AvatarForward;
        /// <summary>
        /// Awake falls back to this transform; localOriginOffset is applied in this transform's
        /// local space.
        /// </summary>
        [SerializeField] private Transform origin;
        /// <summary>
        /// In 3D its forward axis is the cast direction. In 2D its parent 2D controller's facing or
        /// its right axis is used instead.
        /// </summary>
        [SerializeField] private Transform directionReference;
        /// <summary>
        /// A hit is skipped when its transform is this transform or any descendant, because
        /// IsChildOf is true for the transform itself. It defaults to this transform, so the
        /// sensor's own hierarchy is ignored.
        /// </summary>
        [SerializeField] private Transform ignoredRoot;

        [Header("Cast Configuration")]
        [SerializeField] private CastType castType = CastType.Raycast;
        [SerializeField] private Vector3 localOriginOffset = Vector3.zero;
        /// <summary>
        /// Shared by the 3D cast, the 2D cast and the gizmo; SetMaxDistance clamps it to zero or
        /// more.
        /// </summary>
        [SerializeField] private float maxDistance = 1.2f;
        /// <summary>
        /// The default mask has only bit 2 cleared: every layer except Unity's built-in Ignore
        /// Raycast layer.
        /// </summary>
        [SerializeField] private LayerMask gazeLayers = ~(1 << 2);
        /// <summary>
        /// Used as the sphere radius in 3D and as the circle radius in 2D.
        /// </summary>
        [SerializeField] private float spherecastRadius = 0.15f;

        /// <summary>
        /// The last reported target, compared by reference each frame so that triggers fire only on
        /// changes.
        /// </summary>
        private TORLERIA_InteractiveState currentLookedInteractiveState;
        /// <summary>
        /// Looked up lazily in IsCurrentSpiderGSurface, and set back to null whenever the avatar
        /// manager is replaced, so the next avatar's controller is searched again.
        /// </summary>
        private IVE3_SpiderGController spiderGController;

        public LayerMask GazeLayers { get => gazeLayers; set => gazeLayers = value; }
        public Transform Origin => origin;
        public Transform DirectionReference => directionReference;
        public DirectionSource GazeDirectionSource => directionSource;

        private void Awake()
        {
            // Awake resolves the avatar manager early, but Update resolves it again each frame in
            // case the registry had no avatar yet.
            ResolveAvatarManager();
            if (origin == null) origin = transform;
            if (directionReference == null) directionReference = transform;
            if (ignoredRoot == null) ignoredRoot = transform;
        }

        private void Update()
        {
            ResolveAvatarManager();

            // Losing the avatar, losing local control or leaving gameplay ends the gaze and fires
            // the look-away rule on whatever was being looked at.
            if (avatarManager == null || !avatarManager.IsLocallyControlled || !TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                ClearCurrentLookedInteractiveState(true);
                return;
            }

            TORLERIA_InteractiveState foundState = FindLookedInteractiveState();
            // An unchanged target, including null to null, does nothing, so Regarde fires once
            // when a target is acquired rather than every frame.
            if (foundState == currentLookedInteractiveState) return;

            TORLERIA_InteractiveState previousState = currentLookedInteractiveState;
            currentLookedInteractiveState = foundState;
            // The avatar manager is told about the new target before any rule runs. The look-away
            // trigger on the previous target runs before the look trigger on the new one.
            avatarManager.SetGazeInteractiveElement(currentLookedInteractiveState);

            // Execute transitions
            if (previousState != null)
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
            // On disable the avatar manager's gaze element is still cleared, but no
            // DetourneLeRegard rule is run.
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
            Vector3 castOrigin = GetCastOrigin();
            Vector3 castDirection = GetCastDirection();
            // A direction of near-zero length (under 0.001 units) cannot be normalized
            // meaningfully, so nothing is reported.
            if (castDirection.sqrMagnitude < 0.000001f) return null;
            castDirection.Normalize();

            // The dimension comes from the game manager; with no game manager instance the sensor
            // stays in 3D.
            if (GetCurrentGameDimension() == TORLERIA_GameDimension.DeuxD)
            {
                return FindLookedInteractiveState2D(castOrigin, castDirection);
            }

            // QueryTriggerInteraction.Collide makes trigger colliders count as gaze targets.
            RaycastHit[] hits = castType == CastType.Spherecast
                ? Physics.SphereCastAll(castOrigin, spherecastRadius, castDirection, maxDistance, gazeLayers, QueryTriggerInteraction.Collide)
                : Physics.RaycastAll(castOrigin, castDirection, maxDistance, gazeLayers, QueryTriggerInteraction.Collide);

            if (hits == null || hits.Length == 0) return null;

            // The *All queries return hits in no guaranteed order, so they are sorted nearest
            // first. The loop then returns the closest usable interactive state, letting a nearer
            // non-interactive collider be passed over rather than block the gaze.
            System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));

            for (int index = 0; index < hits.Length; index++)
            {
                Collider hitCollider = hits[index].collider;
                if (hitCollider == null || IsIgnoredCollider(hitCollider)) continue;

                TORLERIA_InteractiveState interactiveState = hitCollider.GetComponentInParent<TORLERIA_InteractiveState>();
                if (interactiveState != null)
                {
                    return interactiveState;
                }
            }

            return null;
        }

        private TORLERIA_InteractiveState FindLookedInteractiveState2D(Vector3 castOrigin, Vector3 castDirection)
        {
            // The conversion to Vector2 drops z, so the 2D cast starts at the origin's x and y.
            Vector2 origin2D = castOrigin;
            Vector2 direction2D = GetCastDirection2D(castDirection);
            if (direction2D.sqrMagnitude < 0.000001f) return null;
            direction2D.Normalize();

            // Physics2D casts take no trigger option here, so whether 2D triggers are hit follows
            // the project's 2D query settings.
            RaycastHit2D[] hits = castType == CastType.Spherecast
                ? Physics2D.CircleCastAll(origin2D, spherecastRadius, direction2D, maxDistance, gazeLayers)
                : Physics2D.RaycastAll(origin2D, direction2D, maxDistance, gazeLayers);

            if (hits == null || hits.Length == 0) return null;

            System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));

            for (int index = 0; index < hits.Length; index++)
            {
                Collider2D hitCollider = hits[index].collider;
                // Only the ignored root is checked in 2D; the spider-G surface test applies to 3D
                // colliders only.
                if (hitCollider == null || IsIgnoredCollider2D(hitCollider)) continue;

                TORLERIA_InteractiveState interactiveState = hitCollider.GetComponentInParent<TORLERIA_InteractiveState>();
                if (interactiveState != null)
                {
                    return interactiveState;
                }
            }

            return null;
        }

        private Vector3 GetCastOrigin()
        {
            Transform sourceTransform = origin != null ? origin : transform;
            // For example, an offset of (0, 1.6, 0) on an unrotated origin with unit scale gives a
            // point 1.6 units above it. Rotation and scale of the origin both affect the result.
            return sourceTransform.TransformPoint(localOriginOffset);
        }

        private Vector3 GetCastDirection()
        {
            Transform sourceTransform = directionReference != null ? directionReference : transform;
            return sourceTransform.forward;
        }

        /// <summary>
        /// A TORLERIA_2DControllerBase on the reference or any parent takes priority. Otherwise the
        /// right axis is projected onto XY. If that projection is near zero, such as when right
        /// points along z, the 3D forward passed in is projected instead.
        /// </summary>
        private Vector2 GetCastDirection2D(Vector3 fallbackDirection)
        {
            Transform sourceTransform = directionReference != null ? directionReference : transform;
            TORLERIA_2DControllerBase controller2D = sourceTransform.GetComponentInParent<TORLERIA_2DControllerBase>();
            if (controller2D != null)
            {
                return controller2D.GetFacingDirection2D();
            }

            Vector2 projectedRight = sourceTransform.right;
            return projectedRight.sqrMagnitude > 0.000001f ? projectedRight : (Vector2)fallbackDirection;
        }
        
        private bool IsIgnoredCollider(Collider hitCollider)
        {
            // A 3D hit is ignored if it lies under the ignored root or belongs to the avatar's
            // current spider-G surface.
            return (ignoredRoot != null && hitCollider.transform.IsChildOf(ignoredRoot)) || IsCurrentSpiderGSurface(hitCollider);
        }

        private bool IsIgnoredCollider2D(Collider2D hitCollider)
        {
            return ignoredRoot != null && hitCollider.transform.IsChildOf(ignoredRoot);
        }

        private static TORLERIA_GameDimension GetCurrentGameDimension()
        {
            return TORLERIA_GameManager.instance != null
                ? TORLERIA_GameManager.instance.CurrentGameDimension
                : TORLERIA_GameDimension.TroisD;
        }

        /// <summary>
        /// The rule executor must sit on the same GameObject as the interactive state. States
        /// without one are skipped silently, though they still become the avatar's gaze element.
        /// </summary>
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
            // Clearing the cached controller makes the spider-G check search the new avatar's
            // hierarchy. A manager whose object is outside a valid scene is still replaced on the
            // next resolve.
            avatarManager = value;
            spiderGController = null;
        }

        private void ResolveAvatarManager()
        {
            // A prefab asset reference has no valid scene, so an assigned manager of that kind is
            // swapped for the registry's local avatar.
            if (avatarManager == null || !avatarManager.gameObject.scene.IsValid())
            {
                avatarManager = TORLERIA_AvatarRegistry.ResolveLocalAvatar(this);
                spiderGController = null;
            }
        }

        private bool IsCurrentSpiderGSurface(Collider hitCollider)
        {
            if (hitCollider == null || avatarManager == null) return false;

            // The avatar hierarchy, including inactive objects, is searched for the first
            // MonoBehaviour implementing IVE3_SpiderGController. If none is found, the search
            // repeats on every call.
            if (spiderGController == null)
            {
                foreach (MonoBehaviour behaviour in avatarManager.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (behaviour is IVE3_SpiderGController controller)
                    {
                        spiderGController = controller;
                        break;
                    }
                }
            }

            TORLERIA_SpiderGSurface spiderGSurface = spiderGController != null
                ? spiderGController.CurrentSpiderGSurface
                : null;

            if (spiderGSurface == null) return false;
            if (hitCollider == spiderGSurface.SurfaceCollider) return true;

            Transform colliderTransform = hitCollider.transform;
            Transform surfaceTransform = spiderGSurface.transform;
            // The match is either way up the hierarchy: for example, a collider on a child of the
            // surface matches, and so does a collider on a parent that contains the surface.
            return colliderTransform == surfaceTransform || colliderTransform.IsChildOf(surfaceTransform) || surfaceTransform.IsChildOf(colliderTransform);
        }

        public void SetOrigin(Transform newOrigin)
        {
            origin = newOrigin;
        }

        public void SetDirectionReference(Transform newDirectionReference)
        {
            directionReference = newDirectionReference;
        }

        public void SetIgnoredRoot(Transform newIgnoredRoot)
        {
            ignoredRoot = newIgnoredRoot;
        }

        public void SetLocalOriginOffset(Vector3 newLocalOriginOffset)
        {
            localOriginOffset = newLocalOriginOffset;
        }

        public void SetMaxDistance(float newMaxDistance)
        {
            // Negative distances are clamped to zero.
            maxDistance = Mathf.Max(0f, newMaxDistance);
        }

        /// <summary>
        /// The gizmo draws only the 3D forward line. It does not show the sphere radius or the 2D
        /// direction.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            Vector3 castOrigin = GetCastOrigin();
            Vector3 castDirection = GetCastDirection();
            if (castDirection.sqrMagnitude < 0.000001f) return;

            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(castOrigin, castOrigin + (castDirection.normalized * maxDistance));
        }
    }
}
