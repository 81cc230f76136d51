using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using cytaVio.Licensing.Internal.LimeLm.TurboActivate;
using cytaVio.Logging;
using Environment = System.Environment;

namespace cytaVio.Licensing.Internal
{
    /// <summary>
    /// Implements the license verification of the Licensing Game Object.
    /// </summary>
    internal static class LicenseVerificationUtility
    {
        /// <summary>
        /// These key names are the persisted identifiers of the stored state. Renaming one loses
        /// the state already written under the old name.
        /// </summary>
        public const string LicenseGenuineCheckLastSuccessfulDateTimeStateKey = "LicenseGenuineCheckLastSuccessfulDateTime";
        public const string LicenseGenuineCheckGracePeriodStartDateTimeStateKey = "LicenseGenuineCheckGracePeriodStartDateTime";
        public const string LicenseExpirationWarningLastShownDateTimeStateKey = "LicenseExpirationWarningLastShownDateTime";
        public const string LicenseExpirationLastShownAlertIndexStateKey = "LicenseExpirationLastShownAlertIndex";

        /// <summary>
        /// Command line switch that, when present when an application that uses this codebase is run, will enable the "accelerated licensing time
        /// scale," which shortens licensing-related time values to make it easier to manually test licensing-related features (e.g. verifying
        /// license expiration date/time expiration policy).  See <see cref="IsAcceleratedTimeScaleEnabled"/>.
        /// </summary>
        private const string EnableAcceleratedLicensingTimeScaleCommandLineArg = "-enableAcceleratedLicensingTimeScale";

        // License Check Grace Period
        private const uint LicenseGenuineCheckSecondsBetweenChecks = 24 * 60 * 60;
        /// <summary>
        /// The accelerated values replace the normal ones only while the command-line switch is
        /// present.
        /// </summary>
        private const uint LicenseGenuineCheckSecondsBetweenChecksAccelerated = 5 * 60;
        /// <summary>
        /// 393 days, or 33,955,200 seconds, of offline use allowed after the first failed contact
        /// with the server.
        /// </summary>
        private const uint LicenseGenuineCheckGracePeriodSeconds = 393 * (24 * 60 * 60);
        private const uint LicenseGenuineCheckGracePeriodSecondsAccelerated = 30 * 60;

        // License Expiration WarningRange
        private const uint LicenseExpirationWarningFirstAlertSecondsFromExpiration = 60 * (24 * 60 * 60);
        /// <summary>
        /// In accelerated mode, the three warning thresholds become 60, 30 and 15 minutes, matching
        /// the normal 60, 30 and 7 days.
        /// </summary>
        private const uint LicenseExpirationWarningFirstAlertSecondsFromExpirationAccelerated = 60 * 60;
        private const uint LicenseExpirationWarningSecondAlertSecondsFromExpiration = 30 * (24 * 60 * 60);
        private const uint LicenseExpirationWarningSecondAlertSecondsFromExpirationAccelerated = 30 * 60;
        private const uint LicenseExpirationWarningThirdAlertSecondsFromExpiration = 7 * (24 * 60 * 60);
        private const uint LicenseExpirationWarningThirdAlertSecondsFromExpirationAccelerated = 15 * 60;

        // License Expiration Grace Period
        private const uint LicenseExpirationGracePeriodSeconds = 28 * (24 * 60 * 60);
        private const uint LicenseExpirationGracePeriodSecondsAccelerated = 15 * 60;


        // License Expiration Alert Period
        private const uint LicenseExpirationAlertPeriodSeconds = 24 * 60 * 60;
        /// <summary>
        /// One grace-period warning per alert period: daily normally, every 5 minutes accelerated.
        /// </summary>
        private const uint LicenseExpirationAlertPeriodSecondsAccelerated = 5 * 60;

        private static readonly DebugLogger Debug = Log.Debug(typeof(LicenseVerificationUtility));

        /// <summary>
        /// On any exception, the last-success time is cleared before rethrowing, so the next call
        /// contacts the licensing server instead of waiting out the check interval. Non-licensing
        /// exceptions are wrapped.
        /// </summary>
        public static LicenseVerificationResult VerifyLicense(TurboActivateWrapper turboActivate, cytaVio.Licensing.Internal.Fallback.FallbackLicensingSystem fallbackLicensingSystem, ILicensingStateStorage stateStorage, string applicationProductId, string applicationVersion, bool checkForUpdates = false, bool shouldSkipLicenseFeatureVerification = false)
        {
            LicenseVerificationResult result = null;

            try
            {
                result = VerifyLicenseInternal(turboActivate, fallbackLicensingSystem, stateStorage, applicationProductId, applicationVersion, checkForUpdates, shouldSkipLicenseFeatureVerification);
            }
            catch (Exception exception)
            {
                // Always invalidate any successful license genuine check date/time value to prevent frequent networked license verification during, say,
                // a localized denial-of-service attack against the remote licensing servers (e.g. if an attacker locally firewalls the system's access
                // to the licensing servers).

                SetLicenseGenuineCheckLastSuccessfulDateTimeState(stateStorage, null);

                throw LicensingExceptionUtility.WrapNonLicensingException(exception, "verifying license");
            }

            return result;
        }

        /// <summary>
        /// Resets any licensing state that is used by the licensing code in this file to NULL.
        /// </summary>
        public static void ResetLicenseVerificationLicensingState(ILicensingStateStorage stateStorage)
        {
            // Clearing all four keys makes the next verification contact the server and resets
            // both warning schedules.
            SetLicenseGenuineCheckLastSuccessfulDateTimeState(stateStorage, null);
            SetLicenseGenuineCheckGracePeriodStartDateTimeState(stateStorage, null);
            SetLicenseExpirationWarningLastShownDateTimeState(stateStorage, null);
            SetLicenseExpirationLastShownAlertIndexState(stateStorage, null);
        }

