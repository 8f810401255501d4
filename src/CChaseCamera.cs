/*
 * Drives a scene camera that follows a car from behind, using the distance, height and field of
 * view held in a camera database record. The constructor creates the camera, sizes its viewport
 * for full screen or one half of a split screen, runs one unsmoothed Update so the camera starts
 * in place, and then binds keyboard or gamepad controls that adjust the record. Each Update places
 * the camera behind the car, optionally easing its yaw toward the car's, sets bloom strength from
 * the angle to the sun and applies any active shake. Release destroys the camera and clears the
 * camera input group.
 */
using Framework;
using Framework.Logic;
using Framework.Input;
using Framework.Gfx;

public class CChaseCamera : CEntity
{
    public enum EViewport
    {
        FULLSCREEN,
        TOPHALF,
        BOTTOMHALF
    }
    
    CCamera mCamera;
	CCameraDatabase.TRecord mRecord;
    CCar mCar;
    
    /// <summary>
    /// Step sizes for the tuning callbacks; the actions are continuous, so a step is added on each
    /// callback while the control is held.
    /// </summary>
    float mDistanceInc;	
	float mHeightInc;
	float mFovInc;
	
	/// <summary>
	/// With swing on this lags behind the car's yaw; with it off it is copied from the car every
	/// update.
	/// </summary>
	TAngle mAngle;		// angle of this camera
	TAngle mCurrentAngleOffset;
    TAngle mDestAngleOffset;
    
    /// <summary>
    /// When true the camera is placed ahead of the car looking back along its path, at the record's
    /// reverse distance.
    /// </summary>
    bool mInverted;
    TAngle mSunAngle;
    CShader mBloomShader;

    /// <summary>
    /// A shake lasts while mShakeCurrentTime is below mShakeDuration; IsShaking reports the same
    /// test.
    /// </summary>
    TTime mShakeDuration;
    TTime mShakeCurrentTime;
    float mShakeRadius;
    float mShakeFrequency;
	
	public CChaseCamera(CCar car, int entityId, int cameraId, CCameraDatabase.TRecord record, 
        TAngle sunAngleXZ, CShader bloomShader, EViewport viewport)
        : base(entityId)
	{
        CScene scene = CEngine.GetScene( (int)ESceneId.MAIN );
        mCamera = scene.CreateCamera( cameraId, 
											CCamera.EMode.AVATAR, 
											record.mNearPlane, 
											record.mFarPlane,
											record.mFov ); 
		
		mRecord = record;
        mCar = car;

        mDistanceInc = 0.005f;
		mHeightInc = 0.005f;
		mFovInc = 0.1f;
		
		mAngle = mCar.GetRotation().mYaw;
        mCurrentAngleOffset = new TAngle();
        mDestAngleOffset = new TAngle();
        
        mInverted = false;
        mSunAngle = sunAngleXZ;
        mBloomShader = bloomShader;

        mShakeRadius = 0.0f;
        mShakeFrequency = 0.0f;


        // global portrait mode viewports
        bool portrait = CEngine.GetAspectRatio() > 1.5f;
        // An aspect ratio above 1.5 halves the width and centres it: on a 1280x720 target each
        // half is 640x360 at x 320; otherwise each half is 1280x360 at x 0.
        int w = scene.GetRenderTargetWidth() / (portrait ? 2 : 1);
        int h = scene.GetRenderTargetHeight() / 2;
        int x = portrait ? (scene.GetRenderTargetWidth() - w) / 2 : 0;

        switch (viewport)
        {
        case EViewport.TOPHALF:
            // The 2-pixel trims leave a 4-row gap: the top half covers rows 0 to h-3 and the
            // bottom half starts at row h+2.
            mCamera.SetViewport( x, 0, w, h - 2 );
            // A full-width half is twice as wide for its height as the whole target, hence 2; a
            // centred half-width half keeps the target's ratio, hence 1.
            mCamera.ScaleAspectRatio( portrait ? 1.0f : 2.0f );
            break;

        case EViewport.BOTTOMHALF:
            mCamera.SetViewport( x, h + 2, w, h - 2 );
            mCamera.ScaleAspectRatio( portrait ? 1.0f : 2.0f );
            break;

        default:
            break;
        }
       
        // With zero elapsed time the swing scale is 0, so the camera is placed at mAngle, which
        // was just set to the car's yaw.
        this.Update(new TTime());

        // Register our actions after doing our initial camera update
        if (CPlatform.IsPC())
        {
            // Keyboard gets height, distance and field-of-view keys; the gamepad branch below
            // binds no field-of-view control.
            CReader input = CReader.First();

            input.RegisterKeyboardAction(TAction.EGroup.CAMERA, TAction.EDescriptor.CONTINUOUS, Microsoft.Xna.Framework.Input.Keys.PageUp, OnHeightUp);
            input.RegisterKeyboardAction(TAction.EGroup.CAMERA, TAction.EDescriptor.CONTINUOUS, Microsoft.Xna.Framework.Input.Keys.PageDown, OnHeightDown);
            input.RegisterKeyboardAction(TAction.EGroup.CAMERA, TAction.EDescriptor.CONTINUOUS, Microsoft.Xna.Framework.Input.Keys.Insert, OnMoveForward);
            input.RegisterKeyboardAction(TAction.EGroup.CAMERA, TAction.EDescriptor.CONTINUOUS, Microsoft.Xna.Framework.Input.Keys.Delete, OnMoveBackward);
            input.RegisterKeyboardAction(TAction.EGroup.CAMERA, TAction.EDescriptor.CONTINUOUS, Microsoft.Xna.Framework.Input.Keys.Add, OnDecFov);
            input.RegisterKeyboardAction(TAction.EGroup.CAMERA, TAction.EDescriptor.CONTINUOUS, Microsoft.Xna.Framework.Input.Keys.Subtract, OnIncFov);
        }
        else
        {
            CReader input = CReader.First();

            input.RegisterGamePadAction(TAction.EGroup.CAMERA, TAction.EDescriptor.CONTINUOUS, Microsoft.Xna.Framework.Input.Buttons.DPadRight, OnHeightUp);
            input.RegisterGamePadAction(TAction.EGroup.CAMERA, TAction.EDescriptor.CONTINUOUS, Microsoft.Xna.Framework.Input.Buttons.DPadLeft, OnHeightDown);
            input.RegisterGamePadAction(TAction.EGroup.CAMERA, TAction.EDescriptor.CONTINUOUS, Microsoft.Xna.Framework.Input.Buttons.DPadUp, OnMoveForward);
            input.RegisterGamePadAction(TAction.EGroup.CAMERA, TAction.EDescriptor.CONTINUOUS, Microsoft.Xna.Framework.Input.Buttons.DPadDown, OnMoveBackward);
        }
    }
    
