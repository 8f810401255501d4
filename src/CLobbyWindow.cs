/*
 * Runs the online multiplayer lobby. Only the host can change track, lap count and direction with
 * spinners, and each change is broadcast as a RACE_SETUP message. Other players receive those
 * messages in OnMessage and apply them with the Force methods, which update the spinners without
 * sending again. When the host starts the race, a START_RACE message reaches the other players,
 * who start through the same OnStartRace path once their local player is ready. The window
 * registers as a message receiver on open and unregisters on close. It refreshes the remote player
 * list every few updates.
 */
using System;
using System.Xml;
using Microsoft.Xna.Framework;
using Framework;
using Framework.Gui;
using Framework.Input;
using Framework.Gfx;
using Framework.Online;

/// <summary>
/// Type definitions
/// </summary>

/// <summary>
/// Declarations
/// </summary>
public class CLobbyWindow : CWindow, IMessageReceiver
{
    /// <summary>
    /// Constants
    /// </summary>
    const int mRaceSetupMsgCode = (int)EMessage.RACE_SETUP;
    const int mStartGameMsgCode = (int)EMessage.START_RACE;

    /// <summary>
    /// Attributes
    /// </summary>
    private CArray<string> mAvailableTracks;
    /// <summary>
    /// Null until a track is chosen. OnConfirmStartRace only sets track data when this is not null.
    /// </summary>
    private string mSelectedTrack;
    private int mSelectedLaps;
    private bool mSelectedReverse;
    /// <summary>
    /// Counts OnUpdate calls. Zero forces the race-in-progress label to refresh, and the count also
    /// sets the rate of player list refreshes.
    /// </summary>
    private int mUpdateCount;
    private bool mRaceInProgress;

    /// <summary>
    /// Methods
    /// </summary>
    public CLobbyWindow(string name, Rectangle rect, int renderOrder) :
        base(name, rect, CEngine.GetScene((int)ESceneId.MAIN), renderOrder, true)
    {
        // Create list of available tracks
        mAvailableTracks = CDatabaseManager.GetTrackDB().GetTrackNames(true);

        // Track
        mSelectedTrack = null;

        // Laps
        mSelectedLaps = 2;

        // Reverse
        mSelectedReverse = false;
    }

