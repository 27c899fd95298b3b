/*
 * Tracks player avatars whose colliders overlap a trigger volume and picks the nearest one that
 * can actually be seen, raising events when a target is gained or lost. A relay component on the
 * volume forwards trigger enter and exit to the sensor, which keeps one overlap count per avatar
 * in a dictionary. At a fixed interval, and only while gameplay is active, the sensor keeps its
 * current target while that target still overlaps and has line of sight. A hidden target is
 * dropped only after a grace delay, and then the closest visible candidate is chosen. Candidates
 * that no longer overlap are pruned after each check, except the current target.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace TORLERIA
{
    /// <summary>
    /// The sensor adds this component to its vision volume at runtime, and it is hidden from the
    /// Add Component menu. Trigger callbacks are ignored while no sensor is assigned.
    /// </summary>
    [AddComponentMenu("")]
    public class TORLERIA_VisionVolumeRelay : MonoBehaviour
    {
        [SerializeField]
        private TORLERIA_VisionSensor sensor;

        public TORLERIA_VisionSensor Sensor => sensor;

        /// <summary>
        /// EnsureRuntimeRelay calls this on every Awake and OnEnable, so when several sensors share
        /// one volume the relay forwards to whichever sensor set it last.
        /// </summary>
        public void AssignSensor(TORLERIA_VisionSensor newSensor)
        {
            sensor = newSensor;
        }

        private void OnTriggerEnter(Collider other)
        {
            sensor?.RegisterCollider(other);
        }

        private void OnTriggerExit(Collider other)
        {
            sensor?.UnregisterCollider(other);
        }
    }

    public class TORLERIA_VisionSensor : MonoBehaviour
    {
        /// <summary>
        /// This is the full width of the cone, and each side gets half of it: with 90, an avatar
        /// 50° off the forward axis is rejected.
        /// </summary>
        [SerializeField, Range(0f, 360f)] private float viewAngle = 90f;
        [SerializeField, Min(0.01f)] private float checkInterval = 0.1f;
        /// <summary>
        /// This is the grace time, in seconds, that the current target may stay unseen before
        /// onTargetLost fires.
        /// </summary>
        [SerializeField, Min(0f)] private float targetLostDelay = 0.2f;
        [SerializeField] private Transform visionOrigin = null;
        [SerializeField] private Collider visionVolume = null;
        [SerializeField] private bool useViewAngle = false;
        /// <summary>
        /// Only colliders on these layers can block the line-of-sight ray.
        /// </summary>
        [SerializeField] private LayerMask obstacleLayers;
        [SerializeField] private UnityEvent onTargetDetected = new UnityEvent();
        [SerializeField] private UnityEvent onTargetLost = new UnityEvent();

        /// <summary>
        /// RaycastNonAlloc fills at most this many hits per ray, and any further hits are not
        /// reported.
        /// </summary>
        private const int RaycastBufferSize = 16;

        /// <summary>
        /// The dictionary is keyed by avatar, so several colliders of one avatar share a single
        /// entry and count.
        /// </summary>
        private readonly Dictionary<TORLERIA_AvatarManager, VisionCandidate> candidates =
            new Dictionary<TORLERIA_AvatarManager, VisionCandidate>();
        private readonly RaycastHit[] raycastHits = new RaycastHit[RaycastBufferSize];
        /// <summary>
        /// This is a reused scratch list, because removing entries from the dictionary while
        /// enumerating it would throw.
        /// </summary>
        private readonly List<TORLERIA_AvatarManager> candidatesToRemove = new List<TORLERIA_AvatarManager>();

        private TORLERIA_AvatarManager currentTarget;
        private float nextCheckTime;

        public TORLERIA_AvatarManager CurrentTarget => currentTarget;
        public Collider VisionVolume => visionVolume;

        private void Awake()
        {
            EnsureRuntimeRelay();
        }

        private void OnEnable()
        {
            EnsureRuntimeRelay();
            // Setting the time to now makes the first check run on the next Update instead of
            // waiting a full interval.
            nextCheckTime = Time.time;
        }

        private void OnDisable()
        {
            // State is cleared without invoking onTargetLost. Overlap counts restart from zero
            // only when the volume goes down too, since its overlaps then end without exits and
            // enter again; otherwise the relay keeps them up to date while the sensor is off.
            if (visionVolume == null || !visionVolume.enabled || !visionVolume.gameObject.activeInHierarchy)
            {
                candidates.Clear();
            }
            currentTarget = null;
        }

        private void OnValidate()
        {
            // These clamps repeat the attribute limits for values that were set without the
            // inspector's field limits.
            checkInterval = Mathf.Max(0.01f, checkInterval);
            viewAngle = Mathf.Clamp(viewAngle, 0f, 360f);
            targetLostDelay = Mathf.Max(0f, targetLostDelay);

            // Recreating a null event keeps the later Invoke calls from failing on null.
            if (onTargetDetected == null)
            {
                onTargetDetected = new UnityEvent();
            }
            if (onTargetLost == null)
            {
                onTargetLost = new UnityEvent();
            }
        }

        private void Update()
        {
            // Skipped frames do not advance nextCheckTime, so the first frame after gameplay
            // resumes runs a check at once.
            if (!TORLERIA_GameManager.IsGameplayActiveInScene() || Time.time < nextCheckTime)
            {
                return;
            }

            nextCheckTime = Time.time + checkInterval;
            EvaluateVision();
        }

        /// <summary>
        /// GetComponentInParent maps child colliders to their avatar, and each overlapping collider
        /// adds one: an avatar with a body and a head collider in the volume counts 2.
        /// </summary>
        public void RegisterCollider(Collider other)
        {
            TORLERIA_AvatarManager targetAvatar = other != null ? other.GetComponentInParent<TORLERIA_AvatarManager>() : null;
            if (targetAvatar == null)
            {
                return;
            }

            if (!candidates.TryGetValue(targetAvatar, out VisionCandidate candidate))
            {
                candidate = new VisionCandidate { avatar = targetAvatar };
                candidates.Add(targetAvatar, candidate);
            }

            candidate.overlapCount++;
        }

        public void UnregisterCollider(Collider other)
        {
            TORLERIA_AvatarManager targetAvatar = other != null ? other.GetComponentInParent<TORLERIA_AvatarManager>() : null;
            if (targetAvatar == null || !candidates.TryGetValue(targetAvatar, out VisionCandidate candidate))
            {
                return;
            }

            // The count is clamped at zero so that an exit with no matching enter cannot go
            // negative. The hide time is stamped only when the last collider leaves and no earlier
            // time is already set.
            candidate.overlapCount = Mathf.Max(0, candidate.overlapCount - 1);
            if (candidate.overlapCount == 0 && candidate.invisibleSince < 0f)
            {
                candidate.invisibleSince = Time.time;
            }
        }

        /// <summary>
        /// Destroyed avatars are pruned first, then the current target is kept or timed out, and a
        /// new target is searched only when none remains.
        /// </summary>
        private void EvaluateVision()
        {
            RemoveMissingCandidates();

            // A destroyed target has just lost its entry, so it is lost at once, without the grace
            // delay.
            if (currentTarget == null)
            {
                LoseCurrentTarget();
            }

            if (currentTarget != null && candidates.TryGetValue(currentTarget, out VisionCandidate currentCandidate))
            {
                // A target that is still visible is kept even if another avatar is closer, so the
                // target does not switch while it stays seen.
                if (currentCandidate.overlapCount > 0 && HasClearLineOfSight(currentTarget))
                {
                    currentCandidate.invisibleSince = -1f;
                    RemoveInactiveCandidates();
                    return;
                }

                if (currentCandidate.invisibleSince < 0f)
                {
                    currentCandidate.invisibleSince = Time.time;
                }

                // With a delay of 0.2 and the target hidden at t=5.0, the check at 5.1 returns
                // early and the check at 5.2 drops the target.
                if (Time.time - currentCandidate.invisibleSince < targetLostDelay)
                {
                    return;
                }

                // After losing the target, control falls through, so a replacement can be picked
                // in the same check.
                LoseCurrentTarget();
            }

            TORLERIA_AvatarManager closestCandidate = FindClosestVisibleCandidate();
            if (closestCandidate != null)
            {
                DetectTarget(closestCandidate);
            }

            RemoveInactiveCandidates();
        }

        /// <summary>
        /// Only candidates with overlap and line of sight count. Squared distance from the vision
        /// origin avoids a square root, and the strict less-than keeps the first of two equally
        /// near avatars.
        /// </summary>
        private TORLERIA_AvatarManager FindClosestVisibleCandidate()
        {
            TORLERIA_AvatarManager closestCandidate = null;
            float closestSquaredDistance = float.PositiveInfinity;
            Vector3 origin = GetVisionOriginPosition();

            foreach (KeyValuePair<TORLERIA_AvatarManager, VisionCandidate> entry in candidates)
            {
                VisionCandidate candidate = entry.Value;
                if (candidate == null || candidate.avatar == null || candidate.overlapCount <= 0
                    || !HasClearLineOfSight(candidate.avatar))
                {
                    continue;
                }

                float squaredDistance = (candidate.avatar.transform.position - origin).sqrMagnitude;
                if (squaredDistance >= closestSquaredDistance)
                {
                    continue;
                }

                closestSquaredDistance = squaredDistance;
                closestCandidate = candidate.avatar;
            }

            return closestCandidate;
        }

        /// <summary>
        /// The ray runs from the vision origin to the avatar's transform position, its pivot, and
        /// not to the centre of a collider.
        /// </summary>
        private bool HasClearLineOfSight(TORLERIA_AvatarManager avatar)
        {
            if (avatar == null)
            {
                return false;
            }

            Transform origin = visionOrigin != null ? visionOrigin : transform;
            Vector3 rayStart = origin.position;
            Vector3 rayDirection = avatar.transform.position - rayStart;
            float distance = rayDirection.magnitude;

            // An avatar at the origin counts as visible, which also avoids dividing by zero when
            // the direction is normalized below.
            if (distance <= 0.0001f)
            {
                return true;
            }

            if (useViewAngle && Vector3.Angle(origin.forward, rayDirection) > viewAngle * 0.5f)
            {
                return false;
            }

            // Trigger colliders, including the vision volume itself, are ignored, so only solid
            // colliders on obstacleLayers can block the ray.
            int hitCount = Physics.RaycastNonAlloc(
                rayStart,
                rayDirection / distance,
                raycastHits,
                distance,
                obstacleLayers,
                QueryTriggerInteraction.Ignore);

            // The hits are not sorted, so every one is scanned. Any hit outside the sensor's own
            // hierarchy and the target's hierarchy blocks the view.
            for (int i = 0; i < hitCount; i++)
            {
                Collider hitCollider = raycastHits[i].collider;
                if (hitCollider == null)
                {
                    continue;
                }

                Transform hitTransform = hitCollider.transform;
                if (hitTransform.IsChildOf(transform) || hitTransform.IsChildOf(avatar.transform))
                {
                    continue;
                }

                return false;
            }

            return true;
        }

        private void DetectTarget(TORLERIA_AvatarManager avatar)
        {
            // Repeated calls for the same avatar do nothing, so onTargetDetected fires once per
            // acquisition.
            if (avatar == null || currentTarget == avatar)
            {
                return;
            }

            currentTarget = avatar;
            if (candidates.TryGetValue(avatar, out VisionCandidate candidate))
            {
                candidate.invisibleSince = -1f;
            }

            onTargetDetected.Invoke();
        }

        private void LoseCurrentTarget()
        {
            // ReferenceEquals lets a destroyed target, which compares equal to null, still be lost.
            if (ReferenceEquals(currentTarget, null))
            {
                return;
            }

            currentTarget = null;
            onTargetLost.Invoke();
        }

        /// <summary>
        /// Destroyed Unity objects compare equal to null through Unity's overloaded operator, so
        /// avatars destroyed while inside the volume are dropped here.
        /// </summary>
        private void RemoveMissingCandidates()
        {
            candidatesToRemove.Clear();
            foreach (KeyValuePair<TORLERIA_AvatarManager, VisionCandidate> entry in candidates)
            {
                if (entry.Key == null || entry.Value == null || entry.Value.avatar == null)
                {
                    candidatesToRemove.Add(entry.Key);
                }
            }

            for (int i = 0; i < candidatesToRemove.Count; i++)
            {
                candidates.Remove(candidatesToRemove[i]);
            }
        }

        private void RemoveInactiveCandidates()
        {
            candidatesToRemove.Clear();
            foreach (KeyValuePair<TORLERIA_AvatarManager, VisionCandidate> entry in candidates)
            {
                VisionCandidate candidate = entry.Value;
                // The current target's entry is kept even with zero overlap, so its grace timer
                // survives until the target is lost.
                if (candidate == null || candidate.avatar == currentTarget || candidate.overlapCount > 0)
                {
                    continue;
                }

                candidatesToRemove.Add(entry.Key);
            }

            for (int i = 0; i < candidatesToRemove.Count; i++)
            {
                candidates.Remove(candidatesToRemove[i]);
            }
        }

        private Vector3 GetVisionOriginPosition()
        {
            return visionOrigin != null ? visionOrigin.position : transform.position;
        }

        /// <summary>
        /// Trigger callbacks reach components on the collider's own object, which is why the relay
        /// is placed on the volume rather than on the sensor.
        /// </summary>
        private void EnsureRuntimeRelay()
        {
            if (visionVolume == null)
            {
                return;
            }

            TORLERIA_VisionVolumeRelay relay = visionVolume.GetComponent<TORLERIA_VisionVolumeRelay>();
            if (relay == null)
            {
                relay = visionVolume.gameObject.AddComponent<TORLERIA_VisionVolumeRelay>();
            }

            relay.AssignSensor(this);
        }

        /// <summary>
        /// This is a reference type, so changes made through a TryGetValue result update the stored
        /// entry directly. An invisibleSince of -1 means no hide timer is running.
        /// </summary>
        private sealed class VisionCandidate
        {
            public TORLERIA_AvatarManager avatar;
            public int overlapCount;
            public float invisibleSince = -1f;
        }
    }
}
