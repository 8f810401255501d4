/*
 * Runs the game mode menu. It wires each mode button to a launcher and to focus handlers, and
 * starts the chosen mode by closing itself and opening the next windows. In trial mode, moving
 * focus onto Championship, XboxLive or SystemLink shows the "FullVersion" message and sets
 * mMustPurchaseToContinue. Accepting one of those buttons then opens "FeatureNotAvailableDialog",
 * whose accept leads to the marketplace or to a sign-in prompt. Focus on Practice, SingleRace or
 * SplitScreen clears the flag again. The local race launchers fill a CRace.TParams, hand it to
 * CRaceWindow, and register close and cancel callbacks that reopen this menu; OnUpdate also
 * reopens it when the trial state changes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Framework;
using Framework.Gfx;
using Framework.Input;
using Framework.Gui;


public class CGameModeMenu : CWindow
{
	/// <summary>
	/// Championship categories, in the order the profile stores their trophies and points.
	/// </summary>
	public enum ECategory { BEGINNER, ADVANCED, PRO }

	/// <summary>
	/// Trophy positions: NONE (no trophy), then the podium places; POS_END counts them.
	/// </summary>
	public enum EPositions { NONE, FIRST, SECOND, THIRD, POS_END }

	//===========================================================================================
	// PRIVATE DATA
	//===========================================================================================
    private bool mMustPurchaseToContinue;
    /// <summary>
    /// Holds the trial state seen by the last OnOpen. OnUpdate compares it with Guide.IsTrialMode
    /// to notice a change.
    /// </summary>
    private bool mTrialMode;


	//===========================================================================================
	//===========================================================================================
    public CGameModeMenu(string name, Rectangle rect, int renderOrder) :
    base(name, rect, CEngine.GetScene((int)(ESceneId.MAIN)), renderOrder, true)
	{

	}


	//===========================================================================================
	//===========================================================================================
    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        return new CGameModeMenu(name, rect, renderOrder);
    }


	//===========================================================================================
	// WINDOW OVERRIDEABLES
	//===========================================================================================
    protected override void OnOpen()
    {
        // All help panels start hidden; the focus handlers open the panel that matches the focused
        // button.
        HideChild("PracticeHelp", true);
        HideChild("SingleRaceHelp", true);
        HideChild("SplitScreenHelp", true);
        HideChild("ChampionshipHelp", true);
        HideChild("XboxLiveHelp", true);
        HideChild("SystemLinkHelp", true);

        // hide the full version message in the full version.
        HideChild("FullVersion", !Guide.IsTrialMode);

        // Accept callbacks start each mode. Focus callbacks swap help panels and, in trial mode,
        // set or clear the purchase flag.
        SetAcceptCallback("SingleRace", OnPlaySingleRace);
        SetAcceptCallback("Practice", OnPlayPractice);
        SetAcceptCallback("SplitScreen", OnPlaySplitScreen);
        SetAcceptCallback("Championship", OnPlayChampionship);
        SetAcceptCallback("XboxLive", OnPlayXboxLive);
        SetAcceptCallback("SystemLink", OnPlaySystemLink);

        SetGainFocusCallback("Practice", OnPracticeGainFocus);
        SetLoseFocusCallback("Practice", OnPracticeLoseFocus);
        SetGainFocusCallback("SingleRace", OnSingleRaceGainFocus);
        SetLoseFocusCallback("SingleRace", OnSingleRaceLoseFocus);
        SetGainFocusCallback("SplitScreen", OnSplitScreenGainFocus);
        SetLoseFocusCallback("SplitScreen", OnSplitScreenLoseFocus);
        SetGainFocusCallback("Championship", OnChampGainFocus);
        SetLoseFocusCallback("Championship", OnChampLoseFocus);
        SetGainFocusCallback("XboxLive", OnXboxLiveGainFocus);
        SetLoseFocusCallback("XboxLive", OnXboxLiveLoseFocus);
        SetGainFocusCallback("SystemLink", OnSystemLinkGainFocus);
        SetLoseFocusCallback("SystemLink", OnSystemLinkLoseFocus);

        mTrialMode = Guide.IsTrialMode;
        mMustPurchaseToContinue = false;
        // The SingleRace button colour is the base. In the full version the three locked modes
        // simply receive that same colour.
        TColor disabledColor = GetButtonColor("SingleRace");

        if (Guide.IsTrialMode)
        {
            // Example: a colour of 1, 1, 1 with alpha 0.8 becomes 0.7, 0.7, 0.7 and keeps alpha
            // 0.8.
            float rememberAlpha = disabledColor.GetAlpha();
            disabledColor *= 0.7f;  // otherwise *= screws up the alpha.
            disabledColor.SetAlpha(rememberAlpha);
        }

        SetButtonColor("Championship", disabledColor);
        SetButtonColor("XboxLive", disabledColor);
        SetButtonColor("SystemLink", disabledColor);

        // The dialog's accept is routed to OnPurchase. Any launcher opens the dialog while
        // mMustPurchaseToContinue is set.
        CWindowManager.SetAcceptCallback("FeatureNotAvailableDialog", OnPurchase);
    }


	//===========================================================================================
	//===========================================================================================
    protected override void OnClose()
    {
    }


	//===========================================================================================
	//===========================================================================================
    protected override void OnUpdate(TTime elapsed)
    {
        // trial mode has changed, recreate this window.
        if (mTrialMode != Guide.IsTrialMode)
        {
            // Closing and reopening by name runs OnOpen again, which resets colours, callbacks,
            // mTrialMode and the purchase flag.
            CloseThis();
            CWindowManager.OpenWindow("GameModeMenu");
        }

    }

    public override void OnCancel()
    {
        // Cancel backs out to the main menu after the base handling.
        base.OnCancel();

        CWindowManager.OpenWindow("MainMenu");
    }

	//===========================================================================================
	//===========================================================================================
    public static int GetCurrentCategory()
    {
        // Always returns BEGINNER. Each launcher uses it for the available car list, and the
        // single race also uses it for the driver count.
        return (int)ECategory.BEGINNER;
    }


    //===========================================================================================
    //===========================================================================================
    public static string GetChampionshipLengthSuffix()
    {
        // Returns an empty string if the ChampionshipLength child or its spinner is missing.
        string suffix = "";
        CWindow champLengthWindow = CWindowManager.GetChildWindow("GameModeMenu", "ChampionshipLength");
        if (champLengthWindow != null)
        {
            CSpinner spinnerWindow = champLengthWindow.GetChild("ChampionshipLengthSpinner") as CSpinner;
            if (spinnerWindow != null)
            {
                suffix = spinnerWindow.GetValueLabel();

                // up to and including the first space are dynamic text, strip that off.
                string[] strings = suffix.Split(' ');
                // Join skips only the first word: "3 RACES" gives "RACES", "10 races long" gives
                // "races long", and a label with no space gives an empty string.
                suffix = String.Join(" ", strings, 1, strings.Length - 1);
            }
        }
        return suffix;
    }

    //===========================================================================================
    // CALLBACKS
    //===========================================================================================
	//===========================================================================================
	//===========================================================================================
	private void OnPlayPractice()
	{
        // While the purchase flag is set, the dialog opens instead of the mode and the menu stays
        // open.
        if (mMustPurchaseToContinue)
        {
            CWindowManager.OpenWindow("FeatureNotAvailableDialog");
            return;
        }

        // The menu closes first. The callbacks registered next reopen it when the race window
        // closes or the preview is cancelled.
        CloseThis();
		
        CWindowManager.SetCloseCallback("RaceWindow", OnSingleRaceFinished);
        CWindowManager.SetCancelCallback("RacePreviewMenu", OnCancelSingleRacePreview);
        int category = GetCurrentCategory();
		// param is a local struct declared without new, so the compiler accepts passing it to
		// SetRaceParams only after every field is assigned. A field added to TParams must
		// therefore be set in each launcher.
		CRace.TParams param;
        param.mType = CRace.EType.PRACTICE;
		param.mTrackData = CDatabaseManager.GetTrackDB().GetRecord("11");
		// Practice uses one car, one human driver, one lap and no championship.
		param.mNumCars = 1;
		param.mNumHumanDrivers = 1;
		param.mSelectedCar = "00";
        param.mSelectedCar2 = "00";
		param.mSelectedColor = new TColor(1,0,1);
		param.mSelectedColor2 = new TColor(1,0,1);
		param.mSelectedFlag = null;
		param.mSelectedFlag2 = null;
        param.mSecondsToStart = 5;		// 5
        param.mSecondsAfterFinish = 4;	// 4
        param.mLaps = 1;
		param.mChampionship = null;
		param.mReverseTrack = false;
		param.mAutomaticGearbox = true;
		param.mAutomaticGearbox2 = true;
		param.mCarSetup = (int)CCarSetup.EIndex.BALANCED;
        param.mCarSetup2 = param.mCarSetup;
        param.mRemotePlayerNamesOn = false;
        // Auto-brake settings are read from both car setup windows as they stand now, before
        // either window is opened here.
        param.mAutoBrakes = CCarSetupWindow.GetAutobrakes("CarSetupWindow");
        param.mAutoBrakes2 = CCarSetupWindow.GetAutobrakes("CarSetupWindow2");

        CRaceWindow.SetRaceParams(param);

		// Practice hides the lap count on the preview, while the single race and split-screen
		// launchers show it.
		CWindowManager.HideChildWindow("RacePreviewMenu", "NumLaps", true);
        CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ChangeTrack", true);
        CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ReverseTrack", true);

        // setup the available cars.
        CArray<string> cars = CDatabaseManager.GetCategoryDB().GetAvailableCars(category.ToString());
        // Only the first car setup window receives the car list here; the split-screen launcher
        // fills both windows.
        CCarSetupWindow.SetAvailableCars("CarSetupWindow", cars);

        // Opens the single-player preview with split screen off, followed by the car setup window.
        CRacePreviewMenu.SetSplitScreen(false);
        CWindowManager.OpenWindow("RacePreviewMenu");
        CWindowManager.OpenWindow("CarSetupWindow");
	}


	//===========================================================================================
	//===========================================================================================
	private void OnPlaySingleRace()
	{
        if (mMustPurchaseToContinue)
        {
            CWindowManager.OpenWindow("FeatureNotAvailableDialog");
            return;
        }

        CloseThis();
		
        CWindowManager.SetCloseCallback("RaceWindow", OnSingleRaceFinished);
        CWindowManager.SetCancelCallback("RacePreviewMenu", OnCancelSingleRacePreview);
        int category = GetCurrentCategory();
		CRace.TParams param;
        param.mType = CRace.EType.SINGLE;
        param.mTrackData = CDatabaseManager.GetTrackDB().GetRecord("11");
        // The field is the human plus every driver of the current category. For example, 5 drivers
        // in that category give 6 cars.
        param.mNumCars = 1+CDatabaseManager.GetDriverDB().GetDriverCount(category);
		param.mNumHumanDrivers = 1;
        param.mSelectedCar = "00";
        param.mSelectedCar2 = "00";
        param.mSelectedColor = new TColor(1,0,1);
        param.mSelectedColor2 = new TColor(1,0,1);
		param.mSelectedFlag = null;
		param.mSelectedFlag2 = null;
        param.mSecondsToStart = 5;		// 5
        param.mSecondsAfterFinish = 4;	// 4
		// Four laps, and unlike practice the lap count stays visible on the preview.
		param.mLaps = 4;
		param.mChampionship = null;
		param.mReverseTrack = false;
		param.mAutomaticGearbox = true;
		param.mAutomaticGearbox2 = true;
		param.mCarSetup = (int)CCarSetup.EIndex.BALANCED;
        param.mCarSetup2 = param.mCarSetup;
        param.mRemotePlayerNamesOn = false;
        param.mAutoBrakes = CCarSetupWindow.GetAutobrakes("CarSetupWindow");
        param.mAutoBrakes2 = CCarSetupWindow.GetAutobrakes("CarSetupWindow2");

		CRaceWindow.SetRaceParams(param);

		CWindowManager.HideChildWindow("RacePreviewMenu", "NumLaps", false);
        CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ChangeTrack", true);
        CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ReverseTrack", true);

        // setup the available cars.
        CArray<string> cars = CDatabaseManager.GetCategoryDB().GetAvailableCars(category.ToString());
        CCarSetupWindow.SetAvailableCars("CarSetupWindow", cars);

        CRacePreviewMenu.SetSplitScreen(false);
        CWindowManager.OpenWindow("RacePreviewMenu");
        CWindowManager.OpenWindow("CarSetupWindow");
	}


	//===========================================================================================
	//===========================================================================================
	private void OnPlaySplitScreen()
	{
        if (mMustPurchaseToContinue)
        {
            CWindowManager.OpenWindow("FeatureNotAvailableDialog");
            return;
        }

        CloseThis();
		
        // The close callback is registered on the split-screen race window rather than
        // "RaceWindow".
        CWindowManager.SetCloseCallback("SplitScreenRaceWindow", OnSingleRaceFinished);
		CWindowManager.SetCancelCallback("RacePreviewMenu", OnCancelSingleRacePreview);
		CWindowManager.HideChildWindow("RacePreviewMenu", "NumLaps", false);
        CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ChangeTrack", true);
        CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ReverseTrack", true);

        int category = GetCurrentCategory();
		CRace.TParams param;
        param.mType = CRace.EType.SPLITSCREEN;
        param.mTrackData = CDatabaseManager.GetTrackDB().GetRecord("11");
		// Two cars, both driven by humans, for one lap; no computer drivers are added.
		param.mNumCars = 2;
		param.mNumHumanDrivers = 2;
        param.mSelectedCar = "00";
        param.mSelectedCar2 = "00";
        param.mSelectedColor = new TColor(1, 0, 1);
        param.mSelectedColor2 = new TColor(1, 0, 1);
		param.mSelectedFlag = null;
		param.mSelectedFlag2 = null;
        param.mSecondsToStart = 5;		// 5
        param.mSecondsAfterFinish = 4;	// 4
		param.mLaps = 1;
		param.mChampionship = null;
		param.mReverseTrack = false;
		param.mAutomaticGearbox = true;
		param.mAutomaticGearbox2 = true;
		param.mCarSetup = (int)CCarSetup.EIndex.BALANCED;
        param.mCarSetup2 = param.mCarSetup;
        param.mRemotePlayerNamesOn = false;
        param.mAutoBrakes = CCarSetupWindow.GetAutobrakes("CarSetupWindow");
        param.mAutoBrakes2 = CCarSetupWindow.GetAutobrakes("CarSetupWindow2");

		CRaceWindow.SetRaceParams(param);

        // setup the available cars.
        CArray<string> cars = CDatabaseManager.GetCategoryDB().GetAvailableCars(category.ToString());
        CCarSetupWindow.SetAvailableCars("CarSetupWindow", cars);
        // Both players' car setup windows receive the same car list.
        CCarSetupWindow.SetAvailableCars("CarSetupWindow2", cars);

        // The player-two start window opens next, in place of the race preview.
        CWindowManager.OpenWindow("Player2StartWindow");   // open P2 start
	}


    //===========================================================================================
    //===========================================================================================
    private void OnPlayChampionship()
    {
        if (mMustPurchaseToContinue)
        {
            CWindowManager.OpenWindow("FeatureNotAvailableDialog");
            return;
        }

        CloseThis();
            
        // Setup the type of championship.
        CChampionshipWindow.SetMode(CChampionship.EMode.POINTS);

        // Championships launched here use POINTS mode, which FillResults routes to the points
        // table rather than the rally times.
        CWindowManager.OpenWindow("ChampionshipWindow");
    }


    //===========================================================================================
    //===========================================================================================
    private void OnPlayXboxLive()
    {
        if (mMustPurchaseToContinue)
        {
            CWindowManager.OpenWindow("FeatureNotAvailableDialog");
            return;
        }

        // Live play needs a profile that is allowed online. Otherwise the menu stays open and a
        // dialog offers sign-in.
        if (CProfileManager.Global().CanGetProfile() &&
            CProfileManager.Global().GetProfile().OnlineAllowed())
        {
            CloseThis();

            // The same sessions window serves both Live and system link, and this flag chooses
            // between them.
            CSessionsWindow.SetLiveSession(true);

            CWindowManager.OpenWindow("SessionsWindow");
        }
        else
        {
            // show the message box that we cannot play online.
            CWindowManager.SetAcceptCallback("ProfileCannotPlayOnlineDialog", OnConfirmSignIn);
            CWindowManager.OpenWindow("ProfileCannotPlayOnlineDialog");
        }
    }

    //===========================================================================================
    //===========================================================================================
    private void OnPlaySystemLink()
    {
        if (mMustPurchaseToContinue)
        {
            CWindowManager.OpenWindow("FeatureNotAvailableDialog");
            return;
        }

        CloseThis();

        CSessionsWindow.SetLiveSession(false);

        CWindowManager.OpenWindow("SessionsWindow");
    }


	//===========================================================================================
	//===========================================================================================
    private void OnSingleRaceFinished()
	{
        // Clears the race window's close callback so a later close does not reopen the menu, then
        // returns here.
        CWindowManager.SetCloseCallback("RaceWindow", null);
        CWindowManager.OpenWindow("GameModeMenu");
	}

    //===========================================================================================
    //===========================================================================================
    private void OnCancelSingleRacePreview()
    {
        // Closes the preview, clears its cancel callback, and returns to this menu. Each launcher
        // sets the callback again.
        CWindowManager.CloseWindow("RacePreviewMenu");

        // removed CarSetupWindow so we don't have to close it here.

        CWindowManager.SetCancelCallback("RacePreviewMenu", null);
        CWindowManager.OpenWindow("GameModeMenu");
    }


	//===========================================================================================
	//===========================================================================================
    void OnPracticeGainFocus()
    {
        // Focus on an unlocked mode hides the full version message and clears the purchase flag
        // before showing its help.
        ShowFullVersionMessage(false);
        CWindowManager.OpenChildWindow("GameModeMenu", "PracticeHelp");
    }
    void OnPracticeLoseFocus()
    {
        CWindowManager.CloseChildWindow("GameModeMenu", "PracticeHelp");
    }

    void OnSingleRaceGainFocus()
    {
        ShowFullVersionMessage(false);
        CWindowManager.OpenChildWindow("GameModeMenu", "SingleRaceHelp");
    }
    void OnSingleRaceLoseFocus()
    {
        CWindowManager.CloseChildWindow("GameModeMenu", "SingleRaceHelp");
    }

    void OnSplitScreenGainFocus()
    {
        ShowFullVersionMessage(false);
        CWindowManager.OpenChildWindow("GameModeMenu", "SplitScreenHelp");
    }
    void OnSplitScreenLoseFocus()
    {
        CWindowManager.CloseChildWindow("GameModeMenu", "SplitScreenHelp");
    }

    void OnChampGainFocus()
    {
        // Locked modes show their help and, in trial mode, the full version message with the
        // purchase flag set; losing focus undoes both.
        CWindowManager.OpenChildWindow("GameModeMenu", "ChampionshipHelp");
        ShowFullVersionMessage(true);
    }
    void OnChampLoseFocus()
    {
        CWindowManager.CloseChildWindow("GameModeMenu", "ChampionshipHelp");
        ShowFullVersionMessage(false);
    }

    void OnXboxLiveGainFocus()
    {
        CWindowManager.OpenChildWindow("GameModeMenu", "XboxLiveHelp");
        ShowFullVersionMessage(true);
    }
    void OnXboxLiveLoseFocus()
    {
        CWindowManager.CloseChildWindow("GameModeMenu", "XboxLiveHelp");
        ShowFullVersionMessage(false);
    }

    void OnSystemLinkGainFocus()
    {
        CWindowManager.OpenChildWindow("GameModeMenu", "SystemLinkHelp");
        ShowFullVersionMessage(true);
    }
    void OnSystemLinkLoseFocus()
    {
        CWindowManager.CloseChildWindow("GameModeMenu", "SystemLinkHelp");
        ShowFullVersionMessage(false);
    }

    private TColor GetButtonColor(string buttonName)
    {
        // A missing child, or one that is not a CButton, yields a default TColor.
        TColor retVal = new TColor();
        CWindow buttonWindow = GetChild(buttonName);
        if (buttonWindow != null)
        {
            CButton button = buttonWindow as CButton;
            if (button != null)
            {
                retVal = button.GetColor();
            }
        }

        return retVal;
    }

    private void SetButtonColor(string buttonName, TColor col)
    {
        // Does nothing if the child is missing or is not a CButton.
        CWindow buttonWindow = GetChild(buttonName);
        if (buttonWindow != null)
        {
            CButton button = buttonWindow as CButton;
            if (button != null)
            {
                button.ChangeColor(col);
            }
        }
    }

    private void ShowFullVersionMessage(bool show)
    {
        // Outside trial mode neither the message nor the flag changes, so mMustPurchaseToContinue
        // stays false after OnOpen.
        if (Guide.IsTrialMode)
        {
            HideChild("FullVersion", !show);
            mMustPurchaseToContinue = show;
        }
    }

    private void OnPurchase()
    {
        // see if we can buy the game
        if (CProfileManager.Global().CanGetProfile() && 
            CProfileManager.Global().GetProfile().PurchaseAllowed())
        {
            // Opens the marketplace for the player index reported by CReader.First().
            Guide.ShowMarketplace(CReader.First().GetCurrentPlayerIndex());
        }
        else
        {
            // show the message box that we cannot purchase the game.
            CWindowManager.SetAcceptCallback("ProfileCannotPurchaseDialog", OnConfirmSignIn);
            CWindowManager.OpenWindow("ProfileCannotPurchaseDialog");
        }
    }

    private void OnConfirmSignIn()
    {
        // Requests one sign-in pane limited to online profiles, as the Guide.ShowSignIn parameters
        // specify.
        Guide.ShowSignIn(1, true);
    }
}
