using System;

namespace cytaVio.Licensing.Internal.Fallback
{
    /// <summary>
    /// Thrown if fallback activation data is invalid
    /// </summary>
    internal class InvalidFallbackActivationDataException : Exception
    {
        /// <summary>
        /// Omitting innerException leaves InnerException null when no underlying error caused this.
        /// </summary>
        public InvalidFallbackActivationDataException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