        private static LicenseVerificationResult VerifyLicenseInternal(TurboActivateWrapper turboActivate, cytaVio.Licensing.Internal.Fallback.FallbackLicensingSystem fallbackLicensingSystem, ILicensingStateStorage stateStorage, string applicationProductId, string applicationVersion, bool forceLicenseServerConnection, bool shouldSkipLicenseFeatureVerification)
        {
            ILicenseInfoSource licenseInfoSource = null;
            bool wasLicenseUpdated = false;
            {
                Debug.Log(5, "Checking if license is activated in TurboActivate...");

                // A license seen only through the fallback system skips the TurboActivate genuine
                // check entirely, and wasLicenseUpdated stays false.
                if (!turboActivate.IsLicenseActivated())
                {
                    Debug.Log(1, "License is not activated in TurboActivate.  Attempting to use fallback licensing system to determine if license is activated...");

                    bool isLicenseActivatedInFallbackLicensingSystem = false;

                    try
                    {
                        // A failure in the fallback system is logged and treated as "not
                        // activated", so it surfaces as LicenseVerificationNotActivatedException
                        // rather than as the original exception.
                        isLicenseActivatedInFallbackLicensingSystem = fallbackLicensingSystem.CheckLicenseActivated();
                    }
                    catch (Exception exception)
                    {
                        Debug.LogError("Exception thrown while checking if license is activated in fallback licensing system.  Treating license as not activated.  Exception details:");
                        Debug.LogException(exception);

                        isLicenseActivatedInFallbackLicensingSystem = false;
                    }

                    if (isLicenseActivatedInFallbackLicensingSystem)
                    {
                        Debug.Log(1, "Detected activated license via fallback licensing system.");
                        licenseInfoSource = new cytaVio.Licensing.Internal.Fallback.FallbackLicensingSystemLicenseInfoSource(fallbackLicensingSystem);
                    }
                    else
                    {
                        Debug.Log(1, "No activated license detected via fallback licensing system.");
                        throw new LicenseVerificationNotActivatedException("Failed to verify license because no license is activated");
                    }
                }
                else
                {
                    CheckLicenseGenuineInTurboActivate(turboActivate, stateStorage, forceLicenseServerConnection, out wasLicenseUpdated);
                    licenseInfoSource = new TurboActivateLicenseInfoSource(turboActivate);
                }
            }

            if (licenseInfoSource == null)
            {
                throw new Exception("Failed to create license feature source prior to verifying license features");
            }

            // Check license features.

            LicenseVerificationResult result;

            if (shouldSkipLicenseFeatureVerification)
            {
                Debug.Log(5, "Skipping verification of license features as requested.");
                result = new LicenseVerificationResult();
            }
            else
            {
                result = VerifyLicenseFeatures(turboActivate, licenseInfoSource, stateStorage, applicationProductId, applicationVersion);
            }

            // A skipped feature check still reports whether the genuine check found changed
            // features.
            return result.WithLicenseUpdated(wasLicenseUpdated);
        }

        private static void CheckLicenseGenuineInTurboActivate(TurboActivateWrapper turboActivate, ILicensingStateStorage stateStorage, bool forceLicenseServerConnection, out bool wasLicenseUpdated)
        {
            Debug.Log(5, "Checking if license is genuine in TurboActivate...");

            // forceLicenseServerConnection is passed twice, both as the force flag and as
            // doNotUseGracePeriod.
            IsGenuineResult licenseGenuineResult = CheckLicenseGenuineWithGracePeriod(turboActivate, stateStorage, GetLicenseGenuineCheckSecondsBetweenChecks(), GetLicenseGenuineCheckGracePeriodSeconds(), forceLicenseServerConnection, forceLicenseServerConnection);

            Debug.Log(5, () => string.Format("License genuine result: {0} ({1})", licenseGenuineResult.ToString(), (int)licenseGenuineResult));

            wasLicenseUpdated = false;

            switch (licenseGenuineResult)
            {
                case IsGenuineResult.Genuine:
                    Debug.Log(5, "License genuine.");
                    break;

                case IsGenuineResult.GenuineFeaturesChanged:
                    Debug.Log(5, "License genuine and features changed.");
                    wasLicenseUpdated = true;
                    break;

                default:
                    Debug.Log(5, "License not genuine.");
                    throw CreateExceptionForIsGenuineResult(licenseGenuineResult, "License genuine check failed.");
            }
        }

        private static Exception CreateExceptionForIsGenuineResult(IsGenuineResult isGenuineResult, string message)
        {
            Exception exception;

            switch (isGenuineResult)
            {
                case IsGenuineResult.Genuine:
                case IsGenuineResult.GenuineFeaturesChanged:
                    // The genuine results are not failures, so building an exception for them is
                    // reported as an internal error rather than a licensing failure.
                    exception = new GenericInternalLicensingException(string.Format("Attempting to create exception for license genuine check result indicating that license is genuine" + " (result = \"{0}\" ({1})):  {2}", isGenuineResult.ToString("G"), isGenuineResult.ToString("D"), message));
                    break;

                case IsGenuineResult.InternetError:
                    exception = new LicensingServerInternetConnectionException(string.Format("Failed to contact licensing server due to an Internet connection error:  {0}", message));
                    break;

                case IsGenuineResult.NotGenuine:
                    exception = new LicenseNotGenuineException(string.Format("The licensing server does not consider the activated license on the system to be valid (a.k.a. \"genuine\"):  {0}", message));
                    break;

                case IsGenuineResult.NotGenuineActivate:
                    exception = new LicenseVerificationNotActivatedException(string.Format("The licensing server does not consider the activated license on the system to be valid (a.k.a. \"genuine\")" + " becuase no license is currently activated (note:  the system may have been remotely deactivated):  {0}", message));
                    break;

                case IsGenuineResult.NotGenuineRevoked:
                    exception = new LicenseRevokedException(string.Format("The activated license on the system has been revoked on the licensing server:  {0}", message));
                    break;

                case IsGenuineResult.NotGenuineInVM:
                    exception = new LicenseNotGenuineInVmException(string.Format("The activated license on the system is not valid (a.k.a. \"genuine\") because the is running within a virutal machine (e.g. Hyper-V on Windows):  {0}", message));
                    break;

                default:
                    exception = new GenericInternalLicensingException(string.Format("Encountered unknown genuine check result (result = \"{0}\" ({1})):  {2}", isGenuineResult.ToString("G"), isGenuineResult.ToString("D"), message));
                    break;
            }

            return exception;
        }

