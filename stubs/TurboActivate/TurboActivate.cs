// Stand-in for LimeLM's TurboActivate .NET wrapper class (the managed side of TurboActivate.dll),
// which cannot be had here. The real class talks to LimeLM's licence server; this one stands for
// that server and ALWAYS REFUSES: nothing is ever activated or genuine, no product key is ever
// accepted or saved, and no licence state is written. Only the local work is done honestly:
// reading a product key that is already stored and checking dates.
//
// Written from its callers in this project only (TurboActivateWrapper, LicenseManager,
// LicensingExceptionUtility and the License Management Tool), with only the members they use.
// The project's own TurboActivateException (cytaVio/src/Licensing/Internal/LimeLm/
// TurboActivate/TurboActivateException.cs) is the base of every exception below.

using System;
using System.IO;

namespace cytaVio.Licensing.Internal.LimeLm.TurboActivate
{
    /// <summary>
    /// Scope of a saved product key (TurboActivateWrapper.CheckAndSaveLicenseKey).
    /// </summary>
    [Flags]
    internal enum TA_Flags : uint
    {
        TA_SYSTEM = 1,
        TA_USER = 2
    }

    /// <summary>
    /// What IsDateValid checks (TurboActivateWrapper.CheckDateExpired).
    /// </summary>
    [Flags]
    internal enum TA_DateCheckFlags : uint
    {
        TA_HAS_NOT_EXPIRED = 1
    }

    /// <summary>
    /// Result of IsGenuine (LicenseVerificationUtility).
    /// </summary>
    internal enum IsGenuineResult
    {
        Genuine = 0,
        GenuineFeaturesChanged = 1,
        NotGenuine = 2,
        NotGenuineInVM = 3,
        InternetError = 4,
        NotGenuineActivate = 5,
        NotGenuineRevoked = 6
    }

    /// <summary>
    /// The TurboActivate instance for one product version. Always refuses.
    /// </summary>
    internal class TurboActivate
    {
        /// <param name="versionGuid">The LimeLM product version GUID.</param>
        /// <param name="datFilePath">The product details file; not read, since nothing is ever activated.</param>
        public TurboActivate(string versionGuid, string datFilePath)
        {
            VersionGUID = versionGuid;
        }

        /// <summary>
        /// The LimeLM product version GUID this instance was made for.
        /// </summary>
        public string VersionGUID { get; private set; }

        /// <summary>
        /// Never activated.
        /// </summary>
        public bool IsActivated()
        {
            return false;
        }

        /// <summary>
        /// No key is ever valid: there is no licence server to confirm one.
        /// </summary>
        public bool IsProductKeyValid()
        {
            return false;
        }

        /// <summary>
        /// A key cannot be validated, so it is refused and nothing is saved.
        /// </summary>
        public bool CheckAndSavePKey(string productKey, TA_Flags flags)
        {
            return false;
        }

        /// <summary>
        /// The stored product key: the trimmed text of the licence key storage file, or null when
        /// there is no such file or it holds no text.
        /// </summary>
        public string GetPKey()
        {
            string licenseKeyStorageFilePath = LicenseDataFileUtility.GetLicenseKeyStorageFilePath(VersionGUID);

            if (!File.Exists(licenseKeyStorageFilePath))
            {
                return null;
            }

            string productKey = File.ReadAllText(licenseKeyStorageFilePath).Trim();

            return (productKey.Length != 0) ? productKey : null;
        }

        /// <summary>
        /// Refused: no key is accepted.
        /// </summary>
        /// <exception cref="InvalidProductKeyException">Always.</exception>
        public void Activate(string extraData)
        {
            throw new InvalidProductKeyException("The product key was refused; it cannot be activated.");
        }

        /// <summary>
        /// Nothing is activated, so nothing can be deactivated.
        /// </summary>
        /// <exception cref="NotActivatedException">Always.</exception>
        public void Deactivate(bool eraseProductKey)
        {
            throw new NotActivatedException("The product is not activated.");
        }

        /// <summary>
        /// Answers that no licence is activated.
        /// </summary>
        public IsGenuineResult IsGenuine()
        {
            return IsGenuineResult.NotGenuineActivate;
        }

        /// <summary>
        /// There is no activation, so there is no extra activation data.
        /// </summary>
        /// <exception cref="NotActivatedException">Always.</exception>
        public string GetExtraData()
        {
            throw new NotActivatedException("The product is not activated.");
        }

        /// <summary>
        /// There is no activation, so there are no licence features.
        /// </summary>
        /// <exception cref="NotActivatedException">Always.</exception>
        public string GetFeatureValue(string featureName, string defaultValue)
        {
            throw new NotActivatedException("The product is not activated.");
        }

