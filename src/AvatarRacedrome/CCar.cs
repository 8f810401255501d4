/*
 * Simulates and draws one race car: a model, an optional physics body, a gearbox, sound sources
 * and an optional seated avatar. Input methods only store clamped throttle, brake and steering
 * values. Update consumes them each frame. With physics it reads the body's speed, updates the
 * gearbox, applies grip, drive, brake and steering forces, then snaps the model onto the floor,
 * tilts it to the terrain and animates wheels, body roll, avatar, collision effects and brake
 * sound. Without physics the car is moved only through Teleport. Release frees what the
 * constructor created.
 */
namespace AvatarRacedrome
{
    using Framework;
    using Framework.Gfx;
    using Framework.Audio;
    using Framework.Input;
    using Framework.Logic;
    using Framework.Phys;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.GamerServices;

    /// <summary>
    /// The collision callback only records the latest contact in mCollisionInfo and mColliding.
    /// UpdateCollisionEvents consumes it on the next physics frame, so several contacts in one
    /// frame leave only the last one.
    /// </summary>
    public class CCar : CEntity
    {
        public struct TParams
        {
            public CCarDatabase.TRecord mData;
            public float mRoadHeightOffset;
            public CBezierSpline mSpline;
            public int mStartSection;
            public float mStartLaneOffs;
            public float mStartDistance;
            public CTerrain mTerrain;
            public CPolyGrid mPolyGrid;
            public string mEnvironmentMap;
            public TColor mColor;
            public string mFlagTexture;
            public bool mAutomaticGearbox;
            public bool mShakeCamera;
            public bool mVibration;
            public CReader mInputReader;
            public bool mPrimaryCamera;
            public int mSetup;
            public AvatarDescription mAvatarDesc;
            public bool mPhysics;
        }

        public struct TStateData
        {
            public CBody.TStateData mBodyState;
            public float mSteering;
            public CGearBox.TStateData mGearboxState;
        }

        private CModel mModel;
        private CBody mBody;
        private TParams mParams;

        /// <summary>
        /// Throttle and brake are kept in 0..1 and steering in -1..1 by the setters. Positive
        /// steering turns the front wheels by a negative yaw in RotateWheels.
        /// </summary>
        private float mThrottle;
        private float mBrake;
        private float mSteering;
        private TAngle mMaxSteeringAngle;
        private TAngle mMinSteeringAngle;
        private float mSteeringAngleThreshold;
        private bool mReversing;
        private float mLinearVelocity;
        /// <summary>
        /// Grip-derived multiplier in 0.2..1, reset to 1 at the start of each grip pass. Drive and
        /// steering forces scale by it.
        /// </summary>
        private float mTraction;
        private CGearBox mGearBox;
        private CSource mSkidSound;
        private CSource mCrashCarSound;
        private CSource mCrashWallSound;
        private CMesh mFrontLeftWheelMesh;
        private CMesh mFrontRightWheelMesh;
        private CMesh mRearWheelsMesh;
        private CMesh mBodyMesh;
        private CMesh mInteriorMesh;
        private bool mColliding;
        private CBody.TCollisionInfo mCollisionInfo;
        private bool mOffRoad;
        private CParticleEmitter mSmokeEmitter;
        /// <summary>
        /// Drive force multiplier, kept between 1.0 and 1.5 by SetSlipStream.
        /// </summary>
        private float mSlipStream;
        /// <summary>
        /// Counts frames since vibration began. UpdateCollisionEvents switches the left motor off
        /// once the counter passes 10.
        /// </summary>
        private int mVibrationCounter;
        private CAvatarModel mAvatarModel;
        private float mFrontRearHeightDiff;

