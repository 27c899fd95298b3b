/*
 * Creates an EventSystem with an InputSystemUIInputModule during Awake if the scene has none, so
 * UI can receive Input System input.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem.UI;

namespace CasualCharacterCollection3
{
    /// <summary>
    /// MonoBehaviour that ensures a scene always has an
    /// EventSystem wired with InputSystemUIInputModule (for new Input System).
    /// Drop it on any GameObject in your scene's first scene.
    /// It runs once on Awake and creates the EventSystem only if none exists.
    /// </summary>
    [DisallowMultipleComponent]
    public class EventSystemEnsurer : MonoBehaviour
    {
        void Awake()
        {
            // This FindObjectOfType overload finds only active objects, so an inactive EventSystem
            // does not count.
            EventSystem existing = FindObjectOfType<EventSystem>();
            if (existing == null)
            {
                // The new object sits at the scene root and is never marked persistent.
                GameObject esGO = new GameObject("EventSystem");
                esGO.AddComponent<EventSystem>();
esGO.AddComponent<InputSystemUIInputModule>();
                Debug.Log("[EventSystemEnsurer] No EventSystem found — created one with InputSystemUIInputModule.");
            }
        }
    }
}
