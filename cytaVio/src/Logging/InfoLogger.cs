/*
 * Tags each message with a fixed type string, a level and the calling thread's id, then forwards
 * it to the SimpleLogger given at construction. If that logger is null, every method returns
 * without doing anything. Application events use level 1, user-interface events 3, input 5 and
 * environment 0, while the plain Log overloads take the level from the caller. Overloads that take
 * a Func<Object> pass the delegate on without calling it. LogEnvironment() turns the snapshot from
 * Environment.QuerySystem into a single message and logs a failure in its place.
 */
using System;
using System.Collections.Generic;

namespace cytaVio.Logging
{
  /// <summary>
  /// Allows for logging information about the application/device on which
  /// it is running.
  /// </summary>
  [Obsolete("Use AnalyticsLogger or DebugLogger instead.")]
  public class InfoLogger
  {
    /// <summary>
    /// Type tags, passed as the second argument of every SimpleLogger.Log call.
    /// </summary>
    public const string TypeEnvironment = "Environment";
    public const string TypeApplication = "Application";
    public const string TypeInput = "Input";
    public const string TypeGeneral = "Info";
    public const string TypeUserInterface = "UI";

    /// <summary>
    /// Fixed levels used by the specialised methods; LevelEnvironment is also the level at which a
    /// failed snapshot is reported.
    /// </summary>
    public const int LevelEnvironment = 0;
    public const int LevelApplication = 1;
    public const int LevelUserInterface = 3;
    public const int LevelInput = 5;

    /// <summary>
    /// The string identifier for the current thread, passed along with all messages sent
    /// to the output.
    /// </summary>
    [ThreadStatic]
    private static String threadId; //per thread for uniqueness

    /// <summary>
    /// May be null; every public method checks it first.
    /// </summary>
    protected SimpleLogger simpleLogger;

    /// <summary>
    /// Constructs a new InfoLogger object.
    /// </summary>
    ///
    /// <param name="forwardTo">
    /// Logger to which all messages are forwarded.
    /// </param>
    public InfoLogger(SimpleLogger forwardTo)
    {
      simpleLogger = forwardTo;
    }

    /// <summary>
    /// Sends a raw message tagged with the general info type to the forwarding logger.
    /// </summary>
    ///
    /// <param name="message">
    /// The string to output to the terminal.
    /// </param>
    public void Log(int level, String message) {
      if (simpleLogger == null) {
        return;
      }

      // Uses the caller's level together with the general type tag.
      simpleLogger.Log(level, TypeGeneral, GetThreadId(), message);
    }

    public void Log(int level, Object data) {
      if (simpleLogger == null) {
        return;
      }

      simpleLogger.Log(level, TypeGeneral, GetThreadId(), data);
    }

    public void Log(int level, Func<Object> data) {
      if (simpleLogger == null) {
        return;
      }

      simpleLogger.Log(level, TypeGeneral, GetThreadId(), data);
    }

    public void LogApplicationEvent(String format, params Object[] arguments) {
      if (simpleLogger == null) {
        return;
      }

      // The format and arguments are passed through without being formatted here.
      simpleLogger.Log(LevelApplication, TypeApplication, GetThreadId(), format, arguments);
    }

    public void LogApplicationEvent(Object data) {
      if (simpleLogger == null) {
        return;
      }

      simpleLogger.Log(LevelApplication, TypeApplication, GetThreadId(), data);
    }

    public void LogApplicationEvent(Func<Object> data) {
      if (simpleLogger == null) {
        return;
      }

      simpleLogger.Log(LevelApplication, TypeApplication, GetThreadId(), data);
    }

    [Obsolete("Use DebugLogger.LogEnvironment().")]
    public void LogEnvironment() {
      if (simpleLogger == null) {
        return;
      }

      Object environmentInfo;

      // Any exception from the query is caught and logged at the environment level as a
      // DebugLoggerLogDetails holding a message, the method name and the exception. Nothing is
      // thrown to the caller, and no snapshot is logged.
      try {
        environmentInfo = Environment.QuerySystem();
      } catch (Exception e) {
        var details = new DebugLoggerLogDetails<String, String, Exception>("Error while gathering environment information.",
                                                               "InfoLogger.LogEnvironment()",
                                                               e);

        simpleLogger.Log(LevelEnvironment,
                         TypeEnvironment,
                         GetThreadId(),
                         details);

        return;
      }

      simpleLogger.Log(LevelEnvironment, TypeEnvironment, GetThreadId(), environmentInfo);
    }

    public void LogEnvironment(String key, Object value) {
      if (simpleLogger == null) {
        return;
      }

      // The one-entry dictionary is built inside the lambda, which captures key and value, so it
      // is created only if the delegate is invoked.
      simpleLogger.Log(LevelEnvironment, TypeEnvironment, GetThreadId(),
                       () => new Dictionary<String, Object>() {
                         { key, value }
                       });
    }

    public void LogInput(Func<Object> data) {
      if (simpleLogger == null) {
        return;
      }

      simpleLogger.Log(LevelInput, TypeInput, GetThreadId(), data);
    }

    public void LogUserInterface(Func<Object> data) {
      if (simpleLogger == null) {
        return;
      }

      simpleLogger.Log(LevelUserInterface, TypeUserInterface, GetThreadId(), data);
    }

    /// <summary>
    /// threadId is ThreadStatic, so each thread fetches its id once on first use. It then reuses
    /// that id across every InfoLogger instance on the same thread.
    /// </summary>
    private String GetThreadId() {
      if (InfoLogger.threadId == null) {
        InfoLogger.threadId = cytaVio.Logging.Util.Threading.GetThreadId();
      }

      return InfoLogger.threadId;
    }
  }
}