        public CCar(int id, TParams param)
            : base(id)
        {
            mParams = param;

            // Setup 1 gives 5% more engine force and 30% less grip tolerance. Setup 2 gives 5%
            // less force and 30% more tolerance. mGrip is the drift angle in degrees allowed
            // before ApplyGripForces cuts traction, so setup 1 loses traction at smaller slide
            // angles. Any other value leaves the record unchanged. Only mParams is changed, so the
            // gearbox sees the tuned data while bodyParams reads the untouched param.
            if (mParams.mSetup == 1)
            {
                mParams.mData.mEngineForce *= 1.05f;
                mParams.mData.mGrip *= 0.7f;
            }
            else if (mParams.mSetup == 2)
            {
                mParams.mData.mEngineForce *= 0.95f;
                mParams.mData.mGrip *= 1.3f;
            }

            // calculate start pos and orientation of the car
            TVector3 startPos;
            TVector3 startDir;
            TVector3 startUp;
            // Section and distance are passed by ref into mParams' own copy, so whatever GetPoint
            // writes back stays in mParams and not in the caller's struct.
            mParams.mSpline.GetPoint(ref mParams.mStartSection, ref mParams.mStartDistance,
                out startPos, out startDir, out startUp);
            TAngle startRot = startDir.GetAngleXZ();
            // The third vector from GetPoint, scaled by the lane offset, shifts the start point.
            // The model's Y is then replaced by the floor height, while the body is created at the
            // shifted spline point.
            startUp *= mParams.mStartLaneOffs;
            startPos += startUp;
            // retrieve track terrains height at this pos
            float trackHeight = GetFloorHeight(startPos) + mParams.mRoadHeightOffset;

            // SetupModel must run before anything that calls GetPosition, because GetPosition
            // reads mModel. The gearbox created below depends on this.
            SetupModel(Framework.Gfx.CEngine.GetScene((int)ESceneId.MAIN));
            mModel.SetPosition(new TVector3(startPos.mX, trackHeight, startPos.mZ));
            mModel.SetRotation(new TAngle3(startRot, TAngle.Zero(), TAngle.Zero()));

            // setup the car physic
            CBody.TParams bodyParams;
            bodyParams.mShape = CBody.EShape.Sphere;
            bodyParams.mSize = new TVector3(param.mData.mWidth, param.mData.mHeight, param.mData.mLength);
            bodyParams.mPivotOffset = param.mData.mPivotOffset;
            bodyParams.mMass = 1.0f;
            bodyParams.mLinearDrag = param.mData.mLinearDrag;
            bodyParams.mAngularDrag = param.mData.mAngularDrag;
            bodyParams.mRestitution = 0.0f; // bounciness with other objects
            bodyParams.mFriction = 0.2f; // force in tangential direction of the contact

            // create physic body
            if (mParams.mPhysics)
            {
                mBody = Framework.Phys.CEngine.CreateBody(bodyParams, startPos, startRot);
                mBody.SetCollisionCallback(OnCollision);
            }

            // some initial values
            mLinearVelocity = 0.0f;
            mColliding = false;
            mOffRoad = false;
            mFrontRearHeightDiff = 0.0f;
            mThrottle = mBrake = mSteering = 0.0f;
            mMaxSteeringAngle = new TAngle(param.mData.mMaxSteeringAngle, true);
            mMinSteeringAngle = new TAngle(param.mData.mMinSteeringAngle, true);
            // Converted from km/h so it can be compared with mLinearVelocity in
            // GetMaxSteeringAngle. For example, 100 km/h becomes about 27.78.
            mSteeringAngleThreshold = CMathUtils.KMHToMetersPerSecond(param.mData.mSteeringAngleThresholdKMH);
            mReversing = false;
            mTraction = 1.0f;
            mSlipStream = 1.0f;
            mVibrationCounter = 0;

            // Index 0 marks the primary camera's car and 1 the other. The same index selects the
            // sound source here and offsets the camera entity ids when shaking.
            int source = param.mPrimaryCamera ? 0 : 1;

            // create sound sources
            mSkidSound = Framework.Audio.CEngine.CreateSoundSource(param.mData.mSkidSound, source);
            mCrashCarSound = Framework.Audio.CEngine.CreateSoundSource(param.mData.mCrashCarSound, source);
            mCrashWallSound = Framework.Audio.CEngine.CreateSoundSource(param.mData.mCrashWallSound, source);

            // create gearbox object
            mGearBox = new CGearBox(param.mAutomaticGearbox, mParams.mData, GetPosition(), source);
        }

        /// <summary>
        /// Clears the input reader, removes the smoke emitter from the world before releasing it,
        /// and destroys sounds, model, body and avatar. The collision callback is cleared before
        /// the body is destroyed, so OnCollision cannot fire on a released car. The body is
        /// destroyed only inside the mModel check.
        /// </summary>
        public void Release()
        {
            mParams.mInputReader = null;

            // release particle emitter
            if (mSmokeEmitter != null)
            {
                CWorld.RemoveEntity(mSmokeEmitter.GetId());
                mSmokeEmitter.Release();
                mSmokeEmitter = null;
            }

            // release all sounds
            mGearBox.ReleaseSounds();

            if (mSkidSound != null)
            {
                Framework.Audio.CEngine.DestroySoundSource(ref mSkidSound);
            }
            if (mCrashCarSound != null)
            {
                Framework.Audio.CEngine.DestroySoundSource(ref mCrashCarSound);
            }
            if (mCrashWallSound != null)
            {
                Framework.Audio.CEngine.DestroySoundSource(ref mCrashWallSound);
            }

            if (mModel != null)
            {
                Framework.Gfx.CEngine.GetScene((int)ESceneId.MAIN).DestroyModel(ref mModel);
                if (mParams.mPhysics)
                {
                    mBody.SetCollisionCallback(null);
                    Framework.Phys.CEngine.DestroyBody(ref mBody);
                }
            }

            if (mAvatarModel != null)
            {
                mAvatarModel.Detach();
                Framework.Gfx.CEngine.GetScene((int)ESceneId.MAIN).DestroyAvatarModel(ref mAvatarModel);
            }
        }

