/*
 * Ties an input action to per-device button sprites and a display label. GetIcon finds the entry
 * for the requested device, falls back to the generic gamepad entry for any device except the
 * keyboard, and returns the pressed sprite when one is asked for and set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TORLERIA
{    [Serializable]
    public class TORLERIA_InteractionInputIcon
    {
        public TORLERIA_InputDevice inputDevice;
        public Sprite buttonIcon;
        public Sprite pressedButtonIcon;
    }

    [CreateAssetMenu(menuName = "TORLERIA/Player Actions/Interaction Input", fileName = "TORLERIA_InteractionInput_")]
    public class TORLERIA_InteractionInput : ScriptableObject
    {
        [SerializeField] private InputActionReference action = null;
        [SerializeField] private List<TORLERIA_InteractionInputIcon> inputIcons = new List<TORLERIA_InteractionInputIcon>();
        [SerializeField] private string displayText = null;

        public InputActionReference Action => action;
        public string DisplayText => displayText;

        /// <summary>
        /// A gamepad with no entry of its own gets the GenericGamepad sprites, while a keyboard
        /// with no entry gets null. A missing pressed sprite falls back to the normal one.
        /// </summary>
        public Sprite GetIcon(TORLERIA_InputDevice inputDevice, bool pressed)
        {
            TORLERIA_InteractionInputIcon inputIcon = FindIcon(inputDevice);
            if (inputIcon == null && inputDevice != TORLERIA_InputDevice.KeyboardMouse)
            {
                inputIcon = FindIcon(TORLERIA_InputDevice.GenericGamepad);
            }

            if (inputIcon == null)
            {
                return null;
            }

            return pressed && inputIcon.pressedButtonIcon != null ? inputIcon.pressedButtonIcon : inputIcon.buttonIcon;
        }

        /// <summary>
        /// This is a linear scan that returns the first matching entry, so later entries for the
        /// same device are never used.
        /// </summary>
        private TORLERIA_InteractionInputIcon FindIcon(TORLERIA_InputDevice inputDevice)
        {
            for (int i = 0; i < inputIcons.Count; i++)
            {
                TORLERIA_InteractionInputIcon candidate = inputIcons[i];
                if (candidate != null && candidate.inputDevice == inputDevice)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// This returns the normal sprite of the first list entry, whatever device it is for, or
        /// null when the list is empty or that entry is missing.
        /// </summary>
        public Sprite GetBasicSprite()
        {
            return inputIcons.Count > 0 && inputIcons[0] != null ? inputIcons[0].buttonIcon : null;
        }
    }
}