        /// <summary>
        /// Determines whether or not a license is genuine using TurboActivate, potentially using a customizable license check system to continue
        /// assuming license genuineness during periods when the remote TurboActivate license genuine check servers are unreachable (e.g. there
        /// is no Internet connection).
        ///
        /// Note: This method could be made public if it is deemed useful to do so in the future.
        /// </summary>
        /// <param name="turboActivate">The TurboActivate instance.  TurboActivate must have been initialized before this is called.</param>
        /// <param name="stateStorage">Reference to the storage object that should be used to read/write state about future license genuine check expiration to persistent storage.</param>
        /// <param name="secondsBetweenChecks">The maximum number of seconds that may pass between successful license genuine checks before the user is required to connect to
        /// a license server to check that their license is still genuine.</param>
        /// <param name="gracePeriodSeconds">The maximum number of seconds come for which license genuine check failures (e.g. due to there being no Internet connection during
        /// an attempt to check that a license is still genuine) will result in the license being treated as genuine (rather than not genuine) according to whatever license
        /// check expiration logic is encoded within this method (e.g. if there is no Internet connection at the time of a license genuine check, should the license be treated
        /// as genuine or not in the areas that treat the license as genuine or not?).</param>
        /// <param name="forceLicenseGenuineCheck">If true, forces the license genuine check to be performed even if it's not yet "time to check" (according to secondsBetweenChecks).</param>
        /// <param name="doNotUseGracePeriod">If true, disables use of the license genuine check grace period.  The license check grace period will not be updated nor will it be used to determine
        /// whether genuine checks should fail rather than expire the current license genuine check "process" (associated with, e.g. a grace period that allows an application to run even if
        /// there is no Internet connection available).</param>
        /// <returns>An IsGenuineResult that indicates whether or not the license is genuine or why the check failed.</returns>
        private static IsGenuineResult CheckLicenseGenuineWithGracePeriod(TurboActivateWrapper turboActivate, ILicensingStateStorage stateStorage, uint secondsBetweenChecks, uint gracePeriodSeconds, bool forceLicenseGenuineCheck, bool doNotUseGracePeriod)
        {
            bool hasBeenSecondsBetweenChecks = false;
            bool isGracePeriodActive, hasGracePeriodExpired;

            // A missing last-success time becomes the earliest UTC date/time, so the next check
            // time is long past and a server check runs. This covers first use and the reset done
            // when verification throws.
            DateTime lastSuccessfulCheck = GetLicenseGenuineCheckLastSuccessfulDateTimeState(stateStorage) ?? GetDateTimeUtcMinValue();
            Debug.LogVerbose(string.Format("Last successful check date time = {0} (license date/time format = \"{1}\")", lastSuccessfulCheck, LicensingDateTimeUtility.ConvertDateTimeToLicenseDateTimeString(lastSuccessfulCheck)));

            // Example: a last success at 10:00 UTC plus 86400 seconds gives a next check at 10:00
            // UTC the following day; in accelerated mode it is 300 seconds later.
            DateTime nextCheckDateTime = lastSuccessfulCheck.AddSeconds(secondsBetweenChecks);
            Debug.LogVerbose(string.Format("Next check date time = {0}", nextCheckDateTime));

            // First check if the next check date/time "license string" has ... well ... expired.
            hasBeenSecondsBetweenChecks = turboActivate.CheckDateExpired(nextCheckDateTime);

            Debug.LogVerbose("Checking for license check grace period expiration...");

            isGracePeriodActive = false;
            hasGracePeriodExpired = false;

            // The grace state is read before the server is contacted, so the decision to check and
            // the handling of an Internet error both use the stored start time as it was on entry.
            CheckLicenseGenuineCheckGracePeriodExpired(turboActivate, stateStorage, gracePeriodSeconds, out isGracePeriodActive, out hasGracePeriodExpired);

            // Either execute the license genuine check if it's "time to check" OR the check has been forced via a function parameter.
            if (hasBeenSecondsBetweenChecks || (isGracePeriodActive && hasGracePeriodExpired) || forceLicenseGenuineCheck)
            {
                if (hasBeenSecondsBetweenChecks)
                {
                    Debug.LogVerbose("Next check date time has passed.  Attempting to perform a license check...");
                }
                else if (isGracePeriodActive && hasGracePeriodExpired)
                {
                    Debug.LogVerbose("Next check date time has not passed, but license check grace period has expired.  Attempting to perform a license check...");
                }
                else
                {
                    Debug.LogVerbose("Next check date time has not passed and license check grace period has not expired (or is not active), but forced license genuine check requested.  Attempting to perform a license check...");
                }

                // Now attempt to check whether the license is genuine (or at least look for an Internet failure).
                IsGenuineResult licenseCheckResult = turboActivate.IsLicenseGenuine();

                switch (licenseCheckResult)
                {
                    case IsGenuineResult.InternetError:
                        // Callers that force a server connection also pass doNotUseGracePeriod
                        // (both come from forceLicenseServerConnection), so a forced check never
                        // falls back to the offline grace period.
                        if (doNotUseGracePeriod)
                        {
                            Debug.LogVerbose("Unable to contact licensing server and requested to not use license check grace period.  Generating an Internet connection error...");
                            throw CreateExceptionForIsGenuineResult(licenseCheckResult, "Failed to contact licensing server while attempting to perform license genuine check and grace period use is not allowed.");
                        }

                        // Internet connection error.  See if we have a valid license check grace period that will allow us to use the application despite
                        // not currently being able to connect to License Server to verify that the activated license is still genuine.

                        if (isGracePeriodActive)
                        {
                            if (hasGracePeriodExpired)
                            {
                                // Out of grace period.  Report that the license is NOT genuine.

                                Debug.LogVerbose("Unable to contact licensing server and license check grace period has expired.  Generating an Internet connection error...");
                                throw CreateExceptionForIsGenuineResult(licenseCheckResult, "Failed to contact licensing server while attempting to perform license genuine check and grace period has expired.");
                            }
                            else
                            {
                                Debug.LogVerbose("Unable to contact licensing server, but license check grace period has not expired.  Treating license as genuine...");
                            }
                        }
                        else
                        {
                            // License check grace period isn't active yet.  Set license check grace period start time to current time
                            // and report that the license is genuine.

                            Debug.LogVerbose("Unable to contact licensing server and license check grace period is not yet active.  Starting license check grace period and treating license as genuine...");

                            DateTime licenseGenuineCheckGracePeriodStartDateTime = DateTime.UtcNow;
                            Debug.LogVerbose("Setting license check grace period start date/time to current date/time ({0:yyyy-MM-dd HH:mm:ss} UTC)...", licenseGenuineCheckGracePeriodStartDateTime);
                            SetLicenseGenuineCheckGracePeriodStartDateTimeState(stateStorage, licenseGenuineCheckGracePeriodStartDateTime);
                        }

                        // An Internet error inside the grace period also refreshes the
                        // last-success time, so the next real attempt waits another
                        // secondsBetweenChecks. The grace start time is left unchanged, so the
                        // grace period still counts from the first failed contact. With the normal
                        // constants, the license can run offline for up to 393 days from that
                        // first failure.
                        SetLicenseGenuineCheckLastSuccessfulDateTimeState(stateStorage, DateTime.UtcNow);

                        return IsGenuineResult.Genuine;

                    case IsGenuineResult.Genuine:
                    case IsGenuineResult.GenuineFeaturesChanged:
                        SetLicenseGenuineCheckLastSuccessfulDateTimeState(stateStorage, DateTime.UtcNow);
                        // A successful server contact ends any running offline grace period, so a
                        // later outage starts a new full period.
                        SetLicenseGenuineCheckGracePeriodStartDateTimeState(stateStorage, null);

                        break;

                    case IsGenuineResult.NotGenuine:
                    case IsGenuineResult.NotGenuineActivate:
                    case IsGenuineResult.NotGenuineRevoked:
                    case IsGenuineResult.NotGenuineInVM:
                        // The not-genuine results store the earliest UTC date/time rather than
                        // clearing the values. The next call therefore checks the server again at
                        // once. Because the grace start now has a value, a later Internet error
                        // does not begin a fresh grace period.
                        SetLicenseGenuineCheckLastSuccessfulDateTimeState(stateStorage, GetDateTimeUtcMinValue());
                        SetLicenseGenuineCheckGracePeriodStartDateTimeState(stateStorage, GetDateTimeUtcMinValue());
                        throw CreateExceptionForIsGenuineResult(licenseCheckResult, "Successfully contacted licensing server, but license is not genuine.");

                    default:
                        throw CreateExceptionForIsGenuineResult(licenseCheckResult, "License genuine check returned unknown result value.");
                }

                // Only Genuine and GenuineFeaturesChanged reach this point; every other result has
                // already thrown or returned.
                return licenseCheckResult;
            }
            else
            {
                Debug.LogVerbose("Next check date time has not passed.  Assuming license is genuine.");

                return IsGenuineResult.Genuine;
            }
        }