        /// <summary>
        /// Creates the model, caches the meshes that later code moves, seats the avatar and assigns
        /// shader techniques and fixed lighting to every mesh. Any of the looked-up meshes may be
        /// null, and later code checks before using them.
        /// </summary>
        private void SetupModel(CScene scene)
        {
            // create scene model
            mModel = scene.CreateModel(mParams.mData.mModelName);

            // get meshes for further control
            mFrontLeftWheelMesh = mModel.GetMesh("front_left1");
            mFrontRightWheelMesh = mModel.GetMesh("front_righ1");
            mRearWheelsMesh = mModel.GetMesh("rear_wheel1");
            mBodyMesh = mModel.GetMesh("body1");
            mInteriorMesh = mModel.GetMesh("interior1");
            CMesh shadowMesh = mModel.GetMesh("shadow1");
            if (shadowMesh != null)
            {
                // The shadow mesh is lifted 0.05 so it sits slightly above the car's base. It and
                // the glass mesh get draw distances of 60 and 40.
                shadowMesh.IncPosition(0.0f, 0.05f, 0.0f);
                shadowMesh.SetMaxDistance(60.0f);
            }
            CMesh glassMesh = mModel.GetMesh("glass1");
            if (glassMesh != null)
            {
                glassMesh.SetMaxDistance(40.0f);
            }

            // avatar
            if (mParams.mAvatarDesc != null && mParams.mAvatarDesc.IsValid)
            {
                mAvatarModel = scene.CreateAvatarModel(mParams.mAvatarDesc);
                mAvatarModel.SetAmbientColor(new TColor(0.5f));
                mAvatarModel.SetLight(new TVector3(1.0f, -1.0f, -1.0f), new TColor(1.0f));
                mAvatarModel.PlayCustomAnimation("anims\\Steer");
                // find out how far to push the avatar up, based on the height
                float blend = CMathUtils.Clamp((mParams.mAvatarDesc.Height - 1.35f) / 0.25f, 0.0f, 1.0f);
                float heightRef = CMathUtils.Lerp(0.15f, 0.05f, blend);
                // orient the avatar so that it looks like he's sitting in a car
                mAvatarModel.SetPosition(new TVector3(0.0f, heightRef, -0.05f));
                mAvatarModel.SetRotation(new TAngle3(180.0f, 0.0f, 0.0f, true));
                mAvatarModel.Attach(mModel);
                // cache avatar animation frames as bitmap textures for fast updating at runtime
                mAvatarModel.CacheAnimationFrames(new TTime(833), new TTime(1183), new TTime(16));
            }

            bool environmentMap = !string.IsNullOrEmpty(mParams.mEnvironmentMap);

            // give each mesh the appropriate shaders
            for (CMesh m = mModel.GetFirstMesh(); m != null; m = mModel.GetNextMesh())
            {
                if (m == mBodyMesh)
                {
                    // Only the body mesh gets the reflective technique, and only when an
                    // environment map name is set. It also receives the car colour and the flag
                    // texture on its first shader.
                    m.SetShader("shaders\\Car", environmentMap ? "Reflection" : "NoReflection");
                    m.ReplaceMainColor(mParams.mColor);
                    m.GetShader(0).SetDiffuseTexture(0, mParams.mFlagTexture);
                }
                else if (m == shadowMesh)
                {
                    m.SetShader("shaders\\Car", "Shadow");
                }
                else
                {
                    m.SetShader("shaders\\Car", "NoReflection");
                }

                for (int i = 0; i < m.GetShaderCount(); i++)
                {
                    CShader s = m.GetShader(i);

                    if (m == mBodyMesh)
                    {
                        if (environmentMap)
                        {
                            s.SetEnvironmentMap(mParams.mEnvironmentMap);
                        }
                    }

                    // scene setup
                    s.SetAmbientColor(new TColor(0.2f));
                    s.SetLight(0, new TVector3(0.0f, 1.0f, 0.0f), new TColor(1.0f));
                    s.SetLight(1, new TVector3(1.0f, 0.0f, -0.5f), new TColor(0.6f));
                    s.SetLight(2, new TVector3(-0.5f, 0.0f, 1.0f), new TColor(0.4f));
                    s.SetShininess(1.0f);
                    s.SetSpecularPower(15.0f);
                    s.SetReflectivity(0.3f);
                }
            }
        }

        /// <summary>
        /// Re-attaches the avatar to its own root and hands it back. mAvatarModel keeps its
        /// reference, so Release will still detach and destroy it.
        /// </summary>
        public CAvatarModel DetachAvatar()
        {
            if (mAvatarModel != null)
            {
                mAvatarModel.Attach(mAvatarModel.GetRoot());
            }
            return mAvatarModel;
        }

        private void InitParticleEmitters(int carId)
        {
            // create smoke particle emitter
            CParticleEmitter.TParams smokeParams = new CParticleEmitter.TParams();
            CDatabaseManager.GetParticleEmitterDB().GetRecord("Smoke").CopyToEmitterParams(ref smokeParams);
            smokeParams.mSceneId = (int)ESceneId.MAIN;
            // Offsets by the car's entity id, so CAR1 maps to PARTICLE_EMITTER1, the next car id
            // to the next emitter id, and so on.
            int smokeEmitterId = (int)EEntityId.PARTICLE_EMITTER1 + carId - (int)EEntityId.CAR1;
            mSmokeEmitter = new CParticleEmitter(smokeEmitterId, smokeParams);
            CWorld.AddEntity(mSmokeEmitter);
        }

        public TParams GetParams()
        {
            return mParams;
        }

        public CGearBox GetGearBox()
        {
            return mGearBox;
        }

        public TVector3 GetPosition()
        {
            return mModel.GetPosition();
        }

        public TAngle3 GetRotation()
        {
            return mModel.GetRotation();
        }

        public float GetLinearVelocity()
        {
            return mLinearVelocity;
        }

        public bool GetReversing()
        {
            return mReversing;
        }

        public bool IsStopped()
        {
            // A car counts as stopped below 0.5 in the body's speed units, not only at exactly
            // zero.
            return mLinearVelocity < 0.5f;
        }

