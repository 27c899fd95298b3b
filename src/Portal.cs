/*
 * A teleport trigger. Once SetTpOut gives it a destination, a player who enters is moved there,
 * keeps its speed along the destination's right axis and turns to face that way. GetTpOut returns
 * this portal's own exit point for another portal to use.
 */
using UnityEngine;

using TORLERIA;

public class Portal : MonoBehaviour
{
    private Transform tpOut;

    public Transform myOut;

    void Start()
    {
    }

    void Update()
    {
    }

    private void OnTriggerEnter(Collider other)
    {
        // Until SetTpOut has run the portal leads nowhere.
        if(other.CompareTag("Player") && tpOut != null)
        {
            TORLERIA_FPVController fpvController = other.GetComponent<TORLERIA_FPVController>();
            
            other.transform.position = tpOut.position;
            fpvController.SetMomentum(tpOut.right * fpvController.GetVelocity().magnitude);
            other.transform.rotation = Quaternion.LookRotation(tpOut.right, Vector3.up);
        }
    }

    public void SetTpOut(Transform pOut)
    {
        tpOut = pOut;
    }

    public Transform GetTpOut()
    {
        return myOut;
    }
}
