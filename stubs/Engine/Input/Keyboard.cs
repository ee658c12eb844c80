// Stand-in for Unity Input System's UnityEngine.InputSystem.Keyboard, Key and Controls.KeyControl: the keys src
// names, a keyboard that is always present, and keys a host or test presses and releases (Press/Release are not
// Unity API). As with queued input events, a press or release made now shows in the next frame that runs.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>The keys src names, plus the modifiers, with the Input System's numbering.</summary>
    public enum Key
    {
        None = 0,
        LeftShift = 51, RightShift = 52, LeftAlt = 53, RightAlt = 54, LeftCtrl = 55, RightCtrl = 56,
        PageDown = 66, PageUp = 67, Home = 68, End = 69, Insert = 70, Delete = 71, ScrollLock = 75, Pause = 76,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class InputDevice { }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] _keys;

        Keyboard()
        {
            _keys = new KeyControl[(int)Key.F12];
            for (int i = 0; i < _keys.Length; i++) _keys[i] = new KeyControl();
        }

        public static Keyboard current { get; } = new Keyboard();

        /// <summary>Every key control; the control of a key sits at the key's number minus one.</summary>
        public IReadOnlyList<KeyControl> allKeys => _keys;
        public KeyControl this[Key key] => _keys[(int)key - 1];

        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];

        /// <summary>Host/test helper: the key goes down in the next frame.</summary>
        public void Press(Key key) => this[key].Set(true);

        /// <summary>Host/test helper: the key comes up in the next frame.</summary>
        public void Release(Key key) => this[key].Set(false);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        bool _down;
        int _downFrame = int.MaxValue, _upFrame = int.MinValue;

        internal void Set(bool down)
        {
            if (down) _downFrame = Time.frameCount + 1;
            else _upFrame = Time.frameCount + 1;
            _down = down;
        }

        public bool isPressed
        {
            get
            {
                int f = Time.frameCount;
                return f >= _downFrame && (f < _upFrame || _upFrame < _downFrame || _upFrame == _downFrame && _down);
            }
        }
        public bool wasPressedThisFrame => _downFrame == Time.frameCount;
        public bool wasReleasedThisFrame => _upFrame == Time.frameCount;
    }
}