        /// <summary>
        /// The agility blend is 0 at rest and 1 at or above the threshold speed. The returned angle
        /// is the max angle at rest and the min angle from the threshold upward. With a 27.78
        /// threshold and speed 13.89 the blend is 0.5, so the angle lies halfway between them.
        /// </summary>
        public TAngle GetMaxSteeringAngle()
        {
            // car gets less agile with speed
            float blend = CMathUtils.Clamp(mLinearVelocity / mSteeringAngleThreshold, 0.0f, 1.0f);
            float steeringAngleScale = 1.0f - blend;
            // lerp between min and max steering angle
            return TAngle.Lerp(mMinSteeringAngle, mMaxSteeringAngle, steeringAngleScale);
        }

        /// <summary>
        /// Without physics these getters return default values instead of touching the null body.
        /// </summary>
        public TVector2 GetLinearVelocityVector()
        {
            if (!mParams.mPhysics)
            {
                return new TVector2();
            }
            return mBody.GetLinearVelocityVector().ToVector2XZ();
        }

        public TAngle GetAngularVelocity()
        {
            if (!mParams.mPhysics)
            {
                return new TAngle();
            }
            return new TAngle(-mBody.GetAngularVelocity(), false);
        }

        /// <summary>
        /// A terrain takes priority over a poly grid. With neither set, the floor height is 0.
        /// </summary>
        private float GetFloorHeight(TVector3 pos)
        {
            float height = 0.0f;
            // get the height of the terrain at the specified pos
            if (mParams.mTerrain != null)
            {
                height = mParams.mTerrain.GetHeightAtPoint(pos);
            }
            else if (mParams.mPolyGrid != null)
            {
                height = mParams.mPolyGrid.GetHeightAtPoint(pos.ToVector2XZ());
            }
            return height;
        }

        public void Accelerate(float throttle)
        {
            mThrottle = CMathUtils.Clamp(throttle, 0.0f, 1.0f);
        }

        public void Brake(float brake)
        {
            mBrake = CMathUtils.Clamp(brake, 0.0f, 1.0f);
        }

        public void SetSteering(float steering)
        {
            mSteering = CMathUtils.Clamp(steering, -1.0f, 1.0f);
        }

        public void IncSteering(float inc)
        {
            SetSteering(mSteering + inc);
        }

        public void SetReversing(bool reverse)
        {
            mReversing = reverse;
            mGearBox.SetReversing(reverse);
        }

        public void SetSlipStream(float factor)
        {
            mSlipStream = CMathUtils.Clamp(factor, 1.0f, 1.5f);
        }

        /// <summary>
        /// The physics branch is fixed at construction by mParams.mPhysics. EnableVibration and
        /// SetOffRoad do not change it.
        /// </summary>
        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);

