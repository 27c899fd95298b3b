/*
 * Hides this object's descendant mesh renderers and turns off the colliders on this object, one
 * public method for each.
 */
using UnityEngine;

namespace TORLERIA
{
    public class TORLERIA_FeedbackActions : MonoBehaviour
    {
        [HideInInspector]
        public bool noneDefaultsInitialized;

        public void DisableChildMeshRenderers()
        {
            // Passing true includes inactive children, so their renderers are also switched off
            // and stay off if those objects are activated later.
            MeshRenderer[] meshRenderers = GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < meshRenderers.Length; i++)
            {
                MeshRenderer meshRenderer = meshRenderers[i];
                // GetComponentsInChildren also returns components on this object itself, so this
                // check skips them and only descendants are hidden.
                if (meshRenderer != null && meshRenderer.gameObject != gameObject)
                {
                    meshRenderer.enabled = false;
                }
            }
        }

        public void DisableParentColliders()
        {
            // GetComponents reads only this object, so colliders on children or parents keep their
            // state.
            Collider[] colliders = GetComponents<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null)
                {
                    colliders[i].enabled = false;
                }
            }

            Collider2D[] collider2Ds = GetComponents<Collider2D>();
            for (int i = 0; i < collider2Ds.Length; i++)
            {
                if (collider2Ds[i] != null)
                {
                    collider2Ds[i].enabled = false;
                }
            }
        }
    }
}
