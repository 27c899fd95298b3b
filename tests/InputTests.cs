/*
 * Drives the input reader and the device manager with simulated keyboard, mouse and gamepad
 * values, running a frame between setting a value and reading it. The reader tests build one
 * player with the project's input setup, and what the reader returns depends on which action map
 * PlayerInput has current. The device test checks that the current device follows the last control
 * used, and that icons are looked up for that device.
 */
using System.Collections.Generic;
using TORLERIA;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class InputReadingTests : EngineTest
{
    TORLERIA_PlayerInputReader reader;
    PlayerInput playerInput;

    /// <summary>
    /// Both fields are filled inside the build callback, and the frame after it lets the new
    /// components run once before any test reads them.
    /// </summary>
    public InputReadingTests()
    {
        UnityHost.Build(() =>
        {
            var player = new GameObject("Player");
            TestScene.Input(player);
            playerInput = player.GetComponent<PlayerInput>();
            reader = player.AddComponent<TORLERIA_PlayerInputReader>();
        });
        UnityHost.Frame();
    }

    [Fact]
    public void KeysAndMouseReachTheReaderThroughTheProjectActions()
    {
        InputStandIn.Set("<Keyboard>/w", 1f);
        InputStandIn.Set("<Mouse>/delta", new Vector2(4f, -2f));
        InputStandIn.Set("<Keyboard>/space", 1f);
        UnityHost.Frame();
        // W alone gives (0, 1) on Move, and the mouse delta comes through unchanged as Look.
        Assert.Equal(new Vector2(0f, 1f), reader.ReadMove());
        Assert.Equal(new Vector2(4f, -2f), reader.ReadLook());
        Assert.True(reader.WasJumpPressedThisFrame());
        // One frame later the jump is still held but no longer new, and Look is back to zero
        // because the delta is not applied again.
        UnityHost.Frame();
        Assert.False(reader.WasJumpPressedThisFrame());
        Assert.True(reader.IsJumpPressed());
        Assert.Equal(Vector2.zero, reader.ReadLook());

        // Move reads zero on PeutInteragir and is not found there, while Agir is, so the reader
        // looks actions up in the current map only.
        playerInput.SwitchCurrentActionMap("PeutInteragir");
        Assert.Equal(Vector2.zero, reader.ReadMove());
        Assert.False(reader.HasAction("Move"));
        Assert.True(reader.HasAction("Agir"));
    }

    [Fact]
    public void MissingOrEmptyActionNamesReadNothing()
    {
        // Empty, unknown and null references all give null rather than throwing.
        Assert.Null(reader.FindAction(""));
        Assert.Null(reader.FindAction("NoSuchAction"));
        Assert.Null(reader.FindAction((InputActionReference)null));

        // With the Move name blanked, Move must stay at zero after the read on the other map and
        // the switch back to Exploration, even with W held.
        UnityHost.Set(reader, "moveActionName", "");
        playerInput.SwitchCurrentActionMap("PeutInteragir");
        reader.ReadMove();
        playerInput.SwitchCurrentActionMap("Exploration");
        InputStandIn.Set("<Keyboard>/w", 1f);
        UnityHost.Frame();
        Assert.Equal(Vector2.zero, reader.ReadMove());
    }
}

public class InputDeviceTests : EngineTest
{
    [Fact]
    public void DeviceFollowsTheLastInputAndIconsFollowTheDevice()
    {
        TORLERIA_DeviceManager manager = null;
        UnityHost.Build(() => manager = new GameObject("Devices").AddComponent<TORLERIA_DeviceManager>());
        var keyIcon = new Sprite();
        var padIcon = new Sprite();
        var padPressed = new Sprite();
        var input = ScriptableObject.CreateInstance<TORLERIA_InteractionInput>();
        // The list has entries for keyboard and generic gamepad only, and only the gamepad entry
        // has a pressed icon.
        UnityHost.Set(input, "inputIcons", new List<TORLERIA_InteractionInputIcon>
        {
            new TORLERIA_InteractionInputIcon { inputDevice = TORLERIA_InputDevice.KeyboardMouse, buttonIcon = keyIcon },
            new TORLERIA_InteractionInputIcon { inputDevice = TORLERIA_InputDevice.GenericGamepad, buttonIcon = padIcon, pressedButtonIcon = padPressed },
        });
        var changes = new List<TORLERIA_DeviceType>();
        manager.DeviceChanged += changes.Add;
        UnityHost.Frame();

        InputStandIn.Set("<Gamepad>/buttonSouth", 1f);
        UnityHost.Frames(2);
        Assert.Equal(TORLERIA_InputDevice.GenericGamepad, manager.CurrentInputDevice);
        // Xbox has no entry of its own, so it gets the generic gamepad icon.
        Assert.Same(padPressed, input.GetIcon(manager.CurrentInputDevice, true));
        Assert.Same(padIcon, input.GetIcon(TORLERIA_InputDevice.Xbox, false));

        InputStandIn.Set("<Mouse>/delta", new Vector2(3f, 0f));
        UnityHost.Frame();
        Assert.Equal(TORLERIA_InputDevice.KeyboardMouse, manager.CurrentInputDevice);
        // The keyboard entry has no pressed icon, so asking for the pressed one returns its plain
        // buttonIcon.
        Assert.Same(keyIcon, input.GetIcon(manager.CurrentInputDevice, true));
        // The event carries the coarser device type: exactly two changes, with none raised for the
        // starting device.
        Assert.Equal(new[] { TORLERIA_DeviceType.Gamepad, TORLERIA_DeviceType.KeyboardMouse }, changes);
    }
}
