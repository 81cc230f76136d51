namespace cytaVio.Logging {
    using System;
    using System.Globalization;

    /// <summary>
    /// Contains logging analytics state that does not change across a process' execution.
    /// </summary>
    public class AnalyticsContext {

        // ********************************************************************
        // Session ID
        // ********************************************************************

        public string SessionId { get; set; }

        /// <summary>
        /// The ID is a UTC timestamp to the millisecond, then an underscore, then the GUID's 32 hex
        /// digits without hyphens. For example, 20240101120000123_ followed by 32 hex characters.
        /// Leading with the time makes IDs sort by start time.
        /// </summary>
        public static string CreateSessionId() {

            // This forumla will generate uniqute session IDs unless the system clock time travels
            // backwards and the the same GUID is randomly generated at the same moment.  GUIDs are
            // implemented using random numbers. See
            // http://en.wikipedia.org/wiki/Globally_unique_identifier#Standards
            return string.Format(
                CultureInfo.InvariantCulture, "{0:yyyyMMddHHmmssfff}_{1:N}",
                Log.InternalClock.UtcNow, System.Guid.NewGuid());
        }
    }
}
