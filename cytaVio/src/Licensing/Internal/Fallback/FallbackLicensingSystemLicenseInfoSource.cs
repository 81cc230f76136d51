using System;
using System.Collections.Generic;
using cytaVio.Logging;

namespace cytaVio.Licensing.Internal.Fallback
{
    /// <summary>
    /// License info source that gets license info from the activation data of a <see cref="FallbackLicensingSystem"/>.
    /// Without activation data it answers as for no license: no key, not version-locked, not expiring, no product or
    /// feature IDs.
    /// </summary>
    internal class FallbackLicensingSystemLicenseInfoSource : ILicenseInfoSource
    {
        private static readonly DebugLogger Debug = Log.Debug(typeof(FallbackLicensingSystemLicenseInfoSource));

        private readonly FallbackLicensingSystem _fallbackLicensingSystem;

        /// <summary>
        /// Construct a new fallback licensing system license info source.
        /// </summary>
        /// <param name="fallbackLicensingSystem">Fallback licensing system whose activation data is the license info
        /// source.</param>
        public FallbackLicensingSystemLicenseInfoSource(FallbackLicensingSystem fallbackLicensingSystem)
        {
            _fallbackLicensingSystem = fallbackLicensingSystem;
        }

        /// <summary>
        /// Query information about the activated license key.
        /// </summary>
        /// <returns> Activated license key, or null if no license has been activated. </returns>
        public string QueryActivatedLicenseKey()
        {
            FallbackActivationData activationData = QueryActivationData();
            return (activationData != null) ? activationData.LicenseKey : null;
        }

        /// <summary>
        /// Query information about the valid product ids of the activated license key.
        /// </summary>
        /// <returns> List of valid product ids of the activated license key, or null if no license has been
        /// activated. </returns>
        public IList<string> QueryLicenseValidProductIds()
        {
            FallbackActivationData activationData = QueryActivationData();
            return (activationData != null) ? activationData.LicenseValidProductIds : null;
        }

        /// <summary>
        /// Query information about whether the activated license key is version-locked.
        /// </summary>
        /// <returns> A value of <c>true</c> if version-locked, <c>false</c> if not or if no license has been
        /// activated. </returns>
        public bool QueryLicenseIsVersionLocked()
        {
            FallbackActivationData activationData = QueryActivationData();
            return (activationData != null) && activationData.IsLicenseVersionLocked;
        }

        /// <summary>
        /// Query information about the maximum valid version of the activated license key.
        /// </summary>
        /// <returns> Maximum valid version of the activated license key, or null if there is none. </returns>
        public string QueryLicenseMaximumValidVersion()
        {
            FallbackActivationData activationData = QueryActivationData();
            return (activationData != null) ? activationData.LicenseMaximumValidVersion : null;
        }

        /// <summary>
        /// Query information about whether the activated license key is expiring.
        /// </summary>
        /// <returns> A value of <c>true</c> if expiring, <c>false</c> if not or if no license has been
        /// activated. </returns>
        public bool QueryLicenseIsExpiring()
        {
            FallbackActivationData activationData = QueryActivationData();
            return (activationData != null) && activationData.IsLicenseExpiring;
        }

        /// <summary>
        /// Query information about the expiration date/time of the activated license key.
        /// </summary>
        /// <returns>
        /// The expiration date/time of the activated license key.  If the activation data holds none (or there is no
        /// activation data), <see cref="DateTime.MinValue"/>, which has long expired.
        /// </returns>
        public DateTime QueryLicenseExpirationDateTime()
        {
            FallbackActivationData activationData = QueryActivationData();

            if ((activationData == null) || !activationData.LicenseExpirationDateTime.HasValue)
            {
                Debug.LogWarning("No license expiration date/time in fallback licensing system activation data.  " +
                    "Treating license as expired.");
                return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            }

            return activationData.LicenseExpirationDateTime.Value;
        }

        /// <summary>
        /// Query information about the valid features of the activated license key.
        /// </summary>
        /// <returns> List containing the valid features of the activated license key, or null if no license has been
        /// activated. </returns>
        public IList<string> QueryLicenseValidFeatureIds()
        {
            FallbackActivationData activationData = QueryActivationData();
            return (activationData != null) ? activationData.LicenseValidFeatureIds : null;
        }

        private FallbackActivationData QueryActivationData()
        {
            FallbackActivationData activationData = _fallbackLicensingSystem.QueryActivationData();

            if (activationData == null)
            {
                Debug.LogVerbose("No license activated in fallback licensing system.");
            }

            return activationData;
        }
    }
}
