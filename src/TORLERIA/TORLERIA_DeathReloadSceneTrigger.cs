/*
 * Reloads the active scene when a Player-tagged object, or a collider under one, enters this
 * trigger during gameplay. The game state is set to Loading before the load. It is put back to
 * Gameplay when the scene has no build index, since the reload goes by index and cannot start
 * then.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TORLERIA
{
    public class TORLERIA_DeathReloadSceneTrigger : MonoBehaviour
    {
        /// <summary>
        /// Blocks repeat reloads from further trigger contacts while a load is pending. It is
        /// cleared only on the path where the reload cannot start.
        /// </summary>
        private bool isReloading;

        private void OnTriggerEnter(Collider other)
        {
            TryReloadCurrentScene(other != null ? other.transform : null);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            TryReloadCurrentScene(other != null ? other.transform : null);
        }

        private void TryReloadCurrentScene(Transform collisionTransform)
        {
            if (!TORLERIA_GameManager.IsGameplayActiveInScene())
            {
                return;
            }

            if (isReloading || FindPlayerRoot(collisionTransform) == null)
            {
                return;
            }

            isReloading = true;

            if (TORLERIA_GameManager.instance != null)
            {
                TORLERIA_GameManager.instance.SwitchGameState(TORLERIA_GameState.Loading);
            }

            Scene activeScene = SceneManager.GetActiveScene();
            // A scene missing from the Build Settings reports a negative buildIndex, so it cannot
            // be loaded by index.
            if (activeScene.buildIndex < 0)
            {
                Debug.LogError("TORLERIA Death & Reload Scene : la scene actuelle n'est pas dans les Build Settings.");
                isReloading = false;
                if (TORLERIA_GameManager.instance != null)
                {
                    TORLERIA_GameManager.instance.SwitchGameState(TORLERIA_GameState.Gameplay);
                }
                return;
            }

            // Loads by build index in the default single mode, which unloads the current scene.
            SceneManager.LoadScene(activeScene.buildIndex);
        }

        /// <summary>
        /// The first ancestor tagged Player, self included, or null when there is none.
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
