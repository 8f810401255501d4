/*
 * Runs a championship or rally series by registering close, accept and cancel callbacks on other
 * named windows and reacting as they close. OnOpen builds a new championship from the mode stored
 * by SetMode and the game mode menu's category, then opens the race preview and car setup windows.
 * When a race window closes, its results are stored, sorted and shown. Closing the results window
 * then leads to the over window, the save dialog or the next race preview. mFinished and
 * mJustLoaded carry state between these callbacks, so SetMode must run before the window opens.
 */
using System;
using Microsoft.Xna.Framework;
using Framework;
using Framework.Gui;
using Framework.Gfx;


public class CChampionshipWindow : CWindow
{
	/// <summary>
	/// Created in OnOpen and cleared in OnClose; every callback here dereferences it, so they
	/// assume the window is open.
	/// </summary>
	private CChampionship		mChamp;
	/// <summary>
	/// Set from MoveToNextEvent after a completed race and read when the results window closes to
	/// choose the over window.
	/// </summary>
	private bool				mFinished;
	/// <summary>
	/// Starts as POINTS and changes only through SetMode.
	/// </summary>
	private CChampionship.EMode	mMode;
	/// <summary>
	/// True while a resumed classification is on screen; closing a results window then opens
	/// nothing from here. A completed race clears it.
	/// </summary>
	private bool				mJustLoaded;

	public CChampionshipWindow(String name, int renderOrder)
		: base(name, new Rectangle(), CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true)
	{
		mChamp = null;
		mFinished = false;
		mMode = CChampionship.EMode.POINTS;
		mJustLoaded = false;
	}
	
	/// <summary>
	/// Builds one-lap race parameters for the championship's current track, with one human driver
	/// and as many cars as the championship has drivers. The second-player fields get the same
	/// defaults. Must be rerun whenever the current event changes.
	/// </summary>
	void SetupRaceParams()
	{
		String trackName = mChamp.GetCurrentTrackName();

		CRace.TParams param;
        
		// RALLY mode gives a rally race; any other mode gives a championship race.
		param.mType                 = (mMode == CChampionship.EMode.RALLY ) ? CRace.EType.RALLY : CRace.EType.CHAMPIONSHIP;
		param.mTrackData            = CDatabaseManager.GetTrackDB().GetRecord(trackName);
		param.mNumCars              = mChamp.GetNumDrivers();
		param.mNumHumanDrivers      = 1;
		param.mSelectedCar          = "00";
		param.mSelectedCar2         = "00";
		param.mSelectedColor        = new TColor(1,0,1);
		param.mSelectedColor2       = new TColor(1,0,1);
		param.mSelectedFlag         = null;
		param.mSelectedFlag2        = null;
		param.mSecondsToStart       = 5;
		param.mSecondsAfterFinish   = 4;
		param.mLaps                 = 1;
		param.mChampionship         = mChamp;
		param.mReverseTrack         = mChamp.GetCurrentTrackReverse();
        param.mAutomaticGearbox     = true;
        param.mAutomaticGearbox2    = true;
		param.mCarSetup             = 0;
		param.mCarSetup2            = 0;
        param.mRemotePlayerNamesOn  = false;
        param.mAutoBrakes           = CCarSetupWindow.GetAutobrakes("CarSetupWindow");
        param.mAutoBrakes2          = CCarSetupWindow.GetAutobrakes("CarSetupWindow2");

		// The parameters go through CRaceWindow's static setter, so the last call before a race
		// decides its settings.
		CRaceWindow.SetRaceParams(param);
	}

