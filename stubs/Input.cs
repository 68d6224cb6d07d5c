// Stand-in for the Unity engine: legacy Input.mousePosition and the Input System's Keyboard, Mouse and (absent) Touchscreen.
using System;

namespace UnityEngine
{
    public static class Input
    {
        /// Where the player's pointer last went.
        public static Vector3 mousePosition => EnginePlayer.PointerPosition;
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        private readonly string key;

        internal KeyControl(string key) => this.key = key;

        /// True during the one frame after the player pressed the key.
        public bool wasPressedThisFrame => EnginePlayer.WasPressedThisFrame(key);
    }

    public sealed class Vector2Control
    {
        private readonly Func<Vector2> read;

        internal Vector2Control(Func<Vector2> read) => this.read = read;

        public Vector2 ReadValue() => read();
    }

    public sealed class TouchControl
    {
        internal TouchControl()
        {
        }

        public Vector2Control position { get; } = new Vector2Control(() => Vector2.zero);
    }

    public sealed class Keyboard
    {
        private Keyboard()
        {
        }

        /// Never null.
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl wKey { get; } = new KeyControl("w");
    }

    public sealed class Mouse
    {
        private Mouse()
        {
        }

        /// Never null.
        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control(() => EnginePlayer.PointerPosition);
    }

    public sealed class Touchscreen
    {
        private Touchscreen()
        {
        }

        /// There is no touchscreen.
        public static Touchscreen current => null;

        public TouchControl primaryTouch { get; } = new TouchControl();
    }
}

namespace UnityEngine.InputSystem.UI
{
}
