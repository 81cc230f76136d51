namespace cytaVio.Licensing.Internal
{
    using System;
    using System.Collections.Generic;

    using cytaVio.Logging;

    /// <summary>
    /// Utility methods for accessing license features using <see cref="TurboActivateWrapper"/>.
    /// </summary>
    internal static class LicenseFeatureUtility
    {
        /// <summary>
        /// The debug logger for this class.
        /// </summary>
        private static readonly DebugLogger Debug = Log.Debug(typeof(LicenseFeatureUtility));
        
        /// <summary>
        /// License feature key for whether license is expiring.
        /// </summary>
        public const string IsExpiringLicenseFeatureKey = "is_expiring";
        
        /// <summary>
        /// License feature key for expiration date/time (as a date/time string with the format
        /// specified by <see cref="LicensingDateTimeUtility.LICENSE_DATE_TIME_FORMAT"/>).
        /// </summary>
        public const string ExpirationDateTimeLicenseFeatureKey = "expiration_date";
        
        /// <summary>
        /// License feature key for a comma-delimited list of product IDs of software products that this
        /// license is compatible with.
        /// </summary>
        public const string ValidProductIdsLicenseFeatureKey = "valid_product_ids";
        
        /// <summary>
        /// License feature key for whether this license key is version-locked (i.e. only compatible with
        /// certain versions of the product).
        /// </summary>
        public const string IsVersionLockedLicenseFeatureKey = "is_version_locked";
        
        /// <summary>
        /// License feature key for the maximum version of this product that this license key is valid for.
        /// </summary>
        public const string MaximumValidVersionLicenseFeatureKey = "maximum_valid_version";
        
        /// <summary>
        /// License feature key for a comma-delimited list of licensed feature IDs, for license keys
        /// that enable certain feature(s) of a product instead of the whole product. This list
        /// may included IDs for feature(s) that are unknown or unlicensed by Unity plugin.  Unity
        /// plugin must ignore these.
        /// </summary>
        public const string ValidFeatureIdsLicenseFeatureKey = "valid_feature_ids";
        
        /// <summary>
        /// Product ID list delimiter character.
        /// </summary>
        public const char ValidProductIdsListDelimiter = ',';
        
        /// <summary>
        /// Feature ID list delimiter character.
        /// </summary>
        public const char ValidFeatureIdsListDelimiter = ',';
        
        /// <summary>
        /// Gets a value indicating whether the license is expiring (license feature value set by license
        /// server).
        /// </summary>
        /// <param name="turboActivate">The TurboActivateWrapper instance (for native activation).</param>
        /// <returns>License feature value.</returns>
        /// <exception cref="InvalidLicenseServerResultException">
        /// Failed to get license feature value from License Server.
        /// </exception>
        public static bool GetLicenseIsExpiringFeatureValue(TurboActivateWrapper turboActivate)
        {
            Debug.LogVerbose("Getting value of license feature \"{0}\"...", IsExpiringLicenseFeatureKey);
            // A null default means an absent feature comes back as null, which fails both
            // comparisons below and is reported as an invalid server result.
            string isExpiringString = turboActivate.GetLicenseFeatureValue(IsExpiringLicenseFeatureKey, null);
            Debug.LogVerbose("\"{0}\" license feature string:  \"{1}\"", IsExpiringLicenseFeatureKey,
                isExpiringString);
            bool isExpiring = true;
            // Only the exact strings "1" and "0" are accepted. Values such as "true" or " 1"
            // throw.
            if (isExpiringString == "1")
            {
                isExpiring = true;
            }
            else if (isExpiringString == "0")
            {
                isExpiring = false;
            }
            else
            {
                throw new InvalidLicenseServerResultException(
                    string.Format("Invalid \"{0}\" license feature value (expected \"0\" or \"1\", found " +
                        "\"{1}\")", IsExpiringLicenseFeatureKey, isExpiringString), null);
            }
            return isExpiring;
        }
        
        /// <summary>
        /// Gets the license expiration date/time (as set by license server).
        /// </summary>
        /// <param name="turboActivate">The TurboActivateWrapper instance (for native activation).</param>
        /// <returns>License feature value.</returns>
        /// <exception cref="InvalidLicenseServerResultException">
        /// Failed to get license feature value from License Server.
        /// </exception>
        public static DateTime GetLicenseExpirationDateTimeFeatureValue(TurboActivateWrapper turboActivate)
        {
            Debug.LogVerbose("Getting value of license feature \"{0}\"...",
                ExpirationDateTimeLicenseFeatureKey);
            string expirationDateTimeString = turboActivate.GetLicenseFeatureValue(
                ExpirationDateTimeLicenseFeatureKey, null);
            Debug.LogVerbose("\"{0}\" license feature string:  \"{1}\"", ExpirationDateTimeLicenseFeatureKey,
                expirationDateTimeString);
            try
            {
                // A null string or one that does not match "yyyy-MM-dd HH:mm:ss" is wrapped as an
                // invalid server result; the FormatException is kept as the inner exception.
                return LicensingDateTimeUtility.ParseLicenseDateTime(expirationDateTimeString);
            }
            catch (FormatException ex)
            {
                throw new InvalidLicenseServerResultException(
                    string.Format("Failed to parse license expiration date/time string \"{0}\" for license " +
                        "feature \"{1}\"", expirationDateTimeString, ExpirationDateTimeLicenseFeatureKey), ex);
            }
        }
        
        /// <summary>
        /// Gets the valid product IDs (license feature value set by license server).
        /// </summary>
        /// <param name="turboActivate">The TurboActivateWrapper instance (for native activation).</param>
        /// <returns>License feature value.</returns>
        /// <exception cref="InvalidLicenseServerResultException">
        /// Failed to get license feature value from License Server
        /// </exception>
        public static IList<string> GetLicenseValidProductIdsFeatureValue(TurboActivateWrapper turboActivate)
        {
            Debug.LogVerbose("Getting value of license feature \"{0}\"...",
                ValidProductIdsLicenseFeatureKey);
            string productIDsString = turboActivate.GetLicenseFeatureValue(ValidProductIdsLicenseFeatureKey,
                null);
            Debug.LogVerbose("\"{0}\" license feature string:  \"{1}\"", ValidProductIdsLicenseFeatureKey,
                productIDsString);
            // Each entry is trimmed but empty entries are kept; "a, ,b" gives ["a", "", "b"], and
            // an empty string gives [""].
            string[] productIDStrings = productIDsString.Split(new[]{ ValidProductIdsListDelimiter });
            List<string> productIDs = new List<string>(productIDStrings.Length);
            foreach (string productIDString in productIDStrings)
            {
                productIDs.Add(productIDString.Trim());
            }
            return productIDs;
        }
        
        /// <summary>
        /// Gets a value indicating whether the license is version-locked (license feature value set by
        /// license server).
        /// </summary>
        /// <param name="turboActivate">The TurboActivateWrapper instance (for native activation).</param>
        /// <returns>License feature value.</returns>
        /// <exception cref="InvalidLicenseServerResultException">
        /// Failed to get license feature value from License Server.
        /// </exception>
        public static bool GetLicenseIsVersionLockedFeatureValue(TurboActivateWrapper turboActivate)
        {
            Debug.LogVerbose("Getting value of license feature \"{0}\"...", IsVersionLockedLicenseFeatureKey);
            string isVersionLockedString = turboActivate.GetLicenseFeatureValue(
                IsVersionLockedLicenseFeatureKey, null);
            Debug.LogVerbose("\"{0}\" license feature string:  \"{1}\"", IsVersionLockedLicenseFeatureKey,
                isVersionLockedString);
            bool isVersionLocked = true;
            // The same strict "0"/"1" rule as the is_expiring feature applies here.
            if (isVersionLockedString == "1")
            {
                isVersionLocked = true;
            }
            else if (isVersionLockedString == "0")
            {
                isVersionLocked = false;
            }
            else
            {
                throw new InvalidLicenseServerResultException(
                    string.Format("Invalid \"{0}\" license feature value (expected \"0\" or \"1\", found " +
                        "\"{1}\")", IsVersionLockedLicenseFeatureKey, isVersionLockedString), null);
            }
            Debug.LogVerbose("Done getting value of license feature \"{0}\" (value = {1}).",
                IsVersionLockedLicenseFeatureKey, isVersionLocked);
            return isVersionLocked;
        }
        
        /// <summary>
        /// Gets the maximum valid version (license feature value set by license server).
        /// </summary>
        /// <param name="turboActivate">The TurboActivateWrapper instance (for native activation).</param>
        /// <returns>License feature value.</returns>
        /// <exception cref="InvalidLicenseServerResultException">
        /// Failed to get license feature value from License Server.
        /// </exception>
        public static string GetLicenseMaximumValidVersionFeatureValue(TurboActivateWrapper turboActivate)
        {
            Debug.LogVerbose("Getting value of license feature \"{0}\"...",
                MaximumValidVersionLicenseFeatureKey);
            // The value is returned as-is; it may be null and is not validated or parsed.
            string maximumValidVersion = turboActivate.GetLicenseFeatureValue(MaximumValidVersionLicenseFeatureKey,
                null);
            Debug.LogVerbose("\"{0}\" license feature string:  \"{1}\"", MaximumValidVersionLicenseFeatureKey,
                maximumValidVersion);
            Debug.LogVerbose("Done getting value of license feature \"{0}\" (value = \"{1}\").",
                MaximumValidVersionLicenseFeatureKey, maximumValidVersion);
            return maximumValidVersion;
        }
        
        /// <summary>
        /// Gets the list of licensed feature IDs in a license key that enables feature(s) of a product
        /// instead of the full product. May contain unknown IDs that Unity Plugin must ignore.
        /// </summary>
        /// <param name="turboActivate">The TurboActivateWrapper instance (for native activation).</param>
        /// <returns>License feature value.</returns>
        /// <exception cref="InvalidLicenseServerResultException">
        /// Failed to get license feature value from License Server.
        /// </exception>
        public static IList<string> GetLicenseValidFeatureIdsFeatureValue(TurboActivateWrapper turboActivate)
        {
            Debug.LogVerbose("Getting value of license feature \"{0}\"...", ValidFeatureIdsLicenseFeatureKey);
            string featureIDsString = turboActivate.GetLicenseFeatureValue(ValidFeatureIdsLicenseFeatureKey,
                null);
            // Unlike the product ID list, a missing feature ID value means an empty list rather
            // than an error.
            if (featureIDsString == null)
            {
                Debug.LogVerbose("\"{0}\" license feature string:  <null>", ValidFeatureIdsLicenseFeatureKey);
                return new List<string>();
            }
            Debug.LogVerbose("\"{0}\" license feature string:  \"{1}\"", ValidFeatureIdsLicenseFeatureKey,
                featureIDsString);
            // Unknown IDs are passed through; callers must ignore IDs they do not recognise.
            string[] featureIDStrings = featureIDsString.Split(new[]{ ValidFeatureIdsListDelimiter });
            List<string> featureIDs = new List<string>(featureIDStrings.Length);
            foreach (string featureIDString in featureIDStrings)
            {
                featureIDs.Add(featureIDString.Trim());
            }
            return featureIDs;
        }
    }
}
