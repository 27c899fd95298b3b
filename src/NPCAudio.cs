/*
 * Posts an NPC's Wwise event the first time the NPC is interacted with.
 */
using UnityEngine;

public class NPCAudio : MonoBehaviour
{
    public AK.Wwise.Event npcAudioEvent;
    private bool hasPlayed = false;

    void Start()
    {
    }

    void Update()
    {
        
    }

    public void PlayNPCAudio()
    {
        if (!hasPlayed)
        {
            npcAudioEvent.Post(gameObject);
            hasPlayed = true;
            return;
        }

        // On later calls, an NPC that also carries a TechElement opens that element's replacement
        // section instead. Otherwise the event is posted again.
        if (hasPlayed)
        {
            TechElement techElement = GetComponent<TechElement>();
            if(techElement != null)
            {
                UIManager.instance.ShowReplacementSection(techElement);
            }
            else if (techElement == null)
            {
                npcAudioEvent.Post(gameObject);
            }
        }
    }
}