        /// <summary>
        /// Determines whether or not the license genuine check grace period has been configured or has expired.
        /// </summary>
        /// <param name="isGracePeriodActive">Output that is set to true if license check grace period has been configured.</param>
        /// <param name="hasGracePeriodExpired">If-and-only-if <paramref name="isGracePeriodActive"/> is set to true, output that will be set to true to indicate that license genuine
        /// check grace period has expired and license genuine check should be restarted (e.g. requiring an Internet connection to the licensing servers to being verify the current license's
        /// genuineness).</param>
        private static void CheckLicenseGenuineCheckGracePeriodExpired(TurboActivateWrapper turboActivate, ILicensingStateStorage stateStorage, uint gracePeriodSeconds, out bool isGracePeriodActive, out bool hasGracePeriodExpired)
        {
            DateTime? licenseGenuineCheckGracePeriodStartDateTime = GetLicenseGenuineCheckGracePeriodStartDateTimeState(stateStorage);

            // The grace period is active whenever a start time is stored, including the
            // earliest-date value written after a not-genuine result.
            if (licenseGenuineCheckGracePeriodStartDateTime.HasValue)
            {
                DateTime licenseGenuineCheckGracePeriodStartDateTimeValue = licenseGenuineCheckGracePeriodStartDateTime.Value;
                Debug.LogVerbose("Grace period start date/time = {0}", licenseGenuineCheckGracePeriodStartDateTimeValue);

                DateTime licenseGenuineCheckGracePeriodExpirationDateTime = licenseGenuineCheckGracePeriodStartDateTimeValue.AddSeconds(gracePeriodSeconds);
                Debug.LogVerbose("Grace period expiration date/time = {0}", licenseGenuineCheckGracePeriodExpirationDateTime);

                isGracePeriodActive = true;

                hasGracePeriodExpired = true;

                // Expiry is decided by TurboActivate's date check instead of a local clock
                // comparison. The start time plus gracePeriodSeconds gives the end; for example,
                // 33,955,200 seconds is 393 days.
                hasGracePeriodExpired = turboActivate.CheckDateExpired(licenseGenuineCheckGracePeriodExpirationDateTime);

                Debug.LogVerbose("Grace period {0}.", hasGracePeriodExpired ? "expired" : "not expired");
            }
            else
            {
                isGracePeriodActive = false;
                hasGracePeriodExpired = false;
            }
        }

        /// <summary>
        /// Verifies that the licensing source reports the activated license is a valid license for the currently running application
        /// (e.g. license is locked to "All", versions 1.2 and 1.3, or is a non-version-locked license, is not expired, etc.).
        ///
        /// Note: This method could be made public if it is deemed useful to do so in the future.
        /// </summary>
        private static LicenseVerificationResult VerifyLicenseFeatures(TurboActivateWrapper turboActivate, ILicenseInfoSource licenseInfoSource, ILicensingStateStorage stateStorage, string applicationProductId, string applicationVersion)
        {
            Debug.Log(5, "Verifying license features...");

            VerifyValidProductIdsFeature(licenseInfoSource, applicationProductId);

            VerifyValidApplicationVersionFeature(licenseInfoSource, applicationVersion);

            return VerifyExpirationFeature(turboActivate, licenseInfoSource, stateStorage);
        }

        /// <summary>
        /// Verifies that the licensining source's list of valid product IDs for the activated license contains the specified application product ID.
        ///
        /// Note: This method could be made public if it is deemed useful to do so in the future.
        /// </summary>
        /// <param name="licenseInfoSource">The license information source whose valid product IDs should be verified.</param>
        /// <param name="applicationProductId">The product ID that must be present in the valid product ID list for verification to pass.</param>
        private static void VerifyValidProductIdsFeature(ILicenseInfoSource licenseInfoSource, string applicationProductId)
        {
            Debug.LogVerbose("Verifying valid product IDs license feature...");

            IList<string> validProductIds = licenseInfoSource.QueryLicenseValidProductIds();
            bool applicationProductIdFoundInLicenseValidProductIds = false;

            foreach (string validProductId in validProductIds)
            {
                // Product IDs match case-insensitively with invariant rules. An empty list from
                // the license never matches and always throws.
                if (validProductId.Equals(applicationProductId, StringComparison.InvariantCultureIgnoreCase))
                {
                    applicationProductIdFoundInLicenseValidProductIds = true;

                    break;
                }
            }

            if (!applicationProductIdFoundInLicenseValidProductIds)
            {
                string[] validProductIdArray = new string[validProductIds.Count];
                validProductIds.CopyTo(validProductIdArray, 0);

                // Example: the IDs a and b are shown as ["a", "b"], and an empty list is shown as
                // [].
                string validProductIdListString = validProductIds.Count == 0 ? "" : string.Format("\"{0}\"", string.Join("\", \"", validProductIdArray));
                string arraDescriptionString = string.Format("[{0}]", validProductIdListString);

                Debug.LogVerbose("List of valid product IDs for license does not contain current application's product ID (valid product IDs = {0}, current application's product ID = \"{1}\").", arraDescriptionString, applicationProductId);
                throw new ProductIdNotValidForLicenseException(string.Format("Verifying valid product IDs license feature failed.  List of valid product IDs for license does not contain current application's product ID (valid product IDs = {0}, current application's product ID = \"{1}\").", arraDescriptionString, applicationProductId));
            }
        }

        /// <summary>
        /// Verifies that the licensing source's list of valid application versions for the activated license contains the specified application version.
        ///
        /// Note: This method could be made public if it is deemed useful to do so in the future.
        /// </summary>
        /// <param name="licenseInfoSource">The license information source whose version locking information should be verified.</param>
        /// <param name="applicationVersion">The application version against which the maximum license-allowed version should be checked for version menting the maximum version
        /// locking constraint (if the license is version locked at all).</param>
        private static void VerifyValidApplicationVersionFeature(ILicenseInfoSource licenseInfoSource, string applicationVersion)
        {
            Debug.LogVerbose("Verifying valid application version license feature...");

            if (licenseInfoSource.QueryLicenseIsVersionLocked())
            {
                Debug.LogVerbose("License is version locked.  Checking if application version meets version locking constraints from license...");

                string maximumValidVersion = licenseInfoSource.QueryLicenseMaximumValidVersion();
                Debug.LogVerbose("Checking if application version (\"{0}\") is less than or equal to maximum valid version specified in license (\"{1}\")...", applicationVersion, maximumValidVersion);

                int versionComparisonResult = 1;

                try
                {
                    // Any parse failure of either version string is wrapped as an internal
                    // licensing error rather than treated as a version mismatch.
                    versionComparisonResult = CompareVersionStrings(applicationVersion, maximumValidVersion);
                }
                catch (Exception exception)
                {
                    throw new GenericInternalLicensingException(string.Format("Failed to compare application version (\"{0}\") to maximum valid version specified in license (\"{1}\") while verifying if" + " application version meets maximum version version locking constraint.", applicationVersion, maximumValidVersion), exception);
                }

                // Equal versions pass, including ones that differ only by trailing zero
                // components; for example, "1.2" and "1.2.0" compare as equal.
                if (versionComparisonResult > 0)
                {
                    Debug.LogVerbose("Application version (\"{0}\") is greater than maximum valid version specified in license (\"{1}\").  License is not valid for this application.", applicationVersion, maximumValidVersion);
                    throw new ApplicationVersionNotValidForLicenseException(string.Format("Verifying valid application version license feature failed.  Application version (\"{0}\") is greater than maximum valid version specified in license (\"{1}\").", applicationVersion, maximumValidVersion));
                }
                else
                {
                    Debug.LogVerbose("Application version (\"{0}\") is less than or equal to maximum valid version specified in license (\"{1}\").  Application meets version locking contraints from license.", applicationVersion, maximumValidVersion);
                }
            }
            else
            {
                Debug.LogVerbose("License is not version locked.  Not checking if application version meets version locking constraints.");
            }
        }

