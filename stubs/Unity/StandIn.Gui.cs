// Stand-in only: the host's side of the IMGUI and keyboard stand-ins (see IMGUI.cs, Input.cs). It reads the controls
// the last OnGUI pass drew, and queues clicks, typing and key presses for the next StandIn.Frame().
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static partial class StandIn
    {
        // stand-in only: the controls of the last frame's Repaint pass, in drawing order.
        public static IReadOnlyList<GuiControl> Controls => ImguiHost.Controls;

        // stand-in only: click the control with this index (as in Controls) in the next frame's input pass.
        public static void Click(int index) => ImguiHost.QueueClick(index);

        // stand-in only: click the first button/toggle/toolbar item/text field whose trimmed text equals text.
        public static void Click(string text) => ImguiHost.QueueClick(text);

        // stand-in only: the text field named controlName (GUI.SetNextControlName) gets this text and keyboard focus.
        public static void Type(string controlName, string text) => ImguiHost.QueueType(controlName, text);

        // stand-in only: the mouse in screen space as OnGUI's Event.mousePosition sees it; (-1,-1) is outside any window.
        public static Vector2 MousePosition
        {
            get => ImguiHost.MousePosition;
            set => ImguiHost.MousePosition = value;
        }

        // stand-in only: the key reads as wasPressedThisFrame during the next frame.
        public static void PressKey(Key key) => Keyboard.QueuePress(key);
    }

    // stand-in only: one control an OnGUI pass drew.
    public sealed class GuiControl
    {
        internal GuiControl(int index, string kind, string text, string value, bool enabled, string name)
        {
            Index = index;
            Kind = kind;
            Text = text;
            Value = value;
            Enabled = enabled;
            Name = name;
        }

        public int Index { get; }
        public string Kind { get; }   // label, button, toggle, toolbar, textfield, slider, window
        public string Text { get; }
        public string Value { get; }  // toggle/toolbar item on, slider number, text field text; null otherwise
        public bool Enabled { get; }
        public string Name { get; }   // from GUI.SetNextControlName, or null

        public override string ToString() =>
            Index + " " + Kind + " \"" + Text + "\"" + (Value != null ? " = " + Value : string.Empty) +
            (Enabled ? string.Empty : " [disabled]") + (Name != null ? " (" + Name + ")" : string.Empty);
    }
}
