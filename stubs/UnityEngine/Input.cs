// Stand-in for the Input System package: Key, Keyboard, InputAction and the button controls. The host
// presses keys by setting ButtonControl.isPressed and holds actions with InputAction.SetPressed.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        static readonly Keyboard _current = new Keyboard();
        readonly Dictionary<Key, Controls.KeyControl> _keys = new Dictionary<Key, Controls.KeyControl>();

        // Never null here.
        public static Keyboard current => _current;

        // The same control for a key each time.
        public Controls.KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out Controls.KeyControl k)) _keys[key] = k = new Controls.KeyControl(key);
                return k;
            }
        }
    }

    public class InputAction
    {
        readonly string _name;
        bool _pressed;

        public InputAction(string name = null) { _name = name; }

        public string name => _name;
        public bool IsPressed() => _pressed;

        // Host side: holds or releases the action.
        public void SetPressed(bool pressed) { _pressed = pressed; }

        public override string ToString() => _name ?? "<Unnamed>";
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        // The setter is host side: it presses and releases the button.
        public bool isPressed { get; set; }
    }

    public class KeyControl : ButtonControl
    {
        readonly Key _keyCode;

        public KeyControl(Key keyCode) { _keyCode = keyCode; }

        public Key keyCode => _keyCode;

        public override string ToString() => "Key:/Keyboard/" + _keyCode.ToString().ToLowerInvariant();
    }
}
