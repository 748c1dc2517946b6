// Stand-in for Unity's Input System package: the mouse, the keyboard and input actions, fed by the typed input lines.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool pressed;

        public bool wasPressedThisFrame { get; internal set; }
        public bool wasReleasedThisFrame { get; internal set; }
        public bool IsPressed() => pressed;

        internal void Set(bool down)
        {
            if (pressed == down) return;
            pressed = down;
            if (down) wasPressedThisFrame = true;
            else wasReleasedThisFrame = true;
        }

        internal void NextFrame() => wasPressedThisFrame = wasReleasedThisFrame = false;
    }
}

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        public static Mouse current { get; internal set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        internal Vector2 scroll;
    }

    public class Keyboard
    {
        public static Keyboard current { get; internal set; } = new Keyboard();
        public ButtonControl escapeKey { get; } = new ButtonControl();
    }

    public class InputAction
    {
        private readonly string binding;

        public InputAction(string name = null, string binding = null) { this.binding = binding; }

        public void Enable() { }

        /// <summary>
        /// Only a "&lt;Mouse&gt;/scroll" binding read as Vector2 gives a value here, and Enable
        /// does nothing; Unity's InputAction reads any bound control once enabled.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct =>
            binding == "<Mouse>/scroll" && typeof(TValue) == typeof(Vector2) ? (TValue)(object)Mouse.current.scroll : default;
    }
}
