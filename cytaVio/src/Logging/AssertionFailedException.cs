/*
 * Defines the exception that DebugLogger throws on a failed assertion when the configured action
 * is ThrowException, and that FailWithException returns.
 */
namespace cytaVio.Logging {
    using System;

    public class AssertionFailedException: System.Exception {

        public AssertionFailedException()
            : base() { }

        public AssertionFailedException(string message)
            : base(message) { }

        public AssertionFailedException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
