/*
 * Sets up and runs the game loop. The constructor adds the profile, music, session and other
 * components and picks platform-specific timing and window size. Initialize then brings up
 * graphics, input, GUI, physics, world, audio, scenes, databases and windows in that order, and
 * ends by opening the start window. Each Update polls both input readers and advances the window
 * manager, pausing sounds and music when the game loses focus and resuming them when it returns;
 * the game exits when the window manager reports it is done. Draw renders through the graphics
 * engine.
 */
using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Framework;
using Framework.Audio;
using Framework.Gfx;
using Framework.Gfx.Debug;
using Framework.Gui;
using Framework.Input;
using Framework.Logic;
using Framework.Online;
using Framework.Phys;

public class Game1 : Game
{
    private const int mFrameRate = 60;
    private GraphicsDeviceManager mGraphics;
    /// <summary>
    /// Holds the focus state from the previous Update, used to detect the frames where focus is
    /// gained or lost.
    /// </summary>
    private bool mWasActive;

    public Game1()
    {
        mGraphics = new GraphicsDeviceManager(this);
        Content.RootDirectory = "Content";
        // DeviceHandler runs while the device settings are being prepared, handing the
        // presentation parameters and adapter to the graphics engine's video mode selection.
        mGraphics.PreparingDeviceSettings += new EventHandler<PreparingDeviceSettingsEventArgs>(DeviceHandler);

        Components.Add(new GamerServicesComponent(this));
        Components.Add(new CProfileManager(this));
        Components.Add(new CMusicPlayer(this, Content));
        Components.Add(new CSession(this, new CMessageFactory()));

        if (CPlatform.IsXbox()) {
            // On Xbox, Update runs once per drawn frame and receives a variable elapsed time.
            IsFixedTimeStep = false;
        } else {
            // 1000x562
            mGraphics.PreferredBackBufferWidth = 1000;
            mGraphics.PreferredBackBufferHeight = 562;

            // 1280x720
            mGraphics.PreferredBackBufferWidth = 1280;
            mGraphics.PreferredBackBufferHeight = 720;

            // Only the last assignment to each property counts, so the preferred back buffer ends
            // at 960 by 720.
            mGraphics.PreferredBackBufferWidth = 960;

            mGraphics.IsFullScreen = false;
            // A fixed step of 1/60 s makes Update run at 60 Hz with a steady elapsed time.
            TargetElapsedTime = TimeSpan.FromSeconds(1.0 / mFrameRate);
            IsFixedTimeStep = true;
            Components.Add(new CScreenRecorder(this));
        }
    }

    private void DeviceHandler(object sender, PreparingDeviceSettingsEventArgs e)
    {
        Framework.Gfx.CEngine.SelectVideoMode(e.GraphicsDeviceInformation.PresentationParameters, e.GraphicsDeviceInformation.Adapter);
    }

    protected override void Initialize()
    {
        // This call comes first so the components added in the constructor are initialized before
        // their Global instances are used below.
        base.Initialize();

        CProfileManager.Global().SetTitleName(Assembly.GetExecutingAssembly().GetName().Name);

        // Init engines
        Framework.Gfx.CEngine.Init(GraphicsDevice, Content, (int)ESceneId.MAX);

        // The first reader gets the APP and MENU action groups enabled right after input
        // initialization, so state-machine and menu actions come from it.
        CReader.Init();
        // Enable application input (state machine and menu)
        CReader.First().EnableGroup(TAction.EGroup.APP, true);
        CReader.First().EnableGroup(TAction.EGroup.MENU, true);

        CWindowManager.Init(1280, 720, "menu_select", "menu_enter");

        Framework.Phys.CEngine.Init(new TTime(16), 1);

        CWorld.Init();

        Framework.Audio.CEngine.Init(Content, 2);
        Framework.Audio.CEngine.LoadSampleDictionary("Content\\sounds\\sounds.xml");

        // Init session
        CSession.Global().SetEventHandler(new CSessionEventHandler());

        // Init scenes
        InitScenes();

        // Init other components
        CDatabaseManager.Init(Content);

        // Init windows
        InitWindows();

        // Init recorder
        if (CPlatform.IsPC() && !Framework.Gfx.CEngine.GetFullScreen()) {
            // On PC the recorder is switched off in windowed mode and stays enabled only in full
            // screen; on Xbox no recorder component was added.
            CScreenRecorder.Global().Enabled = false;
        }
    }