        /// <summary>
        /// Compares two version strings of the form "\d+(?:\.\d+)*" (where \d+ represents a series of one or more digits, (?:\.\d+)* is a non-capturing group that matches a period, \., followed by one or
        /// one or more digits, \d+, which may occur zero or more times due to the ending asterisk, * (i.e. the group "(:?\.\d+)*" may match zero or more times) and all of this is enclosed within the
        /// "start of expression" and "end of expression" anchors, '^' and '$' respectively (i.e. the entire expression must match the entire input.
        /// </summary>
        /// <param name="versionString0">The version string to be compared for equality/inequality or size with versionString1.</param>
        /// <param name="versionString1">The version string to be compared for equality/inequality or size with versionString0.</param>
        /// <returns>-1 if (versionString0 &lt; versionString1), 0 if (versionString0 == versionString1), and 1 if (versionString0 > versionString1).</returns>
        /// <exception cref="FormatException">Thrown if a dot-separated component of versionString0 or versionString1 is not an unsigned 32-bit integer.</exception>
        private static int CompareVersionStrings(string versionString0, string versionString1)
        {
            Debug.LogVerbose("Comparing version strings \"{0}\" and \"{1}\"...", versionString0, versionString1);

            List<uint> versionList0 = ParseVersionString(versionString0);
            List<uint> versionList1 = ParseVersionString(versionString1);

            Debug.LogVerbose(() => string.Format("Parsed version strings to integer component lists:\nVersion Component List 0 = {{ {0} }}\nVersion Component List 1 = {{ {1} }}", string.Join(", ", versionList0.Select((uint c) => c.ToString()).ToArray()), string.Join(", ", versionList1.Select((uint c) => c.ToString()).ToArray())));

            // Make the shorter of the two lists the same length as the longer list by "padding" the shorter list with zeroes.
            // For example, if versionList0 is { 1, 2 } and versionList1 is { 1, 2, 1 }, versionList0 will be padded with zeroes via this logic to make it the same size as versionList1 (which is larger).
            List<uint> shortVersionList = null;
            List<uint> longVersionList = null;

            if (versionList0.Count < versionList1.Count)
            {
                shortVersionList = versionList0;
                longVersionList = versionList1;
            }
            else
            {
                shortVersionList = versionList1;
                longVersionList = versionList0;
            }

            // The padding changes the parsed list in place; this is harmless because the lists are
            // local. Example: {1, 2} against {1, 2, 1} becomes {1, 2, 0} and compares as -1.
            shortVersionList.AddRange(Enumerable.Repeat(0U, longVersionList.Count - shortVersionList.Count));

            Debug.LogVerbose(() => string.Format("Version component lists after padding:\nVersion Component List 0 = {{ {0} }}\nVersion Component List 1 = {{ {1} }}", string.Join(", ", versionList0.Select((uint c) => c.ToString()).ToArray()), string.Join(", ", versionList1.Select((uint c) => c.ToString()).ToArray())));

            // Note:  These should be guaranteed to be the same size due to the "padding" logic just above.
            Debug.Assert(versionList0.Count == versionList1.Count, "Version component lists are not equal after padding the shorter of the two lists to be the same length as the longer of the two lists");

            // Now that the shorter of the two lists has been padded with zeroes to be the same length as the longer of the two lists, compare the
            // two lists to find out if the lists are equal, if the list that the first version string was parsed to is less than the list that the second
            // version string was parsed to, or if the list that the first version string was parsed to is greater than the list that the second version
            // string was parsed to.

            for (int listIndex = 0; listIndex < versionList0.Count; listIndex++)
            {
                uint versionList0Component = versionList0[listIndex];
                uint versionList1Component = versionList1[listIndex];

                if (versionList0Component < versionList1Component)
                {
                    Debug.LogVerbose("Version string \"{0}\" is less than version string \"{1}\".", versionString0, versionString1);
                    return -1;
                }
                else if (versionList0Component > versionList1Component)
                {
                    Debug.LogVerbose("Version string \"{0}\" is greater than version string \"{1}\".", versionString0, versionString1);
                    return 1;
                }
            }

            Debug.LogVerbose("Version strings \"{0}\" and \"{1}\" are equal.", versionString0, versionString1);
            return 0;
        }

        /// <summary>
        /// Parses a version string into its component dot-separated integer values.  For example, parsing the version string "1.2.3" results in a list
        /// of the three integers { 1, 2, 3 }.
        /// </summary>
        /// <param name="versionString">The version string to be parsed to integer values.  The version string is assumed to match the regular expression "\d+(?:\.\d+)*" (where \d+ represents
        /// a series of one or more digits, (?:\.\d+)* is a non-capturing group that matches a period, \., followed by one or one or more digits, \d+, which may occur zero or more times due
        /// to the ending asterisk, * (i.e. the group "(:?\.\d+)*" may match zero or more times) and all of this is enclosed within the "start of expression" and "end of expression" anchors,
        /// '^' and '$' respectively (i.e. the entire expression must match the entire input).</param>
        /// <returns>A list of the integer version component values of the specified version string.</returns>
        /// <exception cref="FormatException">If a dot-separated component of the version string is not an unsigned 32-bit integer.</exception>
        private static List<uint> ParseVersionString(string versionString)
        {
            // NumberStyles.None rejects signs, spaces and separators, and an empty component such
            // as in "1..2" or "" fails. All such failures, and values above 4294967295, surface as
            // FormatException.
            return versionString.Split(new char[] { '.' }).Select(delegate (string componentString)
            {
                try
                {
                    return uint.Parse(componentString, NumberStyles.None, CultureInfo.InvariantCulture);
                }
                catch (FormatException exception)
                {
                    throw new FormatException(string.Format("Failed to parse version string \"{0}\" because component \"{1}\" is not an integer", versionString, componentString), exception);
                }
                catch (OverflowException exception)
                {
                    throw new FormatException(string.Format("Failed to parse version string \"{0}\" because component \"{1}\" represents an integer that is too large to fit in a" + " 32-bit unsigned integer", versionString, componentString), exception);
                }
            }).ToList();
        }

