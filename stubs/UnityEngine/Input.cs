// Stand-in for the Unity Input System: the keyboard (Key enum, KeyControl/ButtonControl with
// isPressed / wasPressedThisFrame), input actions with bindings and
// binding overrides (ReadValue computed from the effective paths and the keys held), action
// maps and assets, and the PlayerInput component. Keys are set by Keyboard.SetKey (stand-in
// only) and take effect at the next Frames.Step.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        AltGr = RightAlt, LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta,
    }

    public class InputControl
    {
        public string name { get; internal set; }
        public string path => "/Keyboard/" + name;
        public override string ToString() => "Key:" + path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
    }

    public class InputDevice : InputControl { }

    namespace Controls
    {
        public class ButtonControl : InputControl<float>
        {
            // Stand-in state: the value this frame, last frame, and what SetKey asked for.
            internal bool m_Down, m_Prev, m_Next;
            internal virtual bool Down => m_Down;
            internal virtual bool Prev => m_Prev;
            public bool isPressed => Down;
            public bool wasPressedThisFrame => Down && !Prev;
        }

        public class KeyControl : ButtonControl
        {
            public Key keyCode { get; internal set; }
        }

        // ctrlKey / shiftKey: pressed when either side is.
        internal sealed class EitherKeyControl : ButtonControl
        {
            internal KeyControl m_A, m_B;
            internal override bool Down => m_A.m_Down || m_B.m_Down;
            internal override bool Prev => m_A.m_Prev || m_B.m_Prev;
        }
    }

    public class Keyboard : InputDevice
    {
        private static readonly Keyboard s_Current = new Keyboard();
        /// <summary>Never null in the stand-in.</summary>
        public static Keyboard current => s_Current;

        private readonly Dictionary<Key, Controls.KeyControl> m_Keys = new Dictionary<Key, Controls.KeyControl>();
        private readonly Controls.ButtonControl m_Ctrl, m_Shift, m_Alt;

        private Keyboard()
        {
            name = "Keyboard";
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None || m_Keys.ContainsKey(k)) continue;
                string n = k.ToString();
                n = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                m_Keys[k] = new Controls.KeyControl { keyCode = k, name = n };
            }
            m_Ctrl = new Controls.EitherKeyControl { name = "ctrl", m_A = m_Keys[Key.LeftCtrl], m_B = m_Keys[Key.RightCtrl] };
            m_Shift = new Controls.EitherKeyControl { name = "shift", m_A = m_Keys[Key.LeftShift], m_B = m_Keys[Key.RightShift] };
            m_Alt = new Controls.EitherKeyControl { name = "alt", m_A = m_Keys[Key.LeftAlt], m_B = m_Keys[Key.RightAlt] };
        }

        public Controls.KeyControl this[Key key] => m_Keys[key];

        public Controls.ButtonControl ctrlKey => m_Ctrl;
        public Controls.ButtonControl shiftKey => m_Shift;
        public Controls.KeyControl enterKey => m_Keys[Key.Enter];
        public Controls.KeyControl numpadEnterKey => m_Keys[Key.NumpadEnter];
        public Controls.KeyControl backspaceKey => m_Keys[Key.Backspace];
        public Controls.KeyControl deleteKey => m_Keys[Key.Delete];
        public Controls.KeyControl spaceKey => m_Keys[Key.Space];
        public Controls.KeyControl upArrowKey => m_Keys[Key.UpArrow];
        public Controls.KeyControl downArrowKey => m_Keys[Key.DownArrow];
        public Controls.KeyControl leftArrowKey => m_Keys[Key.LeftArrow];
        public Controls.KeyControl rightArrowKey => m_Keys[Key.RightArrow];

        /// <summary>Stand-in only: holds a key down or lets it go from the next frame on.</summary>
        public void SetKey(Key key, bool down) => m_Keys[key].m_Next = down;

        /// <summary>Stand-in only: the control a binding path's last part names ("upArrow", "w",
        /// "1", "ctrl"), or null.</summary>
        public Controls.ButtonControl FindKeyControl(string controlName)
        {
            if (string.IsNullOrEmpty(controlName)) return null;
            switch (controlName.ToLowerInvariant())
            {
                case "ctrl": return m_Ctrl;
                case "shift": return m_Shift;
                case "alt": return m_Alt;
            }
            foreach (var k in m_Keys.Values) if (string.Equals(k.name, controlName, StringComparison.OrdinalIgnoreCase)) return k;
            return null;
        }

        internal void Advance()
        {
            foreach (var k in m_Keys.Values) { k.m_Prev = k.m_Down; k.m_Down = k.m_Next; }
        }
        internal void ResetKeys()
        {
            foreach (var k in m_Keys.Values) k.m_Prev = k.m_Down = k.m_Next = false;
        }
    }

    public enum InputActionType { Value = 0, Button = 1 }

    public struct InputBinding
    {
        public string name;
        public string path;
        public string overridePath;
        public string interactions;
        public string processors;
        public string groups;
        public string action;
        public bool isComposite;
        public bool isPartOfComposite;
        public InputBinding(string path, string action = null) : this() { this.path = path; this.action = action; }
        // An override, even an empty one, replaces the path; "" binds to nothing.
        public string effectivePath => overridePath ?? path;
        public override string ToString() => (action != null ? action + ":" : "") + effectivePath;
    }

    public class InputAction
    {
        private readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        /// <summary>
        /// Actions start enabled here and there is no Disable; in the Input System a new action
        /// stays disabled until Enable is called.
        /// </summary>
        public bool enabled { get; private set; } = true;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) AddBinding(binding);
        }

        public IReadOnlyList<InputBinding> bindings => m_Bindings;

        public void Enable() => enabled = true;

        public BindingSyntax AddBinding(string path)
        {
            m_Bindings.Add(new InputBinding(path, name));
            return new BindingSyntax(this, m_Bindings.Count - 1);
        }
        public CompositeSyntax AddCompositeBinding(string composite)
        {
            m_Bindings.Add(new InputBinding(composite, name) { isComposite = true, name = composite });
            return new CompositeSyntax(this);
        }
        public struct BindingSyntax
        {
            private readonly InputAction m_Action; private readonly int m_Index;
            internal BindingSyntax(InputAction a, int i) { m_Action = a; m_Index = i; }
        }
        public struct CompositeSyntax
        {
            private readonly InputAction m_Action;
            internal CompositeSyntax(InputAction a) { m_Action = a; }
            public CompositeSyntax With(string part, string path, string groups = null)
            {
                m_Action.m_Bindings.Add(new InputBinding(path, m_Action.name) { name = part, isPartOfComposite = true, groups = groups });
                return this;
            }
        }

        public void ApplyBindingOverride(int bindingIndex, string path)
        {
            var b = m_Bindings[bindingIndex]; b.overridePath = path; m_Bindings[bindingIndex] = b;
        }
        public void RemoveBindingOverride(int bindingIndex)
        {
            var b = m_Bindings[bindingIndex]; b.overridePath = null; m_Bindings[bindingIndex] = b;
        }

        private static Controls.ButtonControl Control(string effectivePath)
        {
            // Only <Keyboard>/ paths resolve, so bindings to other devices or wildcard paths never
            // read as held, unlike the Input System.
            if (string.IsNullOrEmpty(effectivePath) || !effectivePath.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase)) return null;
            return Keyboard.current.FindKeyControl(effectivePath.Substring("<Keyboard>/".Length));
        }
        private bool Held(InputBinding b) => Control(b.effectivePath)?.isPressed ?? false;

        /// <summary>Computed from the bindings' effective paths and the keys held now: a 2D
        /// composite adds its up/down/left/right parts (normalised), plain bindings give 1 when held.</summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            if (typeof(TValue) == typeof(Vector2))
            {
                var v = Vector2.zero;
                foreach (var b in m_Bindings)
                {
                    if (!b.isPartOfComposite || !Held(b)) continue;
                    switch (b.name?.ToLowerInvariant())
                    {
                        case "up": v.y += 1f; break;
                        case "down": v.y -= 1f; break;
                        case "left": v.x -= 1f; break;
                        case "right": v.x += 1f; break;
                    }
                }
                v = new Vector2(Mathf.Clamp(v.x, -1f, 1f), Mathf.Clamp(v.y, -1f, 1f));
                return (TValue)(object)(v.sqrMagnitude > 1f ? v.normalized : v);
            }
            if (typeof(TValue) == typeof(float)) return (TValue)(object)(IsPressed() ? 1f : 0f);
            return default;
        }
        /// <summary>
        /// Composite bindings never count here, so an action bound only by a composite is never
        /// pressed; the Input System judges pressed by the action's actuation, composites included.
        /// </summary>
        public bool IsPressed() => enabled && m_Bindings.Any(b => !b.isComposite && !b.isPartOfComposite && Held(b));
        public bool WasPressedThisFrame() => enabled && m_Bindings.Any(b => !b.isComposite && !b.isPartOfComposite && (Control(b.effectivePath)?.wasPressedThisFrame ?? false));
        public override string ToString() => (actionMap != null ? actionMap.name + "/" : "") + name;
    }

    public sealed class InputActionMap
    {
        private readonly List<InputAction> m_Actions = new List<InputAction>();
        public string name { get; }
        public InputActionAsset asset { get; internal set; }
        public InputActionMap(string name = null) { this.name = name; }
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var a = new InputAction(name, type, binding) { actionMap = this };
            m_Actions.Add(a);
            return a;
        }
        /// <summary>
        /// Matches names only, ignoring case; the Input System also accepts an action's id here.
        /// </summary>
        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
        {
            var a = m_Actions.FirstOrDefault(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound) throw new ArgumentException("No action '" + nameOrId + "' in map '" + name + "'");
            return a;
        }
        public void Enable() { foreach (var a in m_Actions) a.Enable(); }
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> m_Maps = new List<InputActionMap>();
        public InputActionMap AddActionMap(string mapName)
        {
            var m = new InputActionMap(mapName) { asset = this };
            m_Maps.Add(m);
            return m;
        }
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var m = m_Maps.FirstOrDefault(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (m == null && throwIfNotFound) throw new ArgumentException("No action map '" + nameOrId + "'");
            return m;
        }
        // "Move" searches every map; "Map/Move" one map.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction a;
            int slash = actionNameOrId.IndexOf('/');
            if (slash >= 0) a = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else a = m_Maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(x => x != null);
            if (a == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "'");
            return a;
        }
        public void Enable() { foreach (var m in m_Maps) m.Enable(); }
    }

    public class PlayerInput : MonoBehaviour
    {
        /// <summary>
        /// Only holds the asset; the Input System's PlayerInput also enables its default action map
        /// when it is enabled.
        /// </summary>
        public InputActionAsset actions;
    }
}