    protected override void EndRun()
    {
        Framework.Phys.CEngine.End();
        base.EndRun();
    }

    private void InitScenes()
    {
        // 800x450
        CScene.TRenderTargetParams param;
        // The target is cleared with zero alpha, and anti-aliasing is enabled only on Xbox.
        param.mWidth = 800;
        param.mHeight = 450;
        param.mClearColor = new TColor(0f, 0f, 0f, 0f);
        param.mType = CScene.ERenderTargetType.Color;
        param.mUseDepthBuffer = true;
	    param.mAntiAlias = CPlatform.IsXbox();
        // GetScene indexes the scenes created by the graphics engine with ESceneId.MAX entries, so
        // each ESceneId used here must be below MAX.
        Framework.Gfx.CEngine.GetScene((int)ESceneId.CAR_PREVIEW).SetRenderTarget(param); 

        // 1024x128
        CScene.TRenderTargetParams smallParam;
        smallParam.mWidth = 1024;
        smallParam.mHeight = 128;
        smallParam.mClearColor = new TColor(0f, 0f, 0f, 0f);
        smallParam.mType = CScene.ERenderTargetType.Color;
        smallParam.mUseDepthBuffer = true;
        smallParam.mAntiAlias = CPlatform.IsXbox();
        Framework.Gfx.CEngine.GetScene((int)ESceneId.CROWD).SetRenderTarget(smallParam);

        // Set HUD scene parameters
        CScene hudScene = Framework.Gfx.CEngine.GetScene((int)ESceneId.MAIN);
        // Of the three scenes touched here, only the main scene is explicitly enabled.
        hudScene.Enable(true);
    }

