/*
 * Runs one race from loading through to the podium. Update is called every frame and branches on
 * mState. LOADING does one setup step per call: splines, terrain, stadium, crowd and track, then
 * track construction a piece at a time, and finally the cars, drivers and cameras. Play then moves
 * through INTRO or WAITING into the countdown, RUNNING, FINISHING and FINISHED, and
 * OnResultsWindowClosed starts the PODIUM. Car and driver i go into CWorld under CAR_STARTING_ID +
 * i and DRIVER_STARTING_ID + i, and each driver is also kept in mDrivers. Restart and Release tear
 * these down by id. The primary human driver's rewind controls switch the state between RUNNING
 * and REWINDING.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Framework;
using Framework.Logic;
using Framework.Gfx;
using Framework.Input;
using CAudioEngine = Framework.Audio.CEngine;

public class CRace
{
    #region constants

    /// <summary>
    /// The car for grid slot i gets entity id CAR_STARTING_ID + i, and its driver gets
    /// DRIVER_STARTING_ID + i. EndCarsAndDrivers walks exactly these ids for slots 0 to mNumCars -
    /// 1, so the two ranges must stay contiguous.
    /// </summary>
    private const int CAR_STARTING_ID = (int)EEntityId.CAR1;
    private const int DRIVER_STARTING_ID = (int)EEntityId.DRIVER1;
    #endregion

    #region data

    /// <summary>
    /// Kept for the whole race. The loading steps, Restart and the mode checks in CanPause,
    /// CanRewind and CheckFinish all read it.
    /// </summary>
    private TParams mParams;
    /// <summary>
    /// Stays null when the track record names no heightmap. Vegetation placement then puts every
    /// instance at height 0.
    /// </summary>
    private CTerrain mTerrain;
    private CTrack mTrack;
    /// <summary>
    /// Holds every created driver. It is null until the last loading step creates it, and OnPause
    /// and OnUnpause skip the LOADING state for that reason. While racing it is re-sorted into race
    /// order, so an index plus one is a position.
    /// </summary>
    private CArray<CDriver> mDrivers;
    /// <summary>
    /// Remaining countdown time. UpdateCountdownState subtracts elapsed time from it each frame and
    /// starts the race once it goes negative; Restart resets it.
    /// </summary>
    private TTime mStartCountdown;
    /// <summary>
    /// Remaining time of the finish fade. The master volume follows it during FINISHING, and the
    /// race becomes FINISHED when it goes negative.
    /// </summary>
    private TTime mFinishDelay;
    /// <summary>
    /// Collects elapsed time so that positions are pushed to human drivers only after more than
    /// 1000 ms have passed.
    /// </summary>
    private TTime mNotifyPosDelay;
    protected EState mState;
    /// <summary>
    /// GetLoadingPercent divides the current loading step by mMaxLoadingSteps. InitTrack overwrites
    /// mMaxLoadingSteps with the step count that track construction reports.
    /// </summary>
    private int mLoadingStep;
    private int mMaxLoadingSteps;
    /// <summary>
    /// Built in the constructor from fractions of the countdown. It is started once loading ends
    /// and updated during the countdown and the race.
    /// </summary>
    private CGridLights mGridLights;
    /// <summary>
    /// The first human car that CreateCar registers. It selects the first input reader, the primary
    /// camera set and the rewind controls.
    /// </summary>
    protected CCar mFirstHumanCar;
    private CCar mSecondHumanCar;
    /// <summary>
    /// Loaded from the track's SVG file. Entry 0 is the racing line used by the track, the cars and
    /// the cameras. Later entries are looked up by label, such as the podium stand.
    /// </summary>
    private CArray<CBezierSpline> mSplineList;
    /// <summary>
    /// The height profile along the racing line, passed to the track. Its X extent is scaled to the
    /// racing line's total length.
    /// </summary>
    private CBezierSpline mElevationSpline;
    /// <summary>
    /// One generator shared by all drivers through their params.
    /// </summary>
    private Random mRandGen;
    private CPodium mPodium;
    private CCrowdManager mCrowd;
    #endregion

    #region types

    /// <summary>
    /// States in the order a normal race visits them. REWINDING branches off RUNNING and returns to
    /// it.
    /// </summary>
    public enum EState
    {
        LOADING,
        INTRO,
        WAITING,
        COUNTDOWN,
        RUNNING,
        FINISHING,
        FINISHED,
        REWINDING,
        PODIUM
    };

    public enum EType
    {
        PRACTICE,
        SINGLE,
        CHAMPIONSHIP,
        RALLY,
        SPLITSCREEN,
        ONLINE
    };

    /// <summary>
    /// Setup for one race. Fields ending in 2 hold the second human player's choices and are used
    /// only for the second human car.
    /// </summary>
    public struct TParams
    {
        public EType mType;
        public CTrackDatabase.TRecord mTrackData;
        public int mNumCars;
        public int mNumHumanDrivers;
        public string mSelectedCar;
        public string mSelectedCar2;
        public TColor mSelectedColor;
        public TColor mSelectedColor2;
        public string mSelectedFlag;
        public string mSelectedFlag2;
        public int mSecondsToStart;
        public int mSecondsAfterFinish;
        public int mLaps;
        public CChampionship mChampionship;
        public bool mReverseTrack;
        public bool mAutomaticGearbox;
        public bool mAutomaticGearbox2;
        public int mCarSetup;
        public int mCarSetup2;
        public bool mRemotePlayerNamesOn;
        public bool mAutoBrakes;
        public bool mAutoBrakes2;
    };
    #endregion

    #region operations

    // constructor
    public CRace(TParams param)
    {
        mParams = param;
        mTerrain = null;
        // Seconds become milliseconds here; for example, a 5 second start gives 5000 ms.
        mStartCountdown = new TTime(param.mSecondsToStart * CTime.MSECS_PER_SEC);
        mFinishDelay = new TTime(param.mSecondsAfterFinish * CTime.MSECS_PER_SEC);
        mNotifyPosDelay = new TTime();
        mState = EState.LOADING;
        mLoadingStep = 0;
        // GetLoadingPercent uses this only until InitTrack replaces it with the count from
        // BeginConstruction.
        mMaxLoadingSteps = 200;
        // The three phases are a quarter, three quarters and a quarter of the countdown; for
        // example, an 8 s countdown gives 2000, 6000 and 2000 ms.
        mGridLights = new CGridLights(mStartCountdown * 0.25f, mStartCountdown * 0.75f, mStartCountdown * 0.25f);
        mFirstHumanCar = null;
        mSecondHumanCar = null;
        mSplineList = null;
        mElevationSpline = null;
        mRandGen = new Random();
        mPodium = null;
        mCrowd = null;

        RegisterDebugControls(CReader.First());
    }

    // registers race related debug keys
    // (these debug keys are not necessary for the player to finish a race, that's why
    // they are not listed in the options screen)
    private void RegisterDebugControls(CReader reader)
    {
    }

    public EState GetState()
    {
        return mState;
    }

    /// <summary>
    /// Takes the ratio of finished steps to the expected total. For example, step 50 of 200 gives
    /// 0.25. The clamp keeps the result within 0 to 1 even if the step counter passes the maximum.
    /// </summary>
    public float GetLoadingPercent()
    {
        return CMathUtils.Clamp((float)mLoadingStep / (float)mMaxLoadingSteps, 0.0f, 1.0f);
    }
    
    /// <summary>
    /// Must run before InitTrack and InitCameras, which both read mSplineList.Get(0). Every spline
    /// is scaled to the terrain's X and Z lengths so that its coordinates are in world units.
    /// </summary>
    private void InitSplines(TParams param)
    {
        // load splines last section to be the auto-finishing
        string path = Path.Combine(StorageContainer.TitleLocation, param.mTrackData.mSplineFileName);
        mSplineList = CBezierSplineLoader.LoadSVG(path);

        for (int i = 0; i < mSplineList.Size(); i++) {
            mSplineList.Get(i).ScaleTo(param.mTrackData.mTerrainLengthX, param.mTrackData.mTerrainLengthZ);
        }
            
        path = Path.Combine(StorageContainer.TitleLocation, param.mTrackData.mElevationFileName);
        // Only the first spline of the elevation file is used, so the file must contain at least
        // one.
        mElevationSpline = CBezierSplineLoader.LoadSVG(path).Get(0);
        // Runs after the racing line has been scaled, so the elevation profile's length matches
        // the racing line's length in world units. Its height keeps the canvas height.
        mElevationSpline.ScaleTo(mSplineList.Get(0).GetTotalLength(), mElevationSpline.GetCanvasHeight());

        // if the spline is reversed, the elevation spline must be reversed as well
        if (param.mReverseTrack) {
            // Only the racing line is reversed. The labelled splines after it, such as the podium
            // marker, keep their direction.
            mSplineList.Get(0).Reverse();
            mElevationSpline.Reverse();
        }
    }
    
    /// <summary>
    /// Copies the track record's terrain settings into the terrain params. The single light points
    /// straight up in white. Without a heightmap name no terrain is created and mTerrain stays
    /// null.
    /// </summary>
    private void InitScenery(TParams param, CScene scene, CArray<CBezierSpline> splineList)
    {
        // build terrain
        CTerrain.TParams terrainParams;
        terrainParams.mHeightMap = param.mTrackData.mTerrainHeightmap;
        terrainParams.mLightMap = param.mTrackData.mTerrainLightmap;
        terrainParams.mBlendMap = param.mTrackData.mTerrainBlendmap;
        terrainParams.mLengthX = param.mTrackData.mTerrainLengthX;
        terrainParams.mLengthZ = param.mTrackData.mTerrainLengthZ;
        terrainParams.mMaxHeight = param.mTrackData.mTerrainMaxHeight;
        terrainParams.mTexture0 = param.mTrackData.mTerrainTexture0;
        terrainParams.mTexture1 = param.mTrackData.mTerrainTexture1;
        terrainParams.mTexture2 = param.mTrackData.mTerrainTexture2;
        terrainParams.mTexture3 = param.mTrackData.mTerrainTexture3;
        terrainParams.mTextureRepeat = param.mTrackData.mTerrainTextureRepeat;
        terrainParams.mDetailRepeat = param.mTrackData.mTerrainDetailRepeat;
        terrainParams.mQuality = param.mTrackData.mTerrainQuality;
        terrainParams.mShader = param.mTrackData.mTerrainShader;
        terrainParams.mFogColor = param.mTrackData.mFogColor;
        terrainParams.mFogEnabled = param.mTrackData.mFogEnabled;
        terrainParams.mFogDistance = param.mTrackData.mFogDistance;
        terrainParams.mLight0Dir = new TVector3(0.0f, 1.0f, 0.0f);
        terrainParams.mLight0Color = new TColor(1.0f);
        terrainParams.mShininess = param.mTrackData.mTerrainShininess;
        terrainParams.mSpecular = param.mTrackData.mTerrainSpecular;

        if (!String.IsNullOrEmpty(terrainParams.mHeightMap)) {
            mTerrain = scene.CreateTerrain(terrainParams);
        }
    }
    
    /// <summary>
    /// Places the stadium and the sky dome at the centre of the terrain. Every stadium mesh gets
    /// the Stadium shader, a 0.2 ambient and three fixed directional lights of falling strength.
    /// </summary>
    private void InitStadium(TParams param, CScene scene)
    {
        // stadium
        CModel stadium = scene.CreateModel(param.mTrackData.mStadiumModel);
        stadium.SetPosition(param.mTrackData.mTerrainLengthX * 0.5f, 0.0f, param.mTrackData.mTerrainLengthZ * 0.5f);
        CMesh mesh = stadium.GetFirstMesh();
        
        // GetFirstMesh and GetNextMesh step through the model's meshes, and the loop ends on null.
        while (mesh != null) {
            mesh.SetShader(@"shaders\Stadium", "Stadium");
            for (int iShader = 0; iShader < mesh.GetShaderCount(); iShader++) {
                CShader shader = mesh.GetShader(iShader);
            
                // the following trick is not necessary for a correct graphics result.
                // However, it is a hack to optimize the renderer.
                // Forcinc alpha test for transparent stadium materials, the renderer is able to 
                // sort them correctly for back to front rendering.
                // Opaque stadium materials are not triggered with this hack, and they are drawn
                // before transparent materials, what allows to save some framerate.
                if (shader.HasTransparency())
                    shader.EnableAlphaTest(true);
                shader.SetAmbientColor(new TColor(0.2f));
                shader.SetLight(0, new TVector3( 0.0f, 1.0f, 0.0f), new TColor(1.0f));
                shader.SetLight(1, new TVector3( 1.0f, 0.0f,-0.5f), new TColor(0.6f));
                shader.SetLight(2, new TVector3(-0.5f, 0.0f, 1.0f), new TColor(0.4f));
            }
            mesh = stadium.GetNextMesh();
        }

        // sky dome
        CModel skyDome = scene.CreateModel(param.mTrackData.mSkyModel);
        skyDome.SetPosition(param.mTrackData.mTerrainLengthX * 0.5f, 0.0f, param.mTrackData.mTerrainLengthZ * 0.5f);
        mesh = skyDome.GetFirstMesh();
        // Only the sky dome's first mesh gets the SkyDome shader.
        mesh.SetShader("shaders\\SkyDome", null);
    }
    
    /// <summary>
    /// Practice races get no crowd. mCrowd then stays null, which is why every crowd call in the
    /// state updates is guarded.
    /// </summary>
    private void InitCrowd(TParams param, CScene scene)
    {
        if (mParams.mType != EType.PRACTICE) {
            // determine every crowd position relative to the center of the track
            TVector3 trackCenter = new TVector3(param.mTrackData.mTerrainLengthX * 0.5f, 0.0f, param.mTrackData.mTerrainLengthZ * 0.5f);
            mCrowd = new CCrowdManager(trackCenter, scene);
        }
    }
    
    // create track and grandstands
    private void InitTrack(TParams param, CBezierSpline spline)
    {
        CTrack.TParams trackParams;
        trackParams.mSpline = spline;
        trackParams.mElevationSpline = mElevationSpline;
        trackParams.mTerrain = mTerrain;
        trackParams.mTrackData = param.mTrackData;
        trackParams.mCategory = CGameModeMenu.GetCurrentCategory();
        mTrack = new CTrack(trackParams);
        mTrack.BeginConstruction(trackParams, out mMaxLoadingSteps);
    }

    /// <summary>
    /// Fills the grid one slot at a time. Lanes alternate, and startIndex counts down from mNumCars
    /// - 1, so slot 0 gets the largest start row. IsDriverHuman decides the kind of each slot. Bots
    /// draw driver records in bot order, not slot order. A bot slot whose record is invalid gets no
    /// car or driver, which leaves its entity ids unused.
    /// </summary>
    protected virtual void InitCarsAndDrivers(TParams param, CTrackGuide trackGuide, bool restart)
    {
        int lane = 0;
        int startIndex = param.mNumCars - 1;
        int botCount = 0;
        CDriver lastHumanDriver = null;
        for (int i = 0; i < param.mNumCars; i++) {
            // Lane 0 gives -0.2 × road width and lane 1 gives +0.2 × road width; for example, a
            // road width of 10 gives -2 and +2.
            float startLaneOffs = (lane * 2 - 1) * param.mTrackData.mRoadWidth * 0.2f;
            
            bool isHuman = IsDriverHuman(i, param);
            if (isHuman) {
                // this driver is human. set his car data
                bool isPrimaryDriver = (mFirstHumanCar == null);
                string selectedCarName = isPrimaryDriver ? param.mSelectedCar : param.mSelectedCar2;
                TColor selectedColor = isPrimaryDriver ? param.mSelectedColor : param.mSelectedColor2;
                string selectedFlag = isPrimaryDriver ? param.mSelectedFlag : param.mSelectedFlag2;
                bool autoBrakes = isPrimaryDriver ? param.mAutoBrakes : param.mAutoBrakes2;
                CCarDatabase.TRecord carData = CDatabaseManager.GetCarDB().GetRecord(selectedCarName);

                // human avatar
                AvatarDescription avatarDesc = isPrimaryDriver && CProfileManager.Global().CanGetProfile()
                    ? CProfileManager.Global().GetProfile().GetAvatarDescription()
                    : AvatarDescription.CreateRandom(AvatarBodyType.Male);

                // create human car
                CCar car = CreateCar(
                    param,
                    true, // human
                    isPrimaryDriver,
                    startLaneOffs,
                    startIndex,
                    CAR_STARTING_ID + i,
                    carData,
                    selectedColor,
                    selectedFlag,
                    true, // male
                    true, // physics
                    avatarDesc);

                // human driver
                CDriverDatabase.TRecord record = new CDriverDatabase.TRecord(GetHumanName(i, param, isPrimaryDriver), selectedCarName);
                // Start position is mNumCars - i, so slot 0 starts in position mNumCars and the
                // last slot starts in position 1. With two humans, lastHumanDriver ends up as the
                // later one in slot order.
                lastHumanDriver = CreateDriver(CDriver.EType.HUMAN, record, DRIVER_STARTING_ID + i, car, param.mLaps, param.mNumCars, param.mNumCars - i, trackGuide, param.mTrackData, /* show name */ false, autoBrakes);
            }
            else {
                // this driver is bot. set its data.
                CDriverDatabase.TRecord record = GetDriverRecord(botCount, param);
                // Counted even when the record turns out invalid, so the next bot moves on to the
                // next record.
                ++botCount;
                // it is possible no driver is available for the current class
                if (record.IsValid()) {
                    string selectedCarName = record.mCar;
                    TColor selectedColor = CDatabaseManager.GetColorDB().GetColor(record.mColor.ToString());
                    string selectedFlag = CCarPreviewWindow.GetFlagTextureName(record.mFlag);
                    CCarDatabase.TRecord carData = CDatabaseManager.GetCarDB().GetRecord(selectedCarName);

                    // create bot avatar
                    AvatarDescription avatarDesc = CPredefinedAvatars.GetByName(record.mAvatar);

                    // create bot car
                    CCar car = CreateCar(
                        param,
                        false, // bot
                        true, // primary bot
                        startLaneOffs,
                        startIndex,
                        CAR_STARTING_ID + i,
                        carData,
                        selectedColor,
                        selectedFlag,
                        record.mMale,
                        true, // physics,
                        avatarDesc);

                    // bot driver
                    CreateDriver(CDriver.EType.BOT, record, DRIVER_STARTING_ID + i, car, param.mLaps, param.mNumCars, param.mNumCars - i, trackGuide, param.mTrackData, false, true);
                }
            }

            // change grid lane and decrease checkpoint-index
            lane = (lane + 1) % 2;
            // Matches the lane toggle. The next car sits one row further forward, 10 units later
            // along the spline in CreateCar.
            startIndex--;
        }

        // due to a bad trigger issue, the bots may be faster than the player in the initial laps.
        // A hack to return nearly-deterministic results is to make them slower by forcing
        // them to be always behind the player.
        if (lastHumanDriver != null) {
            // Every driver that casts to CBotDriver gets the reference; human and remote drivers
            // are skipped.
            for (int i = 0; i < mDrivers.Size(); i++) {
                CBotDriver driver = mDrivers.Get(i) as CBotDriver;
                if (driver != null) {
                    driver.SetReferenceDriver(lastHumanDriver);
                }
            }
        }
    }

    /// <summary>
    /// Championship and rally races take the name from the championship by grid slot. Other modes
    /// take it from the signed-in profile. Split screen names the second player "PLAYER 2".
    /// "(Unknown)" remains when no profile can be read.
    /// </summary>
    protected string GetHumanName(int index, TParams param, bool primary)
    {
        string humanName = "(Unknown)";

        switch (param.mType)
        {
            case EType.CHAMPIONSHIP:
            case EType.RALLY:
                humanName = param.mChampionship.GetDriverName(index);
                break;

            case EType.SPLITSCREEN:
                if (primary) {
                    if (CProfileManager.Global().CanGetProfile())
                        humanName = CProfileManager.Global().GetProfile().GetPlayerName();
                }
                else {
                    humanName = "PLAYER 2";
                }
                break;

            default:
                if (CProfileManager.Global().CanGetProfile())
                    humanName = CProfileManager.Global().GetProfile().GetPlayerName();
                break;
        }

        return humanName;
    }

    /// <summary>
    /// In a single race only the middle slot is human; for example, 8 cars make slot 4 human.
    /// Practice, split screen and online races make the first mNumHumanDrivers slots human.
    /// Championship and rally ask the championship.
    /// </summary>
    protected bool IsDriverHuman(int index, TParams param)
    {
        bool isHuman = false;

        switch (param.mType)
        {
            case EType.CHAMPIONSHIP:
            case EType.RALLY:
                isHuman = param.mChampionship.IsDriverHuman(index);
                break;

            case EType.SINGLE:
                isHuman = (index == param.mNumCars / 2);
                break;

            default:
                isHuman = (index < param.mNumHumanDrivers);
                break;
        }

        return isHuman;
    }

    /// <summary>
    /// index is the bot counter from InitCarsAndDrivers, not the grid slot. Championship and rally
    /// look up the driver by the championship's name for that index. Other modes take the index-th
    /// driver of the current category. Callers check IsValid, because a category may not have that
    /// many drivers.
    /// </summary>
    protected CDriverDatabase.TRecord GetDriverRecord(int index, TParams param)
    {
        CDriverDatabase.TRecord record = new CDriverDatabase.TRecord();

        switch (param.mType)
        {
            case EType.CHAMPIONSHIP:
            case EType.RALLY:
                string driverName= param.mChampionship.GetDriverName(index, false);
                record = CDatabaseManager.GetDriverDB().GetRecord(driverName);
                break;
                
            default:
                int category = CGameModeMenu.GetCurrentCategory();
                record = CDatabaseManager.GetDriverDB().GetRecord(category, index);
                break;
        }

        return record;
    }


    /// <summary>
    /// The car starts at total spline length - 3.5 - startRow × 10; for example, a 1000 unit spline
    /// and row 3 give 966.5. Bots always get an automatic gearbox, setup 0, no input reader, no
    /// camera shake and no vibration. The car is added to CWorld before it is returned.
    /// </summary>
    protected CCar CreateCar(TParams param, bool human, bool primaryHuman, float startLaneOffs, int startRow, int entityId, CCarDatabase.TRecord record, TColor carColor, string flagTexture, bool male, bool physics, AvatarDescription avatar)
    {
        CCar.TParams carParams;
        carParams.mData = record;
        carParams.mRoadHeightOffset = param.mTrackData.mRoadHeightOffset;
        carParams.mSpline = mTrack.GetSpline();
        carParams.mStartSection = 0;
        carParams.mStartLaneOffs = startLaneOffs;
        carParams.mStartDistance = mTrack.GetSpline().GetTotalLength() - 3.5f - startRow * 10;        
        carParams.mTerrain = mTerrain;
        carParams.mPolyGrid = mTrack.GetPolyGrid();
        carParams.mEnvironmentMap = param.mTrackData.mSkyTexture;
        carParams.mColor = carColor;        
        carParams.mFlagTexture = flagTexture;
        carParams.mAutomaticGearbox = human ? (primaryHuman ? param.mAutomaticGearbox : param.mAutomaticGearbox2) : true;
        carParams.mShakeCamera = human;
        carParams.mVibration = human && COptionsMenu.GetVibrationEnabled();
        carParams.mPrimaryCamera = primaryHuman;
        carParams.mInputReader = human ? (primaryHuman ? CReader.First() : CReader.Second()) : null;
        carParams.mSetup = human ? (primaryHuman ? param.mCarSetup : param.mCarSetup2) : 0;
        carParams.mAvatarDesc = avatar;
        carParams.mPhysics = physics;

        CCar car = new CCar(entityId, carParams);
        CWorld.AddEntity(car);

        // Only the first two human cars are recorded. A third human car would still be created and
        // added to the world.
        if (human) {
            if (mFirstHumanCar == null) {
                mFirstHumanCar = car;
            }
            else if (mSecondHumanCar == null) {
                mSecondHumanCar = car;
            }
        }

        return car;
    }
    
    /// <summary>
    /// The car must already be placed, because the first checkpoint is the one nearest behind the
    /// car's position. Any type other than HUMAN or BOT becomes a CRemoteDriver. The driver is
    /// added to CWorld and to mDrivers, which must already exist.
    /// </summary>
    protected CDriver CreateDriver(CDriver.EType type, CDriverDatabase.TRecord record, int entityId, CCar car, int maxLaps, int numDrivers, int startPos, CTrackGuide trackGuide, CTrackDatabase.TRecord trackData, bool showName, bool autoBrakes)
    {
        CDriver.TParams driverParams;
        driverParams.mType = type;
        driverParams.mRecord = record;
        driverParams.mCar = car;
        driverParams.mCheckPointList = mTrack.GetCheckPointList();
        driverParams.mFirstCheckPoint = mTrack.GetCheckPointList().FindNearestCheckPointBehind(car.GetPosition());
        driverParams.mRoadWidth = trackData.mRoadWidth;
        driverParams.mRoadEdgeDistance = trackData.mRoadEdgeDistance;
        driverParams.mMaxLaps = maxLaps;
        driverParams.mNumDrivers = numDrivers;
        driverParams.mStartPos = startPos;
        driverParams.mTrackGuide = trackGuide;
        driverParams.mTrackMinimapName = trackData.mMinimap;
        driverParams.mRandGen = mRandGen;
        driverParams.mTerrainLengthX = trackData.mTerrainLengthX;
        driverParams.mTerrainLengthZ = trackData.mTerrainLengthZ;
        driverParams.mShowName = showName;
        driverParams.mAutoBrakes = autoBrakes;

        CDriver driver = null;

        if (type == CDriver.EType.HUMAN) {
            // Primary status follows the car, so it relies on CreateCar having set mFirstHumanCar.
            bool isPrimary = (car == mFirstHumanCar);
            CReader reader = isPrimary ? CReader.First() : CReader.Second();
            CHumanDriver human = new CHumanDriver(entityId, driverParams, reader, isPrimary, mParams.mType == EType.SPLITSCREEN);
            driver = human;
            if (isPrimary) {
                // Only the primary human driver gets rewind controls, so only player one can start
                // or stop a rewind.
                human.RegisterRewindControls(new TAction.Handler(OnBeginRewinding), new TAction.Handler(OnEndRewinding));
            }
        }
        else if (type == CDriver.EType.BOT) {
            driver = new CBotDriver(entityId, driverParams);
        }
        else {
            driver = new CRemoteDriver(entityId, driverParams);
        }

        // Every driver kind gets a rewind buffer of the same size. RewindOneFrame later reads from
        // it.
        driver.InitRewindBuffer(1800);
        CWorld.AddEntity(driver);
        mDrivers.Add(driver);

        return driver;
    }

    // delete cars and drivers
    protected virtual void EndCarsAndDrivers()
    {
        // Cleared first so that the next InitCarsAndDrivers call treats its first human as primary
        // again.
        mFirstHumanCar = null;
        mSecondHumanCar = null;

        for (int i = 0; i < mParams.mNumCars; i++) {
            int carEntityId = CAR_STARTING_ID + i;
            // Each entity is fetched before RemoveEntity, so that it can still be released after
            // leaving the world.
            CCar car = CWorld.GetEntity(carEntityId) as CCar;
            CWorld.RemoveEntity(carEntityId);
            if (car != null) {
                car.Release();
            }

            int driverEntityId = DRIVER_STARTING_ID + i;
            CDriver driver = CWorld.GetEntity(driverEntityId) as CDriver;
            CWorld.RemoveEntity(driverEntityId);
            if (driver != null) {
                driver.Release();
            }
        }

        // Guarded because mDrivers is null when the race is released before loading finished.
        if (mDrivers != null) {
            mDrivers.Clear();
        }
    }

    /// <summary>
    /// Ignores null. Nearby-car lists are cleared first so that no driver keeps the removed car.
    /// The car and driver then leave CWorld, are released and are dropped from mDrivers, and every
    /// remaining human driver is told about it.
    /// </summary>
    public void RemoveDriver(CDriver driver)
    {
        if (driver != null) {
            ClearDriversInFront();

            CCar car = driver.GetCar();

            if (car != null) {                
                CWorld.RemoveEntity(car.GetId());                
                car.Release();
            }

            CWorld.RemoveEntity(driver.GetId());
            driver.Release();
            mDrivers.Remove(driver);

            // display removed drivers in cameras
            for (int i = 0; i < mDrivers.Size(); i++) {
                CHumanDriver human = mDrivers.Get(i) as CHumanDriver;
                if (human != null) {
                    human.OnDriverLeftRace();
                }
            }
        }
    }

    /// <summary>
    /// Called once the race is FINISHED, after the final sort.
    /// </summary>
    private void HideHUD()
    {
        for (int i = 0; i < mDrivers.Size(); i++) {
            mDrivers.Get(i).HideHUD();
        }
    }

    /// <summary>
    /// Adds one free camera near the start of the racing line and, for each player car, near and
    /// far chase cameras, a front camera and an orbiting intro camera. Each of these uses entity
    /// and camera ids offset by the player index. current becomes the first camera. In split screen
    /// the second camera is current + 1, which is player two's camera of the same kind.
    /// </summary>
    private void InitCameras(CCameraDatabase db, int current, bool splitScreen)
    {
        // always a free camera
        CWorld.AddEntity(new CFreeCamera((int)EEntityId.FREE_CAMERA, (int)ECameraId.FREE, mSplineList.Get(0).GetStartPoint() + new TVector3(20.0f, 5.0f, -20.0f), CReader.First()));

        // always two chase cameras and one front camera per player
        TAngle sunAngle = new TVector3(-1.0f, 1.0f, 1.0f).GetAngleXZ();
        int playerCount = splitScreen ? 2 : 1;

        for (int i = 0; i < playerCount; ++i)
        {
            CCar car = (i == 0 ? mFirstHumanCar : mSecondHumanCar);
            // A player index without a human car gets no cameras, for example the second index
            // when only one human car exists.
            if (car != null)
            {
                CShader bloomShader = null;

                CChaseCamera.EViewport viewport = CChaseCamera.EViewport.FULLSCREEN;
                if (splitScreen)
                    viewport = (i == 0 ? CChaseCamera.EViewport.TOPHALF : CChaseCamera.EViewport.BOTTOMHALF);


                // near chase-cam
                CCameraDatabase.TRecord recordChaseNear = db.GetRecord("ChaseNear");
                // The car's length is added to the chase distances; for example, a near distance
                // of 5 and a car length of 4 give 9.
                recordChaseNear.mDistance += car.GetParams().mData.mLength;
                recordChaseNear.mReverseDistance += car.GetParams().mData.mLength;
                CWorld.AddEntity(new CChaseCamera(car, (int)EEntityId.CHASE_CAMERA_NEAR + i, (int)ECameraId.CHASE_NEAR + i, recordChaseNear, sunAngle, bloomShader, viewport));

                // far chase-cam
                CCameraDatabase.TRecord recordChaseFar = db.GetRecord("ChaseFar");
                recordChaseFar.mDistance += car.GetParams().mData.mLength;
                recordChaseFar.mReverseDistance += car.GetParams().mData.mLength;
                CWorld.AddEntity(new CChaseCamera(car, (int)EEntityId.CHASE_CAMERA_FAR + i, (int)ECameraId.CHASE_FAR + i, recordChaseFar, sunAngle, bloomShader, viewport));

                // front cam
                CCameraDatabase.TRecord recordFront = db.GetRecord("Front");
                CWorld.AddEntity(new CChaseCamera(car, (int)EEntityId.FIRST_PERSON_CAMERA + i, (int)ECameraId.FIRST_PERSON + i, recordFront, sunAngle, bloomShader, viewport));

                // intro orbital cam
                CCameraDatabase.TRecord recordIntro = db.GetRecord("Intro");
                recordIntro.mDistance += car.GetParams().mData.mLength;
                recordIntro.mReverseDistance += car.GetParams().mData.mLength;
                // The intro orbit aims 1.4 units above the car's position and is built with the
                // car's yaw.
                TVector3 target = car.GetPosition() + new TVector3(0.0f, 1.4f, 0.0f);
                CWorld.AddEntity(new CIntroCamera((int)EEntityId.INTRO_CAMERA + i, (int)ECameraId.INTRO + i, target, recordIntro, car.GetRotation().mYaw, sunAngle, bloomShader, 9));                
            }
        }

        CScene scene = CEngine.GetScene((int)ESceneId.MAIN);
        scene.SetFirstCameraId(current);
        if (splitScreen)
        {
            scene.SetSecondCameraId(current+1);
        }
    }
    
    /// <summary>
    /// Releases the free camera and each player's intro, near chase, far chase and front cameras.
    /// </summary>
    private void EndCameras()
    {
        // Each camera is looked up before it is removed so that it can still be released. Missing
        // cameras fall out at the casts.
        CIntroCamera introCam = CWorld.GetEntity((int)EEntityId.INTRO_CAMERA) as CIntroCamera;
        CWorld.RemoveEntity((int)EEntityId.INTRO_CAMERA);
        if (introCam != null) {
            introCam.Release();
        }

        CFreeCamera freeCam = CWorld.GetEntity((int)EEntityId.FREE_CAMERA) as CFreeCamera;
        CWorld.RemoveEntity((int)EEntityId.FREE_CAMERA);
        if (freeCam != null) {
            freeCam.Release(CReader.First());
        }

        CChaseCamera chaseCam = CWorld.GetEntity((int)EEntityId.CHASE_CAMERA_NEAR) as CChaseCamera;
        CWorld.RemoveEntity((int)EEntityId.CHASE_CAMERA_NEAR);
        if (chaseCam != null) {
            chaseCam.Release();
        }

        chaseCam = CWorld.GetEntity((int)EEntityId.CHASE_CAMERA_FAR) as CChaseCamera;
        CWorld.RemoveEntity((int)EEntityId.CHASE_CAMERA_FAR);
        if (chaseCam != null) {
            chaseCam.Release();
        }

        chaseCam = CWorld.GetEntity((int)EEntityId.FIRST_PERSON_CAMERA) as CChaseCamera;
        CWorld.RemoveEntity((int)EEntityId.FIRST_PERSON_CAMERA);
        if (chaseCam != null) {
            chaseCam.Release();
        }

        // Player two's cameras in split screen: chase ids 2, 4 and 6, intro id 8.
        for (int id = (int)EEntityId.CHASE_CAMERA_NEAR2; id <= (int)EEntityId.INTRO_CAMERA2; id += 2) {
            CEntity camera = CWorld.GetEntity(id);
            CWorld.RemoveEntity(id);
            if (camera is CChaseCamera) {
                (camera as CChaseCamera).Release();
            } else if (camera is CIntroCamera) {
                (camera as CIntroCamera).Release();
            }
        }
    }

    /// <summary>
    /// Scatters plant instances along a spline. With four or more sections only the first (n - 2) /
    /// 2 sections are walked, and each point gets a mirrored partner from section n - 2 - iSect
    /// plus filler points between the pair; for example, 10 sections walk sections 0 to 3, paired
    /// with sections 8 down to 5. All points then feed a mesh batch, a billboard batch, or both.
    /// </summary>
    private void InitVegetation(CBezierSpline spline, CPlantDatabase.TRecord record, CTerrain.TParams param, Random randGen)
    {
        CArray<TVector3> points = new CArray<TVector3>();
        CArray<TAngle3> angles = new CArray<TAngle3>();
        CArray<float> sizeScales = new CArray<float>();
        TAngle3 angle = new TAngle3();

        // calculate angle change depending on tree spacing
        TAngle angleChange = new TAngle(60, true);

        bool spaceInCenter = false;
        int maxSect = spline.GetSectionCount();
        if (maxSect >= 4) {
            // For example, 10 sections give (10 - 2) / 2 = 4 sections on this side.
            maxSect = (spline.GetSectionCount() - 2) / 2;
            spaceInCenter = true;
        }


        // for each spline section
        for (int iSect = 0; iSect < maxSect; iSect++) {
            // get all points on this spline section separated by a given distance
            TVector3[] pointListA;
            TVector3[] tangentA;
            TVector3[] normalA;          
            if (record.mMultipleInstances) {
                spline.GetSectionPoints(iSect, record.mSpacing, out pointListA, out tangentA, out normalA);
            }
            else {
                // when only one instance of the plant is requested, only the first point is responsible for the position and orientation
                pointListA = new TVector3[1];
                tangentA = new TVector3[1];
                normalA = new TVector3[1];

                // get position
                int iSectRef = iSect;
                float lerpRef = 0.0f;
                // With iSectRef at iSect and lerp 0, this reads the start of the section and its
                // tangent.
                spline.GetPoint(ref iSectRef, ref lerpRef, out pointListA[0], out tangentA[0], out normalA[0]);

                // orientation
                angle.mYaw = tangentA[0].GetAngleXZ();
            }


            // for the first section, use all points. In other sections, ignore the first one (which is already part of the previous section).
            int minSectA = iSect == 0 ? 0 : 1;

            // for each point
            for (int iSectA = minSectA; iSectA < pointListA.Length; iSectA++) {
                // randomly displace points around the spline to build several rows                
                TVector3 pointA = pointListA[iSectA];
                if (record.mMultipleInstances) {
                    // Single-instance plants keep their exact spline position.
                    RandomlyDisplacePoint(randGen, ref pointA, record.mDisplacementRadius);
                }

                // adjust height to terrain (if there's one)
                pointA.mY = (mTerrain != null) ? (mTerrain.GetHeightAtPoint(pointA) + record.mHeightOffset) : 0.0f;

                points.Add(pointA);
                angles.Add(angle);
                sizeScales.Add(1 + 0.5f * (float)(randGen.NextDouble() - 0.5)); // scale from 75% to 125%

                // rotate orientation for next instance
                angle.mYaw += angleChange;

                // calculate additional points on the other side of the stadium (if any)
                if (spaceInCenter) {
                    TVector3[] pointListB;
                    TVector3[] tangentB;
                    TVector3[] normalB;
                    // The mirrored section is counted from the end; for example, with 10 sections
                    // iSect 1 pairs with section 7.
                    spline.GetSectionPoints(spline.GetSectionCount() - 2 - iSect, record.mSpacing, out pointListB, out tangentB, out normalB);

                    int minSectB = iSectA;

                    if (minSectB < pointListB.Length) {
                        // The point is taken from the end of the partner section, so the two sides
                        // advance toward each other. Partner points past that section's length are
                        // skipped.
                        TVector3 pointB = pointListB[pointListB.Length - 1 - minSectB];
                        RandomlyDisplacePoint(randGen, ref pointB, record.mDisplacementRadius);
                        pointB.mY = (mTerrain != null) ? (mTerrain.GetHeightAtPoint(pointB) + record.mHeightOffset) : 0.0f;
                        points.Add(pointB);
                        angles.Add(angle);
                        sizeScales.Add(1 + 0.5f * (float)(randGen.NextDouble() - 0.5)); // scale from 75% to 125%

                        // rotate orientation for next instance
                        angle.mYaw += angleChange;

                        // calculate additional intermediate points in linear space (this is an aproximation that works only if the distance is small)
                        float distance = (pointB - pointA).Length();
                        // For example, a gap of 25 with spacing 10 gives Ceiling(2.5) = 3, so
                        // fillers land at 1/3 and 2/3 of the way from pointA to pointB.
                        int count = CMathUtils.Ceiling(distance / record.mSpacing);
                        for (int j = 1; j < count; j++) {
                            float factor = (float)j / (float)count;
                            TVector3 pointC = pointA.Lerp(pointB, factor);
                            RandomlyDisplacePoint(randGen, ref pointC, record.mDisplacementRadius);
                            pointC.mY = (mTerrain != null) ? (mTerrain.GetHeightAtPoint(pointC) + record.mHeightOffset) : 0.0f;
                            points.Add(pointC);
                            angles.Add(angle);
                            sizeScales.Add(1 + 0.5f * (float)(randGen.NextDouble() - 0.5)); // scale from 75% to 125%

                            // rotate orientation for next instance
                            angle.mYaw += angleChange;
                        }
                    }
                }
            }
        }

        // add models (trees, stones)
        if (!String.IsNullOrEmpty(record.mModel)) {
            CScene scene = CEngine.GetScene((int)ESceneId.MAIN);
            // Plants with a negative height offset get no shadow-casting batch, only the visible
            // one.
            if (record.mHeightOffset >= 0.0f) {
                // shadow casting batch - only visible trees
                CEditMesh shadowCasterBatch = scene.CreateMeshBatch(record.mModel, points, angles, record.mMultipleInstances ? sizeScales : null, true /* shadow caster */, mTerrain, 0.1f);
                shadowCasterBatch.SetShader(@"shaders\Trees", "Shadow");
                shadowCasterBatch.GetShader(0).EnableAlphaTest(true);
                shadowCasterBatch.GetShader(0).EnableAlphaBlend(true);
                shadowCasterBatch.GetShader(0).EnableDepthWrite(false);
                shadowCasterBatch.GetShader(0).EnableStencil(true);
                shadowCasterBatch.GetShader(0).SetFogColor(param.mFogColor);
                shadowCasterBatch.GetShader(0).SetFogEnabled(param.mFogEnabled);
                shadowCasterBatch.GetShader(0).SetFogDistance(param.mFogDistance);
                shadowCasterBatch.SetRenderOrder(10);
            }

            // visible batch
            CEditMesh batch = scene.CreateMeshBatch(record.mModel, points, angles, record.mMultipleInstances ? sizeScales : null, false /* shadow caster */, null, 0.0f);
            batch.SetShader(@"shaders\Trees", "Lit");            
            batch.GetShader(0).EnableAlphaTest(true);
            batch.GetShader(0).SetAmbientColor(new TColor(record.mAmbient));
            batch.GetShader(0).SetLight(0, new TVector3(-1.0f, 1.0f, 1.0f), new TColor(1.0f));
            batch.GetShader(0).SetFogColor(param.mFogColor);
            batch.GetShader(0).SetFogEnabled(param.mFogEnabled);
            batch.GetShader(0).SetFogDistance(param.mFogDistance);
        }

        // add sprites
        if (!string.IsNullOrEmpty(record.mBillboardName)) {
            CScene scene = CEngine.GetScene((int)ESceneId.MAIN);
            // One billboard is reserved per collected point, and all of them are made active right
            // after.
            CBillboardBatch batch = scene.CreateBillboardBatch(@"shaders\Billboard", false /* no batching */, points.Size(), record.mBillboardName);
            batch.GetShader().EnableAlphaTest(true);
            batch.GetShader().SetFogColor(param.mFogColor);
            batch.GetShader().SetFogEnabled(param.mFogEnabled);
            batch.GetShader().SetFogDistance(param.mFogDistance);
            batch.SetActiveBillboards(batch.GetMaxBillboards()); // just set them visible
            TVector2 texCoordLowerLeft = new TVector2(0.0f, 0.0f);
            TVector2 texCoordUpperRight = new TVector2(1.0f, 1.0f);
            for (int i = 0; i < points.Size(); i++) {
                Color terrainColor = (mTerrain == null) ? Color.White : mTerrain.GetColorAtPoint(points.Get(i), 1.0f);
                TColor tc = new TColor(terrainColor.ToVector3());
				// Brightness is the red channel of the terrain colour under the point, so with no
				// terrain, white gives 1.0.
				float brightness = tc.GetRed();
                batch.SetBillboardData(i, points.Get(i),
                    new TVector2(record.mBillboardSizeX, record.mBillboardSizeY),
                    texCoordLowerLeft,
                    texCoordUpperRight,
                    brightness,
                    0,
                    (i & 1) != 0, false);
            }           
            batch.UpdateBoundingBox(record.mBillboardSizeX);
            batch.UpdateVertexBuffer();
        }
    }

    /// <summary>
    /// Moves X and Z independently by a uniform amount in [-maxDist, maxDist); for example, maxDist
    /// 2 and a draw of 0.75 give +1. Y is left alone because callers set it from the terrain
    /// afterwards.
    /// </summary>
    private void RandomlyDisplacePoint(Random randGen, ref TVector3 point, float maxDist) {
        double signedDist = (randGen.NextDouble() - 0.5) * 2.0 * maxDist;
        double signedDist2 = (randGen.NextDouble() - 0.5) * 2.0 * maxDist;
        point.mX += (float)signedDist;
        point.mZ += (float)signedDist2;
    }
    /// <summary>
    /// Key D1 selects the first human car. D2 selects the first non-human driver in mDrivers, D3
    /// the second, and so on, because count is the key's distance from D2. Player one's near, far
    /// and front cameras then follow that car. A key beyond the number of bots leaves every camera
    /// unchanged.
    /// </summary>
    private void OnFollowPlayer(TAction action)
    {
        CCar car = null;

        // follow the player
        if (action.mKey == Keys.D1) {
            car = mFirstHumanCar;
        }
        else {
            // follow one of the bots
            int count = ((int)action.mKey - (int)Keys.D2);
            for (int i = 0; i < mDrivers.Size() && car == null; i++) {
                if (!mDrivers.Get(i).IsHuman()) {
                    if (count <= 0) {
                        car = mDrivers.Get(i).GetCar();
                    }
                    else {
                        count--;
                    }
                }
            }
        }

        if (car != null) {
            CChaseCamera chaseCam = CWorld.GetEntity((int)EEntityId.CHASE_CAMERA_NEAR) as CChaseCamera;
            if (chaseCam != null) {
                chaseCam.SetCar(car);
            }

            chaseCam = CWorld.GetEntity((int)EEntityId.CHASE_CAMERA_FAR) as CChaseCamera;
            if (chaseCam != null) {
                chaseCam.SetCar(car);
            }

            chaseCam = CWorld.GetEntity((int)EEntityId.FIRST_PERSON_CAMERA) as CChaseCamera;
            if (chaseCam != null) {
                chaseCam.SetCar(car);
            }
        }
    }

    /// <summary>
    /// Finds the driver whose car the near chase camera follows and takes the next driver in
    /// mDrivers, wrapping around; for example, with 6 drivers index 5 moves to index 0. Since
    /// mDrivers is kept in race order, this steps down the standings. Every CChaseCamera with an
    /// entity id from the near id to the front id is then retargeted.
    /// </summary>
    private void OnFollowNextPlayer(TAction action)
    {
        // check wich car the player cameras are following
        CCar car = null;
        CChaseCamera chaseCam = CWorld.GetEntity((int)EEntityId.CHASE_CAMERA_NEAR) as CChaseCamera;
        if (chaseCam != null) {
            for (int i = 0; i < mDrivers.Size(); i++) {
                if (mDrivers.Get(i).GetCar() == chaseCam.GetCar()) {
                    int j = (i + 1) % mDrivers.Size();
                    car = mDrivers.Get(j).GetCar();
                    break;
                }        
            }
        }

        // move all player cameras to follow next car
        if (car != null) {
            for (int i = (int)EEntityId.CHASE_CAMERA_NEAR; i <= (int)EEntityId.FIRST_PERSON_CAMERA; i++) {
                chaseCam = CWorld.GetEntity(i) as CChaseCamera;
                if (chaseCam != null) {
                    chaseCam.SetCar(car);
                }
            }
        }
    }

    /// <summary>
    /// Called every frame.
    /// </summary>
    public void Update(TTime elapsed)
    {
        switch (mState) {
        case EState.LOADING:
            UpdateLoadingState();
            break;

        case EState.INTRO:
            UpdateIntroState(elapsed);
            break;

        case EState.WAITING:     
            UpdateWaitingState(elapsed);
            break;

        case EState.COUNTDOWN:
            UpdateCountdownState(elapsed);
            break;

        case EState.RUNNING:
            UpdateRunningState(elapsed);
            break;

        case EState.FINISHING:
            // Drivers are still re-sorted while finishing, so late finishers change the order
            // until the fade ends.
            mDrivers.Sort(CompareDriver);
            UpdateDriversInFront();
            UpdateFinishingState(elapsed);
            break;

        case EState.REWINDING:
            // When a rewind buffer runs out, the rewind ends the same way as when the control is
            // released.
            if (!UpdateRewindingState(elapsed)) OnEndRewinding(new TAction());
            break;

        case EState.PODIUM:
            UpdatePodiumState(elapsed);
            break;

        case EState.FINISHED:
            break;
        }
    }

    /// <summary>
    /// Does one unit of work per call, so the loading screen can redraw in between. Steps 0 to 4
    /// must run in order: the track needs the splines and the terrain. After that, each call
    /// continues track construction. Once construction is done, that same call creates the drivers
    /// and cameras and leaves LOADING.
    /// </summary>
    private void UpdateLoadingState()
    {
        CScene scene = CEngine.GetScene((int)ESceneId.MAIN);
        switch (mLoadingStep)
        {
            case 0:
                InitSplines(mParams);
                mLoadingStep++;
                break;

            case 1:
                InitScenery(mParams, scene, mSplineList);
                mLoadingStep++;
                break;

            case 2:
                InitStadium(mParams, scene);
                mLoadingStep++;
                break;

            case 3:
                InitCrowd(mParams, scene);
                mLoadingStep++;
                break;

            case 4:
                InitTrack(mParams, mSplineList.Get(0));
                mLoadingStep++;
                break;

            default:
                // While ContinueConstruction returns true, each call counts one step and returns.
                // The drivers are created only after it returns false.
                if (mTrack.ContinueConstruction()) {
                    mLoadingStep++;
                    break;
                }

                // Created here because CreateDriver adds to this list.
                mDrivers = new CArray<CDriver>();
                InitCarsAndDrivers(mParams, mTrack.GetGuide(), false);                
                // Split screen and online skip the intro and start on the chase camera, going
                // straight to WAITING. Other modes start on the intro camera and go to INTRO.
                if (mParams.mType == EType.SPLITSCREEN || mParams.mType == EType.ONLINE) {
                    InitCameras(CDatabaseManager.GetCameraDB(), (int)ECameraId.CHASE_NEAR, (mParams.mType == EType.SPLITSCREEN));
                    mState = EState.WAITING;
                }
                else {
                    InitCameras(CDatabaseManager.GetCameraDB(), (int)ECameraId.INTRO, false);
                    mState = EState.INTRO;
                }

                mGridLights.Start();

                // start crowd's ambient sound
                if (mCrowd != null) {
                    mCrowd.PlaySound();
                }
                break;
        }
    }

    /// <summary>
    /// Raises the master volume in step with the intro orbit's progress. When the orbit completes,
    /// or no intro camera exists, it switches to the near chase camera and moves to WAITING.
    /// </summary>
    private void UpdateIntroState(TTime elapsed)
    {
        CIntroCamera introCam = CWorld.GetEntity((int)EEntityId.INTRO_CAMERA) as CIntroCamera;
        if (introCam == null || introCam.OrbitCompleted()) {
            mState = EState.WAITING;
            CScene scene = CEngine.GetScene((int)ESceneId.MAIN);
            scene.SetFirstCameraId((int)ECameraId.CHASE_NEAR);
            CAudioEngine.SetMasterVolume(1.0f);
        }

        if (introCam != null)
        {
            float fade = CMathUtils.Clamp(introCam.GetPercentCompleted(), 0.0f, 1.0f);
            CAudioEngine.SetMasterVolume(fade);
        }

        if (mCrowd != null)
        {
            mCrowd.Update(elapsed);
        }
    }

    /// <summary>
    /// Skips the intro on request with the same switch that UpdateIntroState makes. It does nothing
    /// in any other state.
    /// </summary>
    public void SupressIntro()
    {
        if (mState == EState.INTRO)
        {
            CAudioEngine.SetMasterVolume(1.0f);
            mState = EState.WAITING;
            CScene scene = CEngine.GetScene((int)ESceneId.MAIN);
            scene.SetFirstCameraId((int)ECameraId.CHASE_NEAR);
        }
    }

    /// <summary>
    /// The base class moves to COUNTDOWN on the next frame. An override can hold the race in
    /// WAITING.
    /// </summary>
    protected virtual void UpdateWaitingState(TTime elapsed)
    {
        mState = EState.COUNTDOWN;
    }

    private void UpdateCountdownState(TTime elapsed)
    {
        if (mCrowd != null) {
            mCrowd.Update(elapsed);
        }

        // only in splitscreen mode the engine sound is muted during countdown
        if (mParams.mType == EType.SPLITSCREEN) {
            // The volume is 1 - remaining / 6 s, clamped; for example, 3 s left gives 0.5 and 6 s
            // or more gives 0.
            float fade = CMathUtils.Clamp(mStartCountdown.ToFloatSeconds() / 6.0f, 0.0f, 1.0f);
            CAudioEngine.SetMasterVolume(1.0f - fade);
        }

        // update stripes and lightbulbs
        mGridLights.Update(elapsed);

        mStartCountdown -= elapsed;
        // Once the countdown runs out, every driver is started and the first race order and nearby
        // cars are set right away, before the first RUNNING frame.
        if (mStartCountdown.IsNegative()) {
            CAudioEngine.SetMasterVolume(1.0f);
            for (int i = 0; i < mDrivers.Size(); i++) {
                mDrivers.Get(i).OnStartRace();
            }
            mState = EState.RUNNING;
            mDrivers.Sort(CompareDriver);
            UpdateDriversInFront();

            // start a "go!" voice
            CAudioEngine.PlaySound("go");
        }
    }

    /// <summary>
    /// Runs each frame while racing. CheckFinish relies on the sort just before it, which places
    /// finished drivers first.
    /// </summary>
    private void UpdateRunningState(TTime elapsed)
    {
        // update stripes and lightbulbs
        mGridLights.Update(elapsed);

        // update current positions and give lights of position to the front driver of 
        // each pair of cars
        mDrivers.Sort(CompareDriver);
        UpdateDriversInFront();

        // check if we should finish the race
        if (mParams.mType != EType.PRACTICE) {
            CheckFinish();
        }

        // notify current position to all human drivers
        NotifyPositionToHumanDrivers(elapsed);

        // update crowd
        if (mCrowd != null) {
            mCrowd.Update(elapsed);
        }
    }

    /// <summary>
    /// Puts the podium at the start of the first labelled spline whose label contains "podium", or
    /// at (200, 0, 200) if none matches. The intro camera, if any, is passed to the podium.
    /// </summary>
    public void OnResultsWindowClosed()
    {
        mState = EState.PODIUM;
        CAudioEngine.SetMasterVolume(1.0f);

        // play crowd's ambient sound
        if (mCrowd != null) {
            mCrowd.PlaySound();
        }

        // place podium close to podium stand spline
        TVector3 podiumPos = new TVector3(200, 0, 200);
        for (int i = 1; i < mSplineList.Size(); i++) {
            CBezierSpline spline = mSplineList.Get(i);
            if (spline.GetLabel().Contains("podium")) {
                podiumPos = spline.GetStartPoint();
                break;
            }
        }

        // init podium
        mPodium = new CPodium(mDrivers, podiumPos, CEngine.GetScene((int)ESceneId.MAIN), CWorld.GetEntity((int)EEntityId.INTRO_CAMERA) as CIntroCamera);
    }

    /// <summary>
    /// The podium is dropped once its Update returns false, and PodiumCompleted reports that.
    /// </summary>
    private void UpdatePodiumState(TTime elapsed)
    {
        // update crowd
        if (mCrowd != null) {
            mCrowd.Update(elapsed);
        }

        // update podium
        if (mPodium != null) {
            if (!mPodium.Update(elapsed)) {
                mPodium = null;
            }
        }
    }

    /// <summary>
    /// Only true once the podium sequence started by OnResultsWindowClosed has finished.
    /// </summary>
    public bool PodiumCompleted()
    {
        return mState == EState.PODIUM && mPodium == null;
    }

    /// <summary>
    /// Sorting puts finished drivers first, so numFinished holds the total finished count by the
    /// time an unfinished driver is reached. The race ends when every human has finished, or when
    /// the only drivers left are one unfinished human behind all the others. For example, with 4
    /// drivers and 3 finished, an unfinished human gives 3 &lt; 3 false, so the race ends. A
    /// one-driver race waits for that driver. With no drivers it ends at once.
    /// </summary>
    private void CheckFinish()
    {
        bool finish = true;
        int numDrivers = mDrivers.Size();
        int numFinished = 0;
        for (int i = 0; i < numDrivers && finish; i++) {
            CDriver driver = mDrivers.Get(i);
            if (driver.GetState() == CDriver.EState.FINISHED) {
                numFinished++;
            }
            else if (driver.IsHuman()) {
                // this race has at least one human driver that has not
                // finished yet.
                // Take one exception: if there is only one driver
                // in the race, race does not end when it finishes
                // or when it is the last one.
                if (numDrivers == 1 || numFinished < numDrivers - 1) {
                    finish = false;
                }
            }
        }
        
        if (finish) {
            // 2000 ms pushes the notify delay past its 1000 ms limit, so final positions are sent
            // right away.
            NotifyPositionToHumanDrivers(new TTime(2000));
            mState = EState.FINISHING;
        }
    }

    /// <summary>
    /// The master volume is remaining / 2 s, clamped; for example, 1 s left gives 0.5. Once the
    /// delay runs out, the race is FINISHED, every driver is told, mDrivers gets its final sort and
    /// the HUD is hidden.
    /// </summary>
    private void UpdateFinishingState(TTime elapsed)
    {
        float fade = CMathUtils.Clamp(mFinishDelay.ToFloatSeconds() / 2.0f, 0.0f, 1.0f);
        CAudioEngine.SetMasterVolume(fade);

        mFinishDelay -= elapsed;
        if (mFinishDelay.IsNegative()) {
            CAudioEngine.SetMasterVolume(0.0f);
            mState = EState.FINISHED;
            for (int i = 0; i < mDrivers.Size(); i++) {
                mDrivers.Get(i).OnFinishRace();
            }
                        
            mDrivers.Sort(CompareDriver);
            HideHUD();
        }
    }

    /// <summary>
    /// A negative result ranks driver1 first. Finished drivers rank ahead of running ones. Finished
    /// drivers are ordered by total time in ms, and a tie favours a human. Running drivers are
    /// ordered by more laps, then by the higher next checkpoint index; for example, laps 3 and 2
    /// give 2 - 3 = -1.
    /// </summary>
    private static int CompareDriver(CDriver driver1, CDriver driver2)
    {
        if (driver1 == driver2) {
            return 0;
        }

        int result = 0;
        bool finished1 = driver1.GetState() == CDriver.EState.FINISHED;
        bool finished2 = driver2.GetState() == CDriver.EState.FINISHED;
        if (finished1) {
            if (finished2) {
                // both ended. Compare the time they needed.
                result = (driver1.GetTotalRaceTime() - driver2.GetTotalRaceTime()).ToMilliseconds();
                if (result == 0) {
                    // if they got the same time, a human driver goes first
                    result = driver1.IsHuman() ? -1 : (driver2.IsHuman() ? 1 : 0);
                }
            }
            else {
                // first finished, the other still running
                result = -1;
            }
        }
        else {
            if (finished2) {
                // second finished, the other still running
                result = 1;
            }
            else {
                // both still running.
                // first check lap counts
                result = driver2.GetLapCount() - driver1.GetLapCount();
                if (result == 0) {
                    // if there is a draw track checkpoint index to determine
                    // who is first
                    result = driver2.GetNextCheckPointIndex() - driver1.GetNextCheckPointIndex();
                }
            }
        }

        return result;
    }

    // determines which drivers are currently in front of each
    // driver
    private void UpdateDriversInFront()
    {
        int numDrivers = mDrivers.Size();
        int checkPointListSize = mTrack.GetCheckPointList().GetListSize();
        for (int i = 0; i < numDrivers; i++) {
            CDriver driver1 = mDrivers.Get(i);
            driver1.ClearNearbyCars();
            int checkPoint1 = driver1.GetNextCheckPointIndex();
            int aheadSize = 10;
            for (int j = 0; j < numDrivers; j++) {
                if (j != i) {
                    CDriver driver2 = mDrivers.Get(j);
                    int checkPoint2 = driver2.GetNextCheckPointIndex();
                    if (CheckPointIsCloseAhead(checkPoint1, checkPoint2, aheadSize, checkPointListSize)) {
                        driver1.AddNearbyCar(driver2.GetCar());
                    }
                }
            }
        }
    }

    private void ClearDriversInFront()
    {
        int numDrivers = mDrivers.Size();        

        for (int i = 0; i < numDrivers; i++) {
            CDriver driver1 = mDrivers.Get(i);
            driver1.ClearNearbyCars();
        }
    }

    // allows to compare two position indexes with a margin of error to
    // avoid the case where two cars are still close to each other but one
    // of them had to jump from end to start because of the track circle
    private bool CheckPointIsCloseAhead(int checkp1, int checkp2, int ahead, int checkPointCount)
    {
        bool closeAhead = false;

        // handle the case where checkpoint have appeared in regular order
        if (checkp2 >= checkp1) {
            closeAhead = (checkp2 - checkp1 <= ahead);
        }
        // handle the case where checkpoint 2 is at checkpoint 1 and then the driver has jumped the circle
        // while the driver 1 is still at the same percentage
        // of the circle. This is the same as saying that checkpoint 2 is just behind checkpoint 1.
        else {
            closeAhead = ((checkp2 == checkp1 - 1) || (checkp2 + checkPointCount - checkp1 <= ahead));
        }

        return closeAhead;
    }

    /// <summary>
    /// Elapsed time is added up, and when the total passes 1000 ms it is cleared. Each human is
    /// then sent its index in the sorted mDrivers plus one as its position.
    /// </summary>
    private void NotifyPositionToHumanDrivers(TTime elapsed)
    {
        mNotifyPosDelay += elapsed;
        if (mNotifyPosDelay.ToMilliseconds() > 1000) {
            mNotifyPosDelay.Clear();
            int numDrivers = mDrivers.Size();
            for (int i = 0; i < numDrivers; i++) {
                CDriver driver = mDrivers.Get(i);
                if (driver.IsHuman()) {
                    driver.SetCurrentPosition(i + 1);
                }
            }
        }
    }

    /// <summary>
    /// Online races cannot be paused.
    /// </summary>
    public bool CanPause()
    {
        // do not allow pause in online mode
        return mParams.mType != EType.ONLINE;
    }

    /// <summary>
    /// Rewinding is only allowed when neither online nor split screen.
    /// </summary>
    private bool CanRewind()
    {
        return mParams.mType != EType.ONLINE && mParams.mType != EType.SPLITSCREEN;
    }

    /// <summary>
    /// OnEndRewinding only acts while REWINDING, so calling it here is harmless in every other
    /// state.
    /// </summary>
    public void OnPause()
    {
        if (mState != EState.LOADING) {
            // If we are in the middle of a race pausing should also cancel
            // any rewinding that may be in progress. This also keeps the
            // timers correct for display and race completion.
            if (CanRewind()) {
                OnEndRewinding(new TAction());
            }

            for (int i = 0; i < mDrivers.Size(); i++) {
                mDrivers.Get(i).OnRacePaused();
            }
        }
    }

    /// <summary>
    /// Only drivers that are human and cast to CHumanDriver get their preferences reapplied.
    /// </summary>
    public void OnUnpause()
    {
        if (mState != EState.LOADING) {
            // we need to restore user preferences
            CHumanDriver human = null;
            for (int i = 0; i < mDrivers.Size(); i++) {
                CDriver driver = mDrivers.Get(i);
                if (driver.IsHuman()) {
                    human = driver as CHumanDriver;
                    if (human != null) {
                        human.ApplyUserPreferences();
                    }
                }
            }
        }
    }

    // race restart is only to be used in local game.
    public void Restart()
    {
        int currentCameraId = CEngine.GetScene((int)ESceneId.MAIN).GetFirstCameraId();
        mGridLights.Stop();
        EndCameras();
        EndCarsAndDrivers();
        InitCarsAndDrivers(mParams, mTrack.GetGuide(), true);
        InitCameras(CDatabaseManager.GetCameraDB(), currentCameraId, (mParams.mType == EType.SPLITSCREEN));
        RegisterDebugControls(CReader.First());
        
		mStartCountdown = new TTime(mParams.mSecondsToStart * CTime.MSECS_PER_SEC);
        mFinishDelay = new TTime(mParams.mSecondsAfterFinish * CTime.MSECS_PER_SEC);
        mState = EState.WAITING;
        mGridLights.Start();
    }

    /// <summary>
    /// Releases the crowd, the cameras, the cars and drivers, and then the track. Cameras go before
    /// the cars they follow.
    /// </summary>
    public virtual void Release()
    {
        if (mCrowd != null) {
            mCrowd.Release();
            mCrowd = null;
        }
        mPodium = null;
        mGridLights.Stop();
        EndCameras();
        EndCarsAndDrivers();
        if (mTrack != null) {
            mTrack.Release();
        }
    }

    /// <summary>
    /// Returns the live driver list, which is in final order once the race is FINISHED.
    /// </summary>
    public CArray<CDriver> GetResults()
    {
        return mDrivers;
    }

    /// <summary>
    /// Registered as the primary human's rewind-start handler. It only acts while RUNNING in a mode
    /// that allows rewinding.
    /// </summary>
    private void OnBeginRewinding(TAction action)
    {
        if (mState == EState.RUNNING && CanRewind()) {
            mState = EState.REWINDING;
            for (int i = 0; i < mDrivers.Size(); i++) {
                CDriver driver = mDrivers.Get(i);
                driver.OnBeginRewinding();
            }
        }
    }

    /// <summary>
    /// Used by the rewind control's release, by OnPause and by Update when a buffer runs out. It
    /// does nothing unless REWINDING.
    /// </summary>
    private void OnEndRewinding(TAction action)
    {
        if (mState == EState.REWINDING) {
            mState = EState.RUNNING;
            for (int i = 0; i < mDrivers.Size(); i++) {
                CDriver driver = mDrivers.Get(i);
                driver.OnEndRewinding();
            }
        }
    }

    /// <summary>
    /// Steps every driver back one frame. The loop stops at the first driver that cannot rewind, so
    /// the drivers after it are not rewound on that frame. The three chase cameras are updated here
    /// so that they keep tracking their cars while rewinding. A false result ends the rewind.
    /// </summary>
    private bool UpdateRewindingState(TTime elapsed)
    {
        // update rewinding
        bool mightRewind = true;
        for (int i = 0; i < mDrivers.Size() && mightRewind; i++) {
            CDriver driver = mDrivers.Get(i);
            mightRewind = driver.RewindOneFrame();
        }

        // update chase cams
        CChaseCamera cam = CWorld.GetEntity((int)EEntityId.CHASE_CAMERA_NEAR) as CChaseCamera;
        if (cam != null) {
            cam.Update(elapsed);
        }

        cam = CWorld.GetEntity((int)EEntityId.CHASE_CAMERA_FAR) as CChaseCamera;
        if (cam != null) {
            cam.Update(elapsed);
        }

        cam = CWorld.GetEntity((int)EEntityId.FIRST_PERSON_CAMERA) as CChaseCamera;
        if (cam != null) {
            cam.Update(elapsed);
        }

        return mightRewind;
    }
    
    /// <summary>
    /// Subclass access to the driver list, which exists only after loading finishes.
    /// </summary>
    protected int GetNumDrivers()
    {
        return mDrivers.Size();
    }

    protected CDriver GetDriver(int index)
    {
        return mDrivers.Get(index);
    }

    #endregion
}
