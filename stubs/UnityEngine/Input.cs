// Stand-in for Unity's Input System (UnityEngine.InputSystem): project-wide action assets, action
// maps, actions with bindings, and control paths made readable. No devices: whoever plays presses
// an action with SetPressed, which raises its started/performed/canceled callbacks, or gives it a
// value (a mouse's movement) with SetValue.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Actions are built in code through the setup extensions and raise their callbacks as soon as
    /// SetPressed is called, with no Enable step, whereas Unity delivers callbacks and press state
    /// only for enabled actions.
    /// </summary>
    public static class InputSystem
    {
        public static InputActionAsset actions { get; set; }
    }

    public struct InputBinding
    {
        public string path { get; set; }
        public string overridePath { get; set; }
        public bool isComposite { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public enum InputActionType { Value, Button, PassThrough }

    public class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();
        private bool _pressed;
        private object _value;

        public string name { get; }
        public InputActionType type { get; }
        public IReadOnlyList<InputBinding> bindings => _bindings.ToArray();

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public InputAction(string name = null, InputActionType type = InputActionType.Button, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) _bindings.Add(new InputBinding { path = binding });
        }

        internal void Bind(InputBinding binding) => _bindings.Add(binding);

        public bool IsPressed() => _pressed;

        // The value last set, or the type's default (zero) when none of that type was.
        public TValue ReadValue<TValue>() where TValue : struct => _value is TValue v ? v : default;

        // The host's input: the value holds until it is set again.
        public void SetValue<TValue>(TValue value) where TValue : struct => _value = value;

        // The host's input: pressing raises started and performed, letting go raises canceled.
        public void SetPressed(bool pressed)
        {
            if (_pressed == pressed) return;
            _pressed = pressed;
            if (pressed)
            {
                started?.Invoke(new CallbackContext(this, InputActionPhase.Started));
                performed?.Invoke(new CallbackContext(this, InputActionPhase.Performed));
            }
            else canceled?.Invoke(new CallbackContext(this, InputActionPhase.Canceled));
        }

        public struct CallbackContext
        {
            internal CallbackContext(InputAction action, InputActionPhase phase) { this.action = action; this.phase = phase; }
            public InputAction action { get; }
            public InputActionPhase phase { get; }
        }
    }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> list = new List<InputAction>();
        public string name { get; }
        public InputActionMap(string name = null) { this.name = name; }

        /// <summary>
        /// Only action names are matched here, while Unity also accepts an action's ID.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction a = list.FirstOrDefault(x => string.Equals(x.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'", nameof(actionNameOrId));
            return a;
        }
    }

    public class InputActionAsset : Object
    {
        internal readonly List<InputActionMap> maps = new List<InputActionMap>();

        // "Map/Action" looks in that map; a bare name looks in every map.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = null;
            // A null name gives null here, or the ArgumentException when throwIfNotFound is set,
            // whereas Unity throws ArgumentNullException.
            int slash = actionNameOrId?.IndexOf('/') ?? -1;
            if (slash >= 0)
                found = maps.FirstOrDefault(m => string.Equals(m.name, actionNameOrId.Substring(0, slash), StringComparison.OrdinalIgnoreCase))
                    ?.FindAction(actionNameOrId.Substring(slash + 1));
            else if (actionNameOrId != null)
                found = maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return found;
        }
    }

    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            var map = new InputActionMap(name);
            asset.maps.Add(map);
            return map;
        }

        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = InputActionType.Button, string binding = null)
        {
            var action = new InputAction(name, type, binding);
            map.list.Add(action);
            return action;
        }

        public static InputAction AddBinding(this InputAction action, string path)
        {
            action.Bind(new InputBinding { path = path });
            return action;
        }

        /// <summary>
        /// This returns the action, so a composite here never gets parts, whereas Unity returns a
        /// CompositeSyntax whose With adds them.
        /// </summary>
        public static InputAction AddCompositeBinding(this InputAction action, string composite)
        {
            action.Bind(new InputBinding { path = composite, isComposite = true });
            return action;
        }
    }

    public class InputControl { }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 2, UseShortNames = 4 }

        // "<Keyboard>/leftShift" reads "Left Shift [Keyboard]", or "Left Shift" without the device.
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            string device = null, rest = path;
            if (path.StartsWith("<"))
            {
                int close = path.IndexOf('>');
                if (close > 0)
                {
                    device = path.Substring(1, close - 1);
                    rest = path.Substring(close + 1).TrimStart('/');
                }
            }
            // Names here come from splitting the path's camel case, and UseShortNames and the
            // control argument are ignored, whereas Unity takes display names from the control
            // layouts.
            string control0 = string.Join("/", rest.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Words));
            if (device == null || (options & HumanReadableStringOptions.OmitDevice) != 0) return control0;
            return control0 + " [" + device + "]";
        }

        private static string Words(string part)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < part.Length; i++)
            {
                char c = part[i];
                if (i == 0) sb.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c) || (char.IsDigit(c) && !char.IsDigit(part[i - 1]))) sb.Append(' ').Append(c);
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
