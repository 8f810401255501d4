using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Framework;
using Framework.Gfx;
using Framework.Phys;
using Framework.Gui;
using Framework.Logic;
using Framework.Online;
using Framework.Input;
using Framework.Audio;
using CEngine = Framework.Gfx.CEngine;
using CPhysEngine = Framework.Phys.CEngine;
using CAudioEngine = Framework.Audio.CEngine;

/// <summary>
/// Window that runs a race.
/// </summary>
public class CRaceWindow : CWindow, IMessageReceiver
{
    // struct
    // -----------------------------------------------------------
    public struct TResults
    {
        public bool mRaceCompleted;
        public string[] mDriverNames;
        public int[] mDriverPoints;
        public TTime[] mDriverTimes;
    };

    // functions
    // -----------------------------------------------------------
    public CRaceWindow(string name, Rectangle rect, int renderOrder)
        : base(name, rect, CEngine.GetScene((int)ESceneId.MAIN),
               renderOrder, true)
    {
        mRace = null;
        mPaused = false;
        mResultsWindowOpen = false;
        mResults = new TResults();
        mRaceParams = new CRace.TParams();
    }
    
    // creation function
	public static CWindow Create(string name, Rectangle rect, int renderOrder)
    {
        return new CRaceWindow(name, rect, renderOrder);
    }
    
    // ---------------------------------------------------------------

    // SetRaceParams()
    // 
    public static void SetRaceParams(CRace.TParams param)
    {
        string windowName = "";
        if (param.mType == CRace.EType.SPLITSCREEN)
        {
            windowName = "SplitScreenRaceWindow";
        }
        else
        {
            windowName =  "RaceWindow";
        }
        
        CRaceWindow window = CWindowManager.GetWindow(windowName) as CRaceWindow;
        if (window != null)
        {
            window.mRaceParams = param;
        }
    }

    // GetRaceParams()
    //
    public static CRace.TParams GetRaceParams(bool splitScreen)
    {
        CRace.TParams param = new CRace.TParams();

        string windowName = "";
        if (splitScreen)
        {
            windowName = "SplitScreenRaceWindow";
        }
        else
        {
            windowName = "RaceWindow";
        }

        CRaceWindow window = CWindowManager.GetWindow(windowName) as CRaceWindow;
        if (window != null)
        {
            param = window.mRaceParams;
        }

        return param;
    }
    
    // IsLoading
    //
    public static bool IsLoading(string windowName, out float percent)
    {
        bool loading = false;
        percent = 0.0f;

        CRaceWindow window = CWindowManager.GetWindow(windowName) as CRaceWindow;
        if (window != null)
        {
            loading = (window.mRace != null) && (window.mRace.GetState() == CRace.EState.LOADING);
            if (loading)
            {
                percent = window.mRace.GetLoadingPercent();
            }
        }

        return loading;
    }
    
    // RemoveRaceDriver()
    //
    public static void RemoveRaceDriver(CDriver driver)
    {
		CRaceWindow window = CWindowManager.GetWindow("RaceWindow") as CRaceWindow;
        if ((window != null) && (window.mRace != null))
        {
            window.mRace.RemoveDriver(driver);
        }
    }

    // GetRaceResults()
    //
    public TResults GetRaceResults()
    {
        return mResults;
    }
    
    // methods
    // -----------------------------------------------------------
	// handle a open request
	protected override void OnOpen()
	{
        mPauseAfterLoading = false;

        // add message receiver
        CPlayer player = CSession.Global().GetLocalPlayer();
        if (player != null)
        {
            player.AddMessageReceiver(this);
        }

        // show or hide the message display
        bool displayMessage = (mRaceParams.mType == CRace.EType.ONLINE);

        base.HideChild("Message", !displayMessage);
        CSessionEventHandler.Global().EnableMessageDisplay(displayMessage);

        // the restart option is available only for host, or offline mode 
        CWindowManager.HideChildWindow("PauseDialog", "Restart",
            ((mRaceParams.mType == CRace.EType.ONLINE) && !CSession.Global().IsHost()));

        // set the pause dialog callback functions
        CWindowManager.SetCancelCallback("PauseDialog",
                                         new CWindow.Callback(OnCancelPauseDialog));
        CWindowManager.SetAcceptCallback("PauseDialog", "Continue",
                                         new CWindow.Callback(OnCancelPauseDialog));
        CWindowManager.SetAcceptCallback("PauseDialog", "Options",
                                         new CWindow.Callback(OnOptions));
        CWindowManager.SetAcceptCallback("PauseDialog", "Restart",
                                         new CWindow.Callback(OnRestartRace));
        CWindowManager.SetAcceptCallback("PauseDialog", "Quit",
                                         new CWindow.Callback(OnQuitRace));

        // set the quit race dialog callback functions
        CWindowManager.SetAcceptCallback("QuitRaceDialog",
                                         new CWindow.Callback(OnConfirmQuitRace));

        // set the race results window callback function
        CWindowManager.SetCloseCallback(GetRaceResultsWindowName(),
                                        new CWindow.Callback(OnResultsWindowClosed));

        // disable sounds
        CWindowManager.EnableSounds(false);

        // We mute the sounds by setting the volume to zero
        // Because some sounds are only created when the race is running
        CAudioEngine.SetMasterVolume(0.0f);

        // create the race object
        if (CSession.Global().IsConnected())
        {
            mRace = new COnlineRace(mRaceParams);
        }
        else
        {
            mRace = new CRace(mRaceParams);
        }

        // The results are reset on each open, so GetRaceResults returns mRaceCompleted false until
        // a race finishes.
        mResults = new TResults();
        
        // enable inputs
        EnableInputs(true);
	}
	
