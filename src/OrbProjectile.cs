/*
 * A fired projectile gets a single forward impulse in Start. On its first collision it asks
 * PortalManager to place a portal at its transform, then destroys itself.
 */
using UnityEngine;

public class OrbProjectile : MonoBehaviour
{
    public float impulse = 10f;

    private Rigidbody myRigidbody;

    void Start()
    {
        myRigidbody = GetComponent<Rigidbody>();
        myRigidbody.AddForce(transform.forward * impulse, ForceMode.Impulse);
    }

    void Update()
    {
        
    }

    private void OnCollisionEnter(Collision collision)
    {
        PortalManager.instance.InstantiatePortalToOffice(transform);
        Destroy(gameObject);
    }
}
