// Stand-in for Unity's Input System package (UnityEngine.InputSystem: Key, Keyboard, KeyControl, InputAction,
// InputActionMap): plain replacements so the plug-in's toggle key and input blocking run outside Unity.
// The host presses a key with StandIn.PressKey(key); it reads as pressed during the next frame only.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    // The punctuation block Backquote..Equals is contiguous (callers test `key >= Backquote && key <= Equals`).
    public enum Key
    {
        None = 0,
        Space, Enter, Tab,
        Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        private static readonly Keyboard device = new Keyboard();
        private static readonly HashSet<Key> queued = new HashSet<Key>();
        private static readonly HashSet<Key> pressedThisFrame = new HashSet<Key>();
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        static Keyboard()
        {
            StandIn.BeginFrameHooks += () =>
            {
                pressedThisFrame.Clear();
                pressedThisFrame.UnionWith(queued);
                queued.Clear();
            };
            StandIn.EndFrameHooks += pressedThisFrame.Clear;
            StandIn.ResetHooks += () =>
            {
                queued.Clear();
                pressedThisFrame.Clear();
            };
        }

        private Keyboard() { }

        public static Keyboard current => device;

        // Throws for keys the device doesn't have (Key.None), as the Input System does.
        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None || !Enum.IsDefined(typeof(Key), key))
                    throw new ArgumentOutOfRangeException(nameof(key), key, "The keyboard has no such key.");
                if (!keys.TryGetValue(key, out KeyControl control)) keys[key] = control = new KeyControl(key);
                return control;
            }
        }

        // Called by StandIn.PressKey: the key reads as pressed during the next frame.
        internal static void QueuePress(Key key)
        {
            _ = device[key]; // same range check as the indexer
            queued.Add(key);
        }

        internal static bool WasPressedThisFrame(Key key) => pressedThisFrame.Contains(key);
    }

    public class KeyControl
    {
        private readonly Key key;

        internal KeyControl(Key key) { this.key = key; }

        public bool wasPressedThisFrame => Keyboard.WasPressedThisFrame(key);
    }

    public class InputAction
    {
        // stand-in only: the game's generated input classes build their actions with this.
        public InputAction(string name) { this.name = name; }

        public string name { get; }
        public bool enabled { get; private set; }
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    public class InputActionMap
    {
        // stand-in only: the game's generated input classes build their maps with this.
        public InputActionMap(string name, params InputAction[] actions)
        {
            this.name = name;
            this.actions = Array.AsReadOnly(actions ?? new InputAction[0]);
        }

        public string name { get; }
        public IReadOnlyList<InputAction> actions { get; }

        // Switch every action of the map on or off (the game's PlayerInput stand-in calls these).
        public void Enable()
        {
            foreach (InputAction action in actions) action.Enable();
        }

        public void Disable()
        {
            foreach (InputAction action in actions) action.Disable();
        }
    }
}
