// Stand-in for the Unity engine: the Input System's keyboard, mouse and gamepad. Their controls
// read what the host pressed for this frame, the same presses the legacy Input sees.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        /// <summary>A keyboard is always connected.</summary>
        public static Keyboard current { get; } = new Keyboard();

        public ButtonControl anyKey { get; } = new ButtonControl(() => Input.keys.Count > 0);
        public KeyControl escapeKey { get; } = new KeyControl(KeyCode.Escape);
        public KeyControl enterKey { get; } = new KeyControl(KeyCode.Return);
        public KeyControl numpadEnterKey { get; } = new KeyControl(KeyCode.KeypadEnter);
        public KeyControl upArrowKey { get; } = new KeyControl(KeyCode.UpArrow);
        public KeyControl downArrowKey { get; } = new KeyControl(KeyCode.DownArrow);
    }

    public class Mouse
    {
        /// <summary>A mouse is always connected.</summary>
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl(() => Input.GetMouseButtonDown(0));
        public ButtonControl rightButton { get; } = new ButtonControl(() => Input.GetMouseButtonDown(1));
        public ButtonControl middleButton { get; } = new ButtonControl(() => Input.GetMouseButtonDown(2));
    }

    public class Gamepad
    {
        /// <summary>Null until the host connects a pad.</summary>
        public static Gamepad current { get; internal set; }

        internal Gamepad() { }

        public ButtonControl buttonSouth { get; } = Button(Engine.PadButton.South);
        public ButtonControl buttonNorth { get; } = Button(Engine.PadButton.North);
        public ButtonControl buttonEast { get; } = Button(Engine.PadButton.East);
        public ButtonControl buttonWest { get; } = Button(Engine.PadButton.West);
        public ButtonControl startButton { get; } = Button(Engine.PadButton.Start);
        public ButtonControl selectButton { get; } = Button(Engine.PadButton.Select);
        public DpadControl dpad { get; } = new DpadControl(Button(Engine.PadButton.Up), Button(Engine.PadButton.Down));

        private static ButtonControl Button(Engine.PadButton button)
            => new ButtonControl(() => Engine.padButtons.Contains(button));
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private readonly Func<bool> _pressed;

        internal ButtonControl(Func<bool> pressed) { _pressed = pressed; }

        /// <summary>True in the frame in which the host pressed it.</summary>
        public bool wasPressedThisFrame => _pressed();
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(KeyCode key) : base(() => Input.GetKeyDown(key)) { }
    }

    public class DpadControl
    {
        internal DpadControl(ButtonControl up, ButtonControl down) { this.up = up; this.down = down; }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
    }
}
