/*
 * Singleton that raycasts forward each frame to find what the player looks at. It remembers any
 * TechElement, NPCAudio or GameDoor on the hit collider, chooses the prompt by the hit's layer,
 * and clears all three when nothing suitable is hit. The interact action acts on them in priority
 * order: NPC, then tech element, then door. Other components turn canRaycast off while they own
 * the prompt; this freezes the remembered targets and stops prompt updates.
 */
using UnityEngine;
using UnityEngine.InputSystem;

using TORLERIA;

public class PlayerCamera : MonoBehaviour
{
    private TechElement currentTechElement;
    private NPCAudio currentNpcAudio;
    private GameDoor currentGameDoor;

    public TORLERIA_InteractionInput interactionInput;
    public TORLERIA_InteractionInput talkInput;

    public float raycastDistance = 1.2f;

    public LayerMask interactableLayerMask;

    private bool canRaycast = true;

    private TORLERIA_InputActions myInputs;

    public static PlayerCamera instance;

    private void Awake()
    {
        if (instance != null)
        {
            Destroy(this.gameObject);
            return;
        }
        else
        {
            instance = this;
        }

        myInputs = new TORLERIA_InputActions();
        myInputs.Enable();
        myInputs.PeutInteragir.Agir.performed += OnPlayerInteract;
    }

    private void OnDestroy()
    {
        // A copy destroyed in Awake never created its actions.
        myInputs?.Disable();
    }

    void Start()
    {
    }

    void Update()
    {
        // Runs before the early return, so the UI receives the raycast state every frame.
        UIManager.instance.DisplayCanRaycast(canRaycast);

        if(!canRaycast)
        {
            return;
        }

        // Only colliders in interactableLayerMask within raycastDistance, 1.2 by default, count.
        if(Physics.Raycast(transform.position, transform.forward, out RaycastHit hit, raycastDistance, interactableLayerMask))
        {
            currentTechElement = hit.collider.GetComponent<TechElement>();
            currentNpcAudio = hit.collider.GetComponent<NPCAudio>();
            currentGameDoor = hit.collider.GetComponent<GameDoor>();
            // On the Tech layer an NPC wins over a TechElement for the prompt. A Tech-layer hit
            // with neither leaves the prompt as it was.
            if(hit.transform.gameObject.layer == LayerMask.NameToLayer("Tech"))
            {
                if (currentNpcAudio != null)
                {
                    UIManager.instance.ShowCanInteractSection(talkInput);
                }
                else if(currentTechElement != null)
                {
                    UIManager.instance.ShowCanInteractSection(interactionInput);
                }
            }
            else if(hit.transform.gameObject.layer == LayerMask.NameToLayer("Interactable"))
            {
                // Reads the prompt from the GameDoor on the hit collider.
                UIManager.instance.ShowCanInteractSection(currentGameDoor.interactionToOpen);
            }
            else
            {
                UIManager.instance.HideCanInteractSection();
                currentTechElement = null;
                currentNpcAudio = null;
                currentGameDoor = null;
            }
        }
        else
        {
            UIManager.instance.HideCanInteractSection();
            currentTechElement = null;
            currentNpcAudio = null;
            currentGameDoor = null;
        }
    }

    public void SetCantRaycast()
    {
        canRaycast = false;
    }

    public void SetCanRaycast()
    {
        canRaycast = true;
    }

    private void OnPlayerInteract(InputAction.CallbackContext context)
    {
        // Only the first non-null target acts; each return keeps a lower-priority target from also
        // acting.
        if (currentNpcAudio != null)
        {
            currentNpcAudio.PlayNPCAudio();
            return;
        }
        
        if (currentTechElement != null)
        {
            UIManager.instance.ShowReplacementSection(currentTechElement);
            return;
        }

        if (currentGameDoor != null)
        {
            currentGameDoor.OpenDoor();
        }
    }

    /// <summary>
    /// Has the same effect as SetCanRaycast.
    /// </summary>
    public void EnableInteraction()
    {
        canRaycast = true;
    }

    public void DisableInteraction()
    {
        canRaycast = false;
    }
}
