/*
 * A time span kept as double milliseconds, with conversions that truncate to whole units, a split
 * into minutes, seconds and milliseconds, a stopwatch text writer that needs no allocation, and
 * arithmetic and comparison operators on the raw millisecond value.
 */
using System;
using System.Text;

namespace Framework
{
    /// <summary>A time span in milliseconds (kept as a double so frame steps do not truncate).</summary>
    public struct TTime
    {
        public double mMilliseconds;

        public TTime(int ms) { mMilliseconds = ms; }
        public TTime(TimeSpan span) { mMilliseconds = span.TotalMilliseconds; }
        private TTime(double ms) { mMilliseconds = ms; }

        public float ToFloatSeconds() { return (float)(mMilliseconds / 1000.0); }
        /// <summary>
        /// The cast truncates toward zero: 1999.9 ms gives 1999, and -1.5 ms gives -1.
        /// </summary>
        public int ToMilliseconds() { return (int)mMilliseconds; }
        public int ToIntSeconds() { return (int)(mMilliseconds / 1000.0); }
        public void Clear() { mMilliseconds = 0; }
        public bool IsNegative() { return mMilliseconds < 0; }
        public bool IsPositive() { return mMilliseconds > 0; }

        /// <summary>Splits into total minutes, seconds 0-59 and milliseconds 0-999.</summary>
        public void GetAsStopWatch(out int min, out int sec, out int ms)
        {
            // Negative spans clamp to zero before splitting. For 125432 ms: 2 minutes, 125 s mod
            // 60 = 5 seconds, and 432 ms.
            int total = System.Math.Max(0, ToMilliseconds());
            min = total / 60000;
            sec = (total / CTime.MSECS_PER_SEC) % 60;
            ms = total % CTime.MSECS_PER_SEC;
        }

        /// <summary>Writes "MM:SS.mmm" over the 9 characters at sb[index], without allocating.</summary>
        public void GetAsStopWatch(StringBuilder sb, int index)
        {
            int min, sec, ms;
            GetAsStopWatch(out min, out sec, out ms);
            // Caps minutes at 99 so they fit two digits; seconds and milliseconds still come from
            // the real span. The builder needs at least index + 9 characters, or its indexer
            // throws.
            min = System.Math.Min(min, 99);
            sb[index] = (char)('0' + min / 10); sb[index + 1] = (char)('0' + min % 10);
            sb[index + 2] = ':';
            sb[index + 3] = (char)('0' + sec / 10); sb[index + 4] = (char)('0' + sec % 10);
            sb[index + 5] = '.';
            // Hundreds, tens and units of the milliseconds: 432 gives 4, 432 / 10 % 10 = 3, and 2.
            sb[index + 6] = (char)('0' + ms / 100); sb[index + 7] = (char)('0' + ms / 10 % 10);
            sb[index + 8] = (char)('0' + ms % 10);
        }

        /// <summary>
        /// On a tie, a is returned.
        /// </summary>
        public static TTime Min(TTime a, TTime b) { return a.mMilliseconds <= b.mMilliseconds ? a : b; }

        public static TTime operator +(TTime a, TTime b) { return new TTime(a.mMilliseconds + b.mMilliseconds); }
        public static TTime operator -(TTime a, TTime b) { return new TTime(a.mMilliseconds - b.mMilliseconds); }
        /// <summary>
        /// The factor widens to double, so scaling keeps fractional milliseconds.
        /// </summary>
        public static TTime operator *(TTime a, float k) { return new TTime(a.mMilliseconds * k); }
        public static TTime operator /(TTime a, float k) { return new TTime(a.mMilliseconds / k); }
        public static bool operator <(TTime a, TTime b) { return a.mMilliseconds < b.mMilliseconds; }
        public static bool operator >(TTime a, TTime b) { return a.mMilliseconds > b.mMilliseconds; }
        public static bool operator <=(TTime a, TTime b) { return a.mMilliseconds <= b.mMilliseconds; }
        public static bool operator >=(TTime a, TTime b) { return a.mMilliseconds >= b.mMilliseconds; }
    }

    /// <summary>Time constants.</summary>
    public static class CTime
    {
        public const int MSECS_PER_SEC = 1000;
    }
}
