namespace cytaVio.Logging {
    /// <summary>
    /// The data of a record about an exception that was handled: what happened, and the exception.
    /// </summary>
    public class NestedException<TMessage, TException> {
        public NestedException(TMessage message, TException exception) {
            this.Message = message;
            this.Exception = exception;
        }

        public TMessage Message { get; private set; }
        public TException Exception { get; private set; }
    }
}
