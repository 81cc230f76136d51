namespace cytaVio.Logging {
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using cytaVio.Logging.Util;

    /// <summary>
    /// Provides methods for simple (formatted or plain string) logging, as well as assertions and
    /// message boxes.
    /// </summary>
    [DebuggerNonUserCode]
    public class DebugLogger {

        // ********************************************************************
        // Constants
        // ********************************************************************

        public const string TypeLog          = "Debug";
        public const string TypeLogVerbose   = "DebugVerbose";
        public const string TypeError        = "Error";
        public const string TypeWarning      = "Warn";
        public const string TypeFail         = "Fail";
        public const string TypeAssert       = "Assert";
        public const string TypeExpect       = "Expect";
        public const string TypeException    = "Exception";
        public const string TypeMethodEntered = "MethodEnter";
        public const string TypeMethodExited  = "MethodExit";
        public const string TypeEnvironment  = "Environment";

        // Granularity is class-level not typelevel. All of these throw line-level only have meaning
        // when a typelevel log filter is applied.
        public const int LevelError        = 1;
        public const int LevelWarning      = 2;
        public const int LevelFail         = 2;
        public const int LevelAssert       = 2;
        public const int LevelExpect       = 2;
        public const int LevelLog          = 3;
        public const int LevelLogVerbose   = 9;
        public const int LevelMethodEnteredExited = 5;
        /// <summary>
        /// Environment entries use level 0, below errors, so they pass any filter that passes
        /// anything at all.
        /// </summary>
        public const int LevelEnvironment  = 0;

        // Options
        [ThreadStatic] private static string threadId;

        // ********************************************************************
        // Instance Variables
        // ********************************************************************

        // Immutable, so does not require synchronization
        protected SimpleLogger simpleLogger = null;

        // ---[ Constructors & Initializers ]----------------------------------

        public DebugLogger(SimpleLogger forwardTo) {
            this.simpleLogger = forwardTo;
        }

        // ********************************************************************
        // Property Accessors
        // ********************************************************************

        /// <summary>
        /// Helper function to determine if assertions are enabled in this build configuration.
        /// </summary>
        /// <value>
        /// <c>true</c> if <see cref="Debug.Assert"/>
        /// will conditionally evaluate the assertion - otherwise, <c>false</c>.
        /// </value>
        public bool AssertionsEnabled {
            // This asks the logger's filter, not the build configuration, so the answer can change
            // at run time with Log.Options.Journal.
            get { return this.simpleLogger.WillLog(cytaVio.Logging.Log.Options.Journal, LevelAssert, TypeAssert); }
        }
        // ********************************************************************
        // Printing
        // ********************************************************************

        /// <summary>
        /// Logs the provided message as a debugging message. Generally, debug messages are enabled
        /// in instrumented builds *only*.
        /// <para/>
        /// Example:
        /// <code>
        /// debug.Log("My object initialized!");
        /// </code>
        /// </summary>
        [DebuggerHidden]
        public void Log(string message) {
            this.Log(LevelLog, message);
        }

        /// <summary>
        /// Logs a message at the specified Level level. Use this method to log something that is
        /// not really important, but may still be useful in certain situations.
        /// </summary>
        [DebuggerHidden]
        public void Log(int level, string message) {
            // Routes to SimpleLogger under the Debug type with the caller's cached thread ID.
            // Every Log overload below funnels into an equivalent call.
            this.simpleLogger.Log(level, TypeLog, GetThreadId(), message);
        }

        /// <summary>
        /// Logs a formatted message as a debugging message. Generally, debug messages are enabled
        /// in instrumented builds *only*.
        /// <para/>
        /// Example:
        /// <code>
        /// debug.Log("My object initialized in {0} ms!", duration);
        /// </code>
        /// </summary>
        [DebuggerHidden]
        public void Log<T1>(string format, T1 arg1) {
            // The generic overloads pass their arguments typed, so value types are not boxed into
            // an object array when the entry is filtered out.
            this.simpleLogger.Log(
                LevelLog, TypeLog, GetThreadId(), format, arg1);
        }

        [DebuggerHidden]
        public void Log<T1, T2>(string format, T1 arg1, T2 arg2) {
            this.simpleLogger.Log(
                LevelLog, TypeLog, GetThreadId(), format, arg1, arg2);
        }

        [DebuggerHidden]
        public void Log<T1, T2, T3>(
            string format, T1 arg1, T2 arg2, T3 arg3) {
            this.simpleLogger.Log(
                LevelLog, TypeLog, GetThreadId(), format, arg1, arg2, arg3);
        }

        [DebuggerHidden]
        public void Log(string format, params object[] values) {
            // A single null passed as values reaches this overload as a null array, not as an
            // array holding one null.
            this.Log(LevelLog, format, values);
        }

        /// <summary>
        /// Logs a formatted message at the specified Level level. Use this method to log
        /// something that is not really important, but may still be useful in certain
        /// situations.
        /// </summary>
        [DebuggerHidden]
        public void Log(int level, string format, params object[] values) {
            this.simpleLogger.Log(level, TypeLog, GetThreadId(), format, values);
        }

        /// <summary>
        /// Evaluates the message function and passes the result to Log(string), unless the current log
        /// filter would not allow the log anyway - in which case the lambda method is not evaluated.
        /// <example>
        /// Below the string concatenation in the lambda is not performed when the log is disabled
        /// in the current logging context.
        ///
        /// <code><![CDATA[Log(() => "Widget Zapped for XP:" + widget.XP);]]></code>
        /// </example>
        /// </summary>
        /// <param name="message">The message.</param>
        [DebuggerHidden]
        public void Log(Func<string> message) {
            this.Log(LevelLog, message);
        }

        /// <summary>
        /// Evaluates the message function and passes the result to Log(string), unless the current log
        /// filter would not allow the log anyway - in which case the lambda method is not evaluated.
        /// <example>
        /// Below the string concatenation in the lambda is not performed when the log is disabled
        /// in the current logging context.
        ///
        /// <code><![CDATA[LogDetail(LogLevel.MinorDebug, () => "Widget Zapped for XP:" + widget.XP);]]></code>
        /// </example>
        /// </summary>
        [DebuggerHidden]
        public void Log(int level, Func<string> message) {
            // The function runs only if the level and type pass the filter.
            this.simpleLogger.Log(level, TypeLog, GetThreadId(), message);
        }

        /// <summary>
        /// Logs the provided data object as a debugging message.
        /// </summary>
        [DebuggerHidden]
        public void Log(object data) {
            this.Log(LevelLog, data);
        }

        /// <summary>
        /// Logs the provided data object as a debugging message.
        /// </summary>
        [DebuggerHidden]
        public void Log(int level, object data) {
            // The object is handed to SimpleLogger unformatted, so it decides how the data is
            // rendered.
            this.simpleLogger.Log(level, TypeLog, GetThreadId(), data);
        }

        /// <summary>
        /// Evaluates the data function and logs the result, unless the current log filter would not
        /// allow the log anyway - in which case the lambda method is not evaluated.
        ///
        /// Useful to avoid performing the argument or logged data computations when the log is actually disabled.
        /// <example>
        /// Below the string concatenation in the lambda is not performed when the log is disabled
        /// in the current logging context.
        ///
        /// <code><![CDATA[Log(() => "Widget Zapped for XP:" + widget.XP);]]></code>
        /// </example>
        /// </summary>
        [DebuggerHidden]
        public void Log(Func<object> data) {
            this.Log(LevelLog, data);
        }

        /// <summary>
        /// Evaluates the data function and logs the result, unless the current log filter would not
        /// allow the log anyway - in which case the lambda method is not evaluated.
        ///
        /// Useful to avoid performing the argument or logged data computations when the log is actually disabled.
        /// <example>
        /// Below the string concatenation in the lambda is not performed when the log is disabled
        /// in the current logging context.
        ///
        /// <code><![CDATA[LogDetail(LogLevel.MinorDebug, () => "Widget Zapped for XP:" + widget.XP);]]></code>
        /// </example>
        /// </summary>
        [DebuggerHidden]
        public void Log(int level, Func<object> data) {
            this.simpleLogger.Log(level, TypeLog, GetThreadId(), data);
        }

        [DebuggerHidden]
        public void LogVerbose(string message) {
            this.simpleLogger.Log(LevelLogVerbose, TypeLogVerbose, GetThreadId(), message);
        }

        [DebuggerHidden]
        public void LogVerbose<T1>(string format, T1 arg1) {
            this.simpleLogger.Log(
                LevelLogVerbose, TypeLogVerbose, GetThreadId(), format, arg1);
        }

        [DebuggerHidden]
        public void LogVerbose<T1, T2>(string format, T1 arg1, T2 arg2) {
            this.simpleLogger.Log(
                LevelLogVerbose, TypeLogVerbose, GetThreadId(), format, arg1, arg2);
        }

        [DebuggerHidden]
        public void LogVerbose<T1, T2, T3>(
            string format, T1 arg1, T2 arg2, T3 arg3) {
            this.simpleLogger.Log(
                LevelLogVerbose, TypeLogVerbose, GetThreadId(), format, arg1, arg2, arg3);
        }

        [DebuggerHidden]
        public void LogVerbose(string format, params object[] values) {
            this.simpleLogger.Log(LevelLogVerbose, TypeLogVerbose, GetThreadId(), format, values);
        }

        [DebuggerHidden]
        public void LogVerbose(Func<string> message) {
            this.simpleLogger.Log(LevelLogVerbose, TypeLogVerbose, GetThreadId(), message);
        }

        [DebuggerHidden]
        public void LogVerbose(Func<object> data) {
            this.simpleLogger.Log(LevelLogVerbose, TypeLogVerbose, GetThreadId(), data);
        }

        [DebuggerHidden]
        public void LogVerbose(object data) {
            this.simpleLogger.Log(LevelLogVerbose, TypeLogVerbose, GetThreadId(), data);
        }

        // Write and Log are duplicates
        [DebuggerHidden]
        public void Write(string message) {
            // Same as Log, at level 3 under the Debug type.
            this.Log(message);
        }
        [DebuggerHidden]
        public void Write(object data) {
            this.Log(data);
        }

        /// <summary>
        /// Logs a warning. Warnings are generally used to note errors that have been corrected using
        /// default values or other error-handling mechanisms
        /// </summary>
        [DebuggerHidden]
        public void LogWarning(string message) {
            this.simpleLogger.Log(LevelWarning, TypeWarning, GetThreadId(), message);
        }

        /// <summary>
        /// Logs a warning. Warnings are generally used to note errors that have been corrected using
        /// default values or other error-handling mechanisms
        /// </summary>
        [DebuggerHidden]
        public void LogWarning(string format, params object[] values) {
            this.simpleLogger.Log(LevelWarning, TypeWarning, GetThreadId(), format, values);
        }

        /// <summary>
        /// Evaluates the message function and logs the result at the warning level, unless the
        /// current log filter would not allow the log anyway - in which case the lambda method is
        /// not evaluated.
        ///
        /// Useful to avoid performing the argument or logged data computations when the log is actually disabled.
        /// <example>
        /// Below the string concatenation in the lambda is not performed when the log is disabled
        /// in the current logging context.
        ///
        /// <code><![CDATA[Log(() => "Widget Zapped for XP:" + widget.XP);]]></code>
        /// </example>
        /// </summary>
        [DebuggerHidden]
        public void LogWarning(Func<string> message) {
            this.simpleLogger.Log(LevelWarning, TypeWarning, GetThreadId(), message);
        }

        /// <summary>
        /// Logs the provided data object as a warning
        /// </summary>
        [DebuggerHidden]
        public void LogWarning(object data) {
            this.simpleLogger.Log(LevelWarning, TypeWarning, GetThreadId(), data);
        }

        /// <summary>
        /// Evaluates the data function and logs the result at the warning level, unless the current
        /// log filter would not allow the log anyway - in which case the lambda method is not
        /// evaluated.
        ///
        /// Useful to avoid performing the argument or logged data computations when the log is actually disabled.
        /// <example>
        /// Below the string concatenation in the lambda is not performed when the log is disabled
        /// in the current logging context.
        ///
        /// <code><![CDATA[Log(() => "Widget Zapped for XP:" + widget.XP);]]></code>
        /// </example>
        /// </summary>
        [DebuggerHidden]
        public void LogWarning(Func<object> data) {
            this.simpleLogger.Log(LevelWarning, TypeWarning, GetThreadId(), data);
        }

        /// <summary>
        /// Logs an error. Errors are hard failures that the engineer believes should be impossible.
        /// Generally some form of message will also be displayed to the user.
        /// </summary>
        [DebuggerHidden]
        public void LogError(string message) {
            this.simpleLogger.Log(LevelError, TypeError, GetThreadId(), message);
        }

        /// <summary>
        /// Logs an error. Errors are hard failures that the engineer believes should be impossible.
        /// Generally some form of message will also be displayed to the user.
        /// </summary>
        [DebuggerHidden]
        public void LogError(string format, params object[] values) {
            this.simpleLogger.Log(LevelError, TypeError, GetThreadId(), format, values);
        }

        /// <summary>
        /// Evaluates the message function and logs the result at the error level, unless the
        /// current log filter would not allow the log anyway - in which case the lambda method is
        /// not evaluated.
        ///
        /// Useful to avoid performing the argument or logged data computations when the log is actually disabled.
        /// <example>
        /// Below the string concatenation in the lambda is not performed when the log is disabled
        /// in the current logging context.
        ///
        /// <code><![CDATA[Log(() => "Widget Zapped for XP:" + widget.XP);]]></code>
        /// </example>
        /// </summary>
        [DebuggerHidden]
        public void LogError(Func<string> message) {
            this.simpleLogger.Log(LevelError, TypeError, GetThreadId(), message);
        }

        /// <summary>
        /// Logs the provided data object as an error.
        /// </summary>
        [DebuggerHidden]
        public void LogError(object data) {
            this.simpleLogger.Log(LevelError, TypeError, GetThreadId(), data);
        }

        /// <summary>
        /// Logs an exception at Level.Error
        /// </summary>
        /// <param name="exception">The exception.</param>
        [DebuggerHidden]
        public void LogException(System.Exception exception) {
            // The exception goes to the data overload, so it is logged as structured data and not
            // as a message string.
            this.simpleLogger.Log(LevelError, TypeException, GetThreadId(), exception);
        }

        // ********************************************************************
        // Basic Assertions
        // ********************************************************************

        /// <summary>
        /// Immediately causes a failure of a severity that is too severe for the code to continue.
        /// This method to be used when reaching this location in the code means that assertain
        /// conditions are now false, and the assertions failing will damage the customer
        /// experience. This method will produce a message stating that the specified condition was
        /// not true as well as the provided message.
        /// </summary>
        [DebuggerHidden]
        public void Fail(string message) {
            // The anonymous object gives Fail entries a Message field, unlike the plain-string
            // assert entries.
            this.simpleLogger.Log(
                LevelFail, TypeFail, GetThreadId(), new { Message = message });
            // Logging comes first, so the entry is written even when the failure action then
            // throws.
            this.AssertionFailureThrowOrBreak(message);
        }

        /// <summary>
        /// Immediately causes a failure of a severity that is too severe for the code to continue.
        /// This method to be used when reaching this location in the code means that assertain
        /// conditions are now false, and the assertions failing will damage the customer
        /// experience. This method will produce a message stating that the specified condition was
        /// not true as well as the provided message.
        /// </summary>
        [DebuggerHidden]
        public void Fail(string message, string details) {
            this.simpleLogger.Log(
                LevelFail, TypeFail, GetThreadId(), new { Message = message, Details = details });
            this.AssertionFailureThrowOrBreak(message);
        }

        [DebuggerHidden]
        public void Fail(Func<string> message, Func<string> details) {
            // Both delegates go through SafeEvaluate, so a throwing delegate yields a placeholder
            // text and does not replace the failure with a different exception.
            this.simpleLogger.Log(
                LevelFail, TypeFail, GetThreadId(),
                new Func<object>(() => new { Message = this.SafeEvaluate(message),
                           Details = this.SafeEvaluate(details) }));
            // The delegates may never run if the entry is filtered out, so a fixed text is used
            // for the exception message.
            this.AssertionFailureThrowOrBreak("Fail invoked.");
        }

        [DebuggerHidden]
        public void Fail(Func<object> data) {
            // The data function is not wrapped in SafeEvaluate here, so an exception it throws
            // reaches SimpleLogger as is.
            this.simpleLogger.Log(LevelFail, TypeFail, GetThreadId(), data);
            this.AssertionFailureThrowOrBreak("Fail invoked.");
        }

        [DebuggerHidden]
        public System.Exception FailWithException() {
            return this.FailWithException("Fail invoked.");
        }

        [DebuggerHidden]
        public System.Exception FailWithException(string message) {
            // When the failure action is ThrowException, this throws and nothing is returned.
            this.simpleLogger.Log(LevelFail, TypeFail, GetThreadId(), message);
            this.AssertionFailureThrowOrBreak(message);
            // The returned exception carries no message. Callers are expected to throw it
            // themselves, so the compiler can see the code path ends.
            return new AssertionFailedException();
        }

        /// <summary>
        /// Evaluates a boolean assertion condition, and produces the default message in the LogError
        /// channel if the condition is false
        /// </summary>
        /// <param name="condition">Boolean condition to be evaluated</param>
        [DebuggerHidden]
        public void Assert(bool condition) {
            this.Assert(condition, "Assertion failed.");
        }

        /// <summary>
        /// Evaluates a boolean assertion condition, and produces the message in the LogError channel
        /// if the condition is false
        /// </summary>
        /// <param name="condition">Boolean condition to be evaluated</param>
        /// <param name="message">String message to print if the assertion fails</param>
        [DebuggerHidden]
        public void Assert(bool condition, string message) {
            // A true condition returns before anything is logged, so a passing assertion costs
            // only the call.
            if (condition == true) {
                return;
            }

            this.simpleLogger.Log(LevelAssert, TypeAssert, GetThreadId(), message);
            this.AssertionFailureThrowOrBreak(message);
        }

        /// <summary>
        /// Evaluates a boolean assertion condition, and produces the message in the LogError channel
        /// if the condition is false
        /// </summary>
        /// <param name="condition">Boolean condition to be evaluated</param>
        /// <param name="format">String format for the message to print if the assertion fails</param>
        /// <param name="arg1"></param>
        [DebuggerHidden]
        public void Assert<T1>(bool condition, string format, T1 arg1) {
            if (condition == true) {
                return;
            }

            this.simpleLogger.Log(LevelAssert, TypeAssert, GetThreadId(), format, arg1);
            // No message is passed, so a thrown exception has the default text, not the formatted
            // assertion message.
            this.AssertionFailureThrowOrBreak();
        }

        /// <summary>
        /// Evaluates a boolean assertion condition, and produces the message in the LogError channel
        /// if the condition is false
        /// </summary>
        /// <param name="condition">Boolean condition to be evaluated</param>
        /// <param name="format">String format for the message to print if the assertion fails</param>
        /// <param name="arg1"></param>
        [DebuggerHidden]
        public void Assert<T1, T2>(bool condition, string format, T1 arg1, T2 arg2) {
            if (condition == true) {
                return;
            }

            this.simpleLogger.Log(LevelAssert, TypeAssert, GetThreadId(), format, arg1, arg2);
            this.AssertionFailureThrowOrBreak();
        }

        /// <summary>
        /// Evaluates a boolean assertion condition, and produces the message in the LogError channel
        /// if the condition is false
        /// </summary>
        /// <param name="condition">Boolean condition to be evaluated</param>
        /// <param name="format">String format for the message to print if the assertion fails</param>
        /// <param name="arg1"></param>
        [DebuggerHidden]
        public void Assert<T1, T2, T3>(
            bool condition, string format, T1 arg1, T2 arg2, T3 arg3) {
            if (condition == true) {
                return;
            }

            this.simpleLogger.Log(LevelAssert, TypeAssert, GetThreadId(), format, arg1, arg2, arg3);
            this.AssertionFailureThrowOrBreak();
        }

        /// <summary>
        /// Evaluates a boolean assertion condition, and produces the message in the LogError channel
        /// if the condition is false
        /// </summary>
        /// <param name="condition">Boolean condition to be evaluated</param>
        /// <param name="format">String format for the message to print if the assertion fails</param>
        /// <param name="values"> Objects that to pass to string.Format </param>
        [DebuggerHidden]
        public void Assert(bool condition, string format, params object[] values) {
            if (condition == true) {
                return;
            }

            this.simpleLogger.Log(LevelAssert, TypeAssert, GetThreadId(), format, values);
            this.AssertionFailureThrowOrBreak();
        }

        /// <summary>
        /// Evaluates a boolean assertion condition, and produces the message in the LogError channel
        /// if the condition is false
        /// </summary>
        /// <param name="condition">Boolean condition to be evaluated</param>
        /// <param name="data"> Object or function to log </param>
        [DebuggerHidden]
        public void Assert(bool condition, Func<object> data) {
            if (condition == true) {
                return;
            }

            this.simpleLogger.Log(LevelAssert, TypeAssert, GetThreadId(), data);
            this.AssertionFailureThrowOrBreak();
        }

        /// <summary>
        /// The condition is handed to SimpleLogger, which fills in outcome. Only an outcome of
        /// false counts as a failure.
        /// </summary>
        [DebuggerHidden]
        public void Assert(Func<bool> condition, object data) {
            bool? outcome;
            this.simpleLogger.Log(LevelAssert, TypeAssert, GetThreadId(), () => data, condition, out outcome);
            // A null outcome is treated as passing, so no break or throw happens when the logger
            // never evaluated the condition.
            if (!(outcome ?? true)) {
                this.AssertionFailureThrowOrBreak();
            }
        }

        [DebuggerHidden]
        public void Assert(Func<bool> condition, Func<object> data) {
            bool? outcome;
            this.simpleLogger.Log(LevelAssert, TypeAssert, GetThreadId(), data, condition, out outcome);
            if (!(outcome ?? true)) {
                this.AssertionFailureThrowOrBreak();
            }
        }

        // ********************************************************************
        // Expectations
        // ********************************************************************

        /// <summary>
        /// Evaluates a boolean condition, and produces the default message in the LogWarning
        /// channel if the condition is false
        /// </summary>
        /// <param name="condition">Boolean condition to be evaluated</param>
        [DebuggerHidden]
        public void Expect(bool condition) {
            // Expectations only log at level 2. They never call the failure action, so they never
            // throw or break.
            this.Expect(condition, "Expectation failed.");
        }

        /// <summary>
        /// Evaluates a boolean condition, and produces the message in the LogWarning channel if
        /// the condition is false
        /// </summary>
        /// <param name="condition">Boolean condition to be evaluated</param>
        /// <param name="message">String message to print if the expectation fails</param>
        [DebuggerHidden]
        public void Expect(bool condition, string message) {
            if (condition == true) {
                return;
            }

            this.simpleLogger.Log(LevelExpect, TypeExpect, GetThreadId(), message);
        }

        /// <summary>
        /// Evaluates a boolean condition, and produces the message in the LogWarning channel if
        /// the condition is false
        /// </summary>
        /// <param name="condition">Boolean condition to be evaluated</param>
        /// <param name="format">String format for the message to print if the expectation fails</param>
        /// <param name="values"> Objects that to pass to string.Format </param>
        [DebuggerHidden]
        public void Expect(bool condition, string format, params object[] values) {
            if (condition == true) {
                return;
            }

            this.simpleLogger.Log(LevelExpect, TypeExpect, GetThreadId(), format, values);
        }

        /// <summary>
        /// Evaluates a boolean condition, and produces the message in the LogWarning channel if
        /// the condition is false
        /// </summary>
        /// <param name="condition">Boolean condition to be evaluated</param>
        /// <param name="data"> Object or function to log </param>
        [DebuggerHidden]
        public void Expect(bool condition, Func<object> data) {
            if (condition == true) {
                return;
            }

            this.simpleLogger.Log(LevelExpect, TypeExpect, GetThreadId(), data);
        }

        [DebuggerHidden]
        public void Expect(Func<bool> condition, Func<string> message) {
            bool? outcome;
            // outcome is never read: an expectation logs but takes no action either way. The
            // message delegate is wrapped so a throwing one still yields a placeholder entry.
            this.simpleLogger.Log(LevelExpect, TypeExpect, GetThreadId(), () => this.SafeEvaluate(message),
                condition, out outcome);
        }

        [DebuggerHidden]
        public void Expect(Func<bool> condition, object data) {
            bool? outcome;
            this.simpleLogger.Log(LevelExpect, TypeExpect, GetThreadId(), () => data, condition, out outcome);
        }

        [DebuggerHidden]
        public void Expect(Func<bool> condition, Func<object> data) {
            bool? outcome;
            this.simpleLogger.Log(LevelExpect, TypeExpect, GetThreadId(), data, condition, out outcome);
        }

        // ********************************************************************
        // Entering/Exiting Methods
        // ********************************************************************

        private void MethodEntered(int level, string name, object[] arguments) {
            // A null arguments array leads to the -1 case, which logs the same empty parentheses
            // as zero arguments.
            string[] stringArguments = SummarizeArgumentList(arguments);

            // Number of arguments
            switch (stringArguments == null ? - 1 : stringArguments.Length) {
                // Separate cases with fixed formats pass typed arguments and avoid building a
                // format array for each count.
                case -1:
                    simpleLogger.Log(level, TypeMethodEntered, GetThreadId(), "{0} ()", name);
                    break;

                case 0:
                    this.simpleLogger.Log(
                        level, TypeMethodEntered, GetThreadId(), "{0} ()", name);
                    break;

                case 1:
                    this.simpleLogger.Log(
                        level, TypeMethodEntered, GetThreadId(), "{0} ( {1} )", name,
                        stringArguments[0]);
                    break;

                case 2:
                    this.simpleLogger.Log(
                        level, TypeMethodEntered, GetThreadId(), "{0} ( {1} , {2} )", name,
                        stringArguments[0], stringArguments[1]);
                    break;

                case 3:
                    this.simpleLogger.Log(
                        level, TypeMethodEntered, GetThreadId(), "{0} ( {1} , {2} , {3} )",
                        name, stringArguments[0], stringArguments[1], stringArguments[2]);
                    break;

                case 4:
                    this.simpleLogger.Log(
                        level, TypeMethodEntered, GetThreadId(), "{0} ( {1} , {2} , {3} , {4} )",
                        name, stringArguments[0], stringArguments[1], stringArguments[2],
                        stringArguments[3]);
                    break;

                case 5:
                    this.simpleLogger.Log(
                        level, TypeMethodEntered, GetThreadId(),
                        "{0} ( {1} , {2} , {3} , {4} , {5} )", name, stringArguments[0],
                        stringArguments[1], stringArguments[2], stringArguments[3],
                        stringArguments[4]);
                    break;

                case 6:
                    this.simpleLogger.Log(
                        level, TypeMethodEntered, GetThreadId(),
                        "{0} ( {1} , {2} , {3} , {4} , {5} , {6} )", name, stringArguments[0],
                        stringArguments[1], stringArguments[2], stringArguments[3],
                        stringArguments[4], stringArguments[5]);
                    break;

                case 7:
                    this.simpleLogger.Log(
                        level, TypeMethodEntered, GetThreadId(),
                        "{0} ( {1} , {2} , {3} , {4} , {5} , {6} , {7} )", name,
                        stringArguments[0], stringArguments[1], stringArguments[2],
                        stringArguments[3], stringArguments[4], stringArguments[5],
                        stringArguments[6]);
                    break;

                case 8:
                    this.simpleLogger.Log(
                        level, TypeMethodEntered, GetThreadId(),
                        "{0} ( {1} , {2} , {3} , {4} , {5} , {6} , {7} , {8} )", name,
                        stringArguments[0], stringArguments[1], stringArguments[2],
                        stringArguments[3], stringArguments[4], stringArguments[5],
                        stringArguments[6], stringArguments[7]);
                    break;

                // Only the first eight arguments are printed, followed by "...". For example, ten
                // arguments show the first eight and then the ellipsis.
                default:
                    this.simpleLogger.Log(
                        level, TypeMethodEntered, GetThreadId(),
                        "{0} ( {1} , {2} , {3} , {4} , {5} , {6} , {7} , {8} , ... )", name,
                        stringArguments[0], stringArguments[1], stringArguments[2],
                        stringArguments[3], stringArguments[4], stringArguments[5],
                        stringArguments[6], stringArguments[7]);
                    break;
            }
        }

        private void MethodExited(int level, string name) {
            // The exit entry carries only the name, so it is paired with its entry by name and
            // thread.
            this.simpleLogger.Log(level, TypeMethodExited, GetThreadId(), name);
        }

        // ------------------------------------------------------------------------------
        // The logger promises not to allocate entry objects if the filtering options
        // would not log them anyway. This makes it safe to call in production even on PVI
        // at high rates
        // ------------------------------------------------------------------------------

        /// <summary>
        /// Marks the current method as entered in the logs, and then marks the exit of the
        /// method when the object returned is disposed.
        ///
        /// <example>
        /// <code>
        /// {
        ///     using (debugLogger.Method("Foo", 1, "Bar")) {
        ///         // Method body
        ///     }
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <returns>
        /// An object that, when disposed, will mark the exit of the current method in the
        /// recording logs
        /// </returns>
        /// <remarks>
        /// The FxCop system ignores all forms of this method, because it is assumed that there will
        /// be less than 16 arguments or that if there are more, that any breaking down of the
        /// arguments in the code may cause significant and undesirable complexity.
        /// </remarks>
        [DebuggerHidden]
        public MethodEnterExitScope Method() {
            // The filter is checked before the stack walk and the allocation, so a filtered-out
            // trace costs only this check and hands back the shared NoOp.
            if (!this.simpleLogger.WillLog(cytaVio.Logging.Log.Options.Journal, LevelMethodEnteredExited, TypeMethodEntered)) {
                return MethodEnterExitScope.NoOp;
            }
            // Going up one frame skips this method, so the name recorded is that of the method
            // calling Method().
            return new MethodEnterExitScope(GetMethodName(1), this, null, null);
        }

        /// <summary>
        /// Marks the current method as entered in the logs, and then marks the exit of the
        /// method when the object returned is disposed.
        ///
        /// <example>
        /// <code>
        /// {
        ///     using (debugLogger.Method("Foo", 1, "Bar")) {
        ///         // Method body
        ///     }
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <returns>
        /// An object that, when disposed, will mark the exit of the current method in the
        /// recording logs
        /// </returns>
        /// <remarks>
        /// The FxCop system ignores all forms of this method, because it is assumed that there will
        /// be less than 16 arguments or that if there are more, that any breaking down of the
        /// arguments in the code may cause significant and undesirable complexity.
        /// </remarks>
        [DebuggerHidden]
        public MethodEnterExitScope Method<T1>(T1 a1) {
            if (!this.simpleLogger.WillLog(cytaVio.Logging.Log.Options.Journal, LevelMethodEnteredExited, TypeMethodEntered)) {
                return MethodEnterExitScope.NoOp;
            }
            // A single argument goes into the params array, so null here becomes an array holding
            // one null and logs as "( null )".
            return new MethodEnterExitScope(GetMethodName(1), this, null, a1);
        }

        /// <summary>
        /// Marks the current method as entered in the logs, and then marks the exit of the
        /// method when the object returned is disposed.
        ///
        /// <example>
        /// <code>
        /// {
        ///     using (debugLogger.Method("Foo", 1, "Bar")) {
        ///         // Method body
        ///     }
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <returns>
        /// An object that, when disposed, will mark the exit of the current method in the
        /// recording logs
        /// </returns>
        /// <remarks>
        /// The FxCop system ignores all forms of this method, because it is assumed that there will
        /// be less than 16 arguments or that if there are more, that any breaking down of the
        /// arguments in the code may cause significant and undesirable complexity.
        /// </remarks>
        [DebuggerHidden]
        public MethodEnterExitScope Method<T1, T2>(T1 a1, T2 a2) {
            if (!this.simpleLogger.WillLog(cytaVio.Logging.Log.Options.Journal, LevelMethodEnteredExited, TypeMethodEntered)) {
                return MethodEnterExitScope.NoOp;
            }
            return new MethodEnterExitScope(GetMethodName(1), this, null, a1, a2);
        }

        /// <summary>
        /// Marks the current method as entered in the logs, and then marks the exit of the
        /// method when the object returned is disposed.
        ///
        /// <example>
        /// <code>
        /// {
        ///     using (debugLogger.Method("Foo", 1, "Bar")) {
        ///         // Method body
        ///     }
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <returns>
        /// An object that, when disposed, will mark the exit of the current method in the
        /// recording logs
        /// </returns>
        /// <remarks>
        /// The FxCop system ignores all forms of this method, because it is assumed that there will
        /// be less than 16 arguments or that if there are more, that any breaking down of the
        /// arguments in the code may cause significant and undesirable complexity.
        /// </remarks>
        [DebuggerHidden]
        public MethodEnterExitScope Method<T1, T2, T3>(T1 a1, T2 a2, T3 a3) {
            if (!this.simpleLogger.WillLog(cytaVio.Logging.Log.Options.Journal, LevelMethodEnteredExited, TypeMethodEntered)) {
                return MethodEnterExitScope.NoOp;
            }
            return new MethodEnterExitScope(GetMethodName(1), this, null, a1, a2, a3);
        }

        /// <summary>
        /// Marks the current method as entered in the logs, and then marks the exit of the
        /// method when the object returned is disposed.
        ///
        /// <example>
        /// <code>
        /// {
        ///     using (debugLogger.Method("Foo", 1, "Bar")) {
        ///         // Method body
        ///     }
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <returns>
        /// An object that, when disposed, will mark the exit of the current method in the
        /// recording logs
        /// </returns>
        /// <remarks>
        /// The FxCop system ignores all forms of this method, because it is assumed that there will
        /// be less than 16 arguments or that if there are more, that any breaking down of the
        /// arguments in the code may cause significant and undesirable complexity.
        /// </remarks>
        [DebuggerHidden]
        public MethodEnterExitScope Method<T1, T2, T3, T4>(T1 a1, T2 a2, T3 a3, T4 a4) {
            if (!this.simpleLogger.WillLog(cytaVio.Logging.Log.Options.Journal, LevelMethodEnteredExited, TypeMethodEntered)) {
                return MethodEnterExitScope.NoOp;
            }
            return new MethodEnterExitScope(GetMethodName(1), this, null, a1, a2, a3, a4);
        }

        /// <summary>
        /// Marks the current method as entered in the logs, and then marks the exit of the
        /// method when the object returned is disposed.
        ///
        /// <example>
        /// <code>
        /// {
        ///     using (debugLogger.Method("Foo", 1, "Bar")) {
        ///         // Method body
        ///     }
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <returns>
        /// An object that, when disposed, will mark the exit of the current method in the
        /// recording logs
        /// </returns>
        /// <remarks>
        /// The FxCop system ignores all forms of this method, because it is assumed that there will
        /// be less than 16 arguments or that if there are more, that any breaking down of the
        /// arguments in the code may cause significant and undesirable complexity.
        /// </remarks>
        [DebuggerHidden]
        public MethodEnterExitScope Method(params object[] arguments) {
            if (!this.simpleLogger.WillLog(cytaVio.Logging.Log.Options.Journal, LevelMethodEnteredExited, TypeMethodEntered)) {
                return MethodEnterExitScope.NoOp;
            }
            // The arguments array is passed as the params array itself, not wrapped in another
            // array.
            return new MethodEnterExitScope(GetMethodName(1), this, null, arguments);
        }

        /// <summary>
        /// The method scope.
        /// </summary>
        /// <returns>
        /// The <see cref="MethodEnterExitScope"/>.
        /// </returns>
        [DebuggerHidden]
        public MethodEnterExitScope MethodScope() {
            if (!this.simpleLogger.WillLog(cytaVio.Logging.Log.Options.Journal, LevelMethodEnteredExited, TypeMethodEntered)) {
                return MethodEnterExitScope.NoOp;
            }
            return new MethodEnterExitScope(GetMethodName(1), this, null, null);
        }

        /// <summary>
        /// Marks the named code section as entered in the logs, and then marks the
        /// exit of the method when the object returned is disposed.
        ///
        /// <example>
        /// <code>
        /// using (debugLogger.Scope("Foo")) {
        ///     // Arbitrary code
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <param name="name">The display name of the code section</param>
        /// <returns>
        /// An object that, when disposed, Logs the exit of the code section from the
        /// scope in the recording logs
        /// </returns>
        [DebuggerHidden]
        public MethodEnterExitScope Scope(string name) {
            if (!this.simpleLogger.WillLog(cytaVio.Logging.Log.Options.Journal, LevelMethodEnteredExited, TypeMethodEntered)) {
                return MethodEnterExitScope.NoOp;
            }
            return new MethodEnterExitScope(name, this, null, null);
        }

        /// <summary>
        /// Marks the named code section as entered in the logs, and then marks the
        /// exit of the method when the object returned is disposed.
        ///
        /// <example>
        /// <code>
        /// using (debugLogger.Scope("Foo")) {
        ///     // Arbitrary code
        /// }
        /// </code>
        /// </example>
        /// </summary>
        /// <param name="level">The Level of detail level appropriate for logging the section</param>
        /// <param name="name">The display name of the code section</param>
        /// <returns>
        /// An object that, when disposed, Logs the exit of the code section from the
        /// scope in the recording logs
        /// </returns>
        [DebuggerHidden]
        public MethodEnterExitScope Scope(int level, string name) {
            // Unlike the other overloads, the filter is checked at the caller's level, so the
            // scope uses the same level as its entries.
            if (!this.simpleLogger.WillLog(cytaVio.Logging.Log.Options.Journal, level, TypeMethodEntered)) {
                return MethodEnterExitScope.NoOp;
            }

            return new MethodEnterExitScope(name, this, level, null);
        }

        /// <summary>
        /// The method scope.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <returns>
        /// The <see cref="MethodEnterExitScope"/>.
        /// </returns>
        [DebuggerHidden]
        [Obsolete("Use Scope(...)")]
        public MethodEnterExitScope MethodScope(string name) {
            // These obsolete overloads skip the filter check and always allocate a scope. The
            // filter is then applied only inside SimpleLogger.
            return new MethodEnterExitScope(name, this, null, null);
        }

        /// <summary>
        /// The method scope.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="name">The name.</param>
        /// <returns>The <see cref="MethodEnterExitScope"/>.</returns>
        [DebuggerHidden]
        [Obsolete("Use Scope(...)")]
        public MethodEnterExitScope MethodScope(int level, string name) {
            return new MethodEnterExitScope(name, this, level, null);
        }

        [DebuggerHidden]
        [Obsolete("Use Method(...)")]
        public MethodEnterExitScope MethodScope(int level) {
            // This overload also skips the filter check, so it pays for the stack walk even when
            // nothing will be logged.
            return new MethodEnterExitScope(this.GetMethodName(1), this, level, null);
        }

        // ********************************************************************
        // Environment
        // ********************************************************************

        public void LogEnvironment() {
            // This is the only method that checks for a null logger. Every other method assumes
            // one was supplied.
            if (this.simpleLogger == null) {
                return;
            }

            object environmentInfo;
            try {
                environmentInfo = Environment.QuerySystem();
            } catch (System.Exception e) {
                this.simpleLogger.Log(
                    LevelEnvironment, TypeEnvironment, GetThreadId(),
                    new {
                        Message = "Error while gathering environment information.",
                        Source = "InfoLogger.LogEnvironment()",
                        Exception = e
                    });
                return;
            }

            this.simpleLogger.Log(LevelEnvironment, TypeEnvironment, GetThreadId(), environmentInfo);
        }

        // ********************************************************************
        // Internal Helpers
        // ********************************************************************

        private string SafeEvaluate(Func<string> del) {
            try {
                return del();
            } catch {
                return "Unknown. Error evaluating log string delegate.";
            }
        }

        private object SafeEvaluate(Func<object> del) {
            try {
                return del();
            } catch {
                return "Unknown. Error evaluating log data delegate.";
            }
        }

        // options are thread-static, so we can safely cache the threadid as an optimization
        // avoids excessive string allocations when logging is not filtered by thread in particular
        private string GetThreadId() {
            // Thread-static caching means the ID is fetched once per thread and shared by all
            // DebugLogger instances on that thread.
            if (threadId == null) {
                threadId = Logging.Util.Threading.GetThreadId();
            }

            return threadId;
        }

        /// <summary>
        /// NoInlining keeps this method's own frame on the stack, so the fixed frame offset points
        /// at the intended caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetMethodName(int upLevel) {
            try {
                // The offset 1 skips this method, and upLevel skips that many more frames. With
                // upLevel 1, the frame two up is the caller of the public Method overload.
                return new System.Diagnostics.StackFrame(1 + upLevel).GetMethod().Name;
            } catch {
                return "(StackFrame exception)";
            }
        }

        [DebuggerHidden]
        private void AssertionFailureThrowOrBreak(string message = null) {

            // See definition of enum AssertionFailureAction
            switch (cytaVio.Logging.Log.Options.AssertionFailureAction) {
                case AssertionFailureAction.ThrowException:
                    if (message == null) {
                        throw new AssertionFailedException();
                    }
                    else throw new AssertionFailedException(message);

                case AssertionFailureAction.BreakInDebuggerIfPresent:
                    if (Debugger.IsAttached) {
                        // The break happens only when a debugger is attached, so without one
                        // execution simply continues.
                        Debugger.Break();
                    }
                    break;

                case AssertionFailureAction.BreakInDebugger:
                    // Calling Debugger.Break with no debugger attached may prompt to attach one or
                    // stop the process, depending on the platform.
                    Debugger.Break();
                    break;

                case AssertionFailureAction.LogOnly:
                // Unknown actions are treated like LogOnly, so a new enum value never throws by
                // accident.
                default:
                    break;
            }
        }

        [DebuggerHidden]
        private string[] SummarizeArgumentList(object[] argumentList) {
            if (argumentList == null) {
                return null;
            }

            var retVal = new string[argumentList.Length];
            for (int i = 0; i < argumentList.Length; i++) {
                object value = argumentList[i];
                string summary;
                if (value == null) {
                    summary = "null";
                } else if (value is string) {
                    // Strings are quoted and chars single-quoted, so an empty string shows as ""
                    // and is not mistaken for a missing argument.
                    summary = "\"" + (string) value + "\"";
                } else if (value is char) {
                    summary = "'" + ((char) value).ToString() + "'";
                } else {
                    try {
                        // If conversion throws, the value is shown by its type name, so one bad
                        // argument never stops the entry from being logged.
                        summary = System.Convert.ToString(value);
                    } catch {
                        summary = value.GetType().Name;
                    }
                }

                retVal[i] = summary;
            }

            return retVal;
        }

        /// <summary>
        /// A <see cref="T:System.IDisposable"/> object that, when disposed, marks
        /// a particular section of code as exited from the specified recording log
        /// </summary>
        [DebuggerNonUserCode]
        public class MethodEnterExitScope: IDisposable {
            /// <summary>
            /// One shared instance with no logger is handed out whenever the filter rejects a
            /// trace. Disposing it does nothing.
            /// </summary>
            public static readonly MethodEnterExitScope NoOp = new MethodEnterExitScope();

            private string _methodName;
            private DebugLogger _debugLogger;
            private int _detailLevel;

            // A parameterless constructor is required for static creation
            internal MethodEnterExitScope() {
                this._debugLogger = null;
            }

            internal MethodEnterExitScope(
                string methodName, DebugLogger debugLogger, int? detailLevel, params object[] arguments) {
                this._methodName = methodName ?? "??";
                this._debugLogger = debugLogger;
                // With no level given, the scope uses the standard method trace level of 5.
                this._detailLevel = detailLevel ?? LevelMethodEnteredExited;
                if (this._debugLogger != null) {
                    // The entry is logged in the constructor, so it has already been written by
                    // the time the using block starts.
                    this._debugLogger.MethodEntered(this._detailLevel, this._methodName, arguments);
                }
            }

            /// <summary>
            /// Disposing twice writes two exit entries, because nothing records that the exit was
            /// already logged.
            /// </summary>
            void IDisposable.Dispose() {
                if (this._debugLogger != null) {
                    this._debugLogger.MethodExited(this._detailLevel, this._methodName);
                }
            }
        }
    }
}
