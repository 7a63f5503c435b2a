using System;

namespace Core.Utils
{
    public static class Date
    {
        /// <summary>
        /// Milliseconds since 1970-01-01 UTC, from the device clock.
        /// </summary>
        public static long GetEpochTimeMills()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
