/*
 * Does the same job for 2D side-view scenes with a BoxCollider2D and 2D trigger callbacks. Each
 * avatar, keyed by its TORLERIA_AvatarManager, has a count of its colliders inside the box and the
 * IVE3_Swimming2DController found on first contact. Only the move from zero colliders to one calls
 * EnterSwimmingVolume, and only the move back to zero calls ExitSwimmingVolume and drops the
 * entry.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TORLERIA
{
    /// <summary>
    /// Authorable side water view for IVE3_Swimming2DController.
    ///
    /// Attach to a GameObject with BoxCollider2D (isTrigger = true).
    /// This volume finds the avatar's IVE3_Swimming2DController when a TORLERIA_AvatarManager
    /// collider enters its trigger and notifies it on enter and exit.
    /// </summary>
    [RequireComponent(typeof(BoxCollider2D))]
    public sealed class TORLERIA_WaterVolume2D : MonoBehaviour
    {
        /// <summary>
        /// Holds an entry only while at least one of that avatar's colliders is inside, or until
        /// OnDisable or ReleaseAvatar clears it.
        /// </summary>
        private readonly Dictionary<TORLERIA_AvatarManager, AvatarOverlap> overlaps =
            new Dictionary<TORLERIA_AvatarManager, AvatarOverlap>();

        private BoxCollider2D waterCollider;

        public BoxCollider2D WaterCollider => waterCollider;

        private void Awake()
        {
            ResolveCollider();
        }

        private void Reset()
        {
            ResolveCollider();
            if (waterCollider != null)
                waterCollider.isTrigger = true;
        }

        private void OnValidate()
        {
            ResolveCollider();
            if (waterCollider != null)
                waterCollider.isTrigger = true;
        }

        private void OnDisable()
        {
            // Sends an exit to every tracked controller before clearing, so each avatar is told it
            // left even though no trigger exit will come.
            foreach (var overlap in overlaps.Values)
            {
                overlap.controller?.ExitSwimmingVolume(waterCollider);
            }
            overlaps.Clear();
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            // Exits are not gated like this, so an exit arriving for an avatar with no entry is
            // simply ignored.
            if (!TORLERIA_GameManager.IsGameplayActiveInScene()) return;
            var avatar = other != null ? other.GetComponentInParent<TORLERIA_AvatarManager>() : null;
            if (avatar == null)
                return;

            // The controller is looked up only when the entry is made, and the result is kept for
            // the rest of this overlap, even when it is null.
            if (!overlaps.TryGetValue(avatar, out var overlap))
            {
                overlap = new AvatarOverlap { controller = FindSwimmingController(avatar) };
                overlaps.Add(avatar, overlap);
            }

            // A body with three colliders entering reaches counts 1, 2 and 3, but it is notified
            // only at 1.
            overlap.colliderCount++;
            if (overlap.colliderCount == 1)
                overlap.controller?.EnterSwimmingVolume(waterCollider);
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            var avatar = other != null ? other.GetComponentInParent<TORLERIA_AvatarManager>() : null;
            if (avatar == null || !overlaps.TryGetValue(avatar, out var overlap))
                return;

            // Clamped at zero, so extra exits cannot make the count negative and block the next
            // enter notification.
            overlap.colliderCount = Mathf.Max(0, overlap.colliderCount - 1);
            if (overlap.colliderCount > 0)
                return;

            overlap.controller?.ExitSwimmingVolume(waterCollider);
            overlaps.Remove(avatar);
        }

        /// <summary>
        /// Forgets the avatar without sending an exit; if its colliders are still inside, the next
        /// exit finds no entry and returns early.
        /// </summary>
        public void ReleaseAvatar(TORLERIA_AvatarManager avatar)
        {
            if (avatar != null)
            {
                overlaps.Remove(avatar);
            }
        }

        private void ResolveCollider()
        {
            if (waterCollider == null)
            {
                waterCollider = GetComponent<BoxCollider2D>();
            }
        }

        private static IVE3_Swimming2DController FindSwimmingController(TORLERIA_AvatarManager avatar)
        {
            // Searches only the avatar root's own components and returns the first one that
            // implements the 2D interface.
            var behaviours = avatar.GetComponents<MonoBehaviour>();
            foreach (var behaviour in behaviours)
            {
                if (behaviour is IVE3_Swimming2DController controller)
                {
                    return controller;
                }
            }

            return null;
        }

        /// <summary>
        /// A class rather than a struct, so the reference from TryGetValue can be changed in place
        /// without storing it back.
        /// </summary>
        private sealed class AvatarOverlap
        {
            public IVE3_Swimming2DController controller;
            public int colliderCount;
        }
    }
}
