/*
 * Defines the licensing exception types, each a LicensingException subclass whose constructor
 * forwards a fixed code string, the caller's message and an optional inner exception to the base
 * constructor. The class, not the caller, picks the code, so the exception type decides which code
 * is raised. Every code in the file differs from the others. LicenseExpiredException is the only
 * type that carries data beyond the message: three DateTime values supplied when it is thrown. The
 * codes do not follow file order, so finding one by its number means searching rather than reading
 * down.
 */
using System;

namespace cytaVio.Licensing
{
    public class InvalidLicenseServerResultException : LicensingException
    {
        /// <summary>
        /// innerException defaults to null, so a caller that is not wrapping another failure can
        /// pass only the message; every constructor in the file follows this pattern.
        /// </summary>
        public InvalidLicenseServerResultException(string message, Exception innerException = null)
            : base("LIC1024", message, innerException) { }
    }

    public class ProductIdNotValidForLicenseException : LicensingException
    {
        public ProductIdNotValidForLicenseException(string message, Exception innerException = null)
            : base("LIC1038", message, innerException) { }
    }

    public class ApplicationVersionNotValidForLicenseException : LicensingException
    {
        public ApplicationVersionNotValidForLicenseException(string message, Exception innerException = null)
            : base("LIC1004", message, innerException) { }
    }

    /// <summary>
    /// Exposes the expiry timestamps as properties, so a handler can read them directly instead of
    /// taking them from the message text.
    /// </summary>
    public class LicenseExpiredException : LicensingException
    {
        /// <summary>
        /// Private setters mean these three values are fixed once the constructor assigns them.
        /// </summary>
        public DateTime LicenseExpirationDateTime { get; private set; }
        public DateTime LicenseExpirationGracePeriodEndDateTime { get; private set; }
        public DateTime ExpirationCheckDateTime { get; private set; }

        /// <summary>
        /// The three dates come before message here, unlike every other constructor in the file, so
        /// positional arguments for message and innerException sit in different places for this
        /// type. The dates are stored as given, with no check that the grace-period end falls after
        /// the expiration.
        /// </summary>
        public LicenseExpiredException(DateTime licenseExpirationDateTime, DateTime licenseExpirationGracePeriodEndDateTime, DateTime expirationCheckDateTime, string message, Exception innerException = null)
            : base("LIC1039", message, innerException)
        {
            LicenseExpirationDateTime = licenseExpirationDateTime;
            LicenseExpirationGracePeriodEndDateTime = licenseExpirationGracePeriodEndDateTime;
            ExpirationCheckDateTime = expirationCheckDateTime;
        }
    }

    /// <summary>
    /// LIC1040 is the highest code in this file, and LIC1004 the lowest.
    /// </summary>
    public class LicenseKeyCheckAndSaveException : LicensingException
    {
        public LicenseKeyCheckAndSaveException(string message, Exception innerException = null)
            : base("LIC1040", message, innerException) { }
    }

    public class LicensingIncorrectSystemDateTimeException : LicensingException
    {
        public LicensingIncorrectSystemDateTimeException(string message, Exception innerException = null)
            : base("LIC1007", message, innerException) { }
    }

    public class MaximumLicenseDeactivationsExceededException : LicensingException
    {
        public MaximumLicenseDeactivationsExceededException(string message, Exception innerException = null)
            : base("LIC1008", message, innerException) { }
    }

    public class LicensingInsufficientPermissionsException : LicensingException
    {
        public LicensingInsufficientPermissionsException(string message, Exception innerException = null)
            : base("LIC1009", message, innerException) { }
    }

    public class MaximumLicenseActivationsExceededException : LicensingException
    {
        public MaximumLicenseActivationsExceededException(string message, Exception innerException = null)
            : base("LIC1010", message, innerException) { }
    }

    public class LicensingNotAllowedInVmException : LicensingException
    {
        public LicensingNotAllowedInVmException(string message, Exception innerException = null)
            : base("LIC1011", message, innerException) { }
    }

    /// <summary>
    /// Like most types here, this class adds no members of its own, so only its type and its code
    /// set it apart from its siblings.
    /// </summary>
    public class LicensingWindowsComException : LicensingException
    {
        public LicensingWindowsComException(string message, Exception innerException = null)
            : base("LIC1012", message, innerException) { }
    }