    /// <summary>
    /// ClearGroup removes every CAMERA-group action on the first reader, including any registered
    /// by other code.
    /// </summary>
    public void Release()
    {       
        if( mCamera != null )
        {
            CScene scene = CEngine.GetScene( (int)ESceneId.MAIN );
            scene.DestroyCamera( ref mCamera );
        }
        
        CReader.First().ClearGroup(TAction.EGroup.CAMERA);
        mCar = null;
        mBloomShader = null;
    }

    public CCamera GetCamera()
    {
        return mCamera;
    }
    
    public void Invert( bool invert )
    {
        mInverted = invert;
    }
    
    public void SetAngleOffset( TAngle offset )
    {
        mDestAngleOffset = offset;
    }
    
    public void SetCar( CCar car )
    {
        mCar = car;
        mAngle = mCar.GetRotation().mYaw;
        this.Update(new TTime()); // update entity's position immediately without smoothing
    }
    
    public CCar GetCar()
    {
        return mCar;
    }

    public void Shake( TTime duration, float radius, float frequency )
    {
        // A new call restarts from time zero and replaces any shake in progress.
        mShakeCurrentTime.Clear();
        mShakeDuration = duration;
        mShakeRadius = radius;
        mShakeFrequency= frequency;
    }
    public override void Update( TTime elapsed )
    {
        // Swing sets the camera position from the car before shake moves it forward, so the shake
        // is applied after the position has been set from the car for this frame.
        base.Update(elapsed);
        
        UpdateSwing(elapsed);
        UpdateBloom();
        UpdateShake(elapsed);
    }


