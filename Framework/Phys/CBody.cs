namespace Framework.Phys
{
    /// <summary>
    /// A rigid body moving in the XZ plane (its y never changes): a circle of mass mMass and
    /// moment of inertia mMass (so an angular impulse of k changes the yaw rate by k / mMass).
    /// Angular velocity, torque and angular impulses are positive for a right turn (clockwise seen
    /// from +Y), which lowers the yaw (TAngle is positive to the left). The body rolls along its
    /// heading: its sideways velocity falls at the rate SIDE_GRIP per second, like a
    /// tyre's grip growing with the slide.
    /// </summary>
    public class CBody
    {
        public enum EShape { Sphere }

        public struct TParams
        {
            /// <summary>Sphere: a circle of radius (width + length) / 4 from mSize (width, height, length).</summary>
            public EShape mShape;
            public TVector3 mSize;
            /// <summary>The circle's centre lies this far ahead of the body position along the heading.</summary>
            public float mPivotOffset;
            public float mMass;
            /// <summary>Velocity falls at this rate per second (top speed = force / (mass * drag)).</summary>
            public float mLinearDrag;
            public float mAngularDrag;
            public float mRestitution;
            public float mFriction;
        }

        /// <summary>The full dynamic state, for GetState/SetState.</summary>
        public struct TStateData
        {
            internal float mX, mY, mZ, mYaw, mVX, mVZ, mSpin;
        }

        public struct TCollisionInfo
        {
            /// <summary>The other side was a wall (static body).</summary>
            public bool mStatic;
            /// <summary>Closing speed along the contact normal at the impact, m/s.</summary>
            public float mVelocityDifference;
        }

        public delegate void CollisionCallback(TCollisionInfo info);

        /// <summary>Rate per second at which sideways velocity falls (the heading's grip).</summary>
        internal const float SIDE_GRIP = 10.0f;

        internal TParams mParams;
        internal float mRadius, mInvMass, mInvInertia;
        internal float mX, mY, mZ, mYaw, mVX, mVZ;
        /// <summary>Yaw rate in TAngle's sense (positive to the left), rad/s.</summary>
        internal float mSpin;
        internal float mForceX, mForceZ, mTorque;
        internal CollisionCallback mCallback;

        internal CBody(TParams param, TVector3 pos, TAngle yaw)
        {
            mParams = param;
            mRadius = (param.mSize.mX + param.mSize.mZ) * 0.25f;
            mInvMass = 1.0f / param.mMass;
            mInvInertia = mInvMass;
            mX = pos.mX;
            mY = pos.mY;
            mZ = pos.mZ;
            mYaw = yaw.ToRadians();
        }

        public void SetCollisionCallback(CollisionCallback callback)
        {
            mCallback = callback;
        }

        /// <summary>Force through the centre of mass, acting over the next step(s).</summary>
        public void ApplyForce(TVector3 force)
        {
            mForceX += force.mX;
            mForceZ += force.mZ;
        }

        /// <summary>Yaw torque in the x component (positive turns right), acting over the next step(s).</summary>
        public void ApplyTorque(TVector3 torque)
        {
            mTorque -= torque.mX;
        }

        /// <summary>Changes the angular velocity at once (positive turns right).</summary>
        public void ApplyAngularImpulse(float impulse)
        {
            mSpin -= impulse * mInvInertia;
        }

        public void SetLinearDrag(float drag)
        {
            mParams.mLinearDrag = drag;
        }

        /// <summary>Speed, m/s (never negative).</summary>
        public float GetLinearVelocity()
        {
            return (float)System.Math.Sqrt(mVX * mVX + mVZ * mVZ);
        }

        public TVector3 GetLinearVelocityVector()
        {
            return new TVector3(mVX, 0.0f, mVZ);
        }

        /// <summary>Yaw rate in rad/s, positive while turning right.</summary>
        public float GetAngularVelocity()
        {
            return -mSpin;
        }

        public TVector3 GetPosition()
        {
            return new TVector3(mX, mY, mZ);
        }

        /// <summary>Only the yaw is set.</summary>
        public TAngle3 GetRotation()
        {
            return new TAngle3(new TAngle(mYaw), TAngle.Zero(), TAngle.Zero());
        }

        public TStateData GetState()
        {
            TStateData s;
            s.mX = mX; s.mY = mY; s.mZ = mZ; s.mYaw = mYaw;
            s.mVX = mVX; s.mVZ = mVZ; s.mSpin = mSpin;
            return s;
        }

        public void SetState(TStateData s)
        {
            mX = s.mX; mY = s.mY; mZ = s.mZ; mYaw = s.mYaw;
            mVX = s.mVX; mVZ = s.mVZ; mSpin = s.mSpin;
            mForceX = mForceZ = mTorque = 0.0f;
        }

        /// <summary>Integrates the accumulated forces, drag and side grip over dt, then moves.</summary>
        internal void Integrate(float dt)
        {
            mVX += mForceX * mInvMass * dt;
            mVZ += mForceZ * mInvMass * dt;
            mSpin += mTorque * mInvInertia * dt;
            float damp = 1.0f / (1.0f + mParams.mLinearDrag * dt);
            mVX *= damp;
            mVZ *= damp;
            mSpin /= 1.0f + mParams.mAngularDrag * dt;

            // The sideways part of the velocity (along the right vector) decays like the drag does.
            TVector3 dir = new TAngle(mYaw).GetDirectionXZ();
            float rx = -dir.mZ, rz = dir.mX;
            float side = mVX * rx + mVZ * rz;
            float cut = side * SIDE_GRIP * dt / (1.0f + SIDE_GRIP * dt);
            mVX -= cut * rx;
            mVZ -= cut * rz;

            mX += mVX * dt;
            mZ += mVZ * dt;
            mYaw = (float)System.Math.IEEERemainder(mYaw + mSpin * dt, 2.0 * System.Math.PI);
        }

        /// <summary>Centre of the collision circle.</summary>
        internal void GetCentre(out float cx, out float cz)
        {
            TVector3 dir = new TAngle(mYaw).GetDirectionXZ();
            cx = mX + dir.mX * mParams.mPivotOffset;
            cz = mZ + dir.mZ * mParams.mPivotOffset;
        }
    }
}
