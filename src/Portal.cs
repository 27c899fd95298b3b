using UnityEngine;

using TORLERIA;

/// <summary>
/// On entry the player is moved to tpOut and keeps their speed, now pointing along tpOut's right
/// axis.
/// </summary>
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
        if(other.CompareTag("Player"))
        {
            TORLERIA_FPVController fpvController = other.GetComponent<TORLERIA_FPVController>();
            
            // Requires SetTpOut to have run first; tpOut starts null.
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
