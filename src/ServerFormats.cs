using System;
using System.Globalization;

namespace CyleNia.MiscSupport
{
    /// <summary>
    /// How values are written for the server, the same on every machine.
    /// </summary>
    public static class ServerFormats
    {
        static readonly DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Seconds since 1970-01-01 UTC.  A local or unspecified time is taken as local time.
        /// </summary>
        public static long ToTimeT(DateTime time)
        {
            return (long)Math.Floor((time.ToUniversalTime() - EPOCH).TotalSeconds);
        }

        public static string ToString(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
