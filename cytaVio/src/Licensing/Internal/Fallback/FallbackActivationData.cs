/*
 * Holds one set of license activation details, covering product and system identity, the key, the
 * allowed product and feature IDs, and version and expiry limits. CheckEqual compares two such
 * sets by value rather than by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LimeLm = cytaVio.Licensing.Internal.LimeLm;

using Logger = cytaVio.Logging.Logger;

namespace cytaVio.Licensing.Internal.Fallback
{
    internal class FallbackActivationData
    {
        public string LimeLmProductVersionGuid { get; set; }
        public string CytavioSystemSerialNumber { get; set; }
        public string LicenseKey { get; set; }
        public IList< string > LicenseValidProductIds { get; set; }
        public bool IsLicenseVersionLocked { get; set; }
        public string LicenseMaximumValidVersion { get; set; }
        public bool IsLicenseExpiring { get; set; }
        public DateTime? LicenseExpirationDateTime { get; set; }
        public IList< string > LicenseValidFeatureIds { get; set; }

        /// <summary>
        /// Returns true only when every property matches: strings compare by value with ==, and
        /// each list must hold the same IDs in the same order.
        /// </summary>
        public bool CheckEqual (FallbackActivationData other)
        {
            if (other == null)
                return false;

            if (LimeLmProductVersionGuid != other.LimeLmProductVersionGuid)
                return false;

            if (CytavioSystemSerialNumber != other.CytavioSystemSerialNumber)
                return false;

            if (LicenseKey != other.LicenseKey)
                return false;

            // SequenceEqual is order-sensitive, so ["a","b"] and ["b","a"] differ. It throws
            // ArgumentNullException if either list is null.
            if (!LicenseValidProductIds.SequenceEqual (other.LicenseValidProductIds))
                return false;

            if (IsLicenseVersionLocked != other.IsLicenseVersionLocked)
                return false;

            if (LicenseMaximumValidVersion != other.LicenseMaximumValidVersion)
                return false;

            if (IsLicenseExpiring != other.IsLicenseExpiring)
                return false;

            // This is a lifted nullable comparison: two nulls count as equal, while null against
            // any date counts as different.
            if (LicenseExpirationDateTime != other.LicenseExpirationDateTime)
                return false;

            if (!LicenseValidFeatureIds.SequenceEqual (other.LicenseValidFeatureIds))
                return false;

            return true;
        }
    }
}
