namespace Framework
{
    /// <summary>An angle in radians. Positive is counter-clockwise seen from +Y (a left turn);
    /// yaw 0 looks along -Z, as Matrix.CreateRotationY(yaw) turns Vector3.Forward.</summary>
    public struct TAngle
    {
        public float mRadians;

        public TAngle(float radians) { mRadians = radians; }
        public TAngle(float value, bool inDegrees) { mRadians = inDegrees ? value * (float)System.Math.PI / 180.0f : value; }

        /// <summary>Wraps to (-PI, PI], or to [0, 2PI) when positive.</summary>
        private static float Wrap(float r, bool positive)
        {
            double twoPi = 2 * System.Math.PI;
            double w = r - twoPi * System.Math.Floor(r / twoPi);
            if (!positive && w > System.Math.PI) {
                w -= twoPi;
            }
            return (float)w;
        }

        public float ToRadians(bool positive) { return Wrap(mRadians, positive); }
        public float ToRadians() { return ToRadians(false); }
        public float ToDegrees(bool positive) { return ToRadians(positive) * 180.0f / (float)System.Math.PI; }
        public float ToDegrees() { return ToDegrees(false); }

        /// <summary>Unit vector (Y = 0) along the yaw; the inverse of TVector3.GetAngleXZ.</summary>
        public TVector3 GetDirectionXZ() { return new TVector3(-(float)System.Math.Sin(mRadians), 0, -(float)System.Math.Cos(mRadians)); }
        public TAngle GetScaled(float k) { return new TAngle(mRadians * k); }

        public static TAngle Zero() { return new TAngle(); }
        /// <summary>Signed to - from, wrapped to (-PI, PI]; positive when to is counter-clockwise.</summary>
        public static TAngle GetShortestDistance(TAngle from, TAngle to) { return new TAngle(Wrap(to.mRadians - from.mRadians, false)); }
        /// <summary>Elevation of a seen from b: atan2(a.y - b.y, XZ distance).</summary>
        public static TAngle GetSlope(TVector3 a, TVector3 b)
        {
            float dx = a.mX - b.mX, dz = a.mZ - b.mZ;
            return new TAngle((float)System.Math.Atan2(a.mY - b.mY, System.Math.Sqrt(dx * dx + dz * dz)));
        }
        /// <summary>Interpolates along the shortest arc.</summary>
        public static TAngle Lerp(TAngle a, TAngle b, float t) { return a + GetShortestDistance(a, b).GetScaled(t); }

        public static TAngle operator +(TAngle a, TAngle b) { return new TAngle(Wrap(a.mRadians + b.mRadians, false)); }
        public static TAngle operator -(TAngle a, TAngle b) { return new TAngle(Wrap(a.mRadians - b.mRadians, false)); }
    }

    /// <summary>Yaw, pitch and roll.</summary>
    public struct TAngle3
    {
        public TAngle mYaw, mPitch, mRoll;

        public TAngle3(TAngle yaw, TAngle pitch, TAngle roll) { mYaw = yaw; mPitch = pitch; mRoll = roll; }
        public TAngle3(float yaw, float pitch, float roll, bool inDegrees)
        {
            mYaw = new TAngle(yaw, inDegrees); mPitch = new TAngle(pitch, inDegrees); mRoll = new TAngle(roll, inDegrees);
        }
    }
}
