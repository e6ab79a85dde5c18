using System;

namespace Seltalia.Util
{
    public static class Timer
    {
        /// <summary>
        /// A 64-bit count of 100-nanosecond units since 1601-01-01 UTC, in two unsigned halves.
        /// </summary>
        public struct FILETIME
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }

        /// <summary>
        /// The current UTC time as a FILETIME, computed in managed code.
        /// </summary>
        public static void GetSystemTimeAsFileTime(out FILETIME fileTime)
        {
            long ticks = DateTime.UtcNow.ToFileTimeUtc();
            fileTime.dwLowDateTime = (uint) ticks;
            fileTime.dwHighDateTime = (uint) (ticks >> 32);
        }
    }
}
