/*
 * When something tagged Player enters this trigger, tells the GameDoor on this object or a parent
 * to use the level index ldId.
 */
using UnityEngine;

public class DoorTrigger : MonoBehaviour
{
    public int ldId;

    private GameDoor myDoor;

    void Start()
    {
        myDoor = GetComponentInParent<GameDoor>();
    }

    void Update()
    {
       
    }

    private void OnTriggerEnter(Collider other)
    {
        if(other.CompareTag("Player"))
        {
            myDoor.SetCurrentLD(ldId);
        }
    }
}
