/*
 * Small vector value types: TVector2 holds a pair whose mY maps to Z or Y when converted, and
 * TVector3 adds length, dot product, yaw extraction, interpolation, normalisation and conversion
 * to the XNA vector.
 */
namespace Framework
{
    /// <summary>Two floats.</summary>
    public struct TVector2
    {
        public float mX, mY;

        public TVector2(float x, float y) { mX = x; mY = y; }

        public float LengthSq() { return mX * mX + mY * mY; }
        public TVector2 Lerp(TVector2 to, float t) { return new TVector2(mX + (to.mX - mX) * t, mY + (to.mY - mY) * t); }
        /// <summary>
        /// mY becomes Z with Y set to 0, matching ToVector2XZ below.
        /// </summary>
        public TVector3 ToVector3XZ() { return new TVector3(mX, 0, mY); }
        public TVector3 ToVector3XY() { return new TVector3(mX, mY, 0); }

        public static TVector2 operator -(TVector2 a, TVector2 b) { return new TVector2(a.mX - b.mX, a.mY - b.mY); }
    }

    /// <summary>Three floats in world units, Y up.</summary>
    public struct TVector3
    {
        public float mX, mY, mZ;

        public TVector3(float x, float y, float z) { mX = x; mY = y; mZ = z; }

        public float Length() { return (float)System.Math.Sqrt(mX * mX + mY * mY + mZ * mZ); }
        public float Dot(TVector3 v) { return mX * v.mX + mY * v.mY + mZ * v.mZ; }
        /// <summary>Yaw of the vector projected on XZ; the inverse of TAngle.GetDirectionXZ.</summary>
        public TAngle GetAngleXZ() { return new TAngle((float)System.Math.Atan2(-mX, -mZ), false); }
        /// <summary>this + (to - this) * t; does not change this.</summary>
        public TVector3 Lerp(TVector3 to, float t) { return this + (to - this) * t; }
        /// <summary>A unit copy; zero stays zero.</summary>
        public TVector3 GetNormalized()
        {
            float len = Length();
            // Multiplies by the reciprocal, so (3,0,4) gives (0.6,0,0.8); a zero length returns
            // the zero vector instead of dividing by zero.
            return len > 0 ? this * (1.0f / len) : new TVector3();
        }
        public TVector2 ToVector2XZ() { return new TVector2(mX, mZ); }
        public Microsoft.Xna.Framework.Vector3 ToXnaVector3() { return new Microsoft.Xna.Framework.Vector3(mX, mY, mZ); }

        public static TVector3 operator +(TVector3 a, TVector3 b) { return new TVector3(a.mX + b.mX, a.mY + b.mY, a.mZ + b.mZ); }
        public static TVector3 operator -(TVector3 a, TVector3 b) { return new TVector3(a.mX - b.mX, a.mY - b.mY, a.mZ - b.mZ); }
        public static TVector3 operator -(TVector3 a) { return new TVector3(-a.mX, -a.mY, -a.mZ); }
        public static TVector3 operator *(TVector3 a, float k) { return new TVector3(a.mX * k, a.mY * k, a.mZ * k); }
    }
}
