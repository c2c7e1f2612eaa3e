using System;
using System.Globalization;

namespace CyleNia.MiscSupport
{
    /// <summary>
    /// The formats the server uses on the wire: times are time_t seconds, shown in the market's
    /// zone (US Eastern); numbers use the invariant culture.
    /// </summary>
    public static class ServerFormats
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static readonly TimeZoneInfo ServerZone = FindServerZone();

        private static TimeZoneInfo FindServerZone()
        {
            foreach (string id in new[] { "America/New_York", "Eastern Standard Time" })
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(id);
                }
                catch (Exception)
                {
                }
            }
            return TimeZoneInfo.Local;
        }

        /// <summary>The current time in the server's zone.</summary>
        public static DateTime Now
        {
            get { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, ServerZone); }
        }

        public static DateTime? FromTimeT(long timeT)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(Epoch.AddSeconds(timeT), ServerZone);
        }

        /// <summary>A time as time_t; a time of unspecified kind is in the server's zone.</summary>
        public static long ToTimeT(this DateTime time)
        {
            DateTime utc = time.Kind != DateTimeKind.Unspecified ? time.ToUniversalTime()
                : TimeZoneInfo.ConvertTimeToUtc(time, ServerZone);
            return (long)(utc - Epoch).TotalSeconds;
        }

        /// <summary>0 for null.</summary>
        public static long ToTimeT(this DateTime? time)
        {
            return time.HasValue ? time.Value.ToTimeT() : 0;
        }

        /// <summary>time_t text as a time; null for null, empty or bad text.</summary>
        public static DateTime? DecodeServerTime(string timeT)
        {
            if (TryParse(timeT, out long value))
                return FromTimeT(value);
            return null;
        }

        public static bool TryParse(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryParse(string text, out long value)
        {
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryParse(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public static string ToString(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
