/*
 * Holds a door's linked level objects and remembers which of the first two should stay shown.
 * OpenDoor shows every listed object, turns off the door's own collider and fires the Open
 * animation. DisplayCorrectLD then hides the entry that SetCurrentLD did not choose, and
 * ActivateCollider turns the collider back on.
 */
using System.Collections.Generic;

using UnityEngine;

using TORLERIA;

public class GameDoor : MonoBehaviour
{
    private Animator myAnimator;

    private int ldIdx;

    public List<GameObject> ldsList;

    private Collider myCollider;

    public TORLERIA_InteractionInput interactionToOpen;

    void Start()
    {
        myAnimator = GetComponent<Animator>();
        myCollider = GetComponent<Collider>();
    }

    void Update()
    {
        
    }

    public void SetCurrentLD(int cld)
    {
        ldIdx = cld;
    }

    public void OpenDoor()
    {
        foreach (GameObject go in ldsList)
        {
            go.SetActive(true);
        }

        myCollider.enabled = false;

        myAnimator.SetTrigger("Open");
    }

    public void DisplayCorrectLD()
    {
        if(ldsList.Count == 0)
        {
            return;
        }

        // Index 0 hides entry 1, and index 1 hides entry 0. Any other index leaves every entry
        // shown.
        switch (ldIdx)
        {
            case 0:
                ldsList[1].SetActive(false);
                break;
            case 1:
                ldsList[0].SetActive(false);
                break;
        }
    }

    public void ActivateCollider()
    {
        myCollider.enabled = true;
    }
}
