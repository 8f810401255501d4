/*
 * Thin wrappers over System.Math that return floats or ints, plus speed conversions and a platform
 * flag fixed to PC.
 */
namespace Framework
{
    /// <summary>Float and int helpers.</summary>
    public static class CMathUtils
    {
        public static float Abs(float v) { return System.Math.Abs(v); }
        /// <summary>Arc cosine, the input clamped to [-1, 1].</summary>
        public static TAngle Acos(float cos) { return new TAngle((float)System.Math.Acos(Clamp(cos, -1.0f, 1.0f))); }
        public static int Ceiling(float v) { return (int)System.Math.Ceiling(v); }
        /// <summary>
        /// Checks min first, so with min above max the result is min: Clamp(5, 10, 0) returns 10.
        /// </summary>
        public static float Clamp(float v, float min, float max) { return v < min ? min : (v > max ? max : v); }
        public static int Clamp(int v, int min, int max) { return v < min ? min : (v > max ? max : v); }
        public static float Deg2Rad(float deg) { return deg * (float)System.Math.PI / 180.0f; }
        /// <summary>
        /// The tolerance is absolute, not scaled to the size of a and b.
        /// </summary>
        public static bool FloatEquals(float a, float b) { return System.Math.Abs(a - b) < 1e-5f; }
        public static int Floor(float v) { return (int)System.Math.Floor(v); }
        /// <summary>
        /// Divides by 3.6: 90 km/h gives 25 m/s.
        /// </summary>
        public static float KMHToMetersPerSecond(int kmh) { return kmh / 3.6f; }
        public static float LargeFloat() { return float.MaxValue; }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * t; }
        public static float Max(float a, float b) { return System.Math.Max(a, b); }
        public static int Max(int a, int b) { return System.Math.Max(a, b); }
        public static int Min(int a, int b) { return System.Math.Min(a, b); }
        /// <summary>
        /// 25 m/s times 3.6 gives 90; Round below settles halves away from zero.
        /// </summary>
        public static int MetersPerSecondToKMH(float mps) { return Round(mps * 3.6f); }
        public static int MetersPerSecondToMPH(float mps) { return Round(mps * 2.23694f); }
        /// <summary>
        /// AwayFromZero makes 2.5 give 3 and -2.5 give -3, where the default banker's rounding
        /// gives 2 and -2.
        /// </summary>
        public static int Round(float v) { return (int)System.Math.Round(v, System.MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Returns -1, 0 or 1 as a float; System.Math.Sign throws ArithmeticException for NaN.
        /// </summary>
        public static float Sign(float v) { return System.Math.Sign(v); }
        public static float Sin(float radians) { return (float)System.Math.Sin(radians); }
        public static float TwoPi() { return 2.0f * (float)System.Math.PI; }
    }

    /// <summary>The platform the game runs on: this build is the PC one.</summary>
    public static class CPlatform
    {
        public static bool IsXbox() { return false; }
        public static bool IsPC() { return true; }
    }
}
