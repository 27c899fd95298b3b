/*
 * Asset holding an ordered list of character definitions; AddCharacter appends a definition only
 * when it is non-null and not already listed, so adding through it never creates duplicates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TORLERIA
{
    [CreateAssetMenu(fileName = "TORLERIA_CharacterDatabase", menuName = "TORLERIA/Characters/Character Database")]
    public class TORLERIA_CharacterDatabase : ScriptableObject
    {
        [SerializeField] private List<TORLERIA_CharacterDefinition> characters = new List<TORLERIA_CharacterDefinition>();

        public IReadOnlyList<TORLERIA_CharacterDefinition> Characters => characters;

        public void AddCharacter(TORLERIA_CharacterDefinition character)
        {
            if (character == null || characters.Contains(character))
            {
                return;
            }

            characters.Add(character);
        }
    }
}
