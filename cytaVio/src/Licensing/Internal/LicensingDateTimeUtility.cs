namespace cytaVio.Licensing.Internal
{
    using System;
    using System.Globalization;

    using cytaVio.Logging;

    /// <summary>
    /// Utility methods for converting between date/time string formats used by Unity plugin
    /// and native plugin.  Native plugin uses format:  "1999-12-31 23:59:59"
    /// </summary>
    internal static class LicensingDateTimeUtility
    {
        /// <summary>
        /// Date/time consistent with licensing native plugin, in UTC time zone.
        /// </summary>
        public const string LICENSE_DATE_TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";
        
        /// <summary>
        /// Parses a string with the license data/time format, creates a datetime in UTC.
        /// </summary>
        /// <param name="dateTimeString">The date/time string.</param>
        /// <returns>Converted .NET date/time value (in UTC).</returns>
        /// <exception cref="FormatException">Failed to parse date/time string.</exception>
        public static DateTime ParseLicenseDateTime(string dateTimeString)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
			// ParseExact needs the exact pattern, e.g. "1999-12-31 23:59:59". The result is only
			// tagged as UTC, not converted; null input throws ArgumentNullException, not
			// FormatException.
			return DateTime.SpecifyKind(DateTime.ParseExact(dateTimeString, LICENSE_DATE_TIME_FORMAT, culture),
                DateTimeKind.Utc);
        }
        
        /// <summary>
        /// Converts a DateTime instance to a string with the license date/time format.  
        /// Ignores DateTimeKind, and ignores time zone & daylight saving adjustments
        /// (converts exactly within the specified DateTime instance). 
        /// </summary>
        /// <param name="dateTime">The DateTime instance.</param>
        /// <returns>Converted date/time string.</returns>
        public static string ConvertDateTimeToLicenseDateTimeString(DateTime dateTime)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            // Fields are written exactly as stored; a local time is not converted to UTC first.
            return dateTime.ToString(LICENSE_DATE_TIME_FORMAT, culture);
        }
    }
}
