// Stand-in for UnityEngine.InputSystem: a keyboard, a mouse and gamepads whose buttons a host
// presses; wasPressedThisFrame holds for the one frame after the press.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>Clears this frame's presses once the frame has run.</summary>
    public static class InputState
    {
        internal static readonly List<Controls.ButtonControl> Pressed = new List<Controls.ButtonControl>();
        public static void EndFrame()
        {
            foreach (var b in Pressed) b.wasPressedThisFrame = false;
            Pressed.Clear();
        }
    }

    public class InputDevice { }

    public sealed class Keyboard : InputDevice
    {
        /// <summary>
        /// Never null here unless a host sets it, while in the Input System Keyboard.current is
        /// null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; set; } = new Keyboard();
        readonly Dictionary<string, Controls.KeyControl> keys = new Dictionary<string, Controls.KeyControl>();
        /// <summary>The key by its name ("h", "enter", "upArrow", ...), made on first use.</summary>
        public Controls.KeyControl this[string name] => keys.TryGetValue(name.ToLowerInvariant(), out var k) ? k : keys[name.ToLowerInvariant()] = new Controls.KeyControl();
        public Controls.KeyControl hKey => this["h"];
        public Controls.KeyControl mKey => this["m"];
        public Controls.KeyControl wKey => this["w"];
        public Controls.KeyControl aKey => this["a"];
        public Controls.KeyControl sKey => this["s"];
        public Controls.KeyControl dKey => this["d"];
        public Controls.KeyControl xKey => this["x"];
        public Controls.KeyControl upArrowKey => this["upArrow"];
        public Controls.KeyControl downArrowKey => this["downArrow"];
        public Controls.KeyControl leftArrowKey => this["leftArrow"];
        public Controls.KeyControl rightArrowKey => this["rightArrow"];
        public Controls.KeyControl enterKey => this["enter"];
        public Controls.KeyControl numpadEnterKey => this["numpadEnter"];
        public Controls.KeyControl escapeKey => this["escape"];
        public Controls.KeyControl backspaceKey => this["backspace"];
        public Controls.KeyControl spaceKey => this["space"];
    }

    public sealed class Mouse : InputDevice
    {
        /// <summary>
        /// Likewise a mouse exists from the start here, where Mouse.current can be null in the
        /// Input System.
        /// </summary>
        public static Mouse current { get; set; } = new Mouse();
        public Controls.Vector2Control position { get; } = new Controls.Vector2Control();
        public Controls.ButtonControl leftButton { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl rightButton { get; } = new Controls.ButtonControl();
    }

    public sealed class Gamepad : InputDevice
    {
        public Controls.ButtonControl buttonNorth { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl buttonSouth { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl buttonEast { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl buttonWest { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl aButton => buttonSouth;
        public Controls.ButtonControl bButton => buttonEast;
        public Controls.ButtonControl selectButton { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl startButton { get; } = new Controls.ButtonControl();
        public Controls.DpadControl dpad { get; } = new Controls.DpadControl();
        public Controls.StickControl leftStick { get; } = new Controls.StickControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; set; }
        /// <summary>
        /// Here the flag stays set until InputState.EndFrame runs; the Input System works it out
        /// from this frame's and the previous frame's state, with no such call.
        /// </summary>
        public bool wasPressedThisFrame { get; internal set; }
        /// <summary>A press for the coming frame, as a device event would give it.</summary>
        public void Press() { wasPressedThisFrame = true; InputState.Pressed.Add(this); }
        public float ReadValue() => isPressed || wasPressedThisFrame ? 1f : 0f;
    }
    public sealed class KeyControl : ButtonControl { }
    public sealed class DpadControl
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }
    public class Vector2Control
    {
        public Vector2 Value { get; set; }
        public Vector2 ReadValue() => Value;
    }
    public sealed class StickControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }
}
