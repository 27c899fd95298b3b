using UnityEngine;
namespace CasualCharacterCollection3 {
/// <summary>
/// FacialAnimatorMarker is just a tag to indicate that an GameObject is tagged for facial animation.
/// </summary>
public class FacialAnimatorMarker: MonoBehaviour
{
}
}
