using System;

namespace cytaVio.Licensing.Internal.LimeLm.TurboActivate
{
    /// <summary>
    ///   An internal TurboActivate exception wrapper.
    /// </summary>
    internal class TurboActivateException : Exception
    {
        /// <summary>
        /// Only a message is carried; no inner exception is attached, so the underlying failure
        /// detail must be folded into the message text.
        /// </summary>
        public TurboActivateException (string message) :
            base (message)
        {
        }
    }
}
