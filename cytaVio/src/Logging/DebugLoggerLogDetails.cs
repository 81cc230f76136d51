namespace cytaVio.Logging {
    /// <summary>
    /// The data of an error record: what went wrong, where, and the exception.
    /// </summary>
    public class DebugLoggerLogDetails<T1, T2, T3> {
        public DebugLoggerLogDetails(T1 message, T2 source, T3 exception) {
            this.Message = message;
            this.Source = source;
            this.Exception = exception;
        }

        public T1 Message { get; private set; }
        public T2 Source { get; private set; }
        public T3 Exception { get; private set; }
    }
}