        /// <summary>
        /// Verifies that the licensing source reports the activated license is not expired (or is still within the license expiration grace period).
        ///
        /// Note: This method could be made public if it is deemed useful to do so in the future.
        /// </summary>
        /// <param name="licenseInfoSource">The license information source whose expiration information should be verified.</param>
        private static LicenseVerificationResult VerifyExpirationFeature(TurboActivateWrapper turboActivate, ILicenseInfoSource licenseInfoSource, ILicensingStateStorage stateStorage)
        {
            Debug.LogVerbose("Verifying expiration license feature...");

            if (!licenseInfoSource.QueryLicenseIsExpiring())
            {
                Debug.LogVerbose("License is a non-expiring license.  Not checking if expiration date/time has passed.");
                return new LicenseVerificationResult();
            }

            // Assume license license expiration warning and shouldn't be displayed until proven otherwise.
            LicenseVerificationResult result = new LicenseVerificationResult();

            Debug.LogVerbose("License is an expiring license.  Checking if expiration date/time has passed.");

            DateTime licenseExpirationDateTime = licenseInfoSource.QueryLicenseExpirationDateTime();
            Debug.LogVerbose("License expiration date/time:  {0:yyyy-MM-dd HH:mm:ss} UTC", licenseExpirationDateTime);


            DateTime licenseExpirationCheckDateTime = DateTime.UtcNow;
            result.LicenseExpirationCheckDateTime = licenseExpirationCheckDateTime;

            // Past the expiration date, the license stays usable until the expiration grace period
            // ends. The normal period is 28 days (2,419,200 seconds); accelerated, it is 15
            // minutes.
            if (turboActivate.CheckDateExpired(licenseExpirationDateTime))
            {
                Debug.LogVerbose("License expiration date/time has passed (expiration date/time = {0:yyyy-MM-dd HH:mm:ss} UTC, current date/time = {1:yyyy-MM-dd HH:mm:ss} UTC).  Checking whether expiration grace period has passed...", licenseExpirationDateTime, licenseExpirationCheckDateTime);

                // License expiration date/time has been reached.  Determine whether license expiration grace period has elapsed (or whether we are still in it).

                DateTime licenseExpirationGracePeriodEndDateTime = licenseExpirationDateTime.AddSeconds(GetLicenseExpirationGracePeriodSeconds());
                Debug.LogVerbose("License expiration grace period end date/time:  {0:yyyy-MM-dd HH:mm:ss} UTC", licenseExpirationGracePeriodEndDateTime);


                if (turboActivate.CheckDateExpired(licenseExpirationGracePeriodEndDateTime))
                {
                    Debug.LogVerbose("License has expired (expiration date/time = {0:yyyy-MM-dd HH:mm:ss} UTC, grace period end date/time = {1:yyyy-MM-dd HH:mm:ss} UTC, current date/time = {2:yyyy-MM-dd HH:mm:ss} UTC).", licenseExpirationDateTime, licenseExpirationGracePeriodEndDateTime, licenseExpirationCheckDateTime);
                    throw new LicenseExpiredException(licenseExpirationDateTime, licenseExpirationGracePeriodEndDateTime, licenseExpirationCheckDateTime, string.Format("Verifying expiration license feature failed.  License has expired (expiration date/time = {0:yyyy-MM-dd HH:mm:ss} UTC, grace period end date/time = {1:yyyy-MM-dd HH:mm:ss} UTC, current date/time = {2:yyyy-MM-dd HH:mm:ss} UTC).", licenseExpirationDateTime, licenseExpirationGracePeriodEndDateTime, licenseExpirationCheckDateTime));
                }
                else
                {
                    Debug.LogVerbose("License has expired, but is within license expiration grace period (expiration date/time = {0:yyyy-MM-dd HH:mm:ss} UTC, grace period end date/time = {1:yyyy-MM-dd HH:mm:ss} UTC, current date/time = {2:yyyy-MM-dd HH:mm:ss} UTC).  Treating license as not expired.", licenseExpirationDateTime, licenseExpirationGracePeriodEndDateTime, licenseExpirationCheckDateTime);

                    // License has expired, but we're still in the grace period.  We will still show a warning so the end-user is aware that the license has expired.

                    TimeSpan timeToExpirationGracePeriodExpiration = licenseExpirationGracePeriodEndDateTime - licenseExpirationCheckDateTime;
                    // The remaining days are rounded up, so 2.1 days left is reported as 3, and
                    // any time left at all is at least 1.
                    int daysRemaining = (int)Math.Ceiling(timeToExpirationGracePeriodExpiration.TotalDays);

                    Debug.LogVerbose("Time remaining in license expiration grace period:  {0} ({1} total seconds, {2} total days)", timeToExpirationGracePeriodExpiration, timeToExpirationGracePeriodExpiration.TotalSeconds, daysRemaining);


                    // Alert periods are counted from local midnight of the expiration day.
                    // Example: with a 86400-second period, a check 33 hours after that midnight
                    // falls in index 1. Every new index produces one warning.
                    DateTime licenseExpirationLocalDateTimeWithoutTimeComponent = licenseExpirationDateTime.ToLocalTime().Date;
                    TimeSpan timeSpanFromLicenseExpirationDateToLicenseExpirationCheckDate = licenseExpirationCheckDateTime.ToLocalTime() - licenseExpirationLocalDateTimeWithoutTimeComponent;
                    int licenseExpirationAlertPeriodIndex = (int)Math.Floor(timeSpanFromLicenseExpirationDateToLicenseExpirationCheckDate.TotalSeconds / GetLicenseExpirationAlertPeriodSeconds());

                    int? lastShownLicenseExpirationAlertIndex = GetLicenseExpirationLastShownAlertIndexState(stateStorage);
                    // With no stored index, -1 is used. The check time is at or after the
                    // expiration, which is after that midnight, so the index is at least 0 and the
                    // first check in grace always warns.
                    int lastShownLicenseExpirationAlertIndexValue = lastShownLicenseExpirationAlertIndex ?? -1;

                    // Display the license expiration warning if it has not yet been shown for the current alert period (or, if no warning has been issued before).
                    if (lastShownLicenseExpirationAlertIndexValue != licenseExpirationAlertPeriodIndex)
                    {
                        Debug.LogVerbose("\"License in expiration grace period\" warning not yet shown for current alert period.  Requesting that warning be shown indicating that there are {0} days remaining in license expiration grace period (time remaining in grace period = {1} [{2} total seconds], expiration date/time = {3:yyyy-MM-dd HH:mm:ss} UTC, grace period end date/time = {4:yyyy-MM-dd HH:mm:ss} UTC, current date/time = {5:yyyy-MM-dd HH:mm:ss} UTC, last shown alert period index = {6}, current alert period index = {7}).", daysRemaining, timeToExpirationGracePeriodExpiration, timeToExpirationGracePeriodExpiration.TotalSeconds, licenseExpirationDateTime, licenseExpirationGracePeriodEndDateTime, licenseExpirationCheckDateTime, lastShownLicenseExpirationAlertIndexValue, licenseExpirationAlertPeriodIndex);

                        result.ShouldDisplayLicenseInExpirationGracePeriodWarning = true;
                        result.LicenseExpirationGracePeriodDaysRemaining = daysRemaining;

                        // Store the current license expiration alert index as the last alert index.
                        SetLicenseExpirationLastShownAlertIndexState(stateStorage, licenseExpirationAlertPeriodIndex);
                    }
                    else
                    {
                        Debug.LogVerbose("\"License in expiration grace period\" warning already shown for current alert period.  Not requesting that warning be shown (time remaining in grace period = {0} [{1} total seconds, {2} total days], expiration date/time = {3:yyyy-MM-dd HH:mm:ss} UTC, grace period end date/time = {4:yyyy-MM-dd HH:mm:ss} UTC, current date/time = {5:yyyy-MM-dd HH:mm:ss} UTC, last shown alert period index = {6}, current alert period index = {7}).", timeToExpirationGracePeriodExpiration, timeToExpirationGracePeriodExpiration.TotalSeconds, daysRemaining, licenseExpirationDateTime, licenseExpirationGracePeriodEndDateTime, licenseExpirationCheckDateTime, lastShownLicenseExpirationAlertIndexValue, licenseExpirationAlertPeriodIndex);
                    }

                    return result;
                }
            }
            else
            {
                bool shouldDisplayExpirationWarning = false;
                int licenseExpirationDaysRemaining = 0;

                Debug.LogVerbose("Checking if third expiration warning should be shown...");
                // The thresholds are tried nearest first (7, then 30, then 60 days before expiry).
                // All three share one last-shown time, so the latest threshold crossed decides
                // whether a warning is due.
                CheckForExpirationWarning(turboActivate, stateStorage, licenseExpirationCheckDateTime, licenseExpirationDateTime, GetLicenseExpirationWarningThirdAlertSecondsFromExpiration(), out shouldDisplayExpirationWarning, out licenseExpirationDaysRemaining);

                Debug.LogVerbose("{0} third expiration warning to be shown.", shouldDisplayExpirationWarning ? "Requesting" : "Not requesting");

                if (!shouldDisplayExpirationWarning)
                {
                    Debug.LogVerbose("Checking if second expiration warning alert should be shown...");

                    CheckForExpirationWarning(turboActivate, stateStorage, licenseExpirationCheckDateTime, licenseExpirationDateTime, GetLicenseExpirationWarningSecondAlertSecondsFromExpiration(), out shouldDisplayExpirationWarning, out licenseExpirationDaysRemaining);

                    Debug.LogVerbose("{0} second expiration warning to be shown.", shouldDisplayExpirationWarning ? "Requesting" : "Not requesting");
                }

                if (!shouldDisplayExpirationWarning)
                {
                    Debug.LogVerbose("Checking if first expiration warning alert should be shown...");
                    CheckForExpirationWarning(turboActivate, stateStorage, licenseExpirationCheckDateTime, licenseExpirationDateTime, GetLicenseExpirationWarningFirstAlertSecondsFromExpiration(), out shouldDisplayExpirationWarning, out licenseExpirationDaysRemaining);

                    Debug.LogVerbose("{0} first expiration warning to be shown.", shouldDisplayExpirationWarning ? "Requesting" : "Not requesting");
                }

                // Only one warning flag is set. The days remaining come from the threshold that
                // fired, and stay 0 when none did.
                result.ShouldDisplayLicenseExpirationWarning = shouldDisplayExpirationWarning;
                result.LicenseExpirationDaysRemaining = licenseExpirationDaysRemaining;
            }

            return result;
        }

