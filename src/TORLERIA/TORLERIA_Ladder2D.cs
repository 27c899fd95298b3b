/*
 * Works as the 2D counterpart of the ladder. It projects a 2D position onto the bottom-to-top
 * segment and picks the approach side from the horizontal offset alone, with no access-mode
 * restriction. Its BoxCollider2D is forced to be a trigger, so OnTriggerEnter2D can hand a
 * AuContact ladder to the 2D ladder controller found on the local avatar.
 */
using UnityEngine;

namespace TORLERIA
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(BoxCollider2D))]
    public sealed class TORLERIA_Ladder2D : MonoBehaviour
    {
        [Header("Limits")]
        [SerializeField] private Transform bottom;

        [SerializeField] private Transform top;

        [Header("Access")]
        [SerializeField] private TORLERIA_LadderEntryProfile entryProfile;

        [SerializeField] private TORLERIA_Ladder2DView view;

        public TORLERIA_LadderEntryProfile EntryProfile => entryProfile;

        public TORLERIA_Ladder2DView View => view;

        public bool IsConfigured => bottom != null && top != null && Length > 0.001f;

        public float Length => bottom != null && top != null
            ? Vector2.Distance(bottom.position, top.position)
            : 0f;

        /// <summary>
        /// Falls back to world up when the limits are missing or too close together.
        /// </summary>
        public Vector2 Axis => IsConfigured ? ((Vector2)(top.position - bottom.position)).normalized : Vector2.up;

        public bool TryGetAttachment(
            Vector2 avatarPosition,
            out float normalizedPosition,
            out float approachSide)
        {
            normalizedPosition = 0f;
            approachSide = 1f;

            if (!IsConfigured)
            {
                return false;
            }

            Vector2 axis = Axis;
            Vector2 relativePosition = avatarPosition - (Vector2)bottom.position;
            // Height is the projection onto the axis divided by Length, clamped to 0 to 1. Limits
            // at (0,0) and (0,2) with an avatar at (0.5,1) give 0.5.
            normalizedPosition = Mathf.Clamp01(Vector2.Dot(relativePosition, axis) / Length);

            Vector2 ladderPosition = GetPosition(normalizedPosition);
            float horizontalDelta = avatarPosition.x - ladderPosition.x;
            // An avatar within 0.001 of the ladder's x keeps the default side of 1. Otherwise the
            // side is the sign of the x offset, so (0.5,1) gives +1.
            if (Mathf.Abs(horizontalDelta) > 0.001f)
            {
                approachSide = Mathf.Sign(horizontalDelta);
            }

            return true;
        }

        public Vector2 GetPosition(float normalizedPosition)
        {
            if (!IsConfigured)
            {
                return transform.position;
            }

            return Vector2.Lerp(bottom.position, top.position, Mathf.Clamp01(normalizedPosition));
        }

        /// <summary>
        /// Reset and OnValidate both run in the editor, so the trigger flag is set when the
        /// component is added and again after each inspector change.
        /// </summary>
        private void Reset()
        {
            ConfigureCollider();
        }

        private void OnValidate()
        {
            ConfigureCollider();
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            // Only a locally controlled avatar entering an AuContact ladder during active gameplay
            // is passed on.
            if (entryProfile != TORLERIA_LadderEntryProfile.AuContact
                || !TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                return;
            }

            TORLERIA_AvatarManager avatar = TORLERIA_AvatarRegistry.FindForTransform(
                other != null ? other.transform : null);
            if (avatar == null || !avatar.IsLocallyControlled)
            {
                return;
            }

            IVE3_Ladder2DController controller = TORLERIA_Ladder2DControllerUtility.FindIn(avatar.gameObject);
            controller?.TryEnterLadderFromContact(this);
        }

        private void ConfigureCollider()
        {
            BoxCollider2D collider = GetComponent<BoxCollider2D>();
            if (collider != null)
            {
                collider.isTrigger = true;
            }
        }
    }
}
