/*
 * Singleton that switches the shown level between the office at LDs[0] and the past levels from
 * LDs[1] onward. WarpPortal triggers report the portal the player stands at and its level index. A
 * shot then warps into that level, or returns to the office when fired from an office portal.
 * HideOffice, HideLD and the portal setters are separate steps for other code to call.
 */
using System.Collections.Generic;

using UnityEngine;

using TORLERIA;

public class WarpManager : MonoBehaviour
{
    public List<GameObject> LDs;

    /// <summary>
    /// -1 means no portal. SetCurrentWarpPortal and UnsetCurrentWarpPortal write it.
    /// </summary>
    private int currentLDIdx = -1;

    public List<WarpPortal> portalsToThePast;

    public List<WarpPortal> portalsToOffice;

    private Animator myAnimator;

    private WarpPortal currentWarpPortal;
    private WarpPortal portalWeCameFrom;

    public static WarpManager instance;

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
        myAnimator = GetComponent<Animator>();

        foreach (WarpPortal wPortal in portalsToOffice)
        {
            wPortal.Deactivate();
        }
    }

    void Update()
    {
        
    }

    /// <summary>
    /// Warps through the portal the player stands at; currentLDIdx must then be a valid level
    /// index. A shot away from any portal (a wall, after a warp) only places its portal.
    /// </summary>
    public void StartWarping()
    {
        if (currentWarpPortal == null)
        {
            return;
        }

        if (!currentWarpPortal.isPortalToOffice)
        {
            // Starts at 1, which leaves the office at index 0 as it is during the Warp animation.
            for (int i = 1; i < LDs.Count; i++)
            {
                LDs[i].SetActive(false);
            }

            LDs[currentLDIdx].SetActive(true);
            // The same index picks both the level and its portal back to the office, so the two
            // lists must be in the same order.
            portalsToOffice[currentLDIdx].Activate();
            
            myAnimator.SetTrigger("Warp");
        }
        else if (currentWarpPortal.isPortalToOffice)
        {
            StartUnwarping();
        }
    }

    public void StartUnwarping()
    {
        foreach (WarpPortal backToTheFuturePortal in portalsToThePast)
        {
            backToTheFuturePortal.Activate();
        }
        // Past portals come back on and office portals go off, which reverses the warp.
        foreach (WarpPortal wPortal in portalsToOffice)
        {
            wPortal.Deactivate();
        }

        LDs[0].SetActive(true);
        myAnimator.SetTrigger("Unwarp");
    }

    public void HideOffice()
    {
        LDs[0].SetActive(false);
    }

    public void HideLD()
    {
        for (int i = 1; i < LDs.Count; i++)
        {
            LDs[i].SetActive(false);
        }
    }

    public void SetPortalWeCameFrom()
    {
        portalWeCameFrom = currentWarpPortal;
    }

    public void SetCurrentWarpPortal(WarpPortal wPortal, int pIdx)
    {
        if(wPortal != null)
        {
            currentWarpPortal = wPortal;
            // Entering a portal enables firing and leaving disables it. UnsetCurrentWarpPortal
            // enables it instead.
            OrbManager.instance.EnableOrbFire();
        }
        else
        {
            OrbManager.instance.DisableOrbFire();
            currentWarpPortal = null;
        }

        // Stored even for a null portal, so leaving, which passes -1 from WarpPortal, resets it.
        currentLDIdx = pIdx;
    }

    public void UnsetCurrentWarpPortal()
    {
        currentLDIdx = -1;
        currentWarpPortal = null;
        OrbManager.instance.EnableOrbFire();
    }

    public void DeactivateWarpPortals()
    {
        foreach (WarpPortal t in portalsToThePast)
        {
            t.Deactivate();
        }
    }

    public void ActivateWarpPortal()
    {
        currentWarpPortal.Activate();
    }
}