	// handle a close request
	protected override void OnClose()
	{
        // remove message receiver
        CPlayer player = CSession.Global().GetLocalPlayer();
        if (player != null)
        {
            player.RemoveMessageReceiver(this);
        }
        
        // stop vibration
        CReader.First().StopVibration();

        // disable the pause status
        mPaused = false;

        // disable inputs
        EnableInputs(false);

        // disable the framerate counter
        CEngine.DisableFrameRateCounter((int)ESceneId.MAIN);

        // hide the message display
        CSessionEventHandler.Global().EnableMessageDisplay(false);
        
        // delete the race
        if (mRace != null)
        {
            mRace.Release();
            mRace = null;
        }

        // reset the static elements
        CWorld.RemoveAllEntities();
        CPhysEngine.Reset();
        
        // clear the 3D scene
        CEngine.GetScene((int)ESceneId.MAIN).Clear();

        // switch to the main menu music
        CMusicPlayer musicPlayer = CMusicPlayer.Global();

        // The current music fades over 1500 while the menu track, index 0, starts looping.
        musicPlayer.FadeOut(new TTime(1500));
        musicPlayer.Play((int)EMusic.MENU, true);

        // change the master volume to one
        CAudioEngine.SetMasterVolume(1.0f);

        // change the audio callback function
        CWindowManager.EnableSounds(true);
	}

	// update the window
    protected override void OnUpdate(TTime elapsed)
    {
        if ((mRace != null) && !mPaused)
        {
    		mRace.Update(elapsed);

            switch (mRace.GetState())
            {
                // showing the rewind
                case CRace.EState.REWINDING:
                    break;

                // race is finished		
                case CRace.EState.FINISHED:
                    // The FINISHED state lasts for many frames; the flag makes sure the results
                    // are filled and the window is opened only once, until OnResultsWindowClosed
                    // clears it.
                    if (!mResultsWindowOpen)
                    {
                        OnRaceFinished();
                    }

                    // update the physics engine, in order to enable the camera
                    // to follow the control during the transition to the next race state
                    CPhysEngine.EndUpdate();
                    CWorld.Update(elapsed);
                    CPhysEngine.BeginUpdate(elapsed);

                    // stop the vibration of the controller
                    CReader.First().StopVibration();
                    break;

                // race is loading	
                case CRace.EState.LOADING:
                    // While loading, only the audio sources are updated, not the listener, because
                    // the cameras may not exist yet.
                    CAudioEngine.UpdateSources(elapsed);
                    break;

                // race is in podium
                case CRace.EState.PODIUM:
                    // Only sounds are updated on the podium; the physics world is not stepped in
                    // this state.
                    UpdateSounds(elapsed);
                    if (mRace.PodiumCompleted())
                    {
                        OnConfirmQuitRace();
                    }
                    break;

                // normal state
                default:
                    // This is set when a gamepad disconnects while the race is still CREATED; the
                    // pause happens on the first normal frame, and the world is not stepped on
                    // that frame.
                    if (mPauseAfterLoading)
                    {
                        mPauseAfterLoading = false;
                        OnPause();
                    }
                    else
                    {
                        // update the world
                        CPhysEngine.EndUpdate();
                        CWorld.Update(elapsed);
                        CPhysEngine.BeginUpdate(elapsed);

                        // update sounds
                        UpdateSounds(elapsed);
                    }
                    break;
            }
        }
    }

    private void UpdateSounds(TTime elapsed)
    {
        // update the listener position
        CScene scene = CEngine.GetScene((int)ESceneId.MAIN);
        CCamera camera = scene.GetFirstCamera();

        // In FPS mode the listener is not updated and keeps its last position; index 0 is the
        // first player and index 1 the split-screen second player.
        if ((camera != null) && (camera.GetMode() != CCamera.EMode.FPS))
        {
            CAudioEngine.UpdateListener(0, camera.GetPosition(), camera.GetDirection());
        }

        camera = scene.GetSecondCamera();

        if ((camera != null) && (camera.GetMode() != CCamera.EMode.FPS))
        {
            CAudioEngine.UpdateListener(1, camera.GetPosition(), camera.GetDirection());
        }
        
        // update the sources
        CAudioEngine.UpdateSources(elapsed);
    }
	
