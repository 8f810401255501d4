/*
 * An RGBA colour value with shorthand constructors, and a segment that tests whether it crosses
 * another in the XZ plane by solving both segments' parametric equations.
 */
namespace Framework
{
    /// <summary>RGBA, floats 0..1.</summary>
    public struct TColor
    {
        public float mR, mG, mB, mA;

        /// <summary>
        /// A grey is opaque: the three colour channels take the one value and alpha is 1.
        /// </summary>
        public TColor(float grey) : this(grey, grey, grey, 1) { }
        public TColor(float r, float g, float b) : this(r, g, b, 1) { }
        public TColor(float r, float g, float b, float a) { mR = r; mG = g; mB = b; mA = a; }
        public TColor(Microsoft.Xna.Framework.Vector3 rgb) : this(rgb.X, rgb.Y, rgb.Z, 1) { }

        public float GetRed() { return mR; }
        public float GetAlpha() { return mA; }
        public void SetAlpha(float a) { mA = a; }

        /// <summary>Scales all four channels, alpha included.</summary>
        public static TColor operator *(TColor c, float k) { return new TColor(c.mR * k, c.mG * k, c.mB * k, c.mA * k); }
    }

    /// <summary>A segment between two points.</summary>
    public struct TLine
    {
        public TVector3 mStart, mEnd;

        public TLine(TVector3 start, TVector3 end) { mStart = start; mEnd = end; }

        public void SetStart(TVector3 p) { mStart = p; }
        public void SetEnd(TVector3 p) { mEnd = p; }

        /// <summary>Whether the two segments cross in the XZ plane (Y ignored).</summary>
        public bool Intersects(TLine other)
        {
            float rx = mEnd.mX - mStart.mX, rz = mEnd.mZ - mStart.mZ;
            float sx = other.mEnd.mX - other.mStart.mX, sz = other.mEnd.mZ - other.mStart.mZ;
            // Cross product of the two directions; zero means parallel or collinear, and such
            // segments count as not crossing even when they overlap.
            float den = rx * sz - rz * sx;
            if (den == 0) {
                return false;
            }
            float qx = other.mStart.mX - mStart.mX, qz = other.mStart.mZ - mStart.mZ;
            // t and u place the crossing along this segment and the other; for (0,0)-(2,0) against
            // (1,-1)-(1,1), den is 4 and both come to 0.5. Touching at an endpoint counts.
            float t = (qx * sz - qz * sx) / den;
            float u = (qx * rz - qz * rx) / den;
            return t >= 0 && t <= 1 && u >= 0 && u <= 1;
        }
    }
}
