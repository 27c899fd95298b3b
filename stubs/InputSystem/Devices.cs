// Stand-in for Unity's Input System package (not the package itself): the keyboard, mouse and
// gamepad devices and their controls, read from the states the host sets through InputStandIn.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal readonly string path;
        internal InputControl(string path) { this.path = path; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string path) : base(path) { }
        public TValue ReadValue()
        {
            Vector2 v = InputStandIn.Read(path);
            return typeof(TValue) == typeof(Vector2) ? (TValue)(object)v : (TValue)(object)v.x;
        }
    }

    public abstract class InputDevice { }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// The current keyboard, mouse and gamepad start as non-null devices in this stub, unlike
        /// the Input System package, where current is null until a device of that kind has been
        /// added.
        /// </summary>
        public static Keyboard current { get; internal set; } = new Keyboard();
        public AnyKeyControl anyKey { get; } = new AnyKeyControl("<keyboard>/anykey");
    }

    public class Pointer : InputDevice
    {
        internal Pointer(string device) { delta = new Vector2Control(device + "/delta"); }
        public Vector2Control delta { get; }
    }

    public class Mouse : Pointer
    {
        internal Mouse() : base("<mouse>") { }
        public static Mouse current { get; internal set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl("<mouse>/leftbutton");
        public ButtonControl rightButton { get; } = new ButtonControl("<mouse>/rightbutton");
        public ButtonControl middleButton { get; } = new ButtonControl("<mouse>/middlebutton");
        public Vector2Control scroll { get; } = new Vector2Control("<mouse>/scroll");
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; } = new Gamepad();
        public ButtonControl buttonSouth { get; } = new ButtonControl("<gamepad>/buttonsouth");
        public ButtonControl buttonNorth { get; } = new ButtonControl("<gamepad>/buttonnorth");
        public ButtonControl buttonEast { get; } = new ButtonControl("<gamepad>/buttoneast");
        public ButtonControl buttonWest { get; } = new ButtonControl("<gamepad>/buttonwest");
        public ButtonControl leftShoulder { get; } = new ButtonControl("<gamepad>/leftshoulder");
        public ButtonControl rightShoulder { get; } = new ButtonControl("<gamepad>/rightshoulder");
        public ButtonControl startButton { get; } = new ButtonControl("<gamepad>/start");
        public ButtonControl selectButton { get; } = new ButtonControl("<gamepad>/select");
        public StickControl leftStick { get; } = new StickControl("<gamepad>/leftstick");
        public StickControl rightStick { get; } = new StickControl("<gamepad>/rightstick");
        public DpadControl dpad { get; } = new DpadControl("<gamepad>/dpad");
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        internal ButtonControl(string path) : base(path) { }
        public bool wasPressedThisFrame =>
            InputStandIn.Read(path).magnitude >= InputStandIn.PressPoint && InputStandIn.Read(path, true).magnitude < InputStandIn.PressPoint;
    }

    public class AnyKeyControl : ButtonControl { internal AnyKeyControl(string path) : base(path) { } }
    public class Vector2Control : InputControl<Vector2> { internal Vector2Control(string path) : base(path) { } }
    public class StickControl : Vector2Control { internal StickControl(string path) : base(path) { } }
    public class DpadControl : Vector2Control { internal DpadControl(string path) : base(path) { } }
}
