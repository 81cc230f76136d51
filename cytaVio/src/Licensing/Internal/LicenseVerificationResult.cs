/*
 * Holds the outcome of a license check: whether the license was updated, when expiry was checked,
 * and whether expiry or grace-period warnings should be shown with their day counts. The With
 * methods return altered copies rather than changing the instance they are called on, so a result
 * can be built up step by step while earlier instances stay as they were.
 */
using System;

namespace cytaVio.Licensing.Internal
{
    class LicenseVerificationResult : ILicenseVerificationResult
    {
        public bool WasLicenseUpdated { get; set; }
        public DateTime LicenseExpirationCheckDateTime { get; set; }
        public bool ShouldDisplayLicenseExpirationWarning { get; set; }
        public int LicenseExpirationDaysRemaining { get; set; }
        public bool ShouldDisplayLicenseInExpirationGracePeriodWarning { get; set; }
        public int LicenseExpirationGracePeriodDaysRemaining { get; set; }


        /// <summary>
        /// A new result starts with no warnings and zero day counts, and its check time is
        /// DateTime.MinValue until a caller assigns one.
        /// </summary>
        public LicenseVerificationResult()
        {
            WasLicenseUpdated = false;
            LicenseExpirationCheckDateTime = DateTime.MinValue;
            ShouldDisplayLicenseExpirationWarning = false;
            LicenseExpirationDaysRemaining = 0;
            ShouldDisplayLicenseInExpirationGracePeriodWarning = false;
            LicenseExpirationGracePeriodDaysRemaining = 0;
        }

        public LicenseVerificationResult WithLicenseUpdated(bool wasLicenseUpdated = true)
        {
            // MemberwiseClone makes a shallow copy, and since every property is a bool, int or
            // DateTime, the copy shares no state with the original.
            var copy = (LicenseVerificationResult)MemberwiseClone();

            copy.WasLicenseUpdated = wasLicenseUpdated;
            return copy;
        }

        public LicenseVerificationResult WithLicenseInExpirationGracePeriod(int licenseExpirationGracePeriodDaysRemaining)
        {
            var copy = (LicenseVerificationResult)MemberwiseClone();

            copy.ShouldDisplayLicenseInExpirationGracePeriodWarning = true;
            copy.LicenseExpirationGracePeriodDaysRemaining = licenseExpirationGracePeriodDaysRemaining;
            return copy;
        }
    }
}
