/*
 * Singleton that drives the orb. Each frame it counts down the fire cooldown and tints the orb
 * material's emission by the distance to the nearest listed aspirable element. canFire gates
 * firing; WarpManager turns it on and off as the player enters or leaves a warp portal. A fire
 * action restores camera raycasting, hides the prompt, deactivates the past portals, blocks
 * further fire and starts the Fire animation. OnOrbFireVFX, called separately, plays the muzzle
 * effect and sound, spawns the projectile and calls StartWarping, at most once per cooldown.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.InputSystem;

using TORLERIA;

public class OrbManager : MonoBehaviour
{
    /// <summary>
    /// Starts false, so no shot is possible until EnableOrbFire runs.
    /// </summary>
    private bool canFire = false;

    public float fireCooldown = 0.6f;

    private bool offReach = true;
    [SerializeField]
    private float maxDistance = 30f;
    [SerializeField]
    private float minDistance = 8f;

    [ColorUsage(true, true)]
    public Color standardColor, warningColor, aspirableColor;

    public Transform fireTransform;

    private Animator myAnimator;

    private TORLERIA_InputActions myInputs;

    public ParticleSystem orbFireMuzzle;
    public GameObject orbProjectile;
    /// <summary>
    /// Seconds of cooldown left. A shot sets it to fireCooldown, and Update counts it down to zero.
    /// </summary>
    private float lastFireTime;

    public AK.Wwise.Event orbFireSFX;

    public Material orbMaterial;

    public List<TechElement> aspirablesElements;

    private Vector3 currentTarget;

    public static OrbManager instance;

    private void Awake()
    {
        // A second copy destroys its whole GameObject and leaves the first one as instance.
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

        myInputs = new TORLERIA_InputActions();
        myInputs.Enable();
        myInputs.Exploration.TirerAvecOrbe.performed += OnOrbFire;
    }

    private void OnDestroy()
    {
        // A copy destroyed in Awake never reached Start.
        myInputs?.Disable();
    }

    void Update()
    {
        if (lastFireTime > 0)
        {
            lastFireTime -= Time.deltaTime;
            if (lastFireTime < 0) { lastFireTime = 0; }
        }

        // With no non-null elements this stays infinite, which picks the standard colour below.
        float nearestDistance = float.PositiveInfinity;

        foreach (var element in aspirablesElements)
        {
            if (element == null)
                continue;
            float distance = Vector3.Distance(transform.position, element.transform.position);

            nearestDistance = Mathf.Min(nearestDistance, distance);
        }

        Color newColor;
        
        // At maxDistance (30) or more the standard colour shows; closer, it blends from warning
        // to aspirable, reaching aspirable at minDistance (8). At 19 the blend is halfway.
        if (nearestDistance >= maxDistance)
            newColor = standardColor;
        else
        {
            // InverseLerp clamps its result, so any distance below minDistance also gives t = 1.
            float t = Mathf.InverseLerp(maxDistance, minDistance, nearestDistance);
            
            newColor = Color.Lerp(warningColor, aspirableColor, t);
        }

        // This is rewritten every frame, so a colour set by UpdateColor lasts only until the next
        // Update.
        orbMaterial.SetColor("_EmissionColor", newColor);
    }

    private void OnOrbFire(InputAction.CallbackContext context)
    {
        if(!canFire)
        {
            return;
        }

        PlayerCamera.instance.SetCanRaycast();

        UIManager.instance.HideCanInteractSection();

        WarpManager.instance.DeactivateWarpPortals();

        DisableOrbFire();
        myAnimator.SetTrigger("Fire");
    }

    public void OnOrbFireVFX()
    {
        // Within the cooldown the call does nothing. A second call less than 0.6 seconds later,
        // with the default, neither spawns a projectile nor warps.
        if(lastFireTime > 0)
        {
            return;
        }
        lastFireTime = fireCooldown;

        orbFireMuzzle.Play();
        orbFireSFX.Post(gameObject);
        Instantiate(orbProjectile, fireTransform.position, fireTransform.rotation);
        WarpManager.instance.StartWarping();
    }

    public void EnableOrbFire()
    {
        canFire = true;
    }

    public void DisableOrbFire()
    {
        canFire = false;
    }

    public void UpdateColor(int colorIdx)
    {
        switch(colorIdx)
        {
            case 0: // Standard
                orbMaterial.SetColor("_EmissionColor", standardColor);
                return;
            case 1: // Warning
                orbMaterial.SetColor("_EmissionColor", warningColor);
            return;
            case 2: // Can Aspire
                orbMaterial.SetColor("_EmissionColor", aspirableColor);
                return;
        }
    }
}