	// handle an accept callback
    public override void OnAccept()
	{
        base.OnAccept();

        // next state
        if (mRace != null)
        {
            switch (mRace.GetState())
            {
                case CRace.EState.INTRO:        mRace.SupressIntro();       break;
                case CRace.EState.PODIUM:       OnConfirmQuitRace();        break;
            }
        }
	}
	
	// handle an cancel callback
    public override void OnCancel()
    {
        base.OnCancel();

        // if we are in the podium, quit the race
        if (CPlatform.IsPC() && (mRace != null))
        {
            if (mRace.GetState() == CRace.EState.PODIUM)
            {
                OnConfirmQuitRace();
                return;
            }
            
            // mPaused follows CanPause, so when the race refuses to pause the update loop keeps
            // running even though the dialog opens and inputs are off.
            mPaused = mRace.CanPause();
            mRace.OnPause();
            
            // disable inputs
            EnableInputs(false);
    
            // pause all the sounds
            CAudioEngine.AllowResume(false);
            CAudioEngine.PauseAllSounds();

            // open the pause dialog
            CWindowManager.OpenWindow("PauseDialog");
        }
    }

	// handle an pause callback
    public override void OnPause()
    {
        // the pause command is only handled on Xbox
        if (CPlatform.IsXbox() && (mRace != null))
        {
            CRace.EState state = mRace.GetState();
            // if we are in the podium, quit the race
            if (state == CRace.EState.PODIUM)
            {
                OnConfirmQuitRace();
                return;
            }
            
            mPaused = mRace.CanPause();
            mRace.OnPause();
            
            // disable inputs
            EnableInputs(false);
    
            // pause all the sounds
            CAudioEngine.AllowResume(false);
            CAudioEngine.PauseAllSounds();

            // open the pause dialog
            CWindowManager.OpenWindow("PauseDialog");
            CReader.First().StopVibration();
        }
    }
    
    // the notification is only valid in xbox
    public override void OnGamepadDisconnected()
    {
        // open the pause dialog if Xbox config needs this action
        // and the game is started
        if (mRace.GetState() != CRace.EState.LOADING)
        {
            OnPause();
        }
        else
        {
            mPauseAfterLoading = true;
        }
    }

    private void OnCancelPauseDialog()
    {
        // close the pause dialog
        CWindowManager.CloseWindow("PauseDialog");

        // disable the pause state
        mPaused = false;
        
        // enable inputs
        EnableInputs(true);

        // resume all the sounds
        CAudioEngine.AllowResume(true);
        CAudioEngine.ResumeAllSounds();

        // unpause the game
        if (mRace != null)
        {
            mRace.OnUnpause();
        }
    }
    
    private void OnRestartRace()
    {
        // close the pause dialog
        CWindowManager.CloseWindow("PauseDialog");
        
        if (mRace != null)
        {
            // if the race is in intro state, change the state before restart
            if (mRace.GetState() == CRace.EState.INTRO)
            {
                mRace.SupressIntro();
            }

            // for online race, send a notification to the other players
            if (mRaceParams.mType == CRace.EType.ONLINE)
            {
                SendRestartRaceMsg();
            }

            // end the physics update without update world logic (not valid at this point)
            CPhysEngine.EndUpdate();
            
            // set master volume
            CAudioEngine.SetMasterVolume(0.0f);
            
            // resume all the sounds
            CAudioEngine.AllowResume(true);
            
            // restart
            mRace.Restart();
            
            // The garbage collector must run after doing a restart in order to let the
            // previous race can free its memory resources
            System.GC.Collect();
            
            // begin the physics update with some dummy time for avoiding extrapolation
            CPhysEngine.BeginUpdate(new TTime(10));
            
            // set master volume
            CAudioEngine.SetMasterVolume(1.0f);
        }
        
        // disable the pause state
        mPaused = false;
        
        // enable inputs
        EnableInputs(true);
    }
    
    private void OnQuitRace()
    {
        // open the quit race dialog
        CWindowManager.OpenWindow("QuitRaceDialog");
    }
    
    private void OnConfirmQuitRace()
    {
        // close the pause dialog
        CWindowManager.CloseWindow("PauseDialog");
        
        // resume all the sounds
        CAudioEngine.AllowResume(true);

        // finish race
        CloseThis();
        
        // send opportune messages
        if (mRaceParams.mType == CRace.EType.ONLINE)
        {
            SendQuitRaceMsg();
        }
    }

