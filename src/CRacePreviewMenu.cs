/*
 * Runs the pre-race menu where the player picks a track, lap count, gearbox, setup and reverse
 * direction. On start, these choices are written into the race parameters along with both
 * car-setup windows' cars, colors, flags and brake settings. In trial mode, tracks not available
 * in the demo are locked: starting then opens a purchase dialog, which leads to the marketplace or
 * to sign-in. The window closes and reopens itself when the trial state changes, so its layout is
 * rebuilt. Static helpers let other code set the track, the reverse direction and the split-screen
 * flag on the registered "RacePreviewMenu" window.
 */
using System.Xml;
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

public class CRacePreviewMenu : CWindow {
    public CRacePreviewMenu(string name, Rectangle rect, int renderOrder) : base(name, rect, CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true) {
        mSelectedTrack = null;
        mSelectedLaps = 2;
        // The track names are read once, in the constructor; the spinner's index selects among
        // them.
        mAvailableTracks = CDatabaseManager.GetTrackDB().GetTrackNames(true);
        mCarIsLocked = false;
        mTrackIsLocked = false;
        mSplitScreen = false;
    }
    public static CWindow Create(string name, Rectangle rect, int renderOrder) {
        return new CRacePreviewMenu(name, rect, renderOrder);
    }

    protected override void OnOpen() {
        mSelectedTrack = null;
        mCarIsLocked = false;
        mTrackIsLocked = false;

        // Saved so OnUpdate can detect a change in the trial state.
        mTrialMode = Guide.IsTrialMode;

        SetAcceptCallback("StartRace", new Callback(OnStartRace));
        SetAcceptCallback("CarSetup", new Callback(OnCarSetup));

        // The "full version" notices are hidden outside trial mode.
        HideChild("FullVersion", !Guide.IsTrialMode);
        HideChild("TrackPreviewFullVersion", !Guide.IsTrialMode);

        // Accepting this dialog, which OnStartRace opens for locked content, leads to OnPurchase.
        CWindowManager.SetAcceptCallback("FeatureNotAvailableDialog", new CWindow.Callback(OnPurchase));

        CSpinner change = GetSpinner("ChangeTrack", "ChangeTrackSpinner");
        if (change != null) {
            change.SetChangeValueCallback(new CSpinner.ChangeValueCallback(OnTrackSelection));
            // The spinner's maximum is the last valid index, so with 6 tracks it ranges 0 to 5.
            change.SetMaxValue(mAvailableTracks.Size() - 1);
            // The spinner keeps its track between opens: select it, with its preview and lock.
            OnTrackSelection(change.GetValue());
        }

        CSpinner laps = GetSpinner("NumLaps", "NumLapsSpinner");
        if (laps != null) {
            laps.SetChangeValueCallback(new CSpinner.ChangeValueCallback(OnNumLapsSelection));

            // mSplitScreen chooses which set of race parameters is read, so SetSplitScreen must be
            // called before the menu opens.
            CRace.TParams race = CRaceWindow.GetRaceParams(mSplitScreen);
            bool isFinite = (race.mType == CRace.EType.CHAMPIONSHIP || race.mType == CRace.EType.RALLY);
            // Championship and rally races need at least 2 laps; other types allow 0.
            laps.SetMinValue(isFinite ? 2 : 0);
            // The spinner starts on the laps the game mode set in the race parameters.
            laps.SetValue(race.mLaps);
            OnNumLapsSelection(laps.GetValue());
        }
    }

    protected override void OnClose() { }

    protected override void OnUpdate(TTime elapsed) {
        if (mTrialMode != Guide.IsTrialMode) {
            CloseThis();
            CWindowManager.OpenWindow("RacePreviewMenu"); // reopen with a new layout
        }
    }

    void OnStartRace() {
        // mCarIsLocked is cleared on open, so in practice only a track locked in trial mode blocks
        // the start here.
        if (mCarIsLocked || mTrackIsLocked) {
            CWindowManager.OpenWindow("FeatureNotAvailableDialog");
        } else {
            CRace.TParams race = CRaceWindow.GetRaceParams(mSplitScreen);

            // The two setup windows supply the first and second player's car, color and flag.
            race.mSelectedCar = CCarSetupWindow.GetSelectedCar("CarSetupWindow");
            race.mSelectedCar2 = CCarSetupWindow.GetSelectedCar("CarSetupWindow2");
            race.mSelectedColor = CCarSetupWindow.GetSelectedColor("CarSetupWindow");
            race.mSelectedColor2 = CCarSetupWindow.GetSelectedColor("CarSetupWindow2");
            race.mSelectedFlag = CCarSetupWindow.GetSelectedFlag("CarSetupWindow");
            race.mSelectedFlag2 = CCarSetupWindow.GetSelectedFlag("CarSetupWindow2");

            if (mSelectedTrack != null) {
                // With no track selected, the race parameters keep whatever track data they
                // already hold.
                race.mTrackData = CDatabaseManager.GetTrackDB().GetRecord(mSelectedTrack);
            }

            race.mAutomaticGearbox = GetGearboxIsAutomatic();
            race.mCarSetup = GetCarSetupIndex();
            // Practice (lap count hidden) always uses 99 laps regardless of the spinner.
            race.mLaps = (race.mType == CRace.EType.PRACTICE) ? 99 : mSelectedLaps;

            // The reverse setting is only read when its row can take focus; otherwise the
            // parameters keep their previous value. Index 1 means reversed.
            CWindow revWin = GetChild("ReverseTrack");
            if (revWin != null) {
                if (revWin.CanGetFocus()) {
                    CSpinner revSpin = revWin.GetChild("ReverseTrackSpinner") as CSpinner;
                    if (revSpin != null) {
                        race.mReverseTrack = (revSpin.GetValue() == 1);
                    }
                }
            }

            race.mAutoBrakes = CCarSetupWindow.GetAutobrakes("CarSetupWindow");
            race.mAutoBrakes2 = CCarSetupWindow.GetAutobrakes("CarSetupWindow2");

            // The parameters are stored before this window closes and the loading window opens.
            CRaceWindow.SetRaceParams(race);

            CloseThis();

            CLoadingWindow.SetSplitScreen(race.mType == CRace.EType.SPLITSCREEN);
            CWindowManager.OpenWindow("LoadingWindow");
        }
    }

