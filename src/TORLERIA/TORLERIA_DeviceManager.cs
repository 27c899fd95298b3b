/*
 * Tracks whether the player last used keyboard/mouse or a gamepad, by polling the Input System's
 * current devices each frame on one persistent singleton. Gamepad input is checked first and wins
 * within a frame. When control moves back from keyboard/mouse, the remembered gamepad kind is
 * restored rather than a generic one. DeviceChanged fires only when the stored device actually
 * changes, and it carries the coarse device type rather than the specific device.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TORLERIA
{
    public class TORLERIA_DeviceManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; a second instance destroys its whole GameObject and leaves this reference
        /// pointing at the first.
        /// </summary>
        public static TORLERIA_DeviceManager instance;

        [SerializeField]
        private TORLERIA_InputDevice currentInputDevice;

        /// <summary>
        /// Stays GenericGamepad until a non-KeyboardMouse value is serialized or set, and is never
        /// overwritten with KeyboardMouse.
        /// </summary>
        private TORLERIA_InputDevice lastGamepadInputDevice = TORLERIA_InputDevice.GenericGamepad;

        public TORLERIA_InputDevice CurrentInputDevice => currentInputDevice;
        /// <summary>
        /// Every device value other than KeyboardMouse counts as Gamepad.
        /// </summary>
        public TORLERIA_DeviceType CurrentDeviceType =>
            currentInputDevice == TORLERIA_InputDevice.KeyboardMouse
                ? TORLERIA_DeviceType.KeyboardMouse
                : TORLERIA_DeviceType.Gamepad;

        public event Action<TORLERIA_DeviceType> DeviceChanged;

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;

            // Seeds the remembered gamepad kind from the inspector value, so a scene starting on a
            // specific gamepad restores that kind later.
            if (currentInputDevice != TORLERIA_InputDevice.KeyboardMouse)
            {
                lastGamepadInputDevice = currentInputDevice;
            }

            DontDestroyOnLoad(gameObject);
        }

        private void Update()
        {
            // The early return below means a frame with both gamepad and keyboard/mouse input
            // resolves to the gamepad.
            if (HasGamepadInputThisFrame())
            {
                // From keyboard/mouse this restores the remembered gamepad kind; on a gamepad it
                // keeps the current value, so this method never picks a new gamepad kind itself.
                SetCurrentInputDevice(
                    currentInputDevice == TORLERIA_InputDevice.KeyboardMouse
                        ? lastGamepadInputDevice
                        : currentInputDevice
                );
                return;
            }

            if (HasKeyboardMouseInputThisFrame())
            {
                SetCurrentInputDevice(TORLERIA_InputDevice.KeyboardMouse);
            }
        }

        private void SetCurrentInputDevice(TORLERIA_InputDevice nextInputDevice)
        {
            // Repeated sets of the same device return here, so DeviceChanged fires only on a real
            // change.
            if (currentInputDevice == nextInputDevice) return;

            currentInputDevice = nextInputDevice;

            if (currentInputDevice != TORLERIA_InputDevice.KeyboardMouse)
            {
                lastGamepadInputDevice = currentInputDevice;
            }

            DeviceChanged?.Invoke(CurrentDeviceType);
        }

        private static bool HasKeyboardMouseInputThisFrame()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.anyKey.wasPressedThisFrame)
            {
                return true;
            }

            Mouse mouse = Mouse.current;
            if (mouse == null)
            {
                return false;
            }

            // Mouse motion counts only when squared delta exceeds 0.01, a movement longer than
            // 0.1. For example, a delta of (0.05, 0.05) gives 0.005 and is ignored. Scroll counts
            // when its vertical component exceeds 0.01 in either direction.
            return mouse.leftButton.wasPressedThisFrame
                || mouse.rightButton.wasPressedThisFrame
                || mouse.middleButton.wasPressedThisFrame
                || mouse.delta.ReadValue().sqrMagnitude > 0.01f
                || Mathf.Abs(mouse.scroll.ReadValue().y) > 0.01f;
        }

        private static bool HasGamepadInputThisFrame()
        {
            Gamepad gamepad = Gamepad.current;
            if (gamepad == null)
            {
                return false;
            }

            // Only the buttons listed here, plus both sticks and the d-pad deflected past length
            // 0.1, register as gamepad input; triggers and stick clicks are not polled.
            return gamepad.buttonSouth.wasPressedThisFrame
                || gamepad.buttonNorth.wasPressedThisFrame
                || gamepad.buttonEast.wasPressedThisFrame
                || gamepad.buttonWest.wasPressedThisFrame
                || gamepad.leftShoulder.wasPressedThisFrame
                || gamepad.rightShoulder.wasPressedThisFrame
                || gamepad.startButton.wasPressedThisFrame
                || gamepad.selectButton.wasPressedThisFrame
                || gamepad.leftStick.ReadValue().sqrMagnitude > 0.01f
                || gamepad.rightStick.ReadValue().sqrMagnitude > 0.01f
                || gamepad.dpad.ReadValue().sqrMagnitude > 0.01f;
        }
    }
}
