// Stand-in for Unity's Input System package (not the package itself): device control states fed by
// the host, the per-frame input update, and the legacy UnityEngine.Input.mousePosition.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Stand-in-only host call. Control paths as in bindings, case-insensitive:
    /// InputStandIn.Set("&lt;Keyboard&gt;/w", 1f); Set("&lt;Mouse&gt;/delta", new Vector2(5, 0)); Release("&lt;Keyboard&gt;/w").
    /// A value holds until released; &lt;Mouse&gt;/delta and &lt;Mouse&gt;/scroll last one frame. States are
    /// read at the start of the next frame (UnityHost.Frame), as the engine reads queued device events.
    /// </summary>
    public static class InputStandIn
    {
        static readonly Dictionary<string, Vector2> pending = new Dictionary<string, Vector2>();
        static Dictionary<string, Vector2> current = new Dictionary<string, Vector2>(), previous = new Dictionary<string, Vector2>();
        internal static readonly List<InputAction> Enabled = new List<InputAction>();
        internal static int UpdateCount;
        internal const float PressPoint = 0.5f;

        public static void Set(string controlPath, float value) => Set(controlPath, new Vector2(value, 0f));
        public static void Set(string controlPath, Vector2 value) => pending[controlPath.ToLowerInvariant()] = value;
        public static void Release(string controlPath) => pending.Remove(controlPath.ToLowerInvariant());

        internal static Vector2 Read(string path, bool before = false)
        {
            var states = before ? previous : current;
            path = path.ToLowerInvariant();
            if (path == "<keyboard>/anykey")
                return states.Any(s => s.Key.StartsWith("<keyboard>/") && s.Value.magnitude >= PressPoint) ? new Vector2(1f, 0f) : Vector2.zero;
            return states.TryGetValue(path, out Vector2 v) ? v : Vector2.zero;
        }

        internal static void Reset()
        {
            pending.Clear(); current.Clear(); previous.Clear(); Enabled.Clear(); PlayerInput.EnabledPlayers.Clear();
            Keyboard.current = new Keyboard(); Mouse.current = new Mouse(); Gamepad.current = new Gamepad();
        }

        internal static void Update()
        {
            UpdateCount++;
            previous = current;
            current = new Dictionary<string, Vector2>(pending);
            pending.Remove("<mouse>/delta");
            pending.Remove("<mouse>/scroll");
            foreach (var action in Enabled.ToArray())
                if (action.enabled) action.Update();
        }
    }
}

namespace UnityEngine
{
    public static partial class UnityHost
    {
        static partial void ResetInput() => InputSystem.InputStandIn.Reset();
        static partial void UpdateInput() => InputSystem.InputStandIn.Update();
    }

    public static class Input
    {
        public static Vector3 mousePosition => InputSystem.InputStandIn.Read("<mouse>/position");
    }
}