        private static void CheckForExpirationWarning(TurboActivateWrapper turboActivate, ILicensingStateStorage stateStorage, DateTime expirationCheckDateTime, DateTime expirationDateTime, uint warningSecondsFromExpiration, out bool shouldDisplayExpirationWarning, out int licenseExpirationDaysRemaining)
        {
            shouldDisplayExpirationWarning = false;
            licenseExpirationDaysRemaining = 0;

            // The threshold is subtracted as whole seconds. The largest normal value, 5,184,000
            // (60 days), fits in int.
            DateTime expirationWarningDateTime = expirationDateTime.Subtract(new TimeSpan(0, 0, (int)warningSecondsFromExpiration));

            if (turboActivate.CheckDateExpired(expirationWarningDateTime))
            {
                DateTime? expirationWarningLastShownDateTime = GetLicenseExpirationWarningLastShownDateTimeState(stateStorage);

                Debug.LogVerbose(string.Format("Last expiration warning shown date/time:  \"{0}\"", expirationWarningLastShownDateTime ?? default(DateTime)));

                // A warning is due only when nothing was recorded as shown after this threshold
                // began, so each threshold warns at most once.
                if (expirationWarningDateTime >= (expirationWarningLastShownDateTime ?? default(DateTime)))
                {
                    TimeSpan timeRemainingToLicenseExpiration = expirationDateTime - expirationCheckDateTime;
                    // The value is rounded up as in the grace branch; for example, 6.2 days left
                    // is reported as 7.
                    int daysRemaining = (int)Math.Ceiling(timeRemainingToLicenseExpiration.TotalDays);

                    Debug.LogVerbose("Detected that license expiration warning should be shown.  License will expire in {0} days.  (time remaining until license expires = {1} [{2} total seconds, {3} total days], expiration date/time = {4:yyyy-MM-dd HH:mm:ss} UTC, current date/time = {5:yyyy-MM-dd HH:mm:ss} UTC, last expiration warning shown date/time = {6}, expiration warning date/time = {7:yyyy-MM-dd HH:mm:ss}, expiration warning time before expiration = {8} seconds).", daysRemaining, timeRemainingToLicenseExpiration, timeRemainingToLicenseExpiration.TotalSeconds, timeRemainingToLicenseExpiration.TotalDays, expirationDateTime, expirationCheckDateTime, (expirationWarningLastShownDateTime == null) ? "<No previous warning shown>" : string.Format("{0:yyyy-MM-dd HH:mm:ss} UTC", expirationWarningLastShownDateTime), expirationWarningDateTime, warningSecondsFromExpiration);

                    shouldDisplayExpirationWarning = true;
                    licenseExpirationDaysRemaining = daysRemaining;

                    // The check time, not the threshold time, is stored, so later checks in the
                    // same window see the warning as already shown.
                    SetLicenseExpirationWarningLastShownDateTimeState(stateStorage, expirationCheckDateTime);
                }
            }
        }

        private static DateTime? GetLicenseGenuineCheckLastSuccessfulDateTimeState(ILicensingStateStorage stateStorage)
        {
            return GetDateTimeState(stateStorage, LicenseGenuineCheckLastSuccessfulDateTimeStateKey);
        }

        private static void SetLicenseGenuineCheckLastSuccessfulDateTimeState(ILicensingStateStorage stateStorage, DateTime? dateTime)
        {
            SetDateTimeState(stateStorage, LicenseGenuineCheckLastSuccessfulDateTimeStateKey, dateTime);
        }

        private static DateTime? GetLicenseGenuineCheckGracePeriodStartDateTimeState(ILicensingStateStorage stateStorage)
        {
            return GetDateTimeState(stateStorage, LicenseGenuineCheckGracePeriodStartDateTimeStateKey);
        }

        private static void SetLicenseGenuineCheckGracePeriodStartDateTimeState(ILicensingStateStorage stateStorage, DateTime? dateTime)
        {
            SetDateTimeState(stateStorage, LicenseGenuineCheckGracePeriodStartDateTimeStateKey, dateTime);
        }

        private static DateTime? GetLicenseExpirationWarningLastShownDateTimeState(ILicensingStateStorage stateStorage)
        {
            return GetDateTimeState(stateStorage, LicenseExpirationWarningLastShownDateTimeStateKey);
        }

