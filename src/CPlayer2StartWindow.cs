/*
 * Waits for a second player before opening the split-screen race preview and the second car setup
 * window. The title label blinks while it waits. On PC it proceeds once mTime's whole-second count
 * exceeds 1. mTime advances only inside BlinkText, and only when a Title label exists.
 */
using System;
using Microsoft.Xna.Framework;
using Framework;
using Framework.Gui;
using Framework.Input;
using Framework.Gfx;

/**
 * Class to connect the second player and start a two players game
 */
public class CPlayer2StartWindow : CWindow
{
	/**
	 * Time elapsed on this page
	 */
	private TTime mTime;

    /**
     * Class constructor
     */
    public CPlayer2StartWindow(String name, Rectangle rect, int renderOrder)
        : base(name, rect, CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true)
    {
    }

    /**
     * Create the window from its name, geometry and renderOrder.
     */
    public static CWindow Create(String name, Rectangle rect, int renderOrder)
    {
        return new CPlayer2StartWindow(name, rect, renderOrder);
    }

    protected override void OnOpen()
    {
		// Reset on every open so both the blink phase and the PC delay restart.
		mTime.Clear();
    }

    protected override void OnClose()
    {
    }

    public override void OnCancel()
    {
		base.OnCancel();
		// Cancelling returns to the game mode menu.
		CWindowManager.OpenWindow("GameModeMenu");
    }

    protected override void OnUpdate(TTime elapsed)
    {
		BlinkText("Title", elapsed);

		if (CPlatform.IsPC())
		{
			if (mTime.ToIntSeconds() > 1)
			{
				base.CloseThis();

				CRacePreviewMenu.SetSplitScreen(true);
				CWindowManager.OpenWindow("RacePreviewMenu");
				CWindowManager.OpenWindow("CarSetupWindow2");
			}

			return;
		}

		// Wait till a new player presses start
		if (CPlatform.IsXbox() &&
			CReader.Second().CheckStartPressedOnAnyGamePad() &&
			CReader.Second().GetCurrentPlayerIndex() != CReader.First().GetCurrentPlayerIndex())
		{
			// Reached on Xbox only when Start comes from a pad whose player index differs from the
			// first player's, so the first player cannot join as the second.
			base.CloseThis();

			CRacePreviewMenu.SetSplitScreen(true);
			CWindowManager.OpenWindow("RacePreviewMenu");
			CWindowManager.OpenWindow("CarSetupWindow2");
		}
    }

	private void BlinkText(String labelName, TTime elapsed)
	{
		CLabel label = GetChild(labelName) as CLabel;

		if (label != null)
		{
			mTime += elapsed;
			TColor color = label.GetColor();
			// The alpha is 0.5·(sin(6t)+1), which stays within 0 to 1 with a period of about 1.05
			// s. At t=0 the alpha is 0.5.
			color.SetAlpha(0.5f * (CMathUtils.Sin(mTime.ToFloatSeconds()*6) + 1));
			label.ChangeColor(color);
		}
	}
}
