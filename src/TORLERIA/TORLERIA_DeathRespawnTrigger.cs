/*
 * Sends the player back to its stored respawn pose when a Player-tagged object, or one of its
 * child colliders, enters this trigger in 3D or 2D during gameplay.
 */
using UnityEngine;

namespace TORLERIA
{
    public class TORLERIA_DeathRespawnTrigger : MonoBehaviour
    {
        private void OnTriggerEnter(Collider other)
        {
            TryRespawn(other != null ? other.transform : null);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            TryRespawn(other != null ? other.transform : null);
        }

        private void TryRespawn(Transform collisionTransform)
        {
            if (!TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                return;
            }

            Transform playerRoot = FindPlayerRoot(collisionTransform);
            if (playerRoot == null)
            {
                return;
            }

            TORLERIA_RespawnAnchor respawnAnchor = playerRoot.GetComponent<TORLERIA_RespawnAnchor>();
            // With no anchor the player has no stored pose, so one is added and captures the
            // current pose. The Respawn that follows then leaves the player in place, apart from
            // zeroed velocity.
            if (respawnAnchor == null)
            {
                respawnAnchor = playerRoot.gameObject.AddComponent<TORLERIA_RespawnAnchor>();
                respawnAnchor.CaptureStartTransform();
            }

            respawnAnchor.Respawn();
        }

        /// <summary>
        /// Returns the first ancestor tagged Player, self included, or null when none has the tag.
        /// </summary>
        private static Transform FindPlayerRoot(Transform currentTransform)
        {
            while (currentTransform != null)
            {
                if (currentTransform.CompareTag("Player"))
                {
                    return currentTransform;
                }

                currentTransform = currentTransform.parent;
            }

            return null;
        }
    }
}
