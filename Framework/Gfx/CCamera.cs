using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Framework.Gfx
{
    /// <summary>
    /// A look-at camera: position and target (a new camera sits at the origin looking down +Z), a vertical
    /// field of view in degrees, an aspect ratio and a pixel viewport inside its scene's target.
    /// </summary>
    public class CCamera
    {
        public enum EMode { PERSPECTIVE, AVATAR, FPS }

        private int mId;
        private EMode mMode;
        private float mNear, mFar, mFov, mAspect = 1.0f;
        private TVector3 mPosition;
        private TVector3 mTarget = new TVector3(0, 0, 1);
        private Viewport mViewport;

        public CCamera(int id, EMode mode, float near, float far, float fovDeg)
        {
            mId = id;
            mMode = mode;
            mNear = near;
            mFar = far;
            mFov = fovDeg;
        }

        public int GetId() { return mId; }
        public EMode GetMode() { return mMode; }
        public float GetFar() { return mFar; }
        public void IncFOV(float deg) { mFov += deg; }
        public void SetPosition(TVector3 pos) { mPosition = pos; }
        public TVector3 GetPosition() { return mPosition; }
        public void SetTarget(TVector3 target) { mTarget = target; }
        public TVector3 GetTarget() { return mTarget; }
        public TVector3 GetDirection() { return (mTarget - mPosition).GetNormalized(); }

        /// <summary>Yaw and pitch of the view direction (roll 0).</summary>
        public TAngle3 GetRotation()
        {
            return new TAngle3((mTarget - mPosition).GetAngleXZ(), TAngle.GetSlope(mTarget, mPosition), new TAngle());
        }

        /// <summary>Turns the view about the camera position (positive yaw turns left, positive pitch looks up).</summary>
        public void IncRotation(TAngle3 rot)
        {
            TAngle3 r = GetRotation();
            float pitch = MathHelper.Clamp(r.mPitch.mRadians + rot.mPitch.mRadians, -1.55f, 1.55f);
            TVector3 dir = (r.mYaw + rot.mYaw).GetDirectionXZ() * (float)System.Math.Cos(pitch) + new TVector3(0, (float)System.Math.Sin(pitch), 0);
            mTarget = mPosition + dir * (mTarget - mPosition).Length();
        }

        public void MoveForward(float d) { Move(GetDirection() * d); }
        /// <summary>Positive moves right.</summary>
        public void Strafe(float d)
        {
            Vector3 right = Vector3.Normalize(Vector3.Cross(GetDirection().ToXnaVector3(), Vector3.Up));
            Move(new TVector3(right.X, right.Y, right.Z) * d);
        }
        public void MoveUp(float d) { Move(new TVector3(0, d, 0)); }
        private void Move(TVector3 delta) { mPosition += delta; mTarget += delta; }

        public void SetViewport(int x, int y, int w, int h) { mViewport = new Viewport(x, y, w, h); }
        public Viewport GetViewport() { return mViewport; }
        public void SetAspectRatio(float aspect) { mAspect = aspect; }
        public void ScaleAspectRatio(float k) { mAspect *= k; }

        public Matrix GetViewMatrix() { return Matrix.CreateLookAt(mPosition.ToXnaVector3(), mTarget.ToXnaVector3(), Vector3.Up); }
        public Matrix GetProjectionMatrix() { return Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(mFov), mAspect, mNear, mFar); }

        public bool BoundingSphereInFrustum(BoundingSphere sphere)
        {
            return new BoundingFrustum(GetViewMatrix() * GetProjectionMatrix()).Intersects(sphere);
        }

        /// <summary>Screen pixel of a world point (inside the scene's target, viewport offset included).</summary>
        public TVector2 Project3dTo2d(TVector3 p)
        {
            Vector3 s = mViewport.Project(p.ToXnaVector3(), GetProjectionMatrix(), GetViewMatrix(), Matrix.Identity);
            return new TVector2(s.X, s.Y);
        }
    }
}
