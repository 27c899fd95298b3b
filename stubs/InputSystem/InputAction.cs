// Stand-in for Unity's Input System package (not the package itself): input actions, their bindings
// to control paths (and 2DVector / 1DAxis composites) and their started/performed/canceled phases.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button }

    public class InputAction
    {
        const int Started = 1, Performed = 2, Canceled = 3;

        /// <summary>
        /// Only action and performed are offered here; the package's CallbackContext also exposes
        /// started, canceled, phase and ReadValue, which code built against this stub cannot call.
        /// </summary>
        public struct CallbackContext
        {
            readonly int phase;
            internal CallbackContext(InputAction action, int phase) { this.action = action; this.phase = phase; }
            public InputAction action { get; }
            public bool performed => phase == Performed;
        }

        internal sealed class Binding
        {
            internal string path, composite;
            internal readonly List<(string part, string path)> parts = new List<(string, string)>();
        }

        internal readonly List<Binding> bindings = new List<Binding>();
        readonly InputActionType type;
        Vector2 value;
        bool pressed;
        int pressedAt = -1, releasedAt = -1, performedAt = -1;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) bindings.Add(new Binding { path = binding });
        }

        public string name { get; }
        public Guid id { get; private set; } = Guid.NewGuid();
        public InputActionMap actionMap { get; internal set; }
        public bool enabled => InputStandIn.Enabled.Contains(this);
        public event Action<CallbackContext> started, performed, canceled;

        internal InputAction CopyTo(InputActionMap map)
        {
            var copy = new InputAction(name, type) { actionMap = map, id = id };
            foreach (var b in bindings)
            {
                var binding = new Binding { path = b.path, composite = b.composite };
                binding.parts.AddRange(b.parts);
                copy.bindings.Add(binding);
            }
            return copy;
        }

        public void Enable()
        {
            if (enabled) return;
            InputStandIn.Enabled.Add(this);
            // A button already held is latched without firing; a value fires on the next update (initial state check).
            value = type == InputActionType.Button ? Compute() : Vector2.zero;
            pressed = value.magnitude >= InputStandIn.PressPoint;
        }

        public void Disable()
        {
            if (!InputStandIn.Enabled.Remove(this)) return;
            bool inProgress = value.sqrMagnitude > 0f;
            value = Vector2.zero;
            pressed = false;
            if (inProgress) Fire(canceled, Canceled);
        }

        public TValue ReadValue<TValue>() where TValue : struct =>
            typeof(TValue) == typeof(Vector2) ? (TValue)(object)value : (TValue)(object)value.x;
        public bool IsPressed() => pressed;
        public bool WasPressedThisFrame() => pressedAt == InputStandIn.UpdateCount;
        public bool WasReleasedThisFrame() => releasedAt == InputStandIn.UpdateCount;
        public bool WasPerformedThisFrame() => performedAt == InputStandIn.UpdateCount;

        internal void Update()
        {
            Vector2 old = value;
            bool wasPressed = pressed;
            value = Compute();
            pressed = value.magnitude >= InputStandIn.PressPoint;
            if (pressed != wasPressed)
            {
                if (pressed) pressedAt = InputStandIn.UpdateCount;
                else releasedAt = InputStandIn.UpdateCount;
            }
            if (value.x == old.x && value.y == old.y) return;
            if (old.sqrMagnitude == 0f) Fire(started, Started);
            if (value.sqrMagnitude == 0f) Fire(canceled, Canceled);
            else if (type == InputActionType.Value || (pressed && !wasPressed))
            {
                performedAt = InputStandIn.UpdateCount;
                Fire(performed, Performed);
            }
        }

        // The action's value is the value of the binding with the largest magnitude.
        Vector2 Compute()
        {
            Vector2 best = Vector2.zero;
            foreach (var b in bindings)
            {
                Vector2 v = b.composite == null ? InputStandIn.Read(b.path) : Composite(b);
                if (v.sqrMagnitude > best.sqrMagnitude) best = v;
            }
            return best;
        }

        static Vector2 Composite(Binding b)
        {
            float Part(string name) => b.parts.Where(p => string.Equals(p.part, name, StringComparison.OrdinalIgnoreCase))
                .Select(p => InputStandIn.Read(p.path).magnitude).DefaultIfEmpty(0f).Max();
            if (string.Equals(b.composite, "1DAxis", StringComparison.OrdinalIgnoreCase))
                return new Vector2(Part("Positive") - Part("Negative"), 0f);
            // 2DVector in its default digital-normalized mode: each part is pressed or not.
            float On(string name) => Part(name) >= InputStandIn.PressPoint ? 1f : 0f;
            return new Vector2(On("Right") - On("Left"), On("Up") - On("Down")).normalized;
        }

        void Fire(Action<CallbackContext> callbacks, int phase)
        {
            if (callbacks == null) return;
            foreach (Action<CallbackContext> callback in callbacks.GetInvocationList())
            {
                try { callback(new CallbackContext(this, phase)); }
                catch (Exception e) { UnityHost.ReportException(e); }
            }
        }
    }
}
