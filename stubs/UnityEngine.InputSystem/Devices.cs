// Stand-in for Unity's Input System package (UnityEngine.InputSystem): keyboard and pointer devices, fed by the host through UnityEngine.EventSystems.InputStandIn.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Escape, Backspace,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        /// <summary>
        /// Never null and always the same object here, whereas Unity's Keyboard.current is null
        /// without a keyboard.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var control))
                    keys[key] = control = new KeyControl();
                return control;
            }
        }

        /// <summary>The control of the key that types <paramref name="displayName"/> ("X", "1", "F1", "Escape"...), or null.</summary>
        public KeyControl FindKeyOnCurrentKeyboardLayout(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return null;
            char c = displayName[0];
            if (displayName.Length == 1 && c >= '1' && c <= '9') return this[Key.Digit1 + (c - '1')];
            if (displayName == "0") return this[Key.Digit0];
            return Enum.TryParse(displayName, true, out Key key) && key != Key.None ? this[key] : null;
        }
    }

    public class Pointer
    {
        /// <summary>
        /// Likewise never null here.
        /// </summary>
        public static Pointer current { get; } = new Pointer();

        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl press { get; } = new ButtonControl();
    }
}