    public class LicensingProductDetailsLoadException : LicensingException
    {
        public LicensingProductDetailsLoadException(string message, Exception innerException = null)
            : base("LIC1014", message, innerException) { }
    }

    public class LicensingNetworkAdaptersDisabledException : LicensingException
    {
        public LicensingNetworkAdaptersDisabledException(string message, Exception innerException = null)
            : base("LIC1028", message, innerException) { }
    }

    public class InvalidOrMissingLicenseKeyException : LicensingException
    {
        public InvalidOrMissingLicenseKeyException(string message, Exception innerException = null)
            : base("LIC1015", message, innerException) { }
    }

    public class LicenseNotActivatedException : LicensingException
    {
        public LicenseNotActivatedException(string message, Exception innerException = null)
            : base("LIC1016", message, innerException) { }
    }

    public class MaximumLicenseExtraActivationDataLengthExceededException : LicensingException
    {
        public MaximumLicenseExtraActivationDataLengthExceededException(string message, Exception innerException = null)
            : base("LIC1017", message, innerException) { }
    }

    public class LicensingApiInvalidArgumentsException : LicensingException
    {
        public LicensingApiInvalidArgumentsException(string message, Exception innerException = null)
            : base("LIC1018", message, innerException) { }
    }

    public class LicensingApiInvalidFlagsException : LicensingException
    {
        public LicensingApiInvalidFlagsException(string message, Exception innerException = null)
            : base("LIC1019", message, innerException) { }
    }

    /// <summary>
    /// The code order jumps here: LIC1026 follows LIC1019, while LIC1020 to LIC1022 appear further
    /// down and LIC1024 near the top.
    /// </summary>
    public class LicensingApiInvalidHandleException : LicensingException
    {
        public LicensingApiInvalidHandleException(string message, Exception innerException = null)
            : base("LIC1026", message, innerException) { }
    }

    public class LicensingAccountCanceledException : LicensingException
    {
        public LicensingAccountCanceledException(string message, Exception innerException = null)
            : base("LIC1027", message, innerException) { }
    }

    public class ProductAlreadyHasActivatedLicenseException : LicensingException
    {
        public ProductAlreadyHasActivatedLicenseException(string message, Exception innerException = null)
            : base("LIC1029", message, innerException) { }
    }

    public class LicensingTrialExtensionExpiredException : LicensingException
    {
        public LicensingTrialExtensionExpiredException(string message, Exception innerException = null)
            : base("LIC1020", message, innerException) { }
    }

    public class LicensingTrialExtensionAlreadyUsedException : LicensingException
    {
        public LicensingTrialExtensionAlreadyUsedException(string message, Exception innerException = null)
            : base("LIC1021", message, innerException) { }
    }

    public class InvalidLicenseKeyTypeException : LicensingException
    {
        public InvalidLicenseKeyTypeException(string message, Exception innerException = null)
            : base("LIC1022", message, innerException) { }
    }

    /// <summary>
    /// The final five classes use LIC1030 through LIC1034 in steps of one, the longest unbroken run
    /// of codes in the file.
    /// </summary>
    public class LicensingTrialAlreadyVerifiedException : LicensingException
    {
        public LicensingTrialAlreadyVerifiedException(string message, Exception innerException = null)
            : base("LIC1030", message, innerException) { }
    }

    public class LicensingTrialExpiredException : LicensingException
    {
        public LicensingTrialExpiredException(string message, Exception innerException = null)
            : base("LIC1031", message, innerException) { }
    }

    public class NoMoreLicensingTrialsAllowedException : LicensingException
    {
        public NoMoreLicensingTrialsAllowedException(string message, Exception innerException = null)
            : base("LIC1032", message, innerException) { }
    }

    public class UnspecifiedLicensingTrialTypeException : LicensingException
    {
        public UnspecifiedLicensingTrialTypeException(string message, Exception innerException = null)
            : base("LIC1033", message, innerException) { }
    }

    public class LicensingTrialNotUsedException : LicensingException
    {
        public LicensingTrialNotUsedException(string message, Exception innerException = null)
            : base("LIC1034", message, innerException) { }
    }
}
