/*
 * Singleton that keeps one placed portal to the office. Each call destroys the previous portal,
 * spawns a short-lived impact effect and places a new portal at the given transform. It then links
 * both ways: the new portal leads to the office exit, and the fixed office portal leads back to
 * the new portal's exit.
 */
using UnityEngine;

public class PortalManager : MonoBehaviour
{
    public GameObject portalOfficePrefab;
    public Portal portalOfficeTpIn;
    public Transform portalOfficeTpOut;

    public GameObject projectileImpactPrefab;

    private GameObject currentPortal;

    public static PortalManager instance;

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
    }

    void Start()
    {
    }

    void Update()
    {
    }

    public void InstantiatePortalToOffice(Transform trs)
    {
        if(currentPortal != null)
        {
            Destroy(currentPortal);
        }

        GameObject vfxInstantiate = Instantiate(projectileImpactPrefab, trs.position, Quaternion.identity);
        Destroy(vfxInstantiate, 1.2f);
        GameObject portal = Instantiate(portalOfficePrefab, trs.position, trs.rotation * Quaternion.Euler(0, -90, 0));

        // Keeps only the yaw, turned a further 180 degrees, so the portal stands upright whatever
        // the impact's tilt. A yaw of 90 ends at 270.
        portal.transform.rotation = Quaternion.Euler(0, portal.transform.rotation.eulerAngles.y + 180, 0);

        Portal pt = portal.GetComponentInChildren<Portal>();
        pt.SetTpOut(portalOfficeTpOut);

        portalOfficeTpIn.SetTpOut(pt.GetTpOut());

        currentPortal = portal;
    }
}