    private void OnRaceFinished()
    {
        int[] pointsPerPosition = 
        {
            10, 8, 7, 5, 4, 3, 2, 1, 0, 0, 0, 0
        };
        
        // get the ordered array of drivers
        CArray<CDriver> drivers = mRace.GetResults();

        // fill race results window
        CRaceResultsWindow window = CWindowManager.GetWindow(GetRaceResultsWindowName()) as CRaceResultsWindow;
        if (window != null)
        {
            if (mRaceParams.mType == CRace.EType.CHAMPIONSHIP)
            {
                window.FillResults(drivers, pointsPerPosition);
            }
            else
            {
                window.FillResults(drivers, null);
            }
        }

        // fill race results
        mResults.mRaceCompleted = true;
        mResults.mDriverNames = new string[drivers.Size()];
        mResults.mDriverPoints = new int[drivers.Size()];
        mResults.mDriverTimes = new TTime[drivers.Size()];
        for (int i = 0; i < mResults.mDriverNames.Length; ++i)
        {
            mResults.mDriverNames[i] = drivers.Get(i).GetName();
            // pointsPerPosition has 12 entries, so a race with more than 12 drivers throws here;
            // the points are filled for every race type, even though only championship races pass
            // them to the results window. Example: the winner gets 10, fourth place 5, ninth to
            // twelfth 0.
            mResults.mDriverPoints[i] = pointsPerPosition[i];
            mResults.mDriverTimes[i] = drivers.Get(i).GetTotalRaceTime();
        }
        
        // pause all the sounds
        CAudioEngine.PauseAllSounds();

        // open the race results window
        CWindowManager.OpenWindow(GetRaceResultsWindowName());
        mResultsWindowOpen = true;
    }
    
    private void OnResultsWindowClosed()
    {
        mResultsWindowOpen = false;
        
        // call the race notification
        if (mRace != null)
        {
            mRace.OnResultsWindowClosed();
        }
    }
    
    private void OnOptions()
    {
        CWindowManager.OpenWindow("OptionsMenu");
    }
    
    private void EnableInputs(bool enable)
    {
        CReader.First().EnableGroup(TAction.EGroup.GAME, enable);
        CReader.First().EnableMouseCentering(enable);

        // The second reader is enabled only in split screen, and gets both groups, while the first
        // reader gets only the GAME group.
        if (mRaceParams.mType == CRace.EType.SPLITSCREEN)
        {
            CReader.Second().EnableGroup(TAction.EGroup.MENU, enable);
            CReader.Second().EnableGroup(TAction.EGroup.GAME, enable);
        }
    }

    private string GetRaceResultsWindowName()
    {
        if (mRaceParams.mType == CRace.EType.CHAMPIONSHIP)
        {
            return "ChampRaceResultsWindow";
        }

        return "RaceResultsWindow";
    }

    private void SendRestartRaceMsg()
    {
        // Only the host broadcasts a restart; a client that restarts locally sends nothing,
        // although the Restart option is hidden for online clients in OnOpen.
        if (CSession.Global().IsHost())
        {
            CMessage msg = new CMessage((int)EMessage.RESTART_RACE, true, true, false);
            CSession.Global().SendMessage(msg);
        }
    }

    private void SendQuitRaceMsg()
    {
        if (CSession.Global().IsHost())
        {
            CMessage msg = new CMessage((int)EMessage.QUIT_RACE, true, true, false);
            CSession.Global().SendMessage(msg);
        }
        else
        {
            // A non-host does not end the session for everyone; it sends its own message instead,
            // and only the host's QUIT_RACE closes the other players' windows.
            CMessage msg = new CMessage((int)EMessage.PLAYER_LEFT_RACE, true, true, true);
            CSession.Global().SendMessage(msg);
        }
    }

    // respond to the online messages
    public void OnMessage(CMessage msg, CPlayer player)
    {
        switch (msg.GetCode())
        {
            case (int)EMessage.RESTART_RACE:
                // The host's restart runs the same path here; SendRestartRaceMsg does nothing on a
                // non-host, so the message is not echoed back.
                OnRestartRace();
                break;

            case (int)EMessage.QUIT_RACE:
                // The pause dialog and the results window are closed first so none stays open
                // after this window closes.
                CWindowManager.CloseWindow("PauseDialog");
                CWindowManager.CloseWindow(GetRaceResultsWindowName());
                CloseThis();
                break;

            default:
                break;
        }
    }

    // data
    // -----------------------------------------------------------
    CRace mRace;
    bool mPaused;
    
    bool mResultsWindowOpen;
    TResults mResults;
    
    CRace.TParams mRaceParams;

    bool mPauseAfterLoading;
}