        /// <summary>
        /// With <see cref="TA_DateCheckFlags.TA_HAS_NOT_EXPIRED"/>: true when the date, a UTC date/time
        /// in <see cref="LicensingDateTimeUtility.LICENSE_DATE_TIME_FORMAT"/>, still lies in the future.
        /// </summary>
        /// <exception cref="InvalidFlagsException">The flags are not TA_HAS_NOT_EXPIRED.</exception>
        /// <exception cref="InvalidArgsException">The date is not in the licence date/time format.</exception>
        public bool IsDateValid(string date, TA_DateCheckFlags flags)
        {
            if (flags != TA_DateCheckFlags.TA_HAS_NOT_EXPIRED)
            {
                throw new InvalidFlagsException(string.Format("Unsupported date check flags ({0}).", flags));
            }

            DateTime dateTime;

            try
            {
                dateTime = LicensingDateTimeUtility.ParseLicenseDateTime(date);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentNullException)
            {
                throw new InvalidArgsException(string.Format("The date \"{0}\" is not in the format \"{1}\".",
                    date, LicensingDateTimeUtility.LICENSE_DATE_TIME_FORMAT));
            }

            return dateTime > DateTime.UtcNow;
        }
    }

    // The exceptions LicensingExceptionUtility and the License Management Tool test for.

    internal class InternetException : TurboActivateException
    {
        public InternetException(string message) : base(message) { }
    }

    internal class DateTimeException : TurboActivateException
    {
        public DateTimeException(string message) : base(message) { }
    }

    internal class NoMoreDeactivationsException : TurboActivateException
    {
        public NoMoreDeactivationsException(string message) : base(message) { }
    }

    internal class PermissionException : TurboActivateException
    {
        public PermissionException(string message) : base(message) { }
    }

    internal class PkeyMaxUsedException : TurboActivateException
    {
        public PkeyMaxUsedException(string message) : base(message) { }
    }

    internal class PkeyRevokedException : TurboActivateException
    {
        public PkeyRevokedException(string message) : base(message) { }
    }

    internal class VirtualMachineException : TurboActivateException
    {
        public VirtualMachineException(string message) : base(message) { }
    }

    internal class COMException : TurboActivateException
    {
        public COMException(string message) : base(message) { }
    }

    internal class ProductDetailsException : TurboActivateException
    {
        public ProductDetailsException(string message) : base(message) { }
    }

    internal class EnableNetworkAdaptersException : TurboActivateException
    {
        public EnableNetworkAdaptersException(string message) : base(message) { }
    }

    internal class InvalidProductKeyException : TurboActivateException
    {
        public InvalidProductKeyException(string message) : base(message) { }
    }

    internal class NotActivatedException : TurboActivateException
    {
        public NotActivatedException(string message) : base(message) { }
    }

    internal class ExtraDataTooLongException : TurboActivateException
    {
        public ExtraDataTooLongException(string message) : base(message) { }
    }

    internal class InvalidArgsException : TurboActivateException
    {
        public InvalidArgsException(string message) : base(message) { }
    }

    internal class InvalidFlagsException : TurboActivateException
    {
        public InvalidFlagsException(string message) : base(message) { }
    }

    internal class InvalidHandleException : TurboActivateException
    {
        public InvalidHandleException(string message) : base(message) { }
    }

    internal class AccountCanceledException : TurboActivateException
    {
        public AccountCanceledException(string message) : base(message) { }
    }

    internal class AlreadyActivatedException : TurboActivateException
    {
        public AlreadyActivatedException(string message) : base(message) { }
    }

    internal class TrialExtExpiredException : TurboActivateException
    {
        public TrialExtExpiredException(string message) : base(message) { }
    }

    internal class TrialExtUsedException : TurboActivateException
    {
        public TrialExtUsedException(string message) : base(message) { }
    }

    internal class TurboFloatKeyException : TurboActivateException
    {
        public TurboFloatKeyException(string message) : base(message) { }
    }

    internal class AlreadyVerifiedTrialException : TurboActivateException
    {
        public AlreadyVerifiedTrialException(string message) : base(message) { }
    }

    internal class TrialExpiredException : TurboActivateException
    {
        public TrialExpiredException(string message) : base(message) { }
    }

    internal class NoMoreTrialsAllowedException : TurboActivateException
    {
        public NoMoreTrialsAllowedException(string message) : base(message) { }
    }

    internal class MustSpecifyTrialTypeException : TurboActivateException
    {
        public MustSpecifyTrialTypeException(string message) : base(message) { }
    }

    internal class MustUseTrialException : TurboActivateException
    {
        public MustUseTrialException(string message) : base(message) { }
    }
}
