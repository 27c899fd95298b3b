// Stand-in for Unity's Input System package (not the package itself): action maps, the action asset
// (a ScriptableObject), action references, the setup calls that build actions in code, ReadOnlyArray.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public sealed class InputActionMap
    {
        internal readonly List<InputAction> list = new List<InputAction>();
        public InputActionMap(string name = null) { this.name = name; }

        public string name { get; }
        public Guid id { get; internal set; } = Guid.NewGuid();
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(list);
        public bool enabled => list.Any(a => a.enabled);
        public void Enable() { foreach (var a in list) a.Enable(); }
        public void Disable() { foreach (var a in list) a.Disable(); }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            Find(list, actionNameOrId, a => a.name, a => a.id, throwIfNotFound);

        // By name (case-insensitive) or by id ("{guid}" or plain).
        internal static T Find<T>(List<T> items, string nameOrId, Func<T, string> name, Func<T, Guid> id, bool throwIfNotFound) where T : class
        {
            bool isId = Guid.TryParse(nameOrId, out Guid guid);
            T found = items.FirstOrDefault(i => string.Equals(name(i), nameOrId, StringComparison.OrdinalIgnoreCase) || (isId && id(i) == guid));
            if (found == null && throwIfNotFound) throw new ArgumentException($"Cannot find '{nameOrId}'", nameof(nameOrId));
            return found;
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> maps = new List<InputActionMap>();
        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(maps);
        public void Enable() { foreach (var m in maps) m.Enable(); }
        public void Disable() { foreach (var m in maps) m.Disable(); }

        /// <summary>The copy Object.Instantiate makes of an asset: its own maps, actions and bindings, names and ids kept.</summary>
        internal InputActionAsset Copy()
        {
            var copy = CreateInstance<InputActionAsset>();
            copy.name = name + "(Clone)";
            foreach (var m in maps)
            {
                var map = copy.AddActionMap(m.name);
                map.id = m.id;
                foreach (var a in m.list) map.list.Add(a.CopyTo(map));
            }
            return copy;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) =>
            InputActionMap.Find(maps, nameOrId, m => m.name, m => m.id, throwIfNotFound);

        /// <summary>"Map/Action", an action name (first match over the maps) or an action id.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            InputAction found = slash >= 0
                ? FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1))
                : maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            if (found == null && throwIfNotFound) throw new ArgumentException($"Cannot find action '{actionNameOrId}'", nameof(actionNameOrId));
            return found;
        }

        public InputAction FindAction(Guid guid) => maps.SelectMany(m => m.list).FirstOrDefault(a => a.id == guid);
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }

        public static InputActionReference Create(InputAction action)
        {
            var reference = CreateInstance<InputActionReference>();
            reference.action = action;
            return reference;
        }
    }

    public static class InputActionSetupExtensions
    {
        /// <summary>
        /// Unlike the Input System, which rejects a null or empty name and a name the asset already
        /// uses for a map, this stub accepts both, so a duplicate map is added and FindActionMap
        /// returns the first of that name.
        /// </summary>
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            var map = new InputActionMap(name);
            asset.maps.Add(map);
            return map;
        }

        /// <summary>
        /// The Input System refuses an empty action name or one already used in the map; this stub
        /// adds the action regardless, and FindAction then gives the first of that name.
        /// </summary>
        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var action = new InputAction(name, type, binding) { actionMap = map };
            map.list.Add(action);
            return action;
        }

        public static void AddBinding(this InputAction action, string path) => action.bindings.Add(new InputAction.Binding { path = path });

        /// <summary>"2DVector" (parts Up, Down, Left, Right) or "1DAxis" (parts Negative, Positive).</summary>
        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite)
        {
            var binding = new InputAction.Binding { composite = composite };
            action.bindings.Add(binding);
            return new CompositeSyntax(binding);
        }

        public readonly struct CompositeSyntax
        {
            readonly InputAction.Binding binding;
            internal CompositeSyntax(InputAction.Binding binding) { this.binding = binding; }
            public CompositeSyntax With(string name, string binding)
            {
                this.binding.parts.Add((name, binding));
                return this;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly IReadOnlyList<TValue> items;
        internal ReadOnlyArray(IReadOnlyList<TValue> items) { this.items = items; }
        public int Count => items?.Count ?? 0;
        public TValue this[int index] => items[index];
        public IEnumerator<TValue> GetEnumerator() => (items ?? Array.Empty<TValue>()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