    private void InitWindows()
    {
        string language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        language = "en";    // force english
        // With the language set to en, windowPath is Content\gui\en\ and every window file below
        // is read from there.
        string windowPath = "Content\\gui\\" + language + "\\";

        // register windows
        CWindowManager.RegisterWindowCreatorCallback("BuyWindow", CBuyWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("CarPreviewWindow", CCarPreviewWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("CarSetupWindow", CCarSetupWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("ChampionshipOverWindow", CChampionshipOverWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("ChampionshipResultsWindow", CChampionshipResultsWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("ChampRaceResultsWindow", CRaceResultsWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("GameModeMenu", CGameModeMenu.Create);
        CWindowManager.RegisterWindowCreatorCallback("HiScoresWindow", CHiScoresWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("LoadingWindow", CLoadingWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("LobbyWindow", CLobbyWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("MainMenu", CMainMenu.Create);
        CWindowManager.RegisterWindowCreatorCallback("OptionsMenu", COptionsMenu.Create);
        CWindowManager.RegisterWindowCreatorCallback("Player2StartWindow", CPlayer2StartWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("RacePreviewMenu", CRacePreviewMenu.Create);
        CWindowManager.RegisterWindowCreatorCallback("RaceResultsWindow", CRaceResultsWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("RaceWindow", CRaceWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("RallyResultsWindow", CChampionshipResultsWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("SessionsWindow", CSessionsWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("StartWindow", CStartWindow.Create);
        CWindowManager.RegisterWindowCreatorCallback("TrophiesWindow", CTrophiesWindow.Create);

        // load windows
        int priority = 2;

        // All creators are registered above before the first window file is loaded, and every file
        // uses the same priority of 2.
        CWindowManager.LoadWindow(windowPath + "BuyWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "CarSetupWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "CarSetupWindow2.xml", priority);
        CWindowManager.LoadWindow(windowPath + "ChampionshipOverWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "ChampionshipResultsWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "ChampRaceResultsWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "ContinueSavedGameDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "ControlsWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "CreditsWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "DeviceDisconnectedDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "DiscardChangesDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "FeatureNotAvailableDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "GameExpiredDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "GameModeMenu.xml", priority);
        CWindowManager.LoadWindow(windowPath + "HiScoresWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "LoadingWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "LobbyWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "MainMenu.xml", priority);
        CWindowManager.LoadWindow(windowPath + "MoreGamesWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "NoPlayersInSessionDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "OptionsMenu.xml", priority);
        CWindowManager.LoadWindow(windowPath + "PauseDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "Player2StartWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "PlayersNotReadyDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "ProceedWithoutSavingDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "ProfileNotSignedInDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "ProfileCannotPlayOnlineDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "ProfileCannotPurchaseDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "QuitChampionshipDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "QuitGameDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "QuitLobbyDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "QuitRaceDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "QuitRallyDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "RacePreviewMenu.xml", priority);
        CWindowManager.LoadWindow(windowPath + "RaceResultsWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "RaceWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "RallyResultsWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "SavePreferencesDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "SaveProgressDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "SaveTrophiesDialog.xml", priority);
        CWindowManager.LoadWindow(windowPath + "SessionsWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "SplitScreenRaceWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "StartWindow.xml", priority);
        CWindowManager.LoadWindow(windowPath + "TrophiesWindow.xml", priority);

        // This window is built directly in code and added to the manager, rather than loaded from
        // an XML file.
        CChampionshipWindow window = new CChampionshipWindow("ChampionshipWindow", 100);

        CWindowManager.AddWindow(window);

        // Init other window parameters
        CMenuCallbacks.Init();

        // Load music
        CMusicPlayer.Global().LoadSong((int)EMusic.MENU, @"music\menu");
        // Songs are loaded into EMusic slots, menu and race, from paths relative to the content
        // root.
        CMusicPlayer.Global().LoadSong((int)EMusic.RACE, @"music\race");

        // Open Start window
        CWindowManager.OpenWindow("StartWindow");
    }

    protected override void LoadContent()
    {
    }

    protected override void UnloadContent()
    {
    }

    protected override void Update(GameTime gameTime)
    {
        // base.Update runs the registered components, such as the profile manager and session,
        // before this frame's input and GUI pass.
        base.Update(gameTime);
        TTime elapsed = new TTime(gameTime.ElapsedGameTime);
        // Focus changes are handled only on the transition frame, by comparing IsActive with
        // mWasActive: gaining focus resumes audio and music, and losing focus pauses them and
        // stops controller vibration. ActiveUpdate runs on every focused frame, including the one
        // where focus returns.
        if (IsActive) {
            if (!mWasActive) {
                // Resume after being paused/minimized
                Framework.Audio.CEngine.ResumeAllSounds();
                CMusicPlayer.Global().Resume();
            } ActiveUpdate(elapsed);
        } else {
            if (mWasActive) {
                // Pause when being minimized
                Framework.Audio.CEngine.PauseAllSounds();
                CMusicPlayer.Global().Pause();
                CReader.First().StopVibration();
            }
            // Unfocused frames still step input and GUI while a network session is connected, so
            // online play keeps advancing; otherwise they are frozen.
            InactiveUpdate(elapsed);
        }
        // This is recorded last so the next frame compares against this frame's focus state.
        mWasActive = IsActive;
    }

    private void ActiveUpdate(TTime elapsed)
    {
        // One iteration, so each frame runs exactly one input and GUI pass over the full
        // elapsed time.
        int numIter = 1;
        elapsed /= numIter;
        for (int i = 0; i < numIter; i++) {
            // Both readers are polled and dispatched before the window manager updates, so windows
            // act on this frame's input from either reader.
            CReader.First().Poll();
            CReader.First().Dispatch();
            CReader.Second().Poll();
            CReader.Second().Dispatch();
            // A false return from the window manager ends the game.
            if (!CWindowManager.Update(elapsed))
                Exit();
        }
    }

    private void InactiveUpdate(TTime elapsed)
    {
        if (CSession.Global().IsConnected())
	    ActiveUpdate(elapsed);
    }

    protected override void Draw(GameTime gameTime)
    {
        // On PC nothing is rendered while the game is unfocused; on Xbox rendering continues
        // regardless of focus.
        if (IsActive || CPlatform.IsXbox()) {
            Framework.Gfx.CEngine.Render(new TTime(gameTime.ElapsedGameTime));
            // base.Draw draws the drawable components after the engine has rendered the scenes.
            base.Draw(gameTime);
        }
    }
}