    void OnCarSetup() {
        CWindowManager.OpenWindow("CarSetupWindow");
    }

    void OnTrackSelection(int value) {
        CSpinner change = GetSpinner("ChangeTrack", "ChangeTrackSpinner");
        // Out-of-range values are ignored, which leaves the previous track and preview in place.
        if (change != null && mAvailableTracks != null && value >= 0 && value < mAvailableTracks.Size()) {

            mSelectedTrack = mAvailableTracks.Get(value);
            CTrackDatabase.TRecord record = CDatabaseManager.GetTrackDB().GetRecord(mSelectedTrack);

            string textureName = record.mPreviewImage;

            CWindow window = GetChild("TrackPreviewWindow");
            if (window != null) {
                window.SetBackground(textureName);
            }

            // Lock state and notices are only touched in trial mode. The full-version message
            // shows if either the car or the track is locked.
            if (Guide.IsTrialMode) {
                mTrackIsLocked = !record.mAvailableInDemo;
                ShowFullVersionMessage(mCarIsLocked || mTrackIsLocked);

                HideChild("TrackPreviewFullVersion", record.mAvailableInDemo);
            }
        }
    }
    void OnNumLapsSelection(int value) {
        CSpinner laps = GetSpinner("NumLaps", "NumLapsSpinner");
        if (laps != null) {
            // The lap count is parsed from the label the spinner displays, not from the index
            // argument. XmlConvert throws if that label is not an integer.
            mSelectedLaps = XmlConvert.ToInt32(laps.GetValueLabel());
        }
    }

    public static void SetCurrentTrack(string trackName) {
        CRacePreviewMenu racePreviewMenu = CWindowManager.GetWindow("RacePreviewMenu") as CRacePreviewMenu;
        if (racePreviewMenu != null) {
            CSpinner change = racePreviewMenu.GetSpinner("ChangeTrack", "ChangeTrackSpinner");
            if (change != null) {
                CArray<string> tracks = racePreviewMenu.mAvailableTracks;
                if (tracks != null) {
                    // An unknown track name gives a negative index and leaves the selection
                    // unchanged.
                    int index = tracks.GetIndex(trackName);
                    if (index >= 0) {
                        change.SetValue(index);
                    }
                }
            }
        }
    }

    public static void SetReverseTrack(bool reverse) {
        CRacePreviewMenu racePreviewMenu = CWindowManager.GetWindow("RacePreviewMenu") as CRacePreviewMenu;
        if (racePreviewMenu != null) {
            CSpinner rev = racePreviewMenu.GetSpinner("ReverseTrack", "ReverseTrackSpinner");
            if (rev != null) {
                // Index 1 means reversed, matching how OnStartRace reads this spinner.
                rev.SetValue(reverse ? 1 : 0);
            }
        }
    }

    public static void SetSplitScreen(bool split) {
        CRacePreviewMenu racePreviewMenu = CWindowManager.GetWindow("RacePreviewMenu") as CRacePreviewMenu;
        if (racePreviewMenu != null) {
            racePreviewMenu.mSplitScreen = split;
        }
    }

    bool GetGearboxIsAutomatic() {
        // Defaults to automatic when the spinner is missing; index 0 means automatic.
        bool isAutomatic = true;
        CSpinner gearbox = GetSpinner("Gearbox", "GearboxSpinner");
        if (gearbox != null) {
            isAutomatic = (gearbox.GetValue() == 0);
        }
        return isAutomatic;
    }
    int GetCarSetupIndex() {
        // Defaults to setup 0 when the spinner is missing.
        int index = 0;
        CSpinner setup = GetSpinner("Setup", "SetupSpinner");
        if (setup != null) {
            index = setup.GetValue();
        }
        return index;
    }

    void ShowFullVersionMessage(bool show) {
        if (Guide.IsTrialMode) {
            HideChild("FullVersion", !show);
        }
    }
    void OnPurchase() {
        // Opens the marketplace for the current player when the profile allows purchases.
        // Otherwise a dialog offers sign-in.
        if (CProfileManager.Global().CanGetProfile() && CProfileManager.Global().GetProfile().PurchaseAllowed()) {
            Guide.ShowMarketplace(CReader.First().GetCurrentPlayerIndex());
        } else {
            CWindowManager.SetAcceptCallback("ProfileCannotPurchaseDialog", new CWindow.Callback(OnConfirmSignIn));
            CWindowManager.OpenWindow("ProfileCannotPurchaseDialog");
        }
    }
    void OnConfirmSignIn() {
        // Opens the XNA sign-in guide with one pane, limited to online profiles.
        Guide.ShowSignIn(1, true);
    }

    CArray<string> mAvailableTracks;
    string mSelectedTrack;
    int mSelectedLaps;
    bool mCarIsLocked;
    bool mTrackIsLocked;
    bool mTrialMode;
    bool mSplitScreen;
};
