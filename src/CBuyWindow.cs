/*
 * Shows a purchase prompt and watches the trial flag. Pressing Start opens the marketplace for the
 * current player if the profile may purchase; otherwise it opens a dialog whose accept action
 * shows sign-in. A change in trial state, or a cancel, closes this window and reopens the start
 * window.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Framework.Input;

public class CBuyWindow : CWindow
{
	private bool mTrialMode;

	public CBuyWindow(String name, Rectangle rect, int renderOrder) :
		base(name, rect, CEngine.GetScene(2), renderOrder, true)
	{
	}

	public static CWindow Create(String name, Rectangle rect, int renderOrder)
	{
		return new CBuyWindow(name, rect, renderOrder);
	}

	protected override void OnOpen()
	{
		// Snapshot taken at open time. OnUpdate compares the live flag against it, so any change
		// (such as a completed purchase) returns to the start window.
		mTrialMode = Guide.IsTrialMode;
	}

	protected override void OnClose()
	{
	}

	protected override void OnUpdate(TTime elapsed)
	{
		if (mTrialMode != Guide.IsTrialMode)
		{
			ReturnToGame();
		}
	}

	public override void OnCancel()
	{
		base.OnCancel();
		ReturnToGame();
	}

	private void ReturnToGame()
	{
		CloseThis();
		CWindowManager.OpenWindow("StartWindow");
	}

	public override void OnButtonPressed(TAction action)
	{
		if (action.mGamePadButton == TAction.EGamePadButton.Start)
		{
			if (CProfileManager.Global().CanGetProfile() && CProfileManager.Global().GetProfile().PurchaseAllowed())
			{
				Guide.ShowMarketplace(CReader.First().GetCurrentPlayerIndex());
			}
			else
			{
				// The callback is registered before the dialog opens, so accepting it runs
				// OnConfirmSignIn.
				CWindowManager.SetAcceptCallback("ProfileCannotPurchaseDialog", OnConfirmSignIn);
				CWindowManager.OpenWindow("ProfileCannotPurchaseDialog");
			}
		}
	}

	private void OnConfirmSignIn()
	{
		// Asks the guide for a single sign-in pane limited to online profiles.
		Guide.ShowSignIn(1, true);
	}
}
