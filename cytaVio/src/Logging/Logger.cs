using System;

namespace cytaVio.Logging
{
    /// <summary>
    /// Output for the user of a console program: each message is one line on the console (warnings and
    /// exceptions on standard error, verbose messages only in the debug log) and is also forwarded to a
    /// <see cref="DebugLogger"/> at the matching level.
    /// </summary>
    public class Logger
    {
        private readonly DebugLogger _debug;

        public Logger(DebugLogger debug)
        {
            _debug = debug;
        }

        public void LogInfo(string format, params object[] arguments)
        {
            WriteInfo("", format, arguments);
        }

        public void LogNotice(string format, params object[] arguments)
        {
            WriteInfo("NOTICE: ", format, arguments);
        }

        public void LogSuccess(string format, params object[] arguments)
        {
            WriteInfo("SUCCESS: ", format, arguments);
        }

        public void LogWarning(string format, params object[] arguments)
        {
            var message = Format(format, arguments);
            Console.Error.WriteLine("WARNING: " + message);
            _debug.LogWarning(message);
        }

        public void LogVerbose(string format, params object[] arguments)
        {
            _debug.LogVerbose(Format(format, arguments));
        }

        public void LogException(Exception exception, string format, params object[] arguments)
        {
            var message = Format(format, arguments);
            Console.Error.WriteLine("ERROR: {0}  {1}", message, exception.Message);
            _debug.LogError(message);
            _debug.LogException(exception);
        }

        private void WriteInfo(string prefix, string format, object[] arguments)
        {
            var message = Format(format, arguments);
            Console.Out.WriteLine(prefix + message);
            _debug.Log(message);
        }

        private static string Format(string format, object[] arguments)
        {
            return (arguments == null || arguments.Length == 0) ? format : string.Format(format, arguments);
        }
    }
}
