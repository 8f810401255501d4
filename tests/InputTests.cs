/*
 * Feeds keyboard and gamepad states built in code into CReader through Poll and Dispatch, with no
 * device read. Each fired TAction is recorded in mFired to check group enabling, pressed, held and
 * released timing, analog values and Start binding. The constructor runs CReader.Init before every
 * test. The "InputReader" collection keeps these tests from running in parallel while they use the
 * shared readers.
 */
using System.Collections.Generic;
using Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

[CollectionDefinition("InputReader", DisableParallelization = true)]
public class InputReaderCollection { }

/// <summary>Framework.Input: groups and descriptors, fed through CReader's device-free Poll.</summary>
[Collection("InputReader")]
public class InputTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the list starts empty each time.
    /// </summary>
    private readonly List<TAction> mFired = new List<TAction>();

    public InputTests()
    {
        // The first test relies on the GAME group not being enabled after Init.
        CReader.Init();
    }

    private static void Frame(CReader r, GamePadState pad, params Keys[] keys)
    {
        // The given pad state fills the first two of four pad slots; the other two and the mouse
        // stay idle.
        r.Poll(new KeyboardState(keys), new MouseState(), new GamePadState[] { pad, pad, new GamePadState(), new GamePadState() });
        // Dispatch runs the callbacks for what Poll just recorded, so each frame needs both calls,
        // in this order.
        r.Dispatch();
    }

    [Fact]
    public void DisabledOrClearedGroupFiresNothing()
    {
        CReader r = CReader.First();
        r.RegisterKeyboardAction(TAction.EGroup.GAME, TAction.EDescriptor.HELD, Keys.Up, mFired.Add);
        // The action is registered, but its group is not yet enabled, so nothing fires.
        Frame(r, new GamePadState(), Keys.Up);
        Assert.Empty(mFired);
        r.EnableGroup(TAction.EGroup.GAME, true);
        Frame(r, new GamePadState(), Keys.Up);
        Assert.Single(mFired);
        r.ClearGroup(TAction.EGroup.GAME);
        Frame(r, new GamePadState(), Keys.Up);
        // The group is still enabled, but ClearGroup dropped its action, so the count stays at
        // one.
        Assert.Single(mFired);
    }

    [Fact]
    public void PressedOnceHeldEveryFrameReleasedOnce()
    {
        CReader r = CReader.First();
        r.EnableGroup(TAction.EGroup.MENU, true);
        foreach (TAction.EDescriptor d in new[] { TAction.EDescriptor.PRESSED, TAction.EDescriptor.HELD, TAction.EDescriptor.RELEASED }) {
            r.RegisterKeyboardAction(TAction.EGroup.MENU, d, Keys.Enter, mFired.Add);
        }
        // The first empty frame sets Enter as up. Down in frame two gives PRESSED then HELD; frame
        // three gives HELD; up in frame four gives RELEASED, the fourth entry; frame five gives
        // nothing.
        Frame(r, new GamePadState());
        Frame(r, new GamePadState(), Keys.Enter);
        Frame(r, new GamePadState(), Keys.Enter);
        Frame(r, new GamePadState());
        Frame(r, new GamePadState());
        Assert.Equal(new[] { TAction.EDescriptor.PRESSED, TAction.EDescriptor.HELD, TAction.EDescriptor.HELD, TAction.EDescriptor.RELEASED },
            mFired.ConvertAll(a => a.mDesc));
        Assert.Equal(Keys.Enter, mFired[3].mKey);
    }

    [Fact]
    public void AnalogStickFiresItsDirectionWithValueAndStartBindsPad()
    {
        CReader r = CReader.Second();
        r.EnableGroup(TAction.EGroup.GAME, true);
        r.RegisterGamePadAction(TAction.EGroup.GAME, TAction.EDescriptor.ANALOG_X, Buttons.LeftThumbstickLeft, mFired.Add);
        r.RegisterGamePadAction(TAction.EGroup.GAME, TAction.EDescriptor.ANALOG_X, Buttons.LeftThumbstickRight, mFired.Add);
        // X = -0.6 fires only the LeftThumbstickLeft binding, and it carries the raw -0.6 as
        // mAnalogX. The right binding stays silent.
        GamePadState left = new GamePadState(new Vector2(-0.6f, 0.0f), Vector2.Zero, 0.0f, 0.0f, new Buttons[0]);
        Frame(r, left);
        Assert.Single(mFired);
        Assert.Equal(-0.6f, mFired[0].mAnalogX, 3);
        Assert.False(r.CheckStartPressedOnAnyGamePad());
        Frame(r, new GamePadState(Vector2.Zero, Vector2.Zero, 0.0f, 0.0f, Buttons.Start));
        // Start on a pad is what binds it; before that frame no pad reports Start.
        Assert.True(r.CheckStartPressedOnAnyGamePad());
        Assert.Equal(PlayerIndex.One, r.GetCurrentPlayerIndex());
    }
}
