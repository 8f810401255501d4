/*
 * Turns a local player's input into car controls and keeps that player's HUD current. The
 * constructor binds pad buttons or keys to handlers on the CReader. Each handler acts on GetCar()
 * only while the driver is RUNNING. Update makes the steering step smaller as speed rises. It then
 * refreshes the HUD and, every few frames, sends the car's motion to the online session.
 * Checkpoint and race callbacks from CDriver toggle the HUD's wrong-way sign and checkered flag.
 */
using Framework;
using Framework.Gfx;
using Framework.Gui;
using Framework.Input;
using Framework.Logic;
using Framework.Online;
using Microsoft.Xna.Framework.Input;

public class CHumanDriver : CDriver
{
    // constructor
    public CHumanDriver( int entityId, TParams param, CReader reader, bool primaryController, bool splitScreen ) : base( entityId, param )
    {
        float hudOffsetY;
        // hudOffsetY stays 0 unless the screen is split.
        hudOffsetY = 0.0f;
        mSteeringInc = 0.0f;
        mSpeedInMPH = COptionsMenu.GetSpeedIsMPH();
        mMaxSteeringSpeed = GetCar().GetParams().mData.mSteeringSensitivity;
        mPrimaryController = primaryController;
        mUpdateCount = 0;
        mHUDWindowName = splitScreen ? "SplitScreenRaceWindow" : "RaceWindow";
        // Only the second split-screen player gets the "2" suffix.
        string hudSuffix = splitScreen && !primaryController ? "2" : "";
        if ( splitScreen )
        {
          // On a 720-pixel screen, the first player's HUD moves by -150 and the second's by +200.
          if ( primaryController ) hudOffsetY = -CEngine.GetScreenHeight() / 4.8f;
                            else hudOffsetY = +CEngine.GetScreenHeight() / 3.6f;
        }
        mHud = new CHUD( param.mMaxLaps, param.mNumDrivers, param.mStartPos, mHUDWindowName, param.mTrackMinimapName, hudSuffix, hudOffsetY );
        mSpline = GetCar().GetParams().mSpline;
        mTrackGuide = param.mTrackGuide;
        mWrongWayCounter = 0;

        CScene scene = CEngine.GetScene( (int)ESceneId.MAIN );
        // The two players get different minimap textures and render orders.
        if ( mPrimaryController )
        {
          mMinimapIcon = scene.CreateSprite( "gui\\textures\\MinimapPlayer", null );
          mMinimapIcon.SetRenderOrder( 120 );
        }
        else
        {
          mMinimapIcon = scene.CreateSprite( "gui\\textures\\MinimapBot", null );
          mMinimapIcon.SetRenderOrder( 115 );
        }
        mInputReader = reader;

        // The Xbox path, and the second split-screen player (gamepad two), bind pad buttons;
        // the first player on other platforms binds keys.
        if ( CPlatform.IsXbox() || !primaryController )
        {
            reader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.ANALOG_X, Buttons.RightTrigger, OnAccelerateAnalog );
            // Releasing the trigger goes to the digital handler. Because the descriptor is not
            // HELD, that handler sets acceleration to 0.
            reader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.RELEASED, Buttons.RightTrigger, OnAccelerateDigital );
            reader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.ANALOG_X, Buttons.LeftTrigger, OnBrakeAnalog );
            // The RELEASED case in OnBrakeDigital sets the brake to 0.
            reader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.RELEASED, Buttons.LeftTrigger, OnBrakeDigital );
            reader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.HELD, Buttons.DPadLeft, OnSteerLeftDigital );
            // Both stick directions share one handler, which takes its sign from mAnalogX.
            reader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.ANALOG_X, Buttons.LeftThumbstickLeft, OnSteerAnalog );
            reader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.HELD, Buttons.DPadRight, OnSteerRightDigital );
            reader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.ANALOG_X, Buttons.LeftThumbstickRight, OnSteerAnalog );
            // A shifts down and B shifts up.
            reader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.PRESSED, Buttons.A, OnGearDown );
            reader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.PRESSED, Buttons.B, OnGearUp );
            reader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.PRESSED, Buttons.X, OnChangeCamera );
            // HELD and RELEASED both call OnInvertCamera, which inverts only while HELD, so
            // letting go restores the view.
            reader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.HELD, Buttons.Y, OnInvertCamera );
            reader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.RELEASED, Buttons.Y, OnInvertCamera );
        }
        else
        {
            // Holding Up gives full throttle, and releasing it gives zero. Steering keys need only
            // HELD because steering is incremental.
            reader.RegisterKeyboardAction( TAction.EGroup.GAME, TAction.EDescriptor.HELD, Keys.Up, OnAccelerateDigital );
            reader.RegisterKeyboardAction( TAction.EGroup.GAME, TAction.EDescriptor.RELEASED, Keys.Up, OnAccelerateDigital );
            // PRESSED, HELD and RELEASED each reach their own case in OnBrakeDigital.
            reader.RegisterKeyboardAction( TAction.EGroup.GAME, TAction.EDescriptor.PRESSED, Keys.Down, OnBrakeDigital );
            reader.RegisterKeyboardAction( TAction.EGroup.GAME, TAction.EDescriptor.HELD, Keys.Down, OnBrakeDigital );
            reader.RegisterKeyboardAction( TAction.EGroup.GAME, TAction.EDescriptor.RELEASED, Keys.Down, OnBrakeDigital );
            reader.RegisterKeyboardAction( TAction.EGroup.GAME, TAction.EDescriptor.HELD, Keys.Left, OnSteerLeftDigital );
            reader.RegisterKeyboardAction( TAction.EGroup.GAME, TAction.EDescriptor.HELD, Keys.Right, OnSteerRightDigital );
            reader.RegisterKeyboardAction( TAction.EGroup.GAME, TAction.EDescriptor.PRESSED, Keys.Z, OnGearDown );
            reader.RegisterKeyboardAction( TAction.EGroup.GAME, TAction.EDescriptor.PRESSED, Keys.X, OnGearUp );
            reader.RegisterKeyboardAction( TAction.EGroup.GAME, TAction.EDescriptor.PRESSED, Keys.Tab, OnChangeCamera );
            reader.RegisterKeyboardAction( TAction.EGroup.GAME, TAction.EDescriptor.HELD, Keys.Space, OnInvertCamera );
            reader.RegisterKeyboardAction( TAction.EGroup.GAME, TAction.EDescriptor.RELEASED, Keys.Space, OnInvertCamera );
        }
    }

    // register rewind controls
    public void RegisterRewindControls( TAction.Handler pressHandler, TAction.Handler releaseHandler )
    {
        // The choice depends only on the platform. On other platforms the keyboard gets the
        // binding even for the second player. Call this before Release, which nulls mInputReader.
        if( CPlatform.IsXbox() )
        {
            mInputReader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.PRESSED, Buttons.LeftShoulder, pressHandler );
            mInputReader.RegisterGamePadAction( TAction.EGroup.GAME, TAction.EDescriptor.RELEASED, Buttons.LeftShoulder, releaseHandler );
            return;
        }

        // keyboard
        mInputReader.RegisterKeyboardAction( TAction.EGroup.GAME, TAction.EDescriptor.PRESSED, Keys.Back, pressHandler );
        mInputReader.RegisterKeyboardAction( TAction.EGroup.GAME, TAction.EDescriptor.RELEASED, Keys.Back, releaseHandler );
    }
    // release the driver
    public override void Release()
    {
        base.Release();

        mHud.Release();

        // Clears every GAME binding on this reader, including any rewind controls registered on
        // it.
        mInputReader.ClearGroup( TAction.EGroup.GAME );
        mInputReader = null;
    }
    // the driver is human
    public override bool IsHuman()
    {
        return true;
    }
    // update the state
    public override void Update( TTime elapsed )
    {
        base.Update( elapsed );

        mUpdateCount++;

        float speed = GetCar().GetLinearVelocity();
        // Speed is normalised against 70 and clamped to 0..1. The steering rate moves from
        // mMaxSteeringSpeed at rest toward mMinSteeringSpeed at 70 and above.
        float norm = CMathUtils.Clamp( speed / 70.0f, 0.0f, 1.0f );
        float sens = CMathUtils.Lerp( mMinSteeringSpeed, mMaxSteeringSpeed, 1.0f - norm );

        // Steering handlers read this per-frame step. For example, sens 6 over 0.016 s gives a
        // step of 0.096.
        mSteeringInc = sens * elapsed.ToFloatSeconds();

        // Passing true delays the time update. The rewind path passes false with a zero time.
        UpdateHUD( elapsed, true );

        UpdateOnline( elapsed );
    }
    
    void UpdateHUD( TTime elapsed, bool delayTimeUpdate )
    {
        // laps
        mHud.SetCurrentLap( CMathUtils.Max( GetLapCount(), 0 ) + 1 );

        // time
        if ( GetState() == EState.RUNNING )
        {
          // The lap timer is shown only while running.
          mHud.SetCurrentTime( GetCurrentLapTime(), delayTimeUpdate, elapsed );
        }

        // gear
        mHud.SetGear( GetCar().GetGearBox().GetCurrentGear() );

        // speed
        int speed;
        // The unit follows mSpeedInMPH, which ApplyUserPreferences can change.
        if ( mSpeedInMPH ) speed = CMathUtils.MetersPerSecondToMPH( GetCar().GetLinearVelocity() );
        else speed = CMathUtils.MetersPerSecondToKMH( GetCar().GetLinearVelocity() );

        mHud.SetSpeed( speed );

        // rpm
        mHud.SetRpm( GetCar().GetGearBox().GetRpm() );

        // update hud logic
        mHud.Update( elapsed, GetSplineDistance(), mSpline.GetSectionLength( this.GetCurrentSection() ),
          this.GetNextSection(), mTrackGuide.GetSection( GetNextSection() ).mType );

    }

    // updates the state from the passed frame
    protected override void UpdateFromPreviousState( CDriver.TRewindFrame frame )
    {
      // Refreshes the HUD from the restored frame with zero elapsed time.
      base.UpdateFromPreviousState( frame );
      //update HUD when rewinding is paused
      UpdateHUD( new TTime(),false );
    }

    // called when rewinding begins
    public override void OnBeginRewinding()
    {
      mHud.EnableRewindIndicator( true );
    }

    // called when rewinding ends
    public override void OnEndRewinding()
    {
      mHud.EnableRewindIndicator( false );
    }

    // accelerate action
    private void OnAccelerateDigital( TAction action )
    {
        // Anything other than a HELD event while running cuts the throttle. Accelerating with an
        // automatic gearbox cancels reversing.
        if ( GetState() == EState.RUNNING && action.mDesc == TAction.EDescriptor.HELD )
        {
            GetCar().Accelerate( 1.0f );

            if ( GetCar().GetReversing() && GetCar().GetGearBox().IsAutomatic() ) 
                GetCar().SetReversing( false );
        }
        else
        {
            GetCar().Accelerate( 0.0f );
        }
    }

    // accelerate action
    private void OnAccelerateAnalog( TAction action )
    {
        if ( GetState() == EState.RUNNING )
        {
            // The throttle amount is the trigger position in mAnalogX.
            GetCar().Accelerate( action.mAnalogX );

            if ( GetCar().GetReversing() && GetCar().GetGearBox().IsAutomatic() ) 
                GetCar().SetReversing( false );

        }
        else
        {
            GetCar().Accelerate( 0.0f );
        }
    }

    // brake action
    private void OnBrakeDigital( TAction action )
    {

        // When not running, brake input only releases the brake.
        if ( GetState() != EState.RUNNING )
        {
            GetCar().Brake( 0.0f );
            return;
        }

        switch ( action.mDesc )
        {
            case TAction.EDescriptor.PRESSED:

                // Pressing the brake at a standstill with an automatic gearbox switches to
                // reversing.
                if ( GetCar().IsStopped() && GetCar().GetGearBox().IsAutomatic() )
                    GetCar().SetReversing( true );

                GetCar().Brake( 1.0f );
                break;
            case TAction.EDescriptor.HELD:

                GetCar().Brake( 1.0f );

                // While not reversing, holding the brake also cuts the throttle. It flips to
                // reversing once the car stops with an automatic gearbox.
                if ( !GetCar().GetReversing() )
                {
                    GetCar().Accelerate( 0 );

                    if ( GetCar().IsStopped() && GetCar().GetGearBox().IsAutomatic() )
                        GetCar().SetReversing( true );

                }

                break;
            case TAction.EDescriptor.RELEASED:

                GetCar().Brake( 0.0f );
                break;

        }
    }

    // brake action
    private void OnBrakeAnalog( TAction action )
    {
        if ( GetState() == EState.RUNNING )
        {
            // Follows the same standstill rule as the digital brake, applied with the trigger
            // amount.
            if ( !GetCar().GetReversing() && GetCar().IsStopped() && GetCar().GetGearBox().IsAutomatic() )
                GetCar().SetReversing( true );
            GetCar().Brake( action.mAnalogX );
            if ( !GetCar().GetReversing() )
                GetCar().Accelerate( 0.0f );

        }
        else
        {
            GetCar().Brake( 0.0f );
        }

    }

    // steer left action
    private void OnSteerLeftDigital( TAction action )
    {
        // Left adds a negative step and right a positive one. Both act only on HELD events.
        if ( action.mDesc == TAction.EDescriptor.HELD ) GetCar().IncSteering( -mSteeringInc );
    }

    // steer right action
    private void OnSteerRightDigital( TAction action )
    {
        if ( action.mDesc == TAction.EDescriptor.HELD ) GetCar().IncSteering( mSteeringInc );
    }

    // steer action
    private void OnSteerAnalog( TAction action )
    {
        // A half-deflected stick (0.5) steers by half a step.
        GetCar().IncSteering( mSteeringInc * action.mAnalogX );
    }

    // gear up action
    private void OnGearUp( TAction action )
    {
        // Only manual gearboxes shift. At gear 0 the press clears reversing instead of shifting.
        if ( GetState() == EState.RUNNING && !GetCar().GetGearBox().IsAutomatic() )
        {
            if ( GetCar().GetGearBox().GetCurrentGear() == 0 ) GetCar().SetReversing( false );
            else GetCar().GetGearBox().ShiftGear( true );
        }
    }

    // gear down action
    private void OnGearDown( TAction action )
    {
        if ( GetState() == EState.RUNNING && !GetCar().GetGearBox().IsAutomatic() )
        {
            // At gear 1 while stopped, the press sets reversing instead of shifting down.
            if ( GetCar().GetGearBox().GetCurrentGear() == 1 && GetCar().IsStopped() ) GetCar().SetReversing( true );
            else GetCar().GetGearBox().ShiftGear( false );
        }
    }

    // change camera action
    private void OnChangeCamera( TAction action )
    {
        CScene scene = CEngine.GetScene( (int)ESceneId.MAIN );
        // Any look-around offset is cleared before the view changes.
        OnResetLookAround( new TAction() );

        if ( mPrimaryController )
        {
            int id = scene.GetFirstCameraId();
            // Cycles near, far, first person, then near again. Any other id is kept as it is.
            switch ( id )
            {
                case (int)ECameraId.CHASE_NEAR: id = (int)ECameraId.CHASE_FAR; break;
                case (int)ECameraId.CHASE_FAR: id = (int)ECameraId.FIRST_PERSON; break;
                case (int)ECameraId.FIRST_PERSON: id = (int)ECameraId.CHASE_NEAR; break;
            }
            scene.SetFirstCameraId( id );
            return;
        }

        // The second player cycles its own "2" cameras in the second camera slot.
        int sid = scene.GetSecondCameraId();
        switch ( sid )
        {
            case (int)ECameraId.CHASE_NEAR2: sid = (int)ECameraId.CHASE_FAR2; break;
            case (int)ECameraId.CHASE_FAR2: sid = (int)ECameraId.FIRST_PERSON2; break;
            case (int)ECameraId.FIRST_PERSON2: sid = (int)ECameraId.CHASE_NEAR2; break;
        }
        scene.SetSecondCameraId( sid );
    }

    // invert camera action
    private void OnInvertCamera( TAction action )
    {
        bool invert = action.mDesc == TAction.EDescriptor.HELD;

        // The first player touches entity ids 1, 3 and 5, and the second player 2, 4 and 6.
        // Entities that are not CChaseCamera are skipped.
        int cameraFirst = mPrimaryController ? 0 : 1;
        int cameraNext = cameraFirst + 1;
        int cameraMax = cameraFirst + 5;
        for ( int cameraId = cameraNext; cameraId <= cameraMax; cameraId += 2 )
        {
            CChaseCamera camera = CWorld.GetEntity( cameraId ) as CChaseCamera;
            if ( camera != null ) camera.Invert( invert );
        }
    }

    // look around action
    private void OnLookAround( TAction action )
    {
        int cameraFirst = mPrimaryController ? 0 : 1;
        int cameraNext = cameraFirst + 1;
        // Covers ids 1 and 3, or 2 and 4.
        int cameraMax = cameraFirst + 3;
        for ( int cameraId = cameraNext; cameraId <= cameraMax; cameraId += 2 )
        {
            CChaseCamera camera = CWorld.GetEntity( cameraId ) as CChaseCamera;
            if ( camera != null )
            {
                // Stick values under 0.5 in magnitude count as centred. For example, 0.8 gives an
                // angle of -120.
                if ( CMathUtils.Abs( action.mAnalogX ) < 0.5f )
                    action.mAnalogX = 0.0f;
                float angle = -action.mAnalogX * 150.0f;
                camera.SetAngleOffset( new TAngle( angle, true ) );
            }
        }
    }

    // resets the look around angle
    private void OnResetLookAround( TAction action )
    {
        int cameraFirst = mPrimaryController ? 0 : 1;
        int cameraNext = cameraFirst + 1;
        // Uses the same camera ids as OnLookAround.
        int cameraMax = cameraFirst + 3;
        for ( int cameraId = cameraNext; cameraId <= cameraMax; cameraId += 2 )
        {
            CChaseCamera camera = CWorld.GetEntity( cameraId ) as CChaseCamera;
            if ( camera != null )
                camera.SetAngleOffset( new TAngle() );
        }
    }

    // sets the current position
    public override void SetCurrentPosition( int pos )
    {
        mHud.SetCurrentPos( pos );
    }

    // called when a new best lap time is set
    protected override void OnBestLapTime( TTime best )
    {
        mHud.SetBestTime( best );
    }

    // called when a new checkpoint ahead is crossed
    protected override void OnCheckPointAheadCrossed( CCheckPoint check )
    {
        base.OnCheckPointAheadCrossed( check );
        // Passing a checkpoint ahead ends any wrong-way streak.
        mWrongWayCounter = 0;
        mHud.EnableWrongWaySign( false );
    }

    // called when a new checkpoint behind is crossed
    protected override void OnCheckPointBehindCrossed( CCheckPoint check )
    {
        base.OnCheckPointBehindCrossed( check );
        mWrongWayCounter++;
        // The sign is judged only from the second consecutive backward crossing onward. It shows
        // when yaw differs from the checkpoint angle by more than 90 degrees: 120 shows it and 45
        // hides it.
        if ( mWrongWayCounter > 1 )
        {
            float angDiff = TAngle.GetShortestDistance( GetCar().GetRotation().mYaw, check.GetAngle() ).ToDegrees( false );
            mHud.EnableWrongWaySign( ( CMathUtils.Abs( angDiff ) > 90.0f ) );
        }
    }

    // called when the last lap of a race is completed
    protected override void OnLastLapCompleted()
    {
        base.OnLastLapCompleted();
        // The flag is on from the last lap until OnFinishRace.
        mHud.EnableCheckeredFlag( true );
    }

    // called when the race ends
    public override void OnFinishRace()
    {
        base.OnFinishRace();
        mHud.EnableCheckeredFlag( false );
    }

    // applies the user preferences
    public void ApplyUserPreferences()
    {
        // Re-reads the options so unit and vibration changes take effect mid-race.
        mSpeedInMPH = COptionsMenu.GetSpeedIsMPH();
        mHud.RefreshSpeedFormat();
        GetCar().EnableVibration( COptionsMenu.GetVibrationEnabled() );
    }

    // called when the driver leaves the race
    public void OnDriverLeftRace()
    {
        mHud.OnDriverLeftRace();
    }

    // returns the minimap window
    protected override CWindow GetMinimapWindow()
    {
        // Looks up the minimap under the HUD window chosen in the constructor.
        return CWindowManager.GetChildWindow( mHUDWindowName, "Minimap" );
    }

    // hides the player HUD
    public override void HideHUD()
    {
        base.HideHUD();
        mHud.Hide();
    }

    // update for online
    private void UpdateOnline( TTime elapsed )
    {
        // Update increments the counter and a send resets it to 0, so a connected session sends
        // every third frame. While disconnected the count keeps rising, so the first connected
        // frame sends at once.
        if ( mUpdateCount >= mFramesBetweenPackets && CSession.Global().IsConnected() )
        {
            // reset counter
            mUpdateCount = 0;

            // retrieve car info
            CCar car = GetCar();

            // create message
            CCarPositionMessage msg = new CCarPositionMessage(
                car.GetPosition().ToVector2XZ(),
                car.GetRotation().mYaw,
                car.GetLinearVelocityVector(),
                car.GetAngularVelocity() );

            // send message
            CSession.Global().SendMessage( msg );
        }
    }

    /// <summary>
    /// Steering rate floor, reached at normalised speed 1.
    /// </summary>
    private const float mMinSteeringSpeed = 4.08f;
    private const int mFramesBetweenPackets = 3;

    private float mMaxSteeringSpeed;            /**< Maximum steering speed */
    private float mSteeringInc;                 /**< Amount to rotate when pressing steer button */
    private CHUD mHud;                          /**< HUD of the human driver */
    private bool mSpeedInMPH;                   /**< Speed is shown in miles (MPH) instead of kilometers (KMH) */
    private CBezierSpline mSpline;              /**< Spline associated with the track */
    private CTrackGuide mTrackGuide;            /**< Track guide */
    private int mWrongWayCounter;               /**< Counter to detect wrong way checkpoints */
    private CReader mInputReader;               /**< Input reader */
    private bool mPrimaryController;            /**< This player uses the first controller */
    private string mHUDWindowName;              /**< Name of window containing HUD */
    private int mUpdateCount;                   /**< Count frames since last update */

};
