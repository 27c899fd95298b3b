/*
 * Lets the player pull objects tagged Aspirable into the orb. When one enters the trigger, it
 * becomes the single candidate, the camera stops raycasting and the aspire prompt shows. The
 * aspire action then moves the candidate into the in-flight list, adds its TechElement's prop to
 * the inventory and restores raycasting. Update pulls every in-flight object toward orbTransform
 * and shrinks it until it is destroyed.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.InputSystem;

using TORLERIA;

public class ObjectAspiration : MonoBehaviour
{
    public float aspirationDuration = 1.2f;

    private List<Transform> aspirableObjects = new List<Transform>();

    /// <summary>
    /// The one object in range that the next click will capture. A later trigger entry replaces it.
    /// </summary>
    private Transform aspirableTransform;

    public Transform orbTransform;

    public TORLERIA_InteractionInput aspireInput;

    private Collider myCollider;
    private TORLERIA_InputActions myInputs;

    private void Awake()
    {
        myCollider = GetComponent<Collider>();

        myInputs = new TORLERIA_InputActions();
        myInputs.Enable();
        myInputs.Exploration.Aspirer.performed += OnPlayerRightClick;
    }

    private void OnDestroy()
    {
        myInputs.Disable();
    }

    void Start()
    {
    }

    void Update()
    {
        // Backwards, as AspireTransform removes an object from this list once it has shrunk.
        for (int i = aspirableObjects.Count - 1; i >= 0; i--)
        {
            AspireTransform(aspirableObjects[i]);
        }
    }

    private void AspireTransform(Transform aspTrs)
    {
        float dist = Vector3.Distance(aspTrs.position, orbTransform.position);

        // The step length grows with the remaining distance, so the object slows as it nears the
        // orb. At 5 units away, with the default 1.2 and 60 fps, it moves 0.1 units this frame.
        aspTrs.position = Vector3.MoveTowards(aspTrs.position, orbTransform.position, Time.deltaTime * aspirationDuration * dist);

        // The scale shrinks by a fixed fraction each frame, about 2% at 60 fps with 1.2. It
        // approaches zero without reaching it, so the threshold below ends the shrinking.
        aspTrs.localScale = Vector3.Lerp(aspTrs.localScale, Vector3.zero, Time.deltaTime * aspirationDuration);

        // Checks only the x axis.
        if(aspTrs.localScale.x < 0.01f)
        {
            aspirableObjects.Remove(aspTrs);
            Destroy(aspTrs.gameObject);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if(other.CompareTag("Aspirable"))
        {
            PlayerCamera.instance.SetCantRaycast();
            aspirableTransform = other.transform;
            UIManager.instance.ShowCanInteractSection(aspireInput);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("Aspirable") && aspirableTransform != null)
        {
            UIManager.instance.HideCanInteractSection();
            aspirableTransform = null;
            PlayerCamera.instance.SetCanRaycast();
        }
    }

    private void OnPlayerRightClick(InputAction.CallbackContext context)
    {
        if(context.performed && aspirableTransform != null)
        {
            // The collider stays off for 0.6 seconds, until Invoke calls ActivateCollider, which
            // it finds by name.
            myCollider.enabled = false;

            Invoke("ActivateCollider", 0.6f);

            UIManager.instance.HideCanInteractSection();
            aspirableObjects.Add(aspirableTransform);
            UIManager.instance.AddPropToInventory(aspirableTransform.GetComponent<TechElement>().techProp);
            aspirableTransform = null;

            PlayerCamera.instance.SetCanRaycast();
        }
    }

    private void ActivateCollider()
    {
        myCollider.enabled = true;
    }
}