    void UpdateSwing(TTime elapsed)
    {
        if (mRecord.mSwing)
        {
            // Each update closes 4 × elapsed seconds of the shortest-way gap, capped at the whole
            // gap: at 60 fps about 0.067 of it, and a frame of 0.25 s or more snaps to the car's
            // yaw.
            TAngle distance = TAngle.GetShortestDistance(mAngle, mCar.GetRotation().mYaw);
            float speedScale = CMathUtils.Clamp(elapsed.ToFloatSeconds() * 4.0f, 0.0f, 1.0f);
            
            mAngle += distance.GetScaled(speedScale);
            
            SetPositionAndTargetFromAngle(mAngle);
        }
        else
        {
            mAngle = mCar.GetRotation().mYaw;
            SetPositionAndTargetFromAngle(mAngle);
        }
    }

    void SetPositionAndTargetFromAngle(TAngle angle)
    {
        // The target lies along the travel direction at the far-plane distance, so the height
        // offset tilts the view only slightly.
        TVector3 dirOfTravel = angle.GetDirectionXZ() * (mInverted ? -1 : 1);
        TVector3 offset = new TVector3( 0.0f, mRecord.mHeight, 0.0f );
        TVector3 pos = mCar.GetPosition();
        
        float distance = mInverted ? mRecord.mReverseDistance : mRecord.mDistance;
        
        mCamera.SetPosition(pos - (dirOfTravel) * distance + offset);
        mCamera.SetTarget(pos + dirOfTravel * mCamera.GetFar());
    }

    void UpdateBloom()
    {
        // Only the scene's first camera sets bloom, so with two chase cameras the shader gets one
        // value per frame.
        if (mBloomShader != null && 
            mCamera.GetId() == CEngine.GetScene((int)ESceneId.MAIN).GetFirstCameraId())
        {
            TAngle directionFromSun = TAngle.GetShortestDistance(mAngle, mSunAngle);

            // The gap to the sun in degrees, taken from its magnitude; an inverted view faces the
            // other way, hence 180 minus it. After scaling by 4/180, a gap of 45° or more gives 1
            // and intensity 1, 22.5° gives 0.5 and intensity 2, and 0° gives intensity 3.
            float bloomScale = CMathUtils.Abs(directionFromSun.ToDegrees());

            if (mInverted)
            {
                bloomScale = 180.0f - bloomScale;
            }

            bloomScale = CMathUtils.Clamp(bloomScale * 4.0f / 180.0f, 0.0f, 1.0f);
            mBloomShader.SetBloomIntensity(CMathUtils.Lerp(1.0f, 3.0f, 1 - bloomScale));
        }
    }

    void UpdateShake(TTime elapsed)
    {
          if( mShakeCurrentTime < mShakeDuration )
          {
            // t is taken before elapsed is added, so the first frame has t 0 and no offset. The
            // radius fades linearly and the sine runs mShakeFrequency cycles over the duration;
            // e.g. radius 0.5, frequency 2, t 0.125 gives sin(90°) × 0.4375 = 0.4375 forward.
            float t = CMathUtils.Clamp( mShakeCurrentTime.ToFloatSeconds() / mShakeDuration.ToFloatSeconds(), 0.0f, 1.0f );
            mShakeCurrentTime += elapsed;

            float radius = mShakeRadius * (1.0f - t);
            float degrees = 360.0f * t * mShakeFrequency;
            float shakeAmount = CMathUtils.Sin( CMathUtils.Deg2Rad(degrees) ) * radius;

            mCamera.MoveForward( shakeAmount );
           }
    }
    
    public bool IsShaking()
    {
        return mShakeCurrentTime < mShakeDuration;
    }
    
    /// <summary>
    /// These callbacks change mRecord, which SetPositionAndTargetFromAngle reads on the next
    /// update; no bounds are applied here.
    /// </summary>
    void OnHeightUp(TAction action)
    {
        mRecord.mHeight += mHeightInc;
    }
    
    void OnHeightDown(TAction action)
    {
        mRecord.mHeight -= mHeightInc;
    }
    
    /// <summary>
    /// Only mDistance changes, so these keys do not affect the inverted view, which uses
    /// mReverseDistance.
    /// </summary>
    void OnMoveForward(TAction action)
    {
        mRecord.mDistance -= mDistanceInc;
    }
    
    void OnMoveBackward(TAction action)
    {
        mRecord.mDistance += mDistanceInc;
    }
    
    void OnIncFov(TAction action)
    {
        mCamera.IncFOV(mFovInc);
    }
    
    /// <summary>
    /// Bound to the Add key, so Add calls IncFOV with a negative step and Subtract with a positive
    /// one.
    /// </summary>
    void OnDecFov(TAction action)
    {
        mCamera.IncFOV(-mFovInc);
    }
}
