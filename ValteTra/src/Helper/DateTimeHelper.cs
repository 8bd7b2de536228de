using System;

namespace ValteTra.Helper
{
    /// <summary>
    /// Unix time, and the counts from DateTime.MinValue that request ids and registry stamps hold.
    /// </summary>
    public static class DateTimeHelper
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Seconds since 1970; isUtc turns the time into UTC first.
        /// </summary>
        public static long ToUnixTime(this DateTime dateTime, bool isUtc = false)
        {
            return (long)((isUtc ? dateTime.ToUniversalTime() : dateTime) - UnixEpoch).TotalSeconds;
        }

        public static long ToUnixTimeInMilliseconds(this DateTime dateTime, bool isUtc = false)
        {
            return (long)((isUtc ? dateTime.ToUniversalTime() : dateTime) - UnixEpoch).TotalMilliseconds;
        }

        /// <summary>
        /// The inverse of ToUnixTime().
        /// </summary>
        public static DateTime FromUnixTime(this long seconds)
        {
            return UnixEpoch.AddSeconds(seconds);
        }

        public static long TotalMilliseconds(this DateTime dateTime)
        {
            return (long)(dateTime - DateTime.MinValue).TotalMilliseconds;
        }

        public static long TotalMinutes(this DateTime dateTime)
        {
            return (long)(dateTime - DateTime.MinValue).TotalMinutes;
        }
    }
}
