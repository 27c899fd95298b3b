/*
 * A swappable piece of tech with four states: indices 0 to 2 pick props from propsList, and 3
 * restores techReward. Choosing a state returns the prop it held to the inventory, takes the new
 * one out, updates the book page and fires the matching animator trigger. Each of the first three
 * plays its Wwise event only the first time it is chosen.
 */
using System.Collections.Generic;

using UnityEngine;

public class TechElement : MonoBehaviour
{
    public TechProp techProp;
    public List<TechProp> propsList = new List<TechProp>();
    /// <summary>
    /// One flag per entry of propsList, filled in Start.
    /// </summary>
    private List<bool> hasPlayed = new List<bool>();

    private TechProp currentTechProp;
    public TechProp techReward;

    private Animator techAnimator;
    public bool isGenuine;

    void Start()
    {
        techAnimator = transform.GetComponentInParent<Animator>();
        
        foreach (TechProp propAlreadyPlayed in propsList)
        {
            hasPlayed.Add(false);
        }
        currentTechProp = techReward;
    }

    void Update()
    {
        
    }

    public void DisplaySelectedTech(int techIdx)
    {
        if (techIdx < 0 || techIdx > propsList.Count)
        {
            return;
        }

        if(techIdx >= 0 && techIdx < 3 && !hasPlayed[techIdx])
        {
            AkUnitySoundEngine.StopAll(gameObject);
            propsList[techIdx].techEvent.Post(gameObject);
            hasPlayed[techIdx] = true;
        }
        
        // The prop shown until now goes back into the inventory; at first this is techReward.
        UIManager.instance.AddPropToInventory(currentTechProp);

        if(techIdx < 3)
        {
            currentTechProp = propsList[techIdx];
        }
        else if(techIdx == 3)
        {
            // Index 3 also adds techReward, which RemovePropFromInventory below takes out again.
            UIManager.instance.AddPropToInventory(techReward);
            currentTechProp = techReward;
        }

        UIManager.instance.RemovePropFromInventory(currentTechProp);
        UIManager.instance.UpdateBookPage(techProp, techIdx);

        switch(techIdx)
        {
            case 0:
                techAnimator.SetTrigger("Acceptable");
                break;
            case 1:
                techAnimator.SetTrigger("Chaotique");
                break;
            case 2:
                techAnimator.SetTrigger("Eclatee");
                break;
            case 3:
                techAnimator.SetTrigger("Standard");
                break;
        }
    }

}