            if (mParams.mPhysics)
            {
                UpdateWithPhysics(elapsed);
            }
            else
            {
                UpdateWithoutPhysics(elapsed);
            }
        }

        /// <summary>
        /// Speed is read first because the gearbox, the forces and the wheels all use it. The
        /// gearbox is updated before ApplyForces, which reads its current acceleration. In reverse,
        /// the brake input is what the gearbox receives as throttle.
        /// </summary>
        private void UpdateWithPhysics(TTime elapsed)
        {            
            mLinearVelocity = mBody.GetLinearVelocity();

            // get the initial direction the car is pointing
            TVector3 carDir = mBody.GetRotation().mYaw.GetDirectionXZ();

            // update gearbox with throttle and linear velocity
            mGearBox.Update(elapsed, mReversing ? mBrake : mThrottle - mBrake, GetPosition(), mLinearVelocity);

            // apply car specific forces
            ApplyForces(elapsed, carDir);

            // get the body of the car bounced of the terrain
            TVector3 carPos = mBody.GetPosition();
            TAngle3 carRot = mBody.GetRotation();

            // set it's y-coord to the height of the terrain
            float trackHeight = GetFloorHeight(carPos) + mParams.mRoadHeightOffset;
            TVector3 newCarPos = new TVector3(carPos.mX, trackHeight, carPos.mZ);

            // adapt the pitch angle of the car to the slope of the terrain
            AdaptCarRotationsToTerrain(ref carPos, carRot.mYaw, out carRot.mPitch, out carRot.mRoll, out mFrontRearHeightDiff);

            // set body position and orientation
            mModel.SetPosition(newCarPos);
            mModel.SetRotation(carRot);

            // update the drivers animation
            UpdateAvatar(elapsed, newCarPos, carRot);

            // rotate wheel meshes
            RotateWheels(elapsed, mLinearVelocity);

            // rotate body and interior when turning
            RollBody(mBody.GetAngularVelocity());

            // process events caused by collisions
            UpdateCollisionEvents();

            UpdateBrakeSound();
        }

        /// <summary>
        /// Without physics, only the avatar is posed, held on the centre steering frame 1033.
        /// </summary>
        private void UpdateWithoutPhysics(TTime elapsed)
        {
            if (mAvatarModel != null)
            {
                TTime animTime = new TTime(1183 - 150);
                mAvatarModel.SetAnimationTime(animTime);
            }
        }

        /// <summary>
        /// Maps steering to a cached frame. 0 gives 1033, +1 gives 1183 and -1 gives 833. For
        /// example, steering 0.5 gives 1108 and -0.5 gives 933.
        /// </summary>
        private void UpdateAvatar(TTime elapsed, TVector3 position, TAngle3 rotation)
        {
            if (mAvatarModel != null)
            {
                TTime animTime = new TTime(1183 - 150);
                // set animation on a time based necessary to represent current steering state,
                // the actual animation is handled in CAvatarModel, but independently uploaded 
                // frames are used here instead of having the animation smooth as in the menu
                if (mSteering > 0.0f)
                {
                    float atime = CMathUtils.Lerp(1183.0f - 150.0f, 1183.0f, mSteering);
                    animTime = new TTime(CMathUtils.Round(atime));
                }
                else if (mSteering < 0.0f)
                {
                    float atime = CMathUtils.Lerp(1183.0f - 150.0f, 833.0f, -mSteering);
                    animTime = new TTime(CMathUtils.Round(atime));
                }
                mAvatarModel.SetAnimationTime(animTime);
            }
        }

        /// <summary>
        /// Samples the floor 0.4 of the car's length ahead of and behind carPos along the yaw
        /// direction to get pitch. A 4 m car samples 1.6 m each way. It then repeats this across
        /// the car's width at yaw plus 90 degrees for roll. heightInc is the front height minus the
        /// rear height. carPos itself is not changed.
        /// </summary>
        private void AdaptCarRotationsToTerrain(ref TVector3 carPos, TAngle carYaw, out TAngle pitch, out TAngle roll, out float heightInc)
        {
            // define a short vector for pitch calculation
            TVector3 directionPitch = carYaw.GetDirectionXZ();

            TVector3 somePosHigh = carPos + directionPitch * mParams.mData.mLength * 0.4f;
            TVector3 somePosLow = carPos - directionPitch * mParams.mData.mLength * 0.4f;
            somePosHigh.mY = GetFloorHeight(somePosHigh);
            somePosLow.mY = GetFloorHeight(somePosLow);

            pitch = TAngle.GetSlope(somePosHigh, somePosLow);
            heightInc = somePosHigh.mY - somePosLow.mY;

            // define a short vector for roll calculation
            TVector3 directionRoll = (carYaw + new TAngle(90.0f, true)).GetDirectionXZ();

            somePosHigh = carPos + directionRoll * mParams.mData.mWidth * 0.4f;
            somePosLow = carPos - directionRoll * mParams.mData.mWidth * 0.4f;
            somePosHigh.mY = GetFloorHeight(somePosHigh);
            somePosLow.mY = GetFloorHeight(somePosLow);

            // The points are passed in the opposite order to the pitch call, which sets the roll
            // sign for the side-to-side slope.
            roll = TAngle.GetSlope(somePosLow, somePosHigh);
        }

        private void RollBody(float angularVelocity)
        {
            if (mBodyMesh != null && mInteriorMesh != null)
            {
                // Roll is -1.5 times the angular velocity, clamped to ±3 degrees. Angular velocity
                // 1 gives -1.5 and 4 is clamped to -3. Body and interior always roll together and
                // only when both meshes exist.
                float bodyRoll = CMathUtils.Clamp(angularVelocity * -1.5f, -3.0f, 3.0f);
                TAngle3 bodyRot = new TAngle3(0.0f, 0.0f, bodyRoll, true);
                mBodyMesh.SetRotation(bodyRot);
                mInteriorMesh.SetRotation(bodyRot);
            }
        }

        /// <summary>
        /// Grip runs first because it sets mTraction, which the drive and steering forces then
        /// scale by in the same frame.
        /// </summary>
        private void ApplyForces(TTime elapsed, TVector3 carDir)
        {
            // apply forces according to grip
            ApplyGripForces(carDir);
            // check if car is accelerating
            ApplyAccelerationForces(carDir);
            // check if car is braking or reversing
            ApplyBrakingForces(elapsed, carDir);
            // apply steering
            ApplySteeringForces(elapsed);
        }

        /// <summary>
        /// Forward drive only; in reverse, ApplyBrakingForces applies the gearbox force backwards
        /// instead. Slipstream can add up to 50% drive force.
        /// </summary>
        private void ApplyAccelerationForces(TVector3 carDir)
        {
            if (!mReversing)
            {
                // get current acceleration value from gearbox according to throttle
                float appliedAcceleration = mGearBox.GetCurrentAcceleration();
                // apply force over drive direction
                mBody.ApplyForce(carDir * appliedAcceleration * mTraction * mSlipStream);
            }
        }

        private void ApplyBrakingForces(TTime elapsed, TVector3 carDir)
        {
            if (mReversing)
            {
                // do reverse acceleration
                float appliedAcceleration = mGearBox.GetCurrentAcceleration();
                mBody.ApplyForce(-carDir * appliedAcceleration);
            }
            else
            {
                // Brake force pushes against the velocity direction and only above speed 1.0. The
                // brake alone therefore never moves a car from rest.
                if (mBrake > 0.0f && mLinearVelocity > 1.0f)
                {
                    // use velocity direction while braking
                    TVector3 brakeDir = mBody.GetLinearVelocityVector().GetNormalized();
                    // apply braking
                    float appliedBrake = mParams.mData.mBrakeForce * mBrake;
                    mBody.ApplyForce(-brakeDir * appliedBrake);
                    // braking should reduce gear
                    mGearBox.ReduceGearsToMatchSpeed(mLinearVelocity);
                }
            }
        }

        private void ApplySteeringForces(TTime elapsed)
        {
            // is car steering left or right?
            if (!CMathUtils.FloatEquals(mSteering, 0.0f))
            {
                // reverse steering when backing up
                float effectiveSteering = mReversing ? -mSteering : mSteering;

                // calculate angle so car drives around the curve with the current velocity
                float theta = effectiveSteering * GetMaxSteeringAngle().ToRadians(true);

                // distance between axis
                float distAxis = mParams.mData.mWheelAxisDist;

                // l = wheelbase / sin(theta) is the turning radius, and omega = v / l is the yaw
                // rate that drives that circle. With a 2.5 wheelbase, theta 0.1 rad and speed 20,
                // l ≈ 25.04 and omega ≈ 0.8. The FloatEquals check above skips the case where
                // sin(theta) would be zero.
                float l = distAxis / CMathUtils.Sin(theta);
                float omega = mLinearVelocity / l;

                // get the deviance from the velocity to omega
                float deviance = omega - mBody.GetAngularVelocity();

                // correct angular velocity to match steering angle
                mBody.ApplyAngularImpulse(deviance * mTraction);
            }

            // make the car steer back to initial position
            float absSteering = CMathUtils.Abs(mSteering);
            // Steering returns toward zero at 4 units per second, clamped to its magnitude so it
            // stops at 0 rather than overshooting. At 0.016 s per frame it drops by 0.064, so full
            // lock recentres in 0.25 s unless input keeps setting it.
            float adjustment = CMathUtils.Clamp(4.0f * elapsed.ToFloatSeconds(), 0.0f, absSteering);

            mSteering -= adjustment * CMathUtils.Sign(mSteering);
        }

        /// <summary>
        /// Below speed 6, or with mGrip 0, traction stays 1 and no correction or skid sound
        /// happens. Reassigning carDir in reverse only changes this method's copy.
        /// </summary>
        private void ApplyGripForces(TVector3 carDir)
        {
            mTraction = 1.0f;

            // grip only when speed limit exceeded and handling not disabled
            if (mLinearVelocity > 6.0f && mParams.mData.mGrip > 0.0f)
            {
                // calculate linear velocity direction vector
                if (mReversing)
                {
                    // reverse dir
                    carDir *= -1.0f;
                }

                // get angle the drive forces are pointing
                TAngle drivingAngle = carDir.GetAngleXZ();

                // get the current velocity
                TVector3 velocityVec = mBody.GetLinearVelocityVector();

                // calculate angle between forward and velocity direction
                TAngle grip = TAngle.GetShortestDistance(drivingAngle, velocityVec.GetAngleXZ());
                float gripDeg = grip.ToDegrees(false);

                // allow some deviance
                float gripDevianceDeg = CMathUtils.Abs(gripDeg) - mParams.mData.mGrip;

                // correct only when deviance exceeds limit
                if (gripDevianceDeg > 0.0f)
                {
                    // scale tire traction as vehicle turns
                    mTraction = 1.0f - CMathUtils.Clamp(gripDevianceDeg / 60.0f, 0.0f, 0.8f);

                    // counter deviance of velocity direction
                    TVector3 corrDir = velocityVec.GetNormalized();

                    // adjust drive direction, the more we counter act drift and increase speed
                    // with max drift force
                    float corrForce = mParams.mData.mDrift * (1.0f - mTraction) * mLinearVelocity;

                    // if we steer the body into the thurn we get more traction
                    float tractionCorrectionTorque = corrForce * 0.3f * CMathUtils.Sign(gripDeg);

                    // correct
                    mBody.ApplyForce(corrDir * corrForce);
                    mBody.ApplyTorque(new TVector3(tractionCorrectionTorque, 0.0f, 0.0f));

                    // fast turning can reduce gear
                    mGearBox.ReduceGearsToMatchSpeed(mLinearVelocity);
                }

                // play some drifting sounds
                PlaySkidSound(mTraction < 0.8f);
            }
        }

        /// <summary>
        /// Wheel angle in degrees is distance × 360 / (2πr). Speed 20 over 0.016 s covers 0.32;
        /// with radius 0.35 the circumference is about 2.199, so the wheels turn about 52.4
        /// degrees. Front wheel yaw is set outright from steering, while pitch accumulates.
        /// </summary>
        private void RotateWheels(TTime elapsed, float linearVelocity)
        {
            // get distance drived
            float drivenDist = linearVelocity * elapsed.ToFloatSeconds();
            drivenDist *= mReversing ? -1.0f : 1.0f;

            // calculate circum
            float wheelCircum = CMathUtils.TwoPi() * mParams.mData.mWheelRadius;

            // Rotation angle is distance / circumference * 360.
            TAngle drivenAngle = new TAngle(drivenDist * 360.0f / wheelCircum, true);

            // satisfy wheel orientation with respect to steering angle and traversed distance
            TAngle steerAngle = GetMaxSteeringAngle().GetScaled(-mSteering);

            if (mFrontLeftWheelMesh != null)
            {
                TAngle3 wheelRot = mFrontLeftWheelMesh.GetRotation();

                wheelRot.mYaw = steerAngle;
                wheelRot.mPitch += drivenAngle;

                mFrontLeftWheelMesh.SetRotation(wheelRot);
            }

            if (mFrontRightWheelMesh != null)
            {
                TAngle3 wheelRot = mFrontRightWheelMesh.GetRotation();

                wheelRot.mYaw = steerAngle;
                wheelRot.mPitch += drivenAngle;

                mFrontRightWheelMesh.SetRotation(wheelRot);
            }

            if (mRearWheelsMesh != null)
            {
                mRearWheelsMesh.IncRotation(new TAngle3(TAngle.Zero(), drivenAngle, TAngle.Zero()));
            }
        }

        /// <summary>
        /// mSkidSound is used without a null check here and in UpdateBrakeSound, unlike the crash
        /// sounds.
        /// </summary>
        private void PlaySkidSound(bool play)
        {
            if (play)
            {
                if (mSkidSound.IsPlaying())
                {
                    mSkidSound.SetPosition(GetPosition());
                }
                else
                {
                    mSkidSound.Play3D(GetPosition());
                }
            }
            else
            {
                if (mSkidSound.IsPlaying())
                {
                    mSkidSound.Stop();
                }
            }
        }

        private void UpdateBrakeSound()
        {
            const float brakeFullVolumeVelocity = 30.0f;

            float velocityScale = CMathUtils.Clamp(mLinearVelocity / brakeFullVolumeVelocity, 0.0f, 1.0f);
            // Brake skid volume rises with speed, reaching full at 30 (in the same units as
            // mLinearVelocity). It is silent in reverse and below 0.2 so that light braking makes
            // no sound, unless the grip code plays it for a drift.
            float volumeScale = mBrake * velocityScale * (mReversing ? 0 : 1);
            
            // Example: full brake at speed 15 gives 1 × 0.5 = 0.5 and plays. Half brake at speed
            // 12 gives 0.5 × 0.4 = 0.2, which is not above 0.2, so it stays silent.
            if (volumeScale > 0.2f)
            {
                mSkidSound.SetVolume(volumeScale);

                if (mSkidSound.IsStopped())
                {
                    mSkidSound.Play3D(GetPosition());
                }
                else if (mSkidSound.IsPaused())
                {
                    mSkidSound.Resume();
                }
                else
                {
                    mSkidSound.SetPosition(GetPosition());
                }
            }
            else if (mSkidSound.IsPlaying() && mTraction >= 0.8f)
            {
                mSkidSound.Stop();
            }
        }

        private void UpdateCollisionEvents()
        {
            if (mColliding)
            {
                // The flag is cleared first so each recorded contact is handled once. Static
                // contacts play the wall crash and others the car crash, both only above a
                // velocity difference of 10 and when not already playing.
                mColliding = false;

                // collision causes gear reduction
                mGearBox.ReduceGearsToMatchSpeed(mLinearVelocity);

                // play collision sounds
                if (mCollisionInfo.mStatic)
                {
                    if (mCollisionInfo.mVelocityDifference > 10.0f && mCrashWallSound != null && !mCrashWallSound.IsPlaying())
                    {
                        mCrashWallSound.Play3D(GetPosition());
                    }
                }
                else if (mCollisionInfo.mVelocityDifference > 10.0f && mCrashCarSound != null && !mCrashCarSound.IsPlaying())
                {
                    mCrashCarSound.Play3D(GetPosition());
                }

                if (mParams.mShakeCamera && mCollisionInfo.mVelocityDifference > 0.0f)
                {
                    int primarySource = mParams.mPrimaryCamera ? 0 : 1;

                    // apply shake to the cameras of this car
                    int drivingView = primarySource + (int)EEntityId.CHASE_CAMERA_NEAR;
                    int cockpitView = primarySource + (int)EEntityId.FIRST_PERSON_CAMERA;
                    // Camera ids for the two cars interleave, so stepping by 2 from the chase
                    // camera to the first-person camera visits only this car's cameras. Entities
                    // that are not CChaseCamera are skipped.
                    for (int i = drivingView; i <= cockpitView; i += 2)
                    {
                        CChaseCamera cam = CWorld.GetEntity(i) as CChaseCamera;
                        if (cam != null)
                        {
                            if (!cam.IsShaking())
                            {
                                // Shake is 0.05 per unit of velocity difference, capped at 0.2. A
                                // difference of 2 gives 0.1, and 4 or more gives the cap.
                                float shake = CMathUtils.Clamp(0.05f * mCollisionInfo.mVelocityDifference, 0.0f, 0.2f);
                                cam.Shake(new TTime(800), shake, 1.0f);
                            }
                        }
                    }
                }

                if (mParams.mVibration)
                {
                    // Motor strength is the velocity difference divided by 20, so a difference of
                    // 10 gives 0.5.
                    mParams.mInputReader.SetLeftVibration(mCollisionInfo.mVelocityDifference / 20.0f);

                    mVibrationCounter++;
                }
            }
            else
            {
                // switch off vibration after 10 unmodified frames
                if (mParams.mVibration && mVibrationCounter > 0)
                {
                    // The counter starts at 1 on a collision frame. After an isolated hit it
                    // counts up to 11 over the next ten quiet frames and switches off on the
                    // eleventh. After a long streak of contacts the first quiet frame switches it
                    // off.
                    if (mVibrationCounter > 10)
                    {
                        mParams.mInputReader.SetLeftVibration(0.0f);
                        mVibrationCounter = 0;
                    }
                    else
                    {
                        mVibrationCounter++;
                    }
                }
            }
        }

        private void OnCollision(CBody.TCollisionInfo info)
        {
            mCollisionInfo = info;
            mColliding = true;
        }

        /// <summary>
        /// Off-road raises drag by half, reduces gears and drives the right motor at speed/80, so
        /// speed 40 gives 0.5. mOffRoad is stored even without physics.
        /// </summary>
        public void SetOffRoad(bool isOffRoad)
        {
            if (mParams.mPhysics)
            {
                // apply some air resistance when driving off road for smoke effect
                if (isOffRoad)
                {
                    mBody.SetLinearDrag(mParams.mData.mLinearDrag * 1.5f);
                    mGearBox.ReduceGearsToMatchSpeed(mLinearVelocity);

                    if (mParams.mVibration)
                    {
                        mParams.mInputReader.SetRightVibration(mLinearVelocity / 80.0f);
                    }
                }
                else
                {
                    mBody.SetLinearDrag(mParams.mData.mLinearDrag);

                    if (mParams.mVibration)
                    {
                        mParams.mInputReader.SetRightVibration(0.0f);
                    }
                }
            }
            mOffRoad = isOffRoad;
        }

        private void UpdateParticleEmitters(TTime elapsed, TVector3 carDir, bool skidding)
        {
            // Smoke runs when off-road above speed 4, or when the caller reports skidding. Each
            // front wheel position is moved back by the axle distance and down by 0.5.
            bool emit = (mOffRoad && mLinearVelocity > 4.0f) || skidding;

            // emit smoke particles
            mSmokeEmitter.Enable(emit);

            if (emit)
            {
                if (mFrontLeftWheelMesh != null)
                {
                    TVector3 smokePos = mFrontLeftWheelMesh.GetPosition() - carDir * mParams.mData.mWheelAxisDist;
                    smokePos.mY -= 0.5f;
                    mSmokeEmitter.SetPosition1(smokePos);
                }
                if (mFrontRightWheelMesh != null)
                {
                    TVector3 smokePos = mFrontRightWheelMesh.GetPosition() - carDir * mParams.mData.mWheelAxisDist;
                    smokePos.mY -= 0.5f;
                    mSmokeEmitter.SetPosition2(smokePos);
                }
            }
        }

        /// <summary>
        /// Only the counter is reset here. Neither motor is set to zero.
        /// </summary>
        public void EnableVibration(bool enable)
        {
            mParams.mVibration = enable;
            mVibrationCounter = 0;
        }

        /// <summary>
        /// Without physics the body part of the snapshot is a default CBody.TStateData.
        /// </summary>
        public TStateData GetState()
        {
            TStateData data;
            data.mBodyState = mParams.mPhysics ? mBody.GetState() : new CBody.TStateData();
            data.mSteering = mSteering;
            data.mGearboxState = mGearBox.GetState();
            return data;
        }

        /// <summary>
        /// Restores body, steering and gearbox but zeroes throttle and brake. It then redraws the
        /// model as one 16-unit frame would, using the body's speed because mLinearVelocity is not
        /// refreshed until the next Update. Nothing happens without physics.
        /// </summary>
        public void SetState(TStateData data)
        {
            if (mParams.mPhysics)
            {
                // set the body state
                mBody.SetState(data.mBodyState);
                // reset steering and throttle
                mThrottle = 0.0f;
                mBrake = 0.0f;
                mSteering = data.mSteering;
                // set the gearbox state
                mGearBox.SetState(data.mGearboxState);
                // update the models transformation
                TVector3 carPos = mBody.GetPosition();
                TAngle3 carRot = mBody.GetRotation();
                // get height of terrain
                float trackHeight = GetFloorHeight(carPos) + mParams.mRoadHeightOffset;
                TVector3 newCarPos = new TVector3(carPos.mX, trackHeight, carPos.mZ);
                // adapt pitch and roll angles of the car to the slope of the terrain
                float heightInc = 0;
                AdaptCarRotationsToTerrain(ref carPos, carRot.mYaw, out carRot.mPitch, out carRot.mRoll, out heightInc);
                // set body position and orientation
                mModel.SetPosition(newCarPos);
                mModel.SetRotation(carRot);
                UpdateAvatar(new TTime(16), newCarPos, carRot);
                RotateWheels(new TTime(16), mBody.GetLinearVelocity());
                RollBody(mBody.GetAngularVelocity());
            }
        }

        /// <summary>
        /// Only moves cars without physics. The distance moved is treated as one frame at 60 per
        /// second to get a speed for wheel spin, so a 0.5 move gives speed 30 over a 16-unit frame.
        /// </summary>
        public void Teleport(TVector3 pos, TAngle rot)
        {
            if (!mParams.mPhysics)
            {
                pos.mY = GetFloorHeight(pos) + mParams.mRoadHeightOffset;
                TAngle3 carRot = new TAngle3(rot, new TAngle(), new TAngle());
                float heightInc = 0;
                AdaptCarRotationsToTerrain(ref pos, carRot.mYaw, out carRot.mPitch, out carRot.mRoll, out heightInc);
                float v = (mModel.GetPosition() - pos).Length() * 60.0f;
                mModel.SetPosition(pos);
                mModel.SetRotation(carRot);
                RotateWheels(new TTime(16), v);
            }
        }

        /// <summary>
        /// Moves only the model. Any physics body stays where it is.
        /// </summary>
        public void HideUnderground()
        {
            mModel.SetPosition(0.0f, -1000.0f, 0.0f);
        }
    }
}
