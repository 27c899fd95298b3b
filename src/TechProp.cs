/*
 * Asset data for one prop: a name, two icons and a Wwise event.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "TechProp_", menuName = "New Tech Prop")]
public class TechProp : ScriptableObject
{
    public string propName;
    public Sprite icon;
    public Sprite missingIcon;
    public AK.Wwise.Event techEvent;
}
