/*
 * Main menu window: OnOpen wires each menu button to a handler that opens another window, and
 * shows the Unlock button only in trial mode. OnUpdate compares the trial state captured at open
 * with the current one and, when it changes, closes and reopens the menu so the Unlock button is
 * refreshed.
 */
using Framework;
using Framework.Gui;
using Framework.Gfx;
using Framework.Input;
using Framework.Audio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using CEngine = Framework.Gfx.CEngine;

//
//	CMainMenu
//
public class CMainMenu : CWindow
{
	private bool mTrialMode;
	
	public CMainMenu(string name, Rectangle rect, int renderOrder) : base(name, rect, CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true)  {
	}
	
	public static CWindow Create(string name, Rectangle rect, int renderOrder) {
		return new CMainMenu(name, rect, renderOrder);
	}

	protected override void OnOpen()
	{
		SetAcceptCallback("Play", new Callback(OnPlayGame));
		SetAcceptCallback("Options", new Callback(OnOptionsMenu));
		SetAcceptCallback("HiScores", new Callback(OnHiScoresWindow));
		SetAcceptCallback("Trophies", new Callback(OnTrophiesWindow));
		SetAcceptCallback("Unlock", new Callback(OnUnlockGame));
		SetAcceptCallback("Credits", new Callback(OnCreditsWindow));
		SetAcceptCallback("Exit", new Callback(OnExitGame));
		
		// Accepting in the credits window opens the more-games window.
		CWindowManager.SetAcceptCallback("CreditsWindow", new Callback(OnMoreGames));
		
		mTrialMode = Guide.IsTrialMode;
		HideChild("Unlock", !Guide.IsTrialMode);
	}
	
	protected override void OnClose() {
	}
	
	protected override void OnUpdate(Framework.TTime elapsed) {
		if (mTrialMode != Guide.IsTrialMode) {
			CloseThis();
			CWindowManager.OpenWindow("MainMenu");
		}
	}

	private void OnPlayGame() {
		CloseThis();
		CWindowManager.OpenWindow("GameModeMenu");
	}

	private void OnOptionsMenu() {
		CWindowManager.OpenWindow("OptionsMenu");
	}

	private void OnUnlockGame() {
		if (Guide.IsTrialMode) {
			// The marketplace is shown only when a profile is available and allows purchases;
			// otherwise a dialog is shown whose accept opens sign-in.
			if (CProfileManager.Global().CanGetProfile() && CProfileManager.Global().GetProfile().PurchaseAllowed()) {
				Guide.ShowMarketplace(CReader.First().GetCurrentPlayerIndex());
			}
			else {
				CWindowManager.SetAcceptCallback("ProfileCannotPurchaseDialog", new Callback(OnConfirmSignIn));
				CWindowManager.OpenWindow("ProfileCannotPurchaseDialog");
			}
		}
	}

	private void OnConfirmSignIn() {
		// One sign-in pane, online profiles only.
		Guide.ShowSignIn(1, true);
	}

	private void OnHiScoresWindow() {
		CWindowManager.OpenWindow("HiScoresWindow");
	}

	private void OnTrophiesWindow() {
		CWindowManager.OpenWindow("TrophiesWindow");
	}

	private void OnCreditsWindow() {
		CWindowManager.OpenWindow("CreditsWindow");
	}

	private void OnMoreGames() {
		CWindowManager.OpenWindow("MoreGamesWindow");
	}

	private void OnExitGame() {
		// On Xbox, quitting goes through a confirmation dialog; elsewhere it happens at once.
		if (CPlatform.IsXbox()) {
			CWindowManager.SetAcceptCallback("QuitGameDialog", new Callback(OnConfirmQuitGame));
			CWindowManager.OpenWindow("QuitGameDialog");
		}
		else {
			OnConfirmQuitGame();
		}
	}
	
	private void OnConfirmQuitGame() {
		CloseThis();
		
		// Music fades out over a TTime of 1000 after the menu closes; in trial mode the buy window
		// opens next.
		CMusicPlayer.Global().FadeOut(new Framework.TTime(1000));
		
		if (Guide.IsTrialMode) {
			CWindowManager.OpenWindow("BuyWindow");
		}
	}
}
