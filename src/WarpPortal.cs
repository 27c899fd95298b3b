/*
 * A warp trigger. While the player is inside, camera raycasting is off, the instruction prompt
 * shows, and WarpManager holds this portal and its level index; leaving undoes all three. Activate
 * and Deactivate start or stop the root object's particle system and toggle the collider, so an
 * inactive portal cannot be entered.
 */
using UnityEngine;

using TORLERIA;

public class WarpPortal : MonoBehaviour
{
    /// <summary>
    /// Defaults to 1, the first past level in WarpManager's LDs.
    /// </summary>
    public int ldIdx = 1;
    public TORLERIA_InteractionInput interactionInstruction;

    public bool isPortalToOffice;

    private Collider myCollider;

    private void Awake()
    {
        myCollider = GetComponent<Collider>();
    }

    void Start()
    {
    }

    void Update()
    {
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            PlayerCamera.instance.SetCantRaycast();
            UIManager.instance.ShowCanInteractSection(interactionInstruction);
            WarpManager.instance.SetCurrentWarpPortal(this, ldIdx);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            PlayerCamera.instance.SetCanRaycast();
            UIManager.instance.HideCanInteractSection();
            WarpManager.instance.SetCurrentWarpPortal(null, -1);
        }        
    }

    public void Deactivate()
    {
        transform.root.GetComponent<ParticleSystem>().Stop();
        Debug.Log(gameObject.name, gameObject);
        myCollider.enabled = false;
    }

    public void Activate()
    {
        transform.root.GetComponent<ParticleSystem>().Play();
        myCollider.enabled = true;
    }
}
