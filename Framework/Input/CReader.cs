/*
 * Tracks current and previous device states per reader and turns the differences into handler
 * calls. Poll reads all four pads, plus keyboard and mouse on the keyboard reader, and shifts the
 * last states into the previous slots. Dispatch then compares current with previous for each
 * binding whose group is enabled, so Poll must run once per frame before Dispatch for PRESSED and
 * RELEASED edges to be seen. Bindings live in one list per reader, and removal marks them before
 * deleting them so that a dispatch in progress skips them. Vibration and Start detection act on
 * the reader's current pad index.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace Framework.Input
{
    /// <summary>
    /// Input reader of one player. First() reads keyboard, mouse and gamepad one (or the pad bound
    /// by CheckStartPressedOnAnyGamePad); Second() reads gamepad two. Poll reads the devices,
    /// Dispatch calls the handlers of the actions registered in enabled groups.
    /// </summary>
    public class CReader
    {
        /// <summary>
        /// Pairs a registered action template with its group and handler; mRemoved lets Dispatch
        /// skip bindings cleared while it walks its copy.
        /// </summary>
        private class CBinding
        {
            public TAction.EGroup mGroup;
            public TAction mAction;
            public TAction.Handler mHandler;
            public bool mRemoved;
        }

        /// <summary>
        /// Both stay null until Init, so First and Second return null before it.
        /// </summary>
        private static CReader sFirst;
        private static CReader sSecond;

        private readonly bool mKeyboardAndMouse;
        /// <summary>
        /// Pad index read by Dispatch and used for vibration; CheckStartPressedOnAnyGamePad can
        /// rebind it.
        /// </summary>
        private PlayerIndex mPlayer;
        private readonly List<CBinding> mBindings = new List<CBinding>();
        /// <summary>
        /// One flag per EGroup value, indexed by its integer; the four entries match the four
        /// groups.
        /// </summary>
        private readonly bool[] mEnabled = new bool[4];
        private KeyboardState mKeys, mPrevKeys;
        private MouseState mMouse, mPrevMouse;
        /// <summary>
        /// All four pads are kept, although Dispatch reads one, because Start detection scans every
        /// pad.
        /// </summary>
        private GamePadState[] mPads = new GamePadState[4];
        private GamePadState[] mPrevPads = new GamePadState[4];
        private bool mMouseCentering;
        private Point mMouseAnchor;
        private bool mAnchorSet;
        /// <summary>
        /// Last strength of each motor, kept because SetVibration sets both at once and one setter
        /// must not reset the other.
        /// </summary>
        private float mLeftMotor, mRightMotor;

        private CReader(bool keyboardAndMouse, PlayerIndex player)
        {
            mKeyboardAndMouse = keyboardAndMouse;
            mPlayer = player;
        }

        public static void Init()
        {
            sFirst = new CReader(true, PlayerIndex.One);
            sSecond = new CReader(false, PlayerIndex.Two);
        }

        public static CReader First() { return sFirst; }
        public static CReader Second() { return sSecond; }

        /// <summary>Reads the current state of the devices of this reader.</summary>
        public void Poll()
        {
            // A fresh array each poll, because the previous array becomes mPrevPads and must not
            // be overwritten.
            GamePadState[] pads = new GamePadState[4];
            for (int i = 0; i < 4; i++) {
                pads[i] = GamePad.GetState((PlayerIndex)i);
            }
            if (!mKeyboardAndMouse) {
                // The pad-only reader gets default keyboard and mouse states, so keyboard and
                // mouse bindings never fire on it.
                Poll(new KeyboardState(), new MouseState(), pads);
                return;
            }
            MouseState mouse = Mouse.GetState();
            Poll(Keyboard.GetState(), mouse, pads);
            if (mMouseCentering) {
                // The pointer goes back to where centering began, so the next delta is relative.
                if (!mAnchorSet) {
                    // The anchor is the pointer position at the first poll after centering was
                    // switched on or off.
                    mMouseAnchor = new Point(mouse.X, mouse.Y);
                    mAnchorSet = true;
                }
                Mouse.SetPosition(mMouseAnchor.X, mMouseAnchor.Y);
                // Replaces the stored current mouse state with one at the anchor, keeping the
                // wheel and buttons from the real read.
                mMouse = new MouseState(mMouseAnchor.X, mMouseAnchor.Y, mouse.ScrollWheelValue, mouse.LeftButton,
                    mouse.MiddleButton, mouse.RightButton, mouse.XButton1, mouse.XButton2);
            }
        }

        /// <summary>Takes the given device states as the current ones (the device-free seam of Poll).</summary>
        internal void Poll(KeyboardState keys, MouseState mouse, GamePadState[] pads)
        {
            // Every call shifts current into previous, so the edges Dispatch sees are between the
            // last two calls.
            mPrevKeys = mKeys;
            mKeys = keys;
            mPrevMouse = mMouse;
            mMouse = mouse;
            mPrevPads = mPads;
            mPads = pads;
        }

        /// <summary>Calls the handler of every action of an enabled group whose condition holds.</summary>
        public void Dispatch()
        {
            // A copy, so handlers may register or clear actions while this runs.
            CBinding[] bindings = mBindings.ToArray();
            // Removed bindings are skipped even though the copy still holds them, so ClearGroup
            // inside a handler takes effect for the rest of this pass.
            foreach (CBinding b in bindings) {
                if (b.mRemoved || !mEnabled[(int)b.mGroup]) {
                    continue;
                }
                // TAction is a struct, so this is a copy: the analog and mouse fields written
                // below reach the handler but not the stored binding.
                TAction action = b.mAction;
                bool now, before;
                switch (action.mDevice) {
                    case EDevice.KEYBOARD:
                        now = mKeys.IsKeyDown(action.mKey);
                        before = mPrevKeys.IsKeyDown(action.mKey);
                        break;
                    case EDevice.MOUSE: // EMouseButton has only Left
                        now = mMouse.LeftButton == ButtonState.Pressed;
                        before = mPrevMouse.LeftButton == ButtonState.Pressed;
                        // Movement in pixels since the previous Poll, filled for every mouse
                        // binding whatever its descriptor.
                        action.mMouseMoveX = mMouse.X - mPrevMouse.X;
                        action.mMouseMoveY = mMouse.Y - mPrevMouse.Y;
                        break;
                    default:
                        // Only this reader's bound pad is read; the other three are kept for Start
                        // detection.
                        GamePadState pad = mPads[(int)mPlayer];
                        before = mPrevPads[(int)mPlayer].IsButtonDown(action.mGamePadButton);
                        // For ANALOG_X, now means the axis is pushed in the named direction and
                        // the axis values are filled; before goes unused, because that descriptor
                        // fires on now alone.
                        now = action.mDesc == TAction.EDescriptor.ANALOG_X
                            ? GetAnalog(pad, action.mGamePadButton, out action.mAnalogX, out action.mAnalogY)
                            : pad.IsButtonDown(action.mGamePadButton);
                        break;
                }
                bool fire;
                switch (action.mDesc) {
                    // PRESSED fires on the first poll the input is down, RELEASED on the first
                    // poll it is up again, and HELD, ANALOG_X and ANALOG fire on every poll it is
                    // down.
                    case TAction.EDescriptor.PRESSED: fire = now && !before; break;
                    case TAction.EDescriptor.RELEASED: fire = !now && before; break;
                    default: fire = now; break;
                }
                if (fire) {
                    // The handler runs during the loop and gets the copy with its analog and mouse
                    // values filled.
                    b.mHandler(action);
                }
            }
        }

        /// <summary>Analog value of a trigger or thumbstick direction; true while it is non-zero.</summary>
        private static bool GetAnalog(GamePadState pad, Buttons button, out float x, out float y)
        {
            Vector2 l = pad.ThumbSticks.Left, r = pad.ThumbSticks.Right;
            // Example: a left stick at (-0.6, 0.2) bound to LeftThumbstickLeft gives x -0.6, y 0.2
            // and true; bound to LeftThumbstickRight it gives the same values but false.
            x = y = 0.0f;
            switch (button) {
                // Triggers fill only x, in 0..1; y stays 0.
                case Buttons.LeftTrigger: x = pad.Triggers.Left; return x > 0.0f;
                case Buttons.RightTrigger: x = pad.Triggers.Right; return x > 0.0f;
                case Buttons.LeftThumbstickLeft: x = l.X; y = l.Y; return l.X < 0.0f;
                case Buttons.LeftThumbstickRight: x = l.X; y = l.Y; return l.X > 0.0f;
                case Buttons.LeftThumbstickUp: x = l.X; y = l.Y; return l.Y > 0.0f;
                case Buttons.LeftThumbstickDown: x = l.X; y = l.Y; return l.Y < 0.0f;
                case Buttons.RightThumbstickLeft: x = r.X; y = r.Y; return r.X < 0.0f;
                case Buttons.RightThumbstickRight: x = r.X; y = r.Y; return r.X > 0.0f;
                case Buttons.RightThumbstickUp: x = r.X; y = r.Y; return r.Y > 0.0f;
                case Buttons.RightThumbstickDown: x = r.X; y = r.Y; return r.Y < 0.0f;
            }
            // Any other button reads as digital: x is 1 while it is down and 0 otherwise, and y
            // stays 0.
            bool down = pad.IsButtonDown(button);
            x = down ? 1.0f : 0.0f;
            return down;
        }

        /// <summary>Groups start disabled; only the actions of enabled groups fire.</summary>
        public void EnableGroup(TAction.EGroup group, bool enable)
        {
            mEnabled[(int)group] = enable;
        }

        /// <summary>Unregisters every action of the group.</summary>
        public void ClearGroup(TAction.EGroup group)
        {
            foreach (CBinding b in mBindings) {
                // Marking before removing lets a Dispatch already walking its copy see the flag
                // and skip these bindings.
                b.mRemoved |= b.mGroup == group;
            }
            mBindings.RemoveAll(b => b.mRemoved);
        }

        public void RegisterKeyboardAction(TAction.EGroup group, TAction.EDescriptor desc, Keys key, TAction.Handler handler)
        {
            TAction a = new TAction();
            a.mDevice = EDevice.KEYBOARD;
            a.mKey = key;
            // Each call adds a new binding, even for the same key and group, so registering twice
            // runs the handler twice per event.
            Register(group, desc, a, handler);
        }

        public void RegisterGamePadAction(TAction.EGroup group, TAction.EDescriptor desc, Buttons button, TAction.Handler handler)
        {
            TAction a = new TAction();
            a.mDevice = EDevice.GAMEPAD;
            a.mGamePadButton = button;
            Register(group, desc, a, handler);
        }

        public void RegisterMouseAction(TAction.EGroup group, TAction.EDescriptor desc, EMouseButton button, TAction.Handler handler)
        {
            TAction a = new TAction();
            a.mDevice = EDevice.MOUSE;
            Register(group, desc, a, handler);
        }

        private void Register(TAction.EGroup group, TAction.EDescriptor desc, TAction action, TAction.Handler handler)
        {
            CBinding b = new CBinding();
            b.mGroup = group;
            // The descriptor is written into the action template before it is stored, so every
            // dispatch copy carries it.
            action.mDesc = desc;
            b.mAction = action;
            b.mHandler = handler;
            mBindings.Add(b);
        }

        /// <summary>While on, Poll puts the pointer back each frame so mouse actions get relative moves.</summary>
        public void EnableMouseCentering(bool enable)
        {
            mMouseCentering = enable;
            // Clearing the anchor makes the next Poll take a fresh anchor at the pointer's
            // position, whether centering is being switched on or off.
            mAnchorSet = false;
        }

        public void SetLeftVibration(float strength)
        {
            mLeftMotor = strength;
            // Both motors are sent each time, using the stored strength of the other one.
            GamePad.SetVibration(mPlayer, mLeftMotor, mRightMotor);
        }

        public void SetRightVibration(float strength)
        {
            mRightMotor = strength;
            GamePad.SetVibration(mPlayer, mLeftMotor, mRightMotor);
        }

        public void StopVibration()
        {
            // The stored strengths are cleared as well, so a later single-motor call does not
            // restart the other motor.
            mLeftMotor = mRightMotor = 0.0f;
            GamePad.SetVibration(mPlayer, 0.0f, 0.0f);
        }

        /// <summary>True when Start was just pressed on any pad; that pad becomes this reader's pad.</summary>
        public bool CheckStartPressedOnAnyGamePad()
        {
            for (int i = 0; i < 4; i++) {
                // Edge test between the last two polls, so a Start held from before does not
                // count; when several pads press Start in the same poll, the lowest-numbered pad
                // wins.
                if (mPads[i].IsButtonDown(Buttons.Start) && !mPrevPads[i].IsButtonDown(Buttons.Start)) {
                    // From now on Dispatch and vibration use this pad; vibration already running
                    // on the old pad is not stopped here.
                    mPlayer = (PlayerIndex)i;
                    return true;
                }
            }
            return false;
        }

        public PlayerIndex GetCurrentPlayerIndex()
        {
            return mPlayer;
        }
    }
}
