namespace cytaVio.Logging {
    /// <summary>
    /// Named detail levels for <see cref="DebugLogger.Log(int, string)"/>.
    /// </summary>
    public static class LogLevel {
        public const int Info = DebugLogger.LevelLog;
        public const int VERBOSE = 7;
        public const int DEBUG9 = 9;
    }
}
