/*
 * Routes menu input to the top window. Register binds each key and button once per reader to a
 * static handler. Every handler looks up the window opened last at the moment it runs and does
 * nothing while no window is open. Movement becomes focus changes or spinner steps, and accept and
 * cancel go to the window's own handlers. CheckGamepad, called separately, watches the first
 * reader's pad so the top window can react when it is unplugged, and whether that pad was
 * connected at the last check is the only state kept.
 */
using Microsoft.Xna.Framework.Input;
using Framework.Input;

namespace Framework.Gui
{
    /// <summary>
    /// Menu input, registered in group MENU of both readers: arrows/d-pad/left stick move the focus and
    /// change spinners, Enter/A accepts, Escape/B cancels, Start pauses; the keys and buttons some windows
    /// read themselves go to OnButtonPressed. Everything goes to the window opened last.
    /// </summary>
    internal static class CGuiInput
    {
        static bool mPadConnected;

        internal static void Register()
        {
            // Both readers get the same bindings, so either reader's keyboard or pad can drive the
            // menus.
            foreach (CReader r in new CReader[] { CReader.First(), CReader.Second() }) {
                Key(r, Keys.Up, OnUp);
                Key(r, Keys.Down, OnDown);
                Key(r, Keys.Left, OnLeft);
                Key(r, Keys.Right, OnRight);
                Key(r, Keys.Enter, OnAccept);
                Key(r, Keys.Escape, OnCancel);
                // These keys have no menu meaning here and are passed on for windows that read
                // them in OnButtonPressed.
                foreach (Keys k in new Keys[] { Keys.X, Keys.Y, Keys.Back, Keys.Tab }) {
                    Key(r, k, OnButton);
                }
                foreach (Buttons b in new Buttons[] { Buttons.DPadUp, Buttons.LeftThumbstickUp }) {
                    Pad(r, b, OnUp);
                }
                foreach (Buttons b in new Buttons[] { Buttons.DPadDown, Buttons.LeftThumbstickDown }) {
                    Pad(r, b, OnDown);
                }
                foreach (Buttons b in new Buttons[] { Buttons.DPadLeft, Buttons.LeftThumbstickLeft }) {
                    Pad(r, b, OnLeft);
                }
                foreach (Buttons b in new Buttons[] { Buttons.DPadRight, Buttons.LeftThumbstickRight }) {
                    Pad(r, b, OnRight);
                }
                Pad(r, Buttons.A, OnAccept);
                Pad(r, Buttons.B, OnCancel);
                Pad(r, Buttons.Start, OnStart);
                foreach (Buttons b in new Buttons[] { Buttons.X, Buttons.Y, Buttons.LeftShoulder, Buttons.RightShoulder }) {
                    Pad(r, b, OnButton);
                }
                // The right stick is bound as an analog axis, so its handlers receive the amount
                // in mAnalogX instead of a press.
                r.RegisterGamePadAction(TAction.EGroup.MENU, TAction.EDescriptor.ANALOG_X, Buttons.RightThumbstickLeft, OnStickLeft);
                r.RegisterGamePadAction(TAction.EGroup.MENU, TAction.EDescriptor.ANALOG_X, Buttons.RightThumbstickRight, OnStickRight);
            }
        }

        /// <summary>Tells the window opened last when the first reader's pad goes from connected to disconnected.</summary>
        internal static void CheckGamepad()
        {
            bool connected = GamePad.GetState(CReader.First().GetCurrentPlayerIndex()).IsConnected;
            // Only a change from connected to disconnected fires. Because the flag starts false,
            // the first check and a pad that was never connected report nothing.
            if (mPadConnected && !connected && Top() != null) {
                Top().OnGamepadDisconnected();
            }
            mPadConnected = connected;
        }

        static void Key(CReader r, Keys k, TAction.Handler h) { r.RegisterKeyboardAction(TAction.EGroup.MENU, TAction.EDescriptor.PRESSED, k, h); }
        static void Pad(CReader r, Buttons b, TAction.Handler h) { r.RegisterGamePadAction(TAction.EGroup.MENU, TAction.EDescriptor.PRESSED, b, h); }

        static CWindow Top() { return CWindowManager.GetTopWindow(); }

        static void OnUp(TAction a) { if (Top() != null) { Top().OnSelectUp(); } }
        static void OnDown(TAction a) { if (Top() != null) { Top().OnSelectDown(); } }
        static void OnLeft(TAction a) { if (Top() != null) { Top().StepSpinner(-1); } }
        static void OnRight(TAction a) { if (Top() != null) { Top().StepSpinner(1); } }

        static void OnAccept(TAction a)
        {
            if (Top() != null) {
                // The enter sound plays before the window handles the accept, whether or not
                // anything is accepted.
                CWindowManager.PlayEnterSound();
                Top().OnAccept();
            }
        }

        static void OnCancel(TAction a) { if (Top() != null) { Top().OnCancel(); } }

        static void OnStart(TAction a)
        {
            // The top window is read once, so OnPause and OnButtonPressed reach the same window
            // even if OnPause opens or closes another.
            CWindow top = Top();
            if (top != null) {
                top.OnPause();
                top.OnButtonPressed(a);
            }
        }

        static void OnButton(TAction a) { if (Top() != null) { Top().OnButtonPressed(a); } }
        static void OnStickLeft(TAction a) { if (Top() != null) { Top().OnRightStickMoveLeft(a.mAnalogX); } }
        static void OnStickRight(TAction a) { if (Top() != null) { Top().OnRightStickMoveRight(a.mAnalogX); } }
    }
}