	protected override void OnOpen()
	{
		int category = CGameModeMenu.GetCurrentCategory();

		// A new championship object replaces any earlier one on every open, built from the mode,
		// the category and the menu's length suffix.
		mChamp = CChampionship.Create(mMode, category, CGameModeMenu.GetChampionshipLengthSuffix());
		mFinished = false;

		// After these windows close, we have some things to do
		CWindowManager.SetCloseCallback("RaceWindow",                 new CWindow.Callback(OnRaceWindowClosed));
		// Both results windows share one handler; which one is opened is decided by the
		// championship mode.
		CWindowManager.SetCloseCallback("ChampionshipResultsWindow",  new CWindow.Callback(OnResultsWindowClosed));
		CWindowManager.SetCloseCallback("RallyResultsWindow",         new CWindow.Callback(OnResultsWindowClosed));

		// Change some options in the race preview menu when in championship mode
		CWindowManager.SetCancelCallback("RacePreviewMenu", new CWindow.Callback(OnCancelRacePreviewMenu));
		CWindowManager.HideChildWindow("RacePreviewMenu", "NumLaps", false);

		// The track comes from the championship, so the track change and reverse options lose
		// focus in the preview.
		CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ChangeTrack", false);
		CWindowManager.EnableChildWindowFocus("RacePreviewMenu", "ReverseTrack", false);

		// Setup what we are to do on cancel
		CWindowManager.SetAcceptCallback("QuitChampionshipDialog", new CWindow.Callback(OnConfirmQuitChampionship));
		// Both quit dialogs end the series the same way.
		CWindowManager.SetAcceptCallback("QuitRallyDialog", new CWindow.Callback(OnConfirmQuitChampionship));
		CWindowManager.SetAcceptCallback("SaveProgressDialog", new CWindow.Callback(OnConfirmSaveProgress));
		CWindowManager.SetCancelCallback("SaveProgressDialog", new CWindow.Callback(OnCancelSaveProgress));
		CWindowManager.SetAcceptCallback("ContinueSavedGameDialog", new CWindow.Callback(OnContinueSavedGame));
		CWindowManager.SetCancelCallback("ContinueSavedGameDialog", new CWindow.Callback(OnDiscardSavedGame));
		CWindowManager.SetCloseCallback("ChampionshipOverWindow", new CWindow.Callback(OnOverWindowClosed));

		// Setup current track, with optional track change
		CRacePreviewMenu.SetCurrentTrack(mChamp.GetCurrentTrackName());
		CRacePreviewMenu.SetReverseTrack(mChamp.GetCurrentTrackReverse());

		SetupRaceParams();

		// Make available cars also for championship mode
		CArray<String> cars = CDatabaseManager.GetCategoryDB().GetAvailableCars(category.ToString());
		// Only the first player's car setup window gets the category's car list.
		CCarSetupWindow.SetAvailableCars("CarSetupWindow", cars);

		// Update pieces of the preview windows
		CRacePreviewMenu.SetSplitScreen(false);

		// Show the windows
		CWindowManager.OpenWindow("RacePreviewMenu");
		CWindowManager.OpenWindow("CarSetupWindow");

		// Check if we have to give continue saved game
		if (mChamp.GetCurrentEvent() > 0)
		{
			// A current event above zero means the championship is already past its first race, so
			// the player picks resume or discard.
			CWindowManager.OpenWindow("ContinueSavedGameDialog");
		}
	}

	/// <summary>
	/// Unhooks the callbacks so the other windows stop calling into this one once it is closed.
	/// </summary>
	protected override void OnClose()
	{
		mChamp = null;

		CWindowManager.SetCloseCallback("RaceWindow", null);
		CWindowManager.SetCloseCallback("ChampionshipResultsWindow", null);
		CWindowManager.SetCloseCallback("RallyResultsWindow", null);
		CWindowManager.SetCancelCallback("RacePreviewMenu", null);
		CWindowManager.SetAcceptCallback("QuitChampionshipDialog", null);
		CWindowManager.SetAcceptCallback("QuitRallyDialog", null);
		CWindowManager.SetCloseCallback("ChampionshipOverWindow", null);
	}

	protected override void OnUpdate(TTime elapsed)
	{
	}

	/// <summary>
	/// The close callbacks are removed before closing and restored after. Otherwise the close would
	/// re-enter OnResultsWindowClosed and reopen the save dialog or the preview a second time.
	/// </summary>
	void CloseClassificationWindowWithoutCallback()
	{
		CWindowManager.SetCloseCallback("ChampionshipResultsWindow", null);
		CWindowManager.SetCloseCallback("RallyResultsWindow", null);

		CWindowManager.CloseWindow(
			(mChamp.GetMode() == CChampionship.EMode.RALLY) ? 
			"RallyResultsWindow" : "ChampionshipResultsWindow");

		CWindowManager.SetCloseCallback("ChampionshipResultsWindow",  new CWindow.Callback(OnResultsWindowClosed));
		CWindowManager.SetCloseCallback("RallyResultsWindow",         new CWindow.Callback(OnResultsWindowClosed));
	}

	void OnRaceWindowClosed()
	{
		CRaceWindow window = CWindowManager.GetWindow("RaceWindow") as CRaceWindow;

		if (window != null)
		{
			CRaceWindow.TResults results = window.GetRaceResults();

			// An incomplete race records nothing and does not advance the event, so the same track
			// is offered again.
			if (results.mRaceCompleted)
			{
				mJustLoaded = false;

				mChamp.UpdateDriverResults(
					results.mDriverNames,
					results.mDriverPoints,
					results.mDriverTimes);

				// Rally standings are sorted by time and points standings by points; both fill the
				// same results view.
				if (mChamp.GetMode() == CChampionship.EMode.RALLY)
				{
					mChamp.SortByTime();
					CChampionshipResultsWindow.FillResults(mChamp);
					CWindowManager.OpenWindow("RallyResultsWindow");
				}
				else
				{
					mChamp.SortByPoints();
					CChampionshipResultsWindow.FillResults(mChamp);
					CWindowManager.OpenWindow("ChampionshipResultsWindow");
				}

				// MoveToNextEvent returning false means no event remains; the flag is acted on
				// only when the results window closes.
				mFinished = !mChamp.MoveToNextEvent();
			}
			else
			{
				ContinueToNextRace();
			}
		}
	}