    public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        return new CLobbyWindow(name, rect, renderOrder);
    }
    protected override void OnOpen()
    {
        // Register for callbacks
        CPlayer localPlayer = CSession.Global().GetLocalPlayer();
        if (localPlayer != null)
        {
            // Without this registration OnMessage would not receive setup or start messages.
            localPlayer.AddMessageReceiver(this);
        }

        // Set local player as ready
        CSession.Global().NotifyLocalPlayerReady(true);

        // Register for the confirmation dialog
        CWindowManager.SetAcceptCallback("QuitLobbyDialog", OnConfirmQuitLobby);

        // Register for buttons
        SetAcceptCallback("CarSetup", OnCarSetup);

        // Reset track
        mSelectedTrack = null;
        mUpdateCount = 0;
        mRaceInProgress = CSession.Global().IsPlaying();

        // Disable controls for non-host players
        if (CSession.Global().IsHost() == true)
        {
            // Only the host sees the start button and can focus the race setting controls. Other
            // players only see settings pushed from the host.
            HideChild("StartRace", false);
            SetAcceptCallback("StartRace", OnStartRace);

            // Enable race parameter controls
            CWindowManager.EnableChildWindowFocus("LobbyWindow", "ChangeTrack", true);
            CWindowManager.EnableChildWindowFocus("LobbyWindow", "ReverseTrack", true);
            CWindowManager.EnableChildWindowFocus("LobbyWindow", "NumLaps", true);
        }
        else
        {
            HideChild("StartRace", true);

            // Disable race parameter controls
            CWindowManager.EnableChildWindowFocus("LobbyWindow", "ChangeTrack", false);
            CWindowManager.EnableChildWindowFocus("LobbyWindow", "ReverseTrack", false);
            CWindowManager.EnableChildWindowFocus("LobbyWindow", "NumLaps", false);
        }

        // Register callback for race end
        CWindowManager.SetCloseCallback("RaceWindow", OnRaceFinished);

        // Register callbacks for the spinners
        CSpinner sp = GetSpinner("ChangeTrack", "ChangeTrackSpinner");
        if (sp != null)
        {
            sp.SetChangeValueCallback(OnTrackSelection);
            // The spinner range matches the track list indices. Calling OnTrackSelection right
            // away selects the track and, on the host, broadcasts it.
            sp.SetMaxValue(mAvailableTracks.Size() - 1);
            OnTrackSelection(sp.GetValue());
        }
        sp = GetSpinner("NumLaps", "NumLapsSpinner");
        if (sp != null)
        {
            sp.SetChangeValueCallback(OnNumLapsSelection);
        }
        sp = GetSpinner("ReverseTrack", "ReverseTrackSpinner");
        if (sp != null)
        {
            sp.SetChangeValueCallback(OnReverseSelection);
        }
    }
    protected override void OnClose()
    {
        // Unregister callbacks
        CPlayer localPlayer = CSession.Global().GetLocalPlayer();
        if (localPlayer != null)
        {
            localPlayer.RemoveMessageReceiver(this);
        }
    }
    protected override void OnUpdate(TTime elapsed)
    {
        // Check if game is being played
        bool isPlaying = CSession.Global().IsPlaying();
        // On the first update, and whenever the session's playing state changes, the
        // race-in-progress label is shown or hidden to match.
        if ((mUpdateCount == 0) || (isPlaying != mRaceInProgress))
        {
            mRaceInProgress = isPlaying;
            HideChild("RaceInProgress", (isPlaying == false));
        }

        // Update list of network players
        ++mUpdateCount;
        // The player list is refreshed every 31 updates. Resetting to 0 also makes the next update
        // recheck the playing state.
        if (mUpdateCount > 30)
        {
            mUpdateCount = 0;
            FillRemotePlayersList();
        }
    }
    public override void OnAccept()
    {
        base.OnAccept();
    }
    public override void OnCancel()
    {
        // Leaving the lobby asks for confirmation first. OnConfirmQuitLobby does the disconnect.
        base.OnCancel();

        /* Pop up confirmation window */
        CWindowManager.OpenWindow("QuitLobbyDialog");
    }
    private void OnConfirmQuitLobby()
    {
        // Disconnect from network session
        CSession.Global().Disconnect();

        // Close this window and show the game mode window
        CloseThis();
        CWindowManager.OpenWindow("GameModeMenu");
    }
    private void OnTrackSelection(int value)
    {
        CSpinner sp = GetSpinner("ChangeTrack", "ChangeTrackSpinner");
        // Spinner values outside the track list are ignored, so the selection and the broadcast
        // are left unchanged.
        if ((sp != null) && (mAvailableTracks != null) && (value >= 0) && (value < mAvailableTracks.Size()))
        {
            // Set the selected track
            mSelectedTrack = mAvailableTracks.Get(value);

            // Load preview image
            CWindow wnd = GetChild("TrackPreviewWindow");
            if (wnd != null)
            {
                wnd.SetBackground(CDatabaseManager.GetTrackDB().GetRecord(mSelectedTrack).mPreviewImage);
            }

            // Send track information
            SendRaceSetupMsg();
        }
    }
    private void ForceTrackSelection(string trackName)
    {
        CSpinner sp = GetSpinner("ChangeTrack", "ChangeTrackSpinner");
        if ((sp != null) && (mAvailableTracks != null))
        {
            // A track name not in the local list gives a negative index and is ignored.
            int value = mAvailableTracks.GetIndex(trackName);
            if (value >= 0)
            {
                sp.SetValue(value);

                // Set the selected track
                mSelectedTrack = trackName;

                // Load preview image
                CWindow wnd = GetChild("TrackPreviewWindow");
                if (wnd != null)
                {
                    wnd.SetBackground(CDatabaseManager.GetTrackDB().GetRecord(mSelectedTrack).mPreviewImage);
                }
            }
        }
    }
    private void OnNumLapsSelection(int value)
    {
        CSpinner sp = GetSpinner("NumLaps", "NumLapsSpinner");
        if (sp != null)
        {
            // The lap count is read from the spinner's label text, not its index.
            // XmlConvert.ToInt32 throws if the label is not an integer.
            mSelectedLaps = XmlConvert.ToInt32(sp.GetValueLabel());

            // Send race information
            SendRaceSetupMsg();
        }
    }
    private void ForceNumLapsSelection(int value)
    {
        CSpinner sp = GetSpinner("NumLaps", "NumLapsSpinner");
        if (sp != null)
        {
            // The spinner is set by its label text so it matches the lap count sent by the host.
            sp.SetValue(value.ToString());
            mSelectedLaps = value;
        }
    }
    private void OnReverseSelection(int value)
    {
        CSpinner sp = GetSpinner("ReverseTrack", "ReverseTrackSpinner");
        if (sp != null)
        {
            // Spinner value 1 means reversed. Any other value means normal direction.
            mSelectedReverse = (sp.GetValue() == 1);

            // Send race information
            SendRaceSetupMsg();
        }
    }
    private void ForceReverseSelection(bool value)
    {
        CSpinner sp = GetSpinner("ReverseTrack", "ReverseTrackSpinner");
        if (sp != null)
        {
            sp.SetValue(value ? 1 : 0);
            mSelectedReverse = value;
        }
    }
    private bool GetRemotePlayerNamesOn()
    {
        bool enabled = false;
        CSpinner sp = GetSpinner("PlayerNames", "PlayerNamesSpinner");
        if (sp != null)
        {
            // Value 0 means names are shown. If the spinner is missing, names are off.
            enabled = (sp.GetValue() == 0);
        }
        return enabled;
    }
    private void OnStartRace()
    {
        // Check if anyone is not ready
        if ((CSession.Global().IsHost() == true) && (CSession.Global().AreAllPlayersReady() == false))
        {
            // The host cannot start while any player is not ready. A host alone in the session
            // must confirm in a dialog first.
            CWindowManager.OpenWindow("PlayersNotReadyDialog");
        }
        else if ((CSession.Global().IsHost() == true) && (CSession.Global().GetRemotePlayersCount() < 1))
        {
            CWindowManager.SetAcceptCallback("NoPlayersInSessionDialog", OnConfirmStartRace);
            CWindowManager.OpenWindow("NoPlayersInSessionDialog");
        }
        else
        {
            // This branch also handles START_RACE received by non-host players. They start only
            // when their local player is ready.
            CPlayer localPlayer = CSession.Global().GetLocalPlayer();
            if ((localPlayer != null) && (localPlayer.IsReady() == true))
            {
                OnConfirmStartRace();
            }
        }
    }
    private void OnConfirmStartRace()
    {
        // Send start race message
        SendStartRaceMsg();

        // Setup the race parameters
        CRace.TParams raceParams = CRaceWindow.GetRaceParams(false);
        raceParams.mType = CRace.EType.ONLINE;
        // Every player in the session takes a car slot, but only the local player drives here.
        raceParams.mNumCars = CSession.Global().GetAllPlayersCount();
        raceParams.mNumHumanDrivers = 1; //Only local user...
        raceParams.mSelectedCar = CCarSetupWindow.GetSelectedCar("CarSetupWindow");
        raceParams.mSelectedColor = CCarSetupWindow.GetSelectedColor("CarSetupWindow");
        raceParams.mSelectedFlag = CCarSetupWindow.GetSelectedFlag("CarSetupWindow");
        if (mSelectedTrack != null)
        {
            raceParams.mTrackData = CDatabaseManager.GetTrackDB().GetRecord(mSelectedTrack);
        }
        raceParams.mSecondsToStart = 5;
        raceParams.mSecondsAfterFinish = 4;
        raceParams.mChampionship = null;
        raceParams.mAutomaticGearbox = true;
        raceParams.mLaps = mSelectedLaps;
        raceParams.mCarSetup = (int)CCarSetup.EIndex.BALANCED;
        raceParams.mReverseTrack = mSelectedReverse;
        raceParams.mRemotePlayerNamesOn = GetRemotePlayerNamesOn();
        raceParams.mAutoBrakes = CCarSetupWindow.GetAutobrakes("CarSetupWindow");
        CRaceWindow.SetRaceParams(raceParams);

        // Close extra windows and start race
        CWindowManager.CloseWindow("CarSetupWindow");
        // The lobby and car setup windows are closed before the loading window opens and the
        // session starts the game.
        CloseThis();
        CLoadingWindow.SetSplitScreen(false);
        CWindowManager.OpenWindow("LoadingWindow");
        CSession.Global().StartGame();
    }
    private void OnCarSetup()
    {
        CWindowManager.OpenWindow("CarSetupWindow");
    }
    private void OnRaceFinished()
    {
        // Once the race is over, return to the lobby
        CWindowManager.SetCloseCallback("RaceWindow", null);
        CWindowManager.OpenWindow("LobbyWindow");
    }
    private void ChangeRemotePlayerLabel(int line, string text)
    {
        CWindow wnd = GetChild("RemotePlayer" + line.ToString());
        if (wnd != null)
        {
            CLabel label = (wnd as CLabel);
            if (label != null)
            {
                label.ChangeText(text);
            }
        }
    }
    private void FillRemotePlayersList()
    {
        int totalCount = CSession.Global().GetRemotePlayersCount();
        int maxLines = 6;

        for (int line = 0; (line <= maxLines); line++)
        {
            string text = "";
            if (line < totalCount)
            {
                // The name is left-aligned in 19 characters and the ready state right-aligned in
                // 11.
                text = String.Format("{0,-19}  {1,11}",
                        CSession.Global().GetRemotePlayerName(line),
                       (CSession.Global().IsRemotePlayerReady(line) == true) ? "(ready)" : "(not ready)");
            }
            ChangeRemotePlayerLabel(line, text);
        }
    }
    public void OnMessage(CMessage msg, CPlayer player)
    {
        switch (msg.GetCode())
        {
            case mRaceSetupMsgCode:
                // The cast gives null for a message of another type, and OnRaceSetupMsg ignores
                // null.
                OnRaceSetupMsg(msg as CRaceSetupMessage);
                break;
            case mStartGameMsgCode:
                OnStartRace();
                break;
            default:
                break;
        }
    }
    private void OnRaceSetupMsg(CRaceSetupMessage msg)
    {
        if (msg != null)
        {
            ForceTrackSelection(msg.GetTrackName());
            ForceNumLapsSelection(msg.GetNumLaps());
            ForceReverseSelection(msg.GetReverse());
        }
    }
    static public void SendRaceSetupMsg()
    {
        // Static, so it finds the lobby through the window manager by name and reads its current
        // selection.
        CLobbyWindow lobbyWindow = CWindowManager.GetWindow("LobbyWindow") as CLobbyWindow;
        if ((lobbyWindow != null) && (CSession.Global().IsHost() == true))
        {
            CRaceSetupMessage msg = new CRaceSetupMessage(lobbyWindow.mSelectedTrack,
                lobbyWindow.mSelectedReverse, lobbyWindow.mSelectedLaps);
            CSession.Global().SendMessage(msg);
        }
    }
    private void SendStartRaceMsg()
    {
        if (CSession.Global().IsHost() == true)
        {
            CMessage msg = new CMessage(mStartGameMsgCode, true, true, false);
            CSession.Global().SendMessage(msg);
        }
    }
}
