namespace cytaVio.Logging {
    /// <summary>
    /// The data of an error record: what went wrong, where, and the exception.
    /// </summary>
    public class DebugLoggerLogDetails<TMessage, TSource, TException> {
        public DebugLoggerLogDetails(TMessage message, TSource source, TException exception) {
            this.Message = message;
            this.Source = source;
            this.Exception = exception;
        }

        public TMessage Message { get; private set; }
        public TSource Source { get; private set; }
        public TException Exception { get; private set; }
    }
}
