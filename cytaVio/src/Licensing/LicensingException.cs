using System;
using System.Collections;
using System.Collections.Generic;

namespace cytaVio.Licensing
{
    /// <summary>
    /// Base class for licensing API exceptions.
    ///
    /// Calling code can perform a specific catch type in order to handle specific error cases.
    ///
    /// This exception class intentionally does not inherit from <see cref="System.Runtime.Serialization.ISerializable"/>
    /// or implement serialization methods, because the Unity Editor cannote serialize any exceptions that derive from
    /// <see cref="System.Runtime.Serialization.ISerializable"/>, even if they implement serialization methods, so this
    /// information would not be usable via IPC:
    /// https://forum.unity.com/threads/exception-is-not-marked-as-serializable-even-with-serializable-attribute.248921/
    /// </summary>
    public class LicensingException : Exception
    {
        /// <summary>
        /// Data is overridden with a plain dictionary set in the constructor, so the entries on
        /// this exception never come from the base class.
        /// </summary>
        private IDictionary _data;
        /// <inheritdoc/>
        public override IDictionary Data
        {
            get { return _data; }
        }

        /// <summary>
        /// The valid, non-localized error code for this exception.
        /// </summary>
        public string Code { get; private set; }

        /// <summary>
        /// Create a <see cref="LicensingException"/>.
        /// </summary>
        /// <param name="code">The valid, non-localized error code for this exception.</param>
        /// <param name="message">The message to be included in the exception.</param>
        /// <param name="innerException">An optional nested, inner exception.  Defaults to null.</param>
        public LicensingException(string code, string message, Exception innerException = null)
            : base(message, innerException)
        {
            // A fresh dictionary per instance keeps Data non-null, so callers can add entries
            // without checking.
            _data = new Dictionary<string, object>();

            // Callers are expected to switch on this stable code rather than on the message text,
            // which may change.
            Code = code;
        }
    }

    /// <summary>An exception for a licensing error that does not match any specific licensing error codes that we’ve
    /// defined. You should never see this exception in normal operation.  Please contact cytaVio Support if you see
    /// this exception while using the cytaVio SDK.</summary>
    public class GenericLicensingException : LicensingException
    {
        /// <summary>
        /// Each subclass fixes its own code, so catching by type and reading Code always give the
        /// same result.
        /// </summary>
        public GenericLicensingException(string message, Exception innerException = null)
            : base("LIC1023", message, innerException)
        {}
    }

    /// <summary>An internal error has occurred. You should never see this exception in normal operation.
    /// Please contact cytaVio Support if you see this exception while using the cytaVio SDK.</summary>
    public class GenericInternalLicensingException : LicensingException
    {
        public GenericInternalLicensingException(string message, Exception innerException = null)
            : base("LIC1025", message, innerException)
        {}
    }

    /// <summary>Unable to connect to the licensing server. Please make sure you are connected to the internet and
    /// the licensing server is accessible.</summary>
    public class LicensingServerInternetConnectionException : LicensingException
    {
        public LicensingServerInternetConnectionException(string message, Exception innerException = null)
            : base("LIC1006", message, innerException)
        {}
    }

    /// <summary>This exception is thrown for a license that has not been activated yet, but is being verified.
    /// </summary>
    public class LicenseVerificationNotActivatedException : LicensingException
    {
        /// <summary>
        /// Verifying when nothing is activated is reported with its own code, separate from
        /// not-genuine or revoked licenses.
        /// </summary>
        public LicenseVerificationNotActivatedException(string message, Exception innerException = null)
            : base("LIC1035", message, innerException)
        {}
    }

    /// <summary>This exception is thrown for a license that is not genuine. Solution, ensure that the computer clock
    /// is set at the current date/time. Then redo activation.</summary>
    public class LicenseNotGenuineException : LicensingException
    {
        /// <summary>
        /// The not-genuine cases are split into this one and the VM variant below, each with a
        /// different code, so callers can show different guidance.
        /// </summary>
        public LicenseNotGenuineException(string message, Exception innerException = null)
            : base("LIC1036", message, innerException)
        {}
    }

    /// <summary>License not genuine in VM for cytaVio system. Contact cytaVio Support for clarification.</summary>
    public class LicenseNotGenuineInVmException : LicensingException
    {
        public LicenseNotGenuineInVmException(string message, Exception innerException = null)
            : base("LIC1003", message, innerException)
        {}
    }

    /// <summary>This exception is thrown for a license that is revoked. Please download and action the revoked key
    /// file from your customer portal first. Then update your licensing library, and try again.
    /// </summary>
    public class LicenseRevokedException : LicensingException
    {
        public LicenseRevokedException(string message, Exception innerException = null)
            : base("LIC1037", message, innerException)
        {}
    }
}
