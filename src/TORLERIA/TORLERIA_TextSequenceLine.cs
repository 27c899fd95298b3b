using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TORLERIA
{
    /// <summary>
    /// Une ligne de la séquence TORLERIA_Text.
    /// Les overrides permettent de changer une seule ligne sans modifier le profil partagé.
    /// </summary>
    [Serializable]
    public class TORLERIA_TextSequenceLine
    {
        public TORLERIA_TextCharacterMode characterMode;
        public TORLERIA_CharacterDefinition character;
        [TextArea(2, 6)]
        public string text;

        public bool overrideDisplayMode = false;
        public TORLERIA_TextDisplayMode displayMode = TORLERIA_TextDisplayMode.Progressive;
        public bool overrideTextSpeed = false;
        [Min(0f)]
        public float textSpeed = 40f;
        public bool overrideAdvanceMode = false;
        public TORLERIA_TextAdvanceMode advanceMode;
        public bool overrideDelay = false;
        [Min(0f)]
        public float delay = 1f;
        public bool overrideInputAction = false;
        public InputActionReference inputAction;
    }
}
