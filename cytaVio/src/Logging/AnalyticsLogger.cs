namespace cytaVio.Logging {
    using System;
    using System.Collections.Generic;
    using cytaVio.Logging.Util;

    /// <summary>
    /// Logs events (things that have happened). Because all events must be collected in the log
    /// exactly once, lost events are considered the most important bug possible. Use logging
    /// severity 1 only to record a material loss of events. All other events should be logged at
    /// severity 2 or higher.
    /// <para/>
    /// This class is thread safe, but methods will block and should not be called from the PVI or
    /// other latency-sensitive code. Also, do not be called while holding monitors (synchronized
    /// locks) or both resources and non-resources should be taken in the same order to avoid the
    /// possibility of deadlock.
    /// </summary>
    public class AnalyticsLogger {

        // ********************************************************************
        // Constants & Types
        // ********************************************************************

        // Avoids prefix collision when forwarding to SimpleLogger
        public const string AnalyticsLoggerIdPrefix = "Analytics.";

        // Immutable

        // Reserved event data keys
        public const string EventDataKeyTimestamp = "_Timestamp";
        /// <summary>
        /// Reserved keys are added before caller data, so a caller dictionary holding the same key
        /// makes Dictionary.Add throw when the payload is built.
        /// </summary>
        public const string EventDataKeyType = "_Type";
        public const string EventDataKeySessionId = "_SessionId";
        public const string EventDataKeyErrorCode = "Code";
        public const string EventDataKeyErrorSubsytem = "Subsystem";
        public const string EventDataKeyErrorMessage = "Message";
        public const string EventDataKeyErrorDetails = "Details";
        public const string EventDataKeyErrorStackTrace = "StackTrace";
        public const string EventDataKeyErrorCause = "Cause";

        // Event data value formats
        public const string AnalyticsDateTimeFormatLocal = "yyyy-MM-ddTHH:mm:ss.fff";
        public const string AnalyticsDateTimeFormatUtc = "yyyy-MM-ddTHH:mm:ss.fffZ";

        public const string TypeAnalytics = "Analytics";
        /// <summary>
        /// Analytics events go out at level 1, the same number DebugLogger uses for errors, so any
        /// filter that keeps errors also keeps these events.
        /// </summary>
        public const int LevelAnalytics = 1;

        // ********************************************************************
        // Instance Variables
        // ********************************************************************
        [ThreadStatic]
        private static string threadId;
        // Immutable
        protected AnalyticsContext context = null;
        /// <summary>
        /// Both fields are set only in the constructor and never reassigned, which is why the class
        /// reads them without a lock.
        /// </summary>
        protected SimpleLogger     simpleLogger = null;

        // ********************************************************************
        // Instance Creation
        // ********************************************************************

        public AnalyticsLogger(AnalyticsContext context, SimpleLogger forwardTo) {
            // Neither argument is checked here. A null context or forwardTo only surfaces later,
            // when an event is logged.
            this.context      = context;
            this.simpleLogger = forwardTo;
        }

        // ********************************************************************
        // Event Logging
        // ********************************************************************

        /// <summary>
        /// Logs the occurrence of an event. An event is represented as a dictionary of simple,
        /// primitive data values.
        /// <para/>
        /// Adds a _SessionId key to the default event data (_SessionId is a unique ID that does not
        /// change for the process's execution).
        /// <para/>
        /// Adds a _Timestamp key to the event data (_Timestamp is a timestamp of the moment when
        /// the event occurred, represented as yyyy-MM-ddTHH:mm:ss.fffZ) in UTC timezone.
        /// <para/>
        /// <para/>
        /// If you would like to log an event without any payload set, use one of the LogEvent with
        /// no event data. The setter function approach is slow if no event data is provided, since
        /// it will force allocation of a zero-length method call.
        /// <para/>
        /// This method syntax is designed to avoid allocations if the log call would anyway be
        /// discarded.
        /// </summary>
        public void LogEvent() {
            // The clock is read at call time, not when the payload is built, so the stamp marks
            // the event and not the moment a filter let it through.
            System.DateTime timestamp = Log.InternalClock.UtcNow;
            this.LogEvent(() => null, timestamp);
        }

        /// <summary>
        /// A null dictionary is accepted and gives an event that carries only the three implied
        /// keys.
        /// </summary>
        public void LogEvent(Dictionary <string, object> data) {
            System.DateTime timestamp = Log.InternalClock.UtcNow;
            // The dictionary is captured, not copied, so changes made to it before the payload is
            // built still appear in the event.
            this.LogEvent(() => data, timestamp);
        }

        /// <summary>
        /// The function runs only if the logger decides to keep the entry, so building the data
        /// costs nothing when analytics are filtered out.
        /// </summary>
        public void LogEvent(Func <Dictionary <string, object>> data) {
            System.DateTime timestamp = Log.InternalClock.UtcNow;
            this.LogEvent(data, timestamp);
        }

        public void LogEvent(Dictionary <string, object> data, System.DateTime timestamp) {
            this.LogEvent(() => data, timestamp);
        }

        /// <summary>
        /// Only the function itself must be non-null. It may return null, which gives an event with
        /// no caller keys.
        /// </summary>
        public void LogEvent(Func <Dictionary <string, object>> data, System.DateTime timestamp) {
            if (data == null) {
                throw new System.ArgumentNullException(
                    "data", "Cannot log analytics event with null event data function");
            }

            // This builder runs lazily inside SimpleLogger and may run on another thread or after
            // the caller has moved on, so it must not rely on caller state staying stable.
            simpleLogger.Log(
                LevelAnalytics, TypeAnalytics, this.GetThreadId(),
                () => {

                    // Add implied keys
                    Dictionary <string, object> eventData = data();
                    // The capacity is the caller's key count plus the three implied keys. For
                    // example, 4 caller keys give a capacity of 7 and the dictionary never
                    // resizes.
                    Dictionary <string, object> uploadData
                        = new Dictionary <string, object>(((eventData == null)
                                ? 0
                                : eventData.Count) + 3);
                    // The timestamp is formatted as is, so a local DateTime passed in still gets
                    // the trailing Z even though it is not UTC.
                    uploadData.Add(EventDataKeyTimestamp, timestamp.ToString(
                            AnalyticsDateTimeFormatUtc));
                    // _Type takes the forwarding logger's Id, not TypeAnalytics, so events can be
                    // told apart by which logger sent them.
                    uploadData.Add(EventDataKeyType, simpleLogger.Id);
                    uploadData.Add(EventDataKeySessionId, context.SessionId);
                    if (eventData != null) {
                        foreach (KeyValuePair <string, object> kvp in eventData) {
                            // Add throws on a duplicate key. A caller key that collides with
                            // _Timestamp, _Type or _SessionId fails the whole event instead of
                            // overwriting the reserved value.
                            uploadData.Add(kvp.Key, kvp.Value);
                        }
                    }

                    return uploadData;
                });
        }

        // ********************************************************************
        // Event Data Helpers
        // ********************************************************************

        /// <summary>
        /// Converts a .NET exception to a dictionary that can be used as event data, for example as
        /// a cause (the error text) in an "error occurred" event.  Generally the cause should
        /// contain nichely formatted information about a precipitating exception and optionally
        /// details about the action that was being performed when the error occured.
        /// </summary>
        /// <param name="e"> The exception that will form the source of the event data. Can not be
        /// null.  </param> <returns> An event data dictionary representing the cause for an "error
        /// occurred" event.</returns>
        public static Dictionary <string, object> ConvertExceptionToEventData(System.Exception e) {
            // A capacity of 5 covers the most keys one exception level can add: Code, Message,
            // StackTrace, Details and Cause.
            Dictionary <string, object> eventData = new Dictionary <string, object>(5);
            ConvertExceptionToEventData(e, eventData);
            return eventData;
        }

        /// <summary>
        /// Writes into an existing dictionary. That dictionary must not already hold Code, Message,
        /// StackTrace or Details, or Add throws.
        /// </summary>
        public static void ConvertExceptionToEventData(
            System.Exception e, Dictionary <string, object> eventData) {
            if (e == null) {
                throw new System.ArgumentNullException("e", "Cannot convert null exception to event data");
            }

            if (eventData == null) {
                throw new System.ArgumentNullException(
                    "eventData", "Cannot convert exception to event data because destination event data dictionary is null");
            }

            // Walks the InnerException chain outward-in. Each inner exception becomes a new
            // dictionary nested under its parent's Cause key, so the depth of the result matches
            // the length of the chain.
            Dictionary <string, object> currentLevel = eventData;
            System.Exception currentException = e;
            Dictionary <string, object> nextLevelUp = null;
            bool done = false;
            while (done == false) {
                currentLevel.Add(EventDataKeyErrorCode, currentException.GetType().FullName);
                currentLevel.Add(EventDataKeyErrorMessage, currentException.Message);
                // StackTrace is null for an exception that was never thrown, and the null is
                // stored as the value.
                currentLevel.Add(EventDataKeyErrorStackTrace, currentException.StackTrace);
                System.Collections.IDictionary exceptionData = currentException.Data;
                // Details is added only when the exception's Data holds entries. The IDictionary
                // itself is stored, not a copy, so later changes to Data show up in the event.
                if (exceptionData != null && exceptionData.Count > 0) {
                    currentLevel.Add(EventDataKeyErrorDetails, exceptionData);
                }

                // The link to the parent is made after the child is filled in. On the first pass
                // nextLevelUp is null, so the caller's dictionary stays the root.
                if (nextLevelUp != null) {
                    nextLevelUp.Add(EventDataKeyErrorCause, currentLevel);
                }

                // The loop ends at the innermost exception. A chain that loops back on itself
                // would never reach this branch.
                if (currentException.InnerException == null) {
                    done = true;
                } else {
                    nextLevelUp = currentLevel;
                    currentException = currentException.InnerException;
                    // Each nested level gets a fresh dictionary, so keys from different exceptions
                    // never collide.
                    currentLevel = new Dictionary <string, object>(5);
                }
            }
        }

        /// <summary>
        /// Convenience method for building event data for an "error occurred" event.
        /// </summary>
        public static Dictionary <string, object> CreateErrorOccurredEventData(
            string                      code,
            string                      message,
            string                      subsystem  = null,
            System.Exception            cause      = null,
            Dictionary <string, object> details    = null,
            string                      stackTrace = null) {
            // A capacity of 6 covers Code, Message and the four optional keys.
            Dictionary <string, object> eventData = new Dictionary <string, object>(6);
            AddErrorOccurredEventDataToDictionary(
                eventData, code, message, subsystem, cause, details, stackTrace);
            return eventData;
        }

        /// <summary>
        /// Code and message are required. The optional values are added only when non-null, so
        /// absent ones leave no key at all instead of a key holding null.
        /// </summary>
        public static void AddErrorOccurredEventDataToDictionary(
            Dictionary <string, object> eventData,
            string                      code,
            string                      message,
            string                      subsystem  = null,
            System.Exception            cause      = null,
            Dictionary <string, object> details    = null,
            string                      stackTrace = null) {
            if (eventData == null) {
                throw new System.ArgumentNullException(
                    "eventData", "Cannot add \"error occurred\" event data to null event data dictionary");
            }

            if (code == null) {
                throw new System.ArgumentNullException(
                    "code", "Cannot add \"error occurred\" event data to event data dictionary because specified error code is null");
            }

            if (message == null) {
                throw new System.ArgumentNullException(
                    "message", "Cannot add \"error occurred\" event data to event data dictionary because specified error message is null");
            }

            // Add throws if eventData already has Code or Message, so the method can fill a given
            // dictionary only once.
            eventData.Add(EventDataKeyErrorCode, code);
            eventData.Add(EventDataKeyErrorMessage, message);
            if (subsystem != null) {
                eventData.Add(EventDataKeyErrorSubsytem, subsystem);
            }

            if (cause != null) {
                // The cause is converted into its own dictionary, so its Code and Message keys
                // stay apart from the top-level ones.
                eventData.Add(
                    EventDataKeyErrorCause, ConvertExceptionToEventData(cause));
            }

            if (details != null) {
                eventData.Add(EventDataKeyErrorDetails, details);
            }

            if (stackTrace != null) {
                eventData.Add(EventDataKeyErrorStackTrace, stackTrace);
            }
        }

        // ********************************************************************
        // Internal Helpers
        // ********************************************************************

        private string GetThreadId() {
            // threadId is thread-static, so each thread computes its own value once and keeps it.
            // The cached value is shared by every AnalyticsLogger on that thread.
            if (threadId == null) {
                threadId = Logging.Util.Threading.GetThreadId();
            }

            return threadId;
        }
    }
}
