/*
 * Flies a perspective camera of the main scene once around a target over a given number of
 * seconds, and makes a bloom shader stronger as the camera faces the sun. Each Update advances the
 * orbit clock and places the camera on a circle whose radius and height come from the record. It
 * then sets the bloom intensity. Once the duration has passed, the camera stays where it is. Reset
 * starts a new orbit with new geometry, and Release destroys the camera.
 */
using Framework;
using Framework.Gfx;
using Framework.Logic;

public class CIntroCamera : CEntity {
    public CIntroCamera(int entityId, int cameraId, TVector3 target, CCameraDatabase.TRecord record, 
        TAngle startAngle, TAngle sunAngleXZ, CShader bloomShader, int orbitDurationSeconds) : base(entityId) {

        mCamera = CEngine.GetScene((int)ESceneId.MAIN).CreateCamera(cameraId, CCamera.EMode.PERSPECTIVE, record.mNearPlane, record.mFarPlane, record.mFov);
        mRecord = record;
        mStartAngle = startAngle;
        mSunAngle = sunAngleXZ;
        mBloomShader = bloomShader;
        mOrbitDuration = new TTime(orbitDurationSeconds * CTime.MSECS_PER_SEC);

        mCamera.SetTarget(target);
        // An update with zero elapsed time places the camera at its start position before the
        // first real frame.
        Update(new TTime());
    }

    public void Release() {
        if (mCamera != null) {
            CEngine.GetScene((int)ESceneId.MAIN).DestroyCamera(ref mCamera);
        }

        mBloomShader = null;
    }

    public CCamera GetCamera() {
        return mCamera;
    }

    public override void Update(TTime elapsed) {
        base.Update(elapsed);

        UpdatePosition(elapsed);
        UpdateBloom();
    }

    void UpdatePosition(TTime elapsed) {
        if (mOrbitCurrentTime < mOrbitDuration) {
            // p is taken before this frame's time is added, so the position trails the clock by
            // one frame. The clock stops advancing once it reaches the duration.
            float p = CMathUtils.Clamp(mOrbitCurrentTime.ToFloatSeconds() / mOrbitDuration.ToFloatSeconds(), 0.0f, 1.0f);
            mOrbitCurrentTime += elapsed;

            // The yaw never drops below 40 degrees. For a 10 s orbit, at 0.5 s p is 0.05, which
            // gives 18 degrees and is raised to 40; at 5 s p is 0.5, which gives 180.
            TAngle yaw = new TAngle(CMathUtils.Clamp(360.0f * p, 40.0f, 360.0f), true);
            yaw += mStartAngle;

            TVector3 dir = yaw.GetDirectionXZ();           // direction
            TVector3 up = new TVector3(0.0f, mRecord.mHeight, 0.0f);

            // The camera sits mDistance behind the target along the yaw direction, lifted by
            // mHeight.
            mCamera.SetPosition(mCamera.GetTarget() - (dir * mRecord.mDistance) + up);
        }
    }

    void UpdateBloom() {
        // Bloom is only driven while this camera is the main scene's first camera.
        if (mBloomShader != null && mCamera.GetId() == CEngine.GetScene((int)ESceneId.MAIN).GetFirstCameraId()) {

            TAngle shortest = TAngle.GetShortestDistance(mCamera.GetRotation().mYaw, mSunAngle);
            float angleDegs = CMathUtils.Abs(shortest.ToDegrees(false));

            // The angle is scaled so 45 degrees or more gives 1. At 0 degrees the intensity is 3,
            // at 22.5 degrees it is 0.5 and the intensity is 2, and from 45 degrees on it is 1.
            angleDegs = CMathUtils.Clamp(4.0f * angleDegs / 180.0f, 0.0f, 1.0f);
            mBloomShader.SetBloomIntensity(CMathUtils.Lerp(1.0f, 3.0f, 1.0f - angleDegs));
        }
    }

    public bool OrbitCompleted() {
        return mOrbitCurrentTime >= mOrbitDuration;
    }

    public float GetPercentCompleted() {
        // The result is not clamped; it can exceed 1 by at most the last frame's elapsed time.
        return mOrbitCurrentTime.ToFloatSeconds() / mOrbitDuration.ToFloatSeconds();
    }

    /// <summary>
    /// Restarts the clock and writes the new distance and height into mRecord. The sun angle and
    /// bloom shader stay as they are.
    /// </summary>
    public void Reset(TVector3 target, int orbitDurationSeconds, float distance, float height, float startAngleDeg) {
        mOrbitCurrentTime = new TTime();
        mOrbitDuration = new TTime(orbitDurationSeconds * CTime.MSECS_PER_SEC);

        mRecord.mDistance = distance;
        mRecord.mHeight = height;
        mStartAngle = new TAngle(startAngleDeg, true);

        mCamera.SetTarget(target);
    }

    CCamera mCamera;
    CCameraDatabase.TRecord mRecord;
    TAngle mStartAngle;
    TAngle mSunAngle;

    CShader mBloomShader;

    TTime mOrbitDuration;
    TTime mOrbitCurrentTime;
};
