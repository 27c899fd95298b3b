/*
 * The project's input actions, built in code: the Exploration map (orb, pause and log actions, and the
 * movement actions the controllers look up by TORLERIA_MovementAction name) and the PeutInteragir map.
 * asset is the InputActionAsset a PlayerInput can take; Exploration and PeutInteragir are typed accessors.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace TORLERIA
{
    /// <summary>
    /// Every new instance builds its own InputActionAsset, so actions taken from two instances
    /// belong to different assets.
    /// </summary>
    public class TORLERIA_InputActions
    {
        /// <summary>
        /// Short aliases that keep the table's rows narrow.
        /// </summary>
        private const InputActionType Button = InputActionType.Button, Value = InputActionType.Value;
        /// <summary>
        /// The composite paths are given in up, down, left, right order. Move and Steer both use
        /// the arrow keys.
        /// </summary>
        private const string Wasd = "2DVector(<Keyboard>/w,<Keyboard>/s,<Keyboard>/a,<Keyboard>/d)";
        private const string Arrows = "2DVector(<Keyboard>/upArrow,<Keyboard>/downArrow,<Keyboard>/leftArrow,<Keyboard>/rightArrow)";

        // Map, action, type, bindings separated by spaces: a control path, or a composite
        // "2DVector(up,down,left,right)" / "1DAxis(negative,positive)" of control paths.
        private static readonly (string map, string action, InputActionType type, string bindings)[] Table =
        {
            ("Exploration", "Aspirer", Button, "<Mouse>/rightButton <Gamepad>/leftTrigger"),
            ("Exploration", "TirerAvecOrbe", Button, "<Mouse>/leftButton <Gamepad>/rightTrigger"),
            ("Exploration", "Pause", Button, "<Keyboard>/escape <Gamepad>/start"),
            ("Exploration", "Log", Button, "<Keyboard>/tab <Gamepad>/select"),
            ("Exploration", "Move", Value, Wasd + " " + Arrows + " <Gamepad>/leftStick"),
            ("Exploration", "Look", Value, "<Mouse>/delta <Gamepad>/rightStick"),
            ("Exploration", "Jump", Button, "<Keyboard>/space <Gamepad>/buttonSouth"),
            ("Exploration", "Crouch", Button, "<Keyboard>/leftCtrl <Gamepad>/buttonEast"),
            ("Exploration", "Sprint", Button, "<Keyboard>/leftShift <Gamepad>/leftStickPress"),
            ("Exploration", "Dash", Button, "<Keyboard>/leftAlt <Gamepad>/rightStickPress"),
            ("Exploration", "Ascend", Button, "<Keyboard>/space <Gamepad>/rightShoulder"),
            ("Exploration", "Descend", Button, "<Keyboard>/leftCtrl <Gamepad>/leftShoulder"),
            ("Exploration", "Rolling", Value, "1DAxis(<Keyboard>/q,<Keyboard>/e) 1DAxis(<Gamepad>/leftShoulder,<Gamepad>/rightShoulder)"),
            ("Exploration", "Booster", Button, "<Keyboard>/f <Gamepad>/buttonNorth"),
            ("Exploration", "Steer", Value, Arrows + " <Gamepad>/leftStick"),
            ("Exploration", "Throttle", Value, "1DAxis(<Keyboard>/s,<Keyboard>/w) 1DAxis(<Gamepad>/leftTrigger,<Gamepad>/rightTrigger)"),
            ("Exploration", "Rudder", Value, "1DAxis(<Keyboard>/a,<Keyboard>/d) 1DAxis(<Gamepad>/leftShoulder,<Gamepad>/rightShoulder)"),
            ("Exploration", "Attach", Button, "<Keyboard>/r <Gamepad>/buttonWest"),
            ("Exploration", "Detach", Button, "<Keyboard>/x <Gamepad>/buttonEast"),
            ("PeutInteragir", "Agir", Button, "<Keyboard>/e <Gamepad>/buttonWest"),
        };

        /// <summary>
        /// Created by the property initializer before the constructor body runs, so the constructor
        /// fills an asset that already exists.
        /// </summary>
        public InputActionAsset asset { get; } = ScriptableObject.CreateInstance<InputActionAsset>();
        /// <summary>
        /// Each access wraps the map in a new struct. The true argument makes a missing map throw
        /// instead of returning null.
        /// </summary>
        public ExplorationActions Exploration => new ExplorationActions(asset.FindActionMap("Exploration", true));
        public PeutInteragirActions PeutInteragir => new PeutInteragirActions(asset.FindActionMap("PeutInteragir", true));

        public TORLERIA_InputActions()
        {
            foreach (var (mapName, actionName, type, bindings) in Table)
            {
                // The first row of a map creates that map, and later rows reuse it through the ??
                // fallback.
                InputAction action = (asset.FindActionMap(mapName) ?? asset.AddActionMap(mapName)).AddAction(actionName, type);
                // Composite strings contain no spaces, so each space-separated token is one
                // binding. Move has three tokens: WASD, the arrows and the left stick.
                foreach (string binding in bindings.Split(' '))
                {
                    int open = binding.IndexOf('(');
                    if (open < 0)
                    {
                        action.AddBinding(binding);
                        continue;
                    }
                    // With "1DAxis(<Keyboard>/s,<Keyboard>/w)", open is 6, so the composite is
                    // "1DAxis" and the paths are the text between the brackets, split on ','.
                    string composite = binding.Substring(0, open);
                    string[] paths = binding.Substring(open + 1, binding.Length - open - 2).Split(',');
                    // Any composite other than 1DAxis is given the four 2DVector parts.
                    string[] parts = composite == "1DAxis" ? new[] { "Negative", "Positive" } : new[] { "Up", "Down", "Left", "Right" };
                    var syntax = action.AddCompositeBinding(composite);
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // Parts and paths are paired by index, so a composite must list at least
                        // as many paths as it has parts.
                        syntax = syntax.With(parts[i], paths[i]);
                    }
                }
            }
        }

        public void Enable() => asset.Enable();
        public void Disable() => asset.Disable();

        public readonly struct ExplorationActions
        {
            private readonly InputActionMap map;
            public ExplorationActions(InputActionMap map) { this.map = map; }
            /// <summary>
            /// Each lookup throws if the action is missing from the map.
            /// </summary>
            public InputAction Aspirer => map.FindAction("Aspirer", true);
            public InputAction TirerAvecOrbe => map.FindAction("TirerAvecOrbe", true);
            public InputAction Pause => map.FindAction("Pause", true);
            public InputAction Log => map.FindAction("Log", true);
        }

        public readonly struct PeutInteragirActions
        {
            private readonly InputActionMap map;
            public PeutInteragirActions(InputActionMap map) { this.map = map; }
            public InputAction Agir => map.FindAction("Agir", true);
        }
    }
}
