// Stand-in for Unity Input System's actions: InputSystem (actions, onActionChange, onDeviceChange), InputActionAsset,
// InputActionMap, InputAction, InputBinding and the rebinding extension's ApplyBindingOverride, which raises
// onActionChange with BoundControlsChanged. The constructors taking maps, actions and binding paths, and
// InputAction.Held, are not Unity API: they let a host or test set up and hold an action.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionChange { BoundControlsChanged = 8 }

    public enum InputDeviceChange { Added }

    public static class InputSystem
    {
        public static InputActionAsset actions { get; set; }
        /// <summary>Raised by a binding override, with the action as source.</summary>
        public static event Action<object, InputActionChange> onActionChange;
        /// <summary>Devices never change here, so this event is never raised.</summary>
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange { add { } remove { } }

        internal static void ActionChanged(object source, InputActionChange change) => onActionChange?.Invoke(source, change);
    }

    public class InputActionAsset : Object
    {
        readonly List<InputActionMap> _maps = new List<InputActionMap>();

        public InputActionAsset(params InputActionMap[] maps)
        {
            foreach (InputActionMap map in maps)
            {
                map.asset = this;
                _maps.Add(map);
            }
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            string mapName = slash < 0 ? null : actionNameOrId.Substring(0, slash);
            string actionName = slash < 0 ? actionNameOrId : actionNameOrId.Substring(slash + 1);
            InputAction found = _maps.Where(m => mapName == null || string.Equals(m.name, mapName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(m => m.Actions).FirstOrDefault(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action named '{actionNameOrId}'");
            return found;
        }
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> Actions;

        public InputActionMap(string name, params InputAction[] actions)
        {
            this.name = name;
            Actions = actions.ToList();
            foreach (InputAction action in actions) action.actionMap = this;
        }

        public string name { get; }
        public InputActionAsset asset { get; internal set; }
    }

    public sealed class InputAction
    {
        readonly InputBinding[] _bindings;

        public InputAction(string name, params string[] bindings)
        {
            this.name = name;
            _bindings = bindings.Select(path => new InputBinding { path = path }).ToArray();
        }

        public string name { get; }
        public InputActionMap actionMap { get; internal set; }
        public IReadOnlyList<InputBinding> bindings => _bindings;

        /// <summary>Host/test helper: whether the action's control is held.</summary>
        public bool Held { get; set; }

        public bool IsPressed() => Held;

        /// <summary>Binds the binding to another control path (as the rebinding extension does), then reports the change.</summary>
        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            _bindings[bindingIndex].overridePath = path;
            InputSystem.ActionChanged(this, InputActionChange.BoundControlsChanged);
        }

        /// <summary>The control's short name where it has one (the mouse buttons read "LMB", "RMB"), else its name after the
        /// device part of the path, e.g. "&lt;Keyboard&gt;/e" shows "E".</summary>
        public string GetBindingDisplayString(int bindingIndex)
        {
            string path = _bindings[bindingIndex].effectivePath ?? "";
            string control = path.Substring(path.LastIndexOf('/') + 1);
            if (control == "leftButton") return "LMB";
            if (control == "rightButton") return "RMB";
            return control.Length <= 1 ? control.ToUpperInvariant() : char.ToUpperInvariant(control[0]) + control.Substring(1);
        }
    }

    public struct InputBinding
    {
        internal string overridePath;
        public string path { get; set; }
        public string effectivePath => overridePath ?? path;
        public bool isComposite => false;
        public bool isPartOfComposite => false;
    }
}