        private static void SetLicenseExpirationWarningLastShownDateTimeState(ILicensingStateStorage stateStorage, DateTime? dateTime)
        {
            SetDateTimeState(stateStorage, LicenseExpirationWarningLastShownDateTimeStateKey, dateTime);
        }

        private static int? GetLicenseExpirationLastShownAlertIndexState(ILicensingStateStorage stateStorage)
        {
            return GetIntState(stateStorage, LicenseExpirationLastShownAlertIndexStateKey);
        }

        private static void SetLicenseExpirationLastShownAlertIndexState(ILicensingStateStorage stateStorage, int? value)
        {
            SetIntState(stateStorage, LicenseExpirationLastShownAlertIndexStateKey, value);
        }

        /// <summary>
        /// Storage failures are logged and swallowed. A failed read returns null, which callers
        /// treat as "no value".
        /// </summary>
        private static int? GetIntState(ILicensingStateStorage stateStorage, string stateKey)
        {
            Debug.LogVerbose("Getting int state for key \"{0}\"...", stateKey);

            int? stateValue = null;

            try
            {
                stateValue = stateStorage.GetIntState(stateKey);
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception thrown while trying to get integer value for state key \"{0}\":", stateKey);
                Debug.LogException(exception);
            }

            Debug.LogVerbose("Got int state for key \"{0}\":  {1}", stateKey, stateValue != null ? stateValue.ToString() : "<no value>");

            return stateValue;
        }

        /// <summary>
        /// As with date/time state, a null value removes the key and write failures are only
        /// logged.
        /// </summary>
        private static void SetIntState(ILicensingStateStorage stateStorage, string stateKey, int? value)
        {
            Debug.LogVerbose("Setting int state for key \"{0}\" to value {1}...", stateKey, value != null ? value.ToString() : "<no value (key/value pair in state will be removed)>");

            try
            {
                stateStorage.SetIntState(stateKey, value);
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception thrown while trying to set integer value for state key \"{0}\" (value = {1}):", stateKey, (value != null) ? value.ToString() : "<no value (key/value pair in state would have been removed)>");
                Debug.LogException(exception);
            }

            Debug.LogVerbose("Set integer state for key \"{0}\" to value {1}.", stateKey, value != null ? value.ToString() : "<no value (key/value pair in state was removed)>");
        }

        /// <summary>
        /// A failed read gives null, the same as an absent key. For the last-success key, this
        /// forces a server check.
        /// </summary>
        private static DateTime? GetDateTimeState(ILicensingStateStorage stateStorage, string stateKey)
        {
            Debug.LogVerbose("Getting date/time state for key \"{0}\"...", stateKey);

            DateTime? stateValue = null;

            try
            {
                stateValue = stateStorage.GetDateTimeState(stateKey);
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception thrown while trying to get date/time value for state key \"{0}\":", stateKey);
                Debug.LogException(exception);
            }

            Debug.LogVerbose("Got date/time state for key \"{0}\":  {1}", stateKey, stateValue != null ? stateValue.Value.ToString("yyyy-MM-dd HH:mm:ss") : "<no value>");

            return stateValue;
        }

        /// <summary>
        /// A null value asks storage to remove the key. A failed write is only logged, so the
        /// stored state can stay stale.
        /// </summary>
        private static void SetDateTimeState(ILicensingStateStorage stateStorage, string stateKey, DateTime? value)
        {
            Debug.LogVerbose("Setting date/time state for key \"{0}\" to value {1}...", stateKey, value != null ? value.Value.ToString("yyyy-MM-dd HH:mm:ss") : "<no value (key/value pair in state will be removed)>");

            try
            {
                stateStorage.SetDateTimeState(stateKey, value);
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception thrown while trying to set date/time value for state key \"{0}\" (value = {1}):", stateKey, (value != null) ? value.ToString() : "<no value (key/value pair in state would have been removed)>");
                Debug.LogException(exception);
            }

            Debug.LogVerbose("Set date/time state for key \"{0}\" to value {1}.", stateKey, value != null ? value.Value.ToString("yyyy-MM-dd HH:mm:ss") : "<no value (key/value pair in state was removed)>");
        }

        private static uint GetLicenseGenuineCheckSecondsBetweenChecks()
        {
            return IsAcceleratedTimeScaleEnabled() ? LicenseGenuineCheckSecondsBetweenChecksAccelerated : LicenseGenuineCheckSecondsBetweenChecks;
        }

        private static uint GetLicenseGenuineCheckGracePeriodSeconds()
        {
            return IsAcceleratedTimeScaleEnabled() ? LicenseGenuineCheckGracePeriodSecondsAccelerated : LicenseGenuineCheckGracePeriodSeconds;
        }

        private static uint GetLicenseExpirationWarningFirstAlertSecondsFromExpiration()
        {
            return IsAcceleratedTimeScaleEnabled() ? LicenseExpirationWarningFirstAlertSecondsFromExpirationAccelerated : LicenseExpirationWarningFirstAlertSecondsFromExpiration;
        }

        private static uint GetLicenseExpirationWarningSecondAlertSecondsFromExpiration()
        {
            return IsAcceleratedTimeScaleEnabled() ? LicenseExpirationWarningSecondAlertSecondsFromExpirationAccelerated : LicenseExpirationWarningSecondAlertSecondsFromExpiration;
        }

        private static uint GetLicenseExpirationWarningThirdAlertSecondsFromExpiration()
        {
            return IsAcceleratedTimeScaleEnabled() ? LicenseExpirationWarningThirdAlertSecondsFromExpirationAccelerated : LicenseExpirationWarningThirdAlertSecondsFromExpiration;
        }

        private static uint GetLicenseExpirationGracePeriodSeconds()
        {
            return IsAcceleratedTimeScaleEnabled() ? LicenseExpirationGracePeriodSecondsAccelerated : LicenseExpirationGracePeriodSeconds;
        }

        private static uint GetLicenseExpirationAlertPeriodSeconds()
        {
            return IsAcceleratedTimeScaleEnabled() ? LicenseExpirationAlertPeriodSecondsAccelerated : LicenseExpirationAlertPeriodSeconds;
        }

        /// <summary>
        /// Determines whether or not the accelerated licensing time scale is enabled.  When the accelerated licensing time scale is enabled,
        /// licensing-related time values such as license genuine check intervals and grace periods, as well as license expiration grace periods
        /// and alert periods, are shortened, which makes it possible to manually test these aspects of an application's licensing implementation.
        /// </summary>
        private static bool IsAcceleratedTimeScaleEnabled()
        {
            // The command line is read again on every call, so every getter reflects the current
            // process arguments.
            var commandLineArgs = new List<string>(Environment.GetCommandLineArgs());
            var isAcceleratedTimeScaleEnabled = commandLineArgs.Contains(EnableAcceleratedLicensingTimeScaleCommandLineArg);

            if (isAcceleratedTimeScaleEnabled)
            {
                Debug.LogVerbose("Accelerated licensing time scale is enabled.");
            }

            return isAcceleratedTimeScaleEnabled;
        }

        private static DateTime GetDateTimeUtcMinValue()
        {
            // Tick 0 with UTC kind is the earliest representable date/time, used as an "always in
            // the past" marker.
            return new DateTime(0, DateTimeKind.Utc);
        }
    }
}
