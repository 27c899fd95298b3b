/*
 * Describes a straight ladder between two limit transforms and maps an avatar's world position
 * onto it as a height from 0 to 1 plus a side (+1 in front, -1 behind). A ladder controller found
 * on the avatar uses TryGetAttachment or TryGetContactAttachment to latch on, then places and
 * turns the avatar with GetAvatarPosition and GetAvatarRotation. Contact alone starts a climb when
 * the entry profile is AuContact. OnValidate keeps the child access triggers in step with the
 * profile.
 */
using UnityEngine;

namespace TORLERIA
{
    [DisallowMultipleComponent]
    public class TORLERIA_Ladder : MonoBehaviour
    {
        [Header("Limits")]
        [SerializeField] private Transform bottom;

        [SerializeField] private Transform top;

        [Header("Access")]
        [SerializeField] private TORLERIA_LadderEntryProfile entryProfile;

        [SerializeField] private TORLERIA_LadderAccessMode accessMode;

        [SerializeField, Min(0f)] private float avatarDistance = 0.5f;

        public TORLERIA_LadderEntryProfile EntryProfile => entryProfile;

        /// <summary>
        /// The 0.001 floor keeps Axis, and the division by Length in TryGetAttachment, away from a
        /// zero-length ladder.
        /// </summary>
        public bool IsConfigured => bottom != null && top != null && Length > 0.001f;

        public float Length =>
            bottom != null && top != null
                ? Vector3.Distance(bottom.position, top.position)
                : 0f;

        public Vector3 Axis
        {
            get
            {
                if (!IsConfigured)
                {
                    return transform.up;
                }

                return (top.position - bottom.position).normalized;
            }
        }

        public bool TryGetAttachment(
            Vector3 avatarPosition,
            out float normalizedPosition,
            out float side)
        {
            return TryGetAttachment(avatarPosition, false, out normalizedPosition, out side);
        }

        public bool TryGetContactAttachment(
            Vector3 avatarPosition,
            out float normalizedPosition,
            out float side)
        {
            return TryGetAttachment(avatarPosition, true, out normalizedPosition, out side);
        }

        /// <summary>
        /// Depth is the signed distance along GetFront from the bottom point. Under FrontOnly, a
        /// negative depth rejects the approach unless the restriction is ignored. Side becomes -1
        /// only when the avatar is behind and either both sides are allowed or the restriction is
        /// ignored. Height example: bottom at y=0, top at y=4 and an avatar at y=1 give 1/4 = 0.25,
        /// and an avatar at y=5 clamps to 1.
        /// </summary>
        private bool TryGetAttachment(
            Vector3 avatarPosition,
            bool ignoreAccessRestriction,
            out float normalizedPosition,
            out float side)
        {
            normalizedPosition = 0f;
            side = 1f;

            if (!IsConfigured)
            {
                return false;
            }

            Vector3 front = GetFront();
            float depth = Vector3.Dot(avatarPosition - bottom.position, front);
            if (!ignoreAccessRestriction && accessMode == TORLERIA_LadderAccessMode.FrontOnly && depth < 0f)
            {
                return false;
            }

            side = (ignoreAccessRestriction || accessMode == TORLERIA_LadderAccessMode.BothSides) && depth < 0f
                ? -1f
                : 1f;

            float location = Vector3.Dot(avatarPosition - bottom.position, Axis);
            normalizedPosition = Mathf.Clamp01(location / Length);
            return true;
        }

        public Vector3 GetPosition(float normalizedPosition)
        {
            if (!IsConfigured)
            {
                return transform.position;
            }

            return Vector3.Lerp(bottom.position, top.position, Mathf.Clamp01(normalizedPosition));
        }

        public Vector3 GetAvatarPosition(float normalizedPosition, float side)
        {
            Vector3 ladderPosition = GetPosition(normalizedPosition);
            // Mathf.Sign returns 1 for zero, so any side that is not negative puts the avatar in
            // front, avatarDistance away from the ladder line.
            return ladderPosition + GetFront() * Mathf.Sign(side) * avatarDistance;
        }

        public Quaternion GetAvatarRotation(float side)
        {
            // The avatar faces back toward the ladder, with the ladder axis as its up direction.
            Vector3 faceDirection = -GetFront() * Mathf.Sign(side);
            return Quaternion.LookRotation(faceDirection, Axis);
        }

        public Vector3 GetFront()
        {
            // Projection strips the axis component. When forward lies along the axis, right is
            // tried instead, and world forward is the last resort, so the result is always a unit
            // vector.
            Vector3 front = Vector3.ProjectOnPlane(transform.forward, Axis);
            if (front.sqrMagnitude <= 0.0001f)
            {
                front = Vector3.ProjectOnPlane(transform.right, Axis);
            }
            return front.sqrMagnitude > 0.0001f ? front.normalized : Vector3.forward;
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Only AuContact ladders react here, and only to the locally controlled avatar during
            // active gameplay.
            if (entryProfile != TORLERIA_LadderEntryProfile.AuContact
                || !TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                return;
            }

            TORLERIA_AvatarManager avatar = TORLERIA_AvatarRegistry.FindForTransform(
                collision != null ? collision.transform : null);
            if (avatar == null || !avatar.IsLocallyControlled)
            {
                return;
            }

            IVE3_LadderController controller = TORLERIA_LadderControllerUtility.FindIn(avatar.gameObject);
            controller?.TryEnterLadderFromContact(this);
        }

        private void OnValidate()
        {
            avatarDistance = Mathf.Max(0f, avatarDistance);

            // Inactive triggers are included, so an inspector change to the entry profile enables
            // or disables every access collider.
            TORLERIA_LadderAccessTrigger[] accessTriggers = GetComponentsInChildren<TORLERIA_LadderAccessTrigger>(true);
            for (int index = 0; index < accessTriggers.Length; index++)
            {
                accessTriggers[index].RefreshAvailability();
            }
        }
    }
}
