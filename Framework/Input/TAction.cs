using Microsoft.Xna.Framework.Input;

namespace Framework.Input
{
    /// <summary>Device an action came from.</summary>
    public enum EDevice { KEYBOARD, MOUSE, GAMEPAD }

    /// <summary>Mouse buttons an action can be bound to.</summary>
    public enum EMouseButton { Left }

    /// <summary>One fired input action, passed by value to its handler.</summary>
    public struct TAction
    {
        /// <summary>Action groups; each reader enables or disables a whole group at once.</summary>
        public enum EGroup { APP, MENU, GAME, CAMERA }

        /// <summary>When an action fires. HOLD and CONTINUOUS are HELD, RELATIVE is ANALOG_X.</summary>
        public enum EDescriptor { PRESSED, HELD, RELEASED, ANALOG_X, ANALOG, HOLD = HELD, CONTINUOUS = HELD, RELATIVE = ANALOG_X }

        /// <summary>Gamepad button names comparable with mGamePadButton.</summary>
        public static class EGamePadButton
        {
            public const Buttons Start = Buttons.Start;
        }

        public delegate void Handler(TAction action);

        public EDescriptor mDesc;
        public EDevice mDevice;
        public Keys mKey;
        public Buttons mGamePadButton;
        /// <summary>Stick x (or trigger value) and stick y, for ANALOG_X.</summary>
        public float mAnalogX;
        public float mAnalogY;
        /// <summary>Mouse movement since the previous poll, for ANALOG.</summary>
        public int mMouseMoveX;
        public int mMouseMoveY;
    }
}