	/// <summary>
	/// Chooses the over window when finished, the save dialog when the profile allows saving, and
	/// otherwise the next race. Nothing happens while a loaded classification is shown.
	/// </summary>
	void OnResultsWindowClosed()
	{
		if (mFinished)
		{
			CChampionshipOverWindow overWindow = CWindowManager.GetWindow("ChampionshipOverWindow") as CChampionshipOverWindow;

			if (overWindow != null)
			{
				overWindow.SetChampionship(mChamp);
			}

			CWindowManager.OpenWindow("ChampionshipOverWindow");
		}
		else if (! mJustLoaded)
		{
			// Check if we have to save progress or if it is a quick championship
			if (CProfileManager.Global().CanGetProfile() && CProfileManager.Global().GetProfile().IsSavingEnabled())
			{
				// The results window is reopened so it stays visible behind the save dialog, whose
				// handlers later close it without a callback.
				CWindowManager.OpenWindow((mChamp.GetMode() == CChampionship.EMode.RALLY) ? "RallyResultsWindow" : "ChampionshipResultsWindow");
				CWindowManager.OpenWindow("SaveProgressDialog");
			}
			else
			{
				ContinueToNextRace();
			}
		}

		// No window pops up if the just loaded classification is being discarded
	}

	/// <summary>
	/// Refreshes the race parameters and the preview for the current event, then shows the preview
	/// in single-screen mode.
	/// </summary>
	void ContinueToNextRace()
	{
		SetupRaceParams();
		CRacePreviewMenu.SetCurrentTrack(mChamp.GetCurrentTrackName());
		CRacePreviewMenu.SetReverseTrack(mChamp.GetCurrentTrackReverse());
		CRacePreviewMenu.SetSplitScreen(false);

		CWindowManager.OpenWindow("RacePreviewMenu");
	}

	void OnOverWindowClosed()
	{
		base.CloseThis();

		// Go back to the game mode menu
		CWindowManager.OpenWindow("GameModeMenu");
	}

	/// <summary>
	/// Cancelling the preview asks for confirmation instead of leaving the series.
	/// </summary>
	void OnCancelRacePreviewMenu()
	{
		CWindowManager.OpenWindow((mMode == CChampionship.EMode.RALLY) ? "QuitRallyDialog" : "QuitChampionshipDialog");
	}

	void OnConfirmQuitChampionship()
	{
		// Close everything
		CWindowManager.CloseWindow("RacePreviewMenu");
		base.CloseThis();

		// Go back to the game mode menu
		CWindowManager.OpenWindow("GameModeMenu");
	}

	/**
	 * To be called externally to set the championship/rally mode
	 */
	public static void SetMode(CChampionship.EMode mode)
	{
	    // Finds the window registered as "ChampionshipWindow"; if there is none, the mode is left
	    // unchanged.
	    CChampionshipWindow champWindow = CWindowManager.GetWindow("ChampionshipWindow") as CChampionshipWindow;

	    if (champWindow != null)
	    {
		    champWindow.mMode = mode;
	    }
	}

	/// <summary>
	/// Saves only when a storage device is connected. Otherwise it shows the disconnected dialog
	/// and turns saving off, so later results skip the save dialog and go straight to the next
	/// race. Both paths continue to the next race.
	/// </summary>
	void OnConfirmSaveProgress()
	{
		// Save classification, and scores
		if (CProfileManager.Global().CanGetProfile())
		{
			if (CProfileManager.Global().GetProfile().StorageDeviceConnected())
			{
				mChamp.SaveProgress();
				CProfileManager.Global().GetProfile().SaveScores();
			}
			else
			{
				CWindowManager.OpenWindow("DeviceDisconnectedDialog");
				CProfileManager.Global().GetProfile().EnableSaving(false);
			}
		}

		CloseClassificationWindowWithoutCallback();
		ContinueToNextRace();
	}

	void OnCancelSaveProgress()
	{
		CloseClassificationWindowWithoutCallback();
		ContinueToNextRace();
	}

	void OnContinueSavedGame()
	{
		// Set before opening the results so that closing them opens no further window.
		mJustLoaded = true;
		CChampionshipResultsWindow.FillResults(mChamp);
		CWindowManager.OpenWindow((mChamp.GetMode() == CChampionship.EMode.RALLY) ?
			"RallyResultsWindow" : "ChampionshipResultsWindow");
	}

	/// <summary>
	/// The championship is reset and the setup and preview windows are closed. ContinueToNextRace
	/// then reopens only the preview, for the reset championship's current track.
	/// </summary>
	void OnDiscardSavedGame()
	{
		// Discard championship and setup new one, and close the car setup window created before
		mChamp.Reset();
		CWindowManager.CloseWindow("CarSetupWindow");
		CWindowManager.CloseWindow("RacePreviewMenu");
		ContinueToNextRace();
	}
}
