/*
 * Records a respawn pose on the player when the player touches this trigger, through either 3D or
 * 2D physics, and only while gameplay is active in the scene. Both trigger callbacks climb from
 * the collider to the first ancestor tagged Player. The pose stored is this object's own position
 * and rotation, kept on a TORLERIA_RespawnAnchor that is added to the player root when it has
 * none.
 */
using UnityEngine;

namespace TORLERIA
{
    public class TORLERIA_Checkpoint : MonoBehaviour
    {
        private void OnTriggerEnter(Collider other)
        {
            TryRegisterCheckpoint(other != null ? other.transform : null);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            TryRegisterCheckpoint(other != null ? other.transform : null);
        }

        private void TryRegisterCheckpoint(Transform collisionTransform)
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
            if (respawnAnchor == null)
            {
                // An anchor added here first records the player's current transform.
                // SetRespawnTransform then overwrites it, and its own Start keeps it.
                respawnAnchor = playerRoot.gameObject.AddComponent<TORLERIA_RespawnAnchor>();
                respawnAnchor.CaptureStartTransform();
            }

            respawnAnchor.SetRespawnTransform(transform.position, transform.rotation);
        }

        /// <summary>
        /// Climbs parents from the collider's own transform, itself included, so a child collider
        /// of the player still counts. Returns null for a null start or when no ancestor has the
        /// Player tag.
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
