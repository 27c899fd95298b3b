/*
 * Asset holding one character's display name, portrait and description, all exposed read-only,
 * with the description edited in a multi-line text area.
 */
using UnityEngine;

namespace TORLERIA
{
    [CreateAssetMenu(fileName = "TORLERIA_Character", menuName = "TORLERIA/Characters/Character")]
    public class TORLERIA_CharacterDefinition : ScriptableObject
    {
        [SerializeField] private string displayName;
        [SerializeField] private Sprite portrait;
        [TextArea]
        [SerializeField] private string description;

        public string DisplayName => displayName;
        public Sprite Portrait => portrait;
        public string Description => description;
    }
}
