using System;
using System.Collections.Generic;
using cytaVio.Logging;

namespace cytaVio.Licensing.Internal.Fallback
{
    /// <summary>
    /// The cytaVio fallback licensing system: keeps a signed copy of the license activated in TurboActivate in the
    /// fallback activation data file (see <see cref="FallbackActivationDataFileUtility"/>), so that the license can
    /// still be recognized on this system when TurboActivate reports no activated license.
    /// </summary>
    internal class FallbackLicensingSystem
    {
        private static readonly DebugLogger Debug = Log.Debug(typeof(FallbackLicensingSystem));

        private readonly TurboActivateWrapper _turboActivate;

        private readonly TurboActivateLicenseInfoSource _turboActivateLicenseInfoSource;

        private readonly string _limeLmProductVersionGuid;

        private readonly string _cytaVioSystemSerialNumber;

        /// <summary>
        /// Construct a new fallback licensing system for the product version of the given TurboActivate instance.
        /// </summary>
        /// <param name="turboActivate">TurboActivate instance whose product version GUID names the activation data and
        /// whose activated license is copied into it.</param>
        /// <param name="cytaVioSystemSerialNumber">The cytaVio system serial number that the activation data must hold
        /// (null is stored and compared as the empty string).</param>
        public FallbackLicensingSystem(TurboActivateWrapper turboActivate, string cytaVioSystemSerialNumber)
        {
            _turboActivate = turboActivate;
            _turboActivateLicenseInfoSource = new TurboActivateLicenseInfoSource(turboActivate);
            _limeLmProductVersionGuid = turboActivate.GetProductVersionGuid();
            _cytaVioSystemSerialNumber = cytaVioSystemSerialNumber ?? string.Empty;
        }

        /// <summary>
        /// Check if a license is activated in the fallback licensing system.
        /// </summary>
        /// <returns>
        /// <c>true</c> only if activation data for this product version and this system, holding a license key, can
        /// be read; <c>false</c> if there is none or it is invalid.
        /// </returns>
        public bool CheckLicenseActivated()
        {
            return QueryActivationData() != null;
        }

        /// <summary>
        /// Read the activation data of the fallback licensing system.
        /// </summary>
        /// <returns>
        /// The activation data, or null if there is none, if it is rejected as invalid (logged), or if it does not
        /// hold this product version GUID, this cytaVio system serial number and a license key.
        /// </returns>
        public FallbackActivationData QueryActivationData()
        {
            FallbackActivationData activationData = null;

            try
            {
                activationData = FallbackActivationDataFileUtility.ReadFallbackActivationDataFile(
                    _limeLmProductVersionGuid);
            }
            catch (InvalidFallbackActivationDataException e)
            {
                Debug.LogError("Fallback licensing system activation data is invalid.  Treating license as not " +
                    "activated.  Error details:");
                Debug.LogException(e);
                return null;
            }

            if (activationData == null)
            {
                Debug.LogVerbose("No fallback licensing system activation data found.");
                return null;
            }

            if (activationData.LimeLmProductVersionGuid != _limeLmProductVersionGuid)
            {
                Debug.LogWarning("Fallback licensing system activation data is for a different product version " +
                    "(GUID = {0}, expected GUID = {1}).  Treating license as not activated.",
                    activationData.LimeLmProductVersionGuid, _limeLmProductVersionGuid);
                return null;
            }

            if (activationData.CytavioSystemSerialNumber != _cytaVioSystemSerialNumber)
            {
                Debug.LogWarning("Fallback licensing system activation data is for a different cytaVio system serial " +
                    "number.  Treating license as not activated.");
                return null;
            }

            if (string.IsNullOrEmpty(activationData.LicenseKey))
            {
                Debug.LogWarning("Fallback licensing system activation data holds no license key.  Treating license " +
                    "as not activated.");
                return null;
            }

            return activationData;
        }

        /// <summary>
        /// Copy the license activated in TurboActivate into the fallback licensing system's activation data, rewriting
        /// the activation data file only if the data has changed.  Does nothing if no license is activated in
        /// TurboActivate.
        /// </summary>
        public void UpdateActivationDataIfChanged()
        {
            if (!_turboActivate.IsLicenseActivated())
            {
                Debug.LogVerbose("No license activated in TurboActivate.  Not updating fallback licensing system " +
                    "activation data.");
                return;
            }

            string licenseKey = _turboActivateLicenseInfoSource.QueryActivatedLicenseKey();

            if (licenseKey == null)
            {
                Debug.LogWarning("No activated license key available from TurboActivate.  Not updating fallback " +
                    "licensing system activation data.");
                return;
            }

            FallbackActivationData activationData = new FallbackActivationData();

            activationData.LimeLmProductVersionGuid = _limeLmProductVersionGuid;
            activationData.CytavioSystemSerialNumber = _cytaVioSystemSerialNumber;
            activationData.LicenseKey = licenseKey;
            activationData.LicenseValidProductIds =
                _turboActivateLicenseInfoSource.QueryLicenseValidProductIds() ?? new List<string>();

            // The maximum version and the expiration date/time are license features only of version-locked and of
            // expiring licenses, so they are read only for those.
            activationData.IsLicenseVersionLocked = _turboActivateLicenseInfoSource.QueryLicenseIsVersionLocked();
            activationData.LicenseMaximumValidVersion = activationData.IsLicenseVersionLocked
                ? _turboActivateLicenseInfoSource.QueryLicenseMaximumValidVersion()
                : null;

            activationData.IsLicenseExpiring = _turboActivateLicenseInfoSource.QueryLicenseIsExpiring();
            activationData.LicenseExpirationDateTime = activationData.IsLicenseExpiring
                ? _turboActivateLicenseInfoSource.QueryLicenseExpirationDateTime()
                : (DateTime?)null;

            activationData.LicenseValidFeatureIds =
                _turboActivateLicenseInfoSource.QueryLicenseValidFeatureIds() ?? new List<string>();

            FallbackActivationDataFileUtility.UpdateFallbackActivationDataFileIfChanged(
                _limeLmProductVersionGuid,
                activationData);
        }

        /// <summary>
        /// Remove the activation data of the fallback licensing system (empties the activation data file).
        /// </summary>
        public void RemoveActivationData()
        {
            FallbackActivationDataFileUtility.RemoveFallbackActivationDataFileContents(_limeLmProductVersionGuid);
        }
    }
}
