/*
 * Static entry point that hands out loggers built around one shared root SimpleLogger whose id is
 * the empty string. Named loggers are created fresh on each call with the root as parent, and
 * Debug, Info and Analytics wrap such a logger in their own type. The static constructor also
 * creates the global LogOptions and AnalyticsContext, and it reports options-file changes through
 * the root logger.
 */
using System;
using System.Diagnostics;



namespace cytaVio.Logging
{
  public static class Log
  {
    public const String RootLoggerId = "";
    private static Object initLock = new Object();
    private static SimpleLogger rootLogger = null;
    private static cytaVio.Common.Misc.Clock internalClock = new cytaVio.Common.Misc.Clock();

    public static LogOptions Options {
      get;
      private set;
    }

    public static AnalyticsContext AnalyticsContext {
      get;
      private set;
    }

    static Log() {
      Options = new LogOptions();
      AnalyticsContext = new AnalyticsContext();
      rootLogger = new SimpleLogger(RootLoggerId, null);

      // Subscribed only after LogOptions has finished constructing. That constructor already
      // performs the first file load, so the initial load is not reported here; only later reloads
      // are.
      Options.OptionsFileChanged += OnOptionsFileChanged;
    }

    public static SimpleLogger Simple() {
      // The static constructor has already set rootLogger, so this double-checked lock on initLock
      // only creates a root if the field is null.
      if (Log.rootLogger == null) {
        lock (initLock) {
          if (Log.rootLogger == null) {
            Log.rootLogger = new SimpleLogger(RootLoggerId, null);
          }
        }
      }

      return Log.rootLogger;
    }

    public static SimpleLogger Simple(String logId) {
      if (logId == RootLoggerId || logId == null) {
        return Simple();
      }

      // Not cached: each call returns a new SimpleLogger whose parent is the root.
      return new SimpleLogger(logId, Simple());
    }

    public static SimpleLogger Simple(Type forType) {
      if (forType == null) {
        // A null type falls back to typeof(Object), which gives the id "System.Object".
        forType = typeof(Object);
      }

      return new SimpleLogger(forType.FullName, Simple());
    }

    public static DebugLogger Debug(Type forType) {
      return new DebugLogger(Simple(forType));
    }

    [Obsolete("Use Log.Debug() or Log.Analytics().")]
    public static InfoLogger Info() {
      return Info(RootLoggerId);
    }

    [Obsolete("Use Log.Debug() or Log.Analytics().")]
    public static InfoLogger Info(String id) {
      return new InfoLogger(Simple(id));
    }

    [Obsolete("Use Log.Debug() or Log.Analytics().")]
    public static InfoLogger Info(Type forType) {
      return new InfoLogger(Simple(forType));
    }

    public static AnalyticsLogger Analytics(String id) {
      // The id is prefixed, so "Startup", for example, becomes the logger id "Analytics.Startup".
      return new AnalyticsLogger(AnalyticsContext, Simple($"Analytics.{id}"));
    }

    internal static cytaVio.Common.Misc.Clock InternalClock {
      get { return Log.internalClock; }
    }

    private static void OnOptionsFileChanged(LogOptionsFileChangedEventArgs eventArgs) {
      // Passes RootLoggerId in the slot where InfoLogger passes a thread id.
      Log.rootLogger.Log(0, "LogOptions", RootLoggerId, "Options File Changed (file path:\"{0}\", status:{1})", eventArgs.FilePath, eventArgs.Status);
    }
  }
}
