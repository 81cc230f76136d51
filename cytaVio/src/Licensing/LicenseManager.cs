using System;
using System.Collections.Generic;
using cytaVio.Common.Win32;
using cytaVio.Licensing.Internal;
using cytaVio.Licensing.Internal.Fallback;
using cytaVio.Licensing.Internal.LimeLm.TurboActivate;
using cytaVio.Logging;

namespace cytaVio.Licensing
{
    /// <summary>
    /// A class with the primary interface for performing cytaVio licensing operations (such as verifying or activating a
    /// license).
    /// </summary>
    public class LicenseManager : IDisposable
    {
        #region Public methods

        /// <summary>
        /// Create and initialize a new instance of the <see cref="LicenseManager"/> class.  Note that this method must be
        /// run asynchronously, because creation and initialization may take a while and must be run on the internal
        /// LicenseManager worker thread.
        /// </summary>
        /// <param name="applicationProductId">The Product ID of the application that's making the licensing operations.
        /// </param>
        /// <param name="applicationVersion">The version of the application that's making the licensing operations in
        /// Major.Minor.Point.PrereleaseExtra format (such as "1.2.3b".</param>
        /// <param name="limeLmProductVersionGuid">The GUID of the current LimeLM product version.</param>
        /// <param name="limeLmProductVersionTurboActivateDatFilePath">The absolute path to the file in which the TurboActivate
        /// library should store license data.</param>
        /// <param name="cytaVioSystemSerialNumber">The cytaVio system serial number.</param>
        /// <param name="stateStorage">The licensing state storage to use.</param>
        /// <param name="completionCallback">A callback that will be called when the LicenseManager creation/
        /// initialization has completed (either successfully or with an error).</param>
        public static void Create(string applicationProductId, string applicationVersion, string limeLmProductVersionGuid,
            string limeLmProductVersionTurboActivateDatFilePath, string cytaVioSystemSerialNumber,
            ILicensingStateStorage stateStorage, Action<Exception, LicenseManager> completionCallback)
        {
            Debug.LogVerbose("Creating and initializing LicenseManager...");

            // The constructor only stores arguments and takes a worker thread handle; loading the
            // native libraries and building the licensing objects happens later on the worker
            // thread, so the instance is not usable until the completion callback reports success.
            var licenseManager = new LicenseManager(applicationProductId, applicationVersion, limeLmProductVersionGuid,
                limeLmProductVersionTurboActivateDatFilePath, cytaVioSystemSerialNumber, stateStorage);

            // Initialization is enqueued like every other operation, so any request made after
            // Create returns is queued behind it and cannot run against uninitialized fields.
            licenseManager.RunOnWorkerThread(() =>
            {
                licenseManager.InitializeOnWorkerThread();

                // The callback runs inside the work function, so an exception it throws is caught
                // by RunOnWorkerThread and routed to the error branch below, which then reports a
                // second time with an error and disposes the instance the caller already received.
                completionCallback(null, licenseManager);
            }, e =>
            {
                // The raw completion callback is used here rather than a safe wrapper, so each
                // call to it is guarded by hand to keep an exception from escaping the worker
                // thread's work item.
                try
                {
                    completionCallback(e, null);
                }
                catch (Exception completionCallbackException)
                {
                    try
                    {
                        Debug.LogError(new
                        {
                            Message = "Calling completion callback failed after license manager intialization failed.",
                            InitializationError = e,
                            CompletionCallbackError = completionCallbackException
                        });
                    }
                    catch (Exception)
                    {
                        // We can't do much if logging fails
                    }
                }

                // Logging is wrapped separately so that a logging failure cannot stop the Dispose
                // call below from releasing the native library handles.
                try
                {
                    Debug.LogError(new
                    {
                        Message = "Initializing license manager failed.  Disposing of license manager...",
                        Error = e
                    });
                }                
                catch (Exception)
                {
                    // We can't do much if logging fails
                }
                
                // Dispose runs on the worker thread itself here; it frees whatever libraries were
                // loaded before the failure, since each handle is freed only when it is non-zero.
                licenseManager.Dispose();
            }, "initializing license manager on licensing thread");
        }

        /// <summary>
        /// Queries the currently stored license key, if any.  This is the license key saved to that is saved to the
        /// license storage file if a license is currently activated.  This is <b>not</b> the same as the license key
        /// that's stored in the fallback licensing system, which is always the activated license key when a license is
        /// activated.
        /// </summary>
        /// <param name="completionCallback">A callback that will be called when the queyr has completed (either
        /// successfully or with an error).  Passed the currently stored license key or null if there is no stored
        /// license key.</param>
        public void QueryStoredLicenseKey(Action<Exception, string> completionCallback)
        {
            // The wrapper catches and logs exceptions thrown by the caller's callback, so a faulty
            // callback cannot reach RunOnWorkerThread and trigger a second call with an error.
            var safeCompletionCallback = CreateSafeCompletionCallbackWrapper<Exception, string>(
                nameof(QueryStoredLicenseKey), completionCallback);

            RunOnWorkerThread(() =>
            {
                QueryStoredLicenseKeyOnWorkerThread(safeCompletionCallback);
            }, e =>
            {
                // Any exception from the work, including one from the stored-key query, arrives
                // here already wrapped as a licensing exception, and the caller receives null for
                // the key.
                safeCompletionCallback(e, null);
            }, "querying stored license key");
        }

        /// <summary>
        /// Queries the currently activated license key, if any.
        /// </summary>
        /// <param name="completionCallback">A callback that will be called when the query has completed (either
        /// successfully or with an error).  Passed the currently activated license key or null if there is no activated
        /// license key.</param>
        public void QueryActivatedLicenseKey(Action<Exception, string> completionCallback)
        {
            var safeCompletionCallback = CreateSafeCompletionCallbackWrapper<Exception, string>(
                nameof(QueryActivatedLicenseKey), completionCallback);

            RunOnWorkerThread(() =>
            {
                // Unlike the stored-key query, this selects TurboActivate or the fallback system
                // according to which reports an active license.
                QueryActivatedLicenseKeyOnWorkerThread(safeCompletionCallback);
            }, e =>
            {
                safeCompletionCallback(e, null);
            }, "querying activated license key");
        }

        /// <summary>
        /// Queries the expiration time of the currently activated license, if any.  If the activated license is not
        /// an expiring license then null will be returned.
        ///
        /// The expiration time is absolute – it is specified as an exact date/time, not as a duration from the time of
        /// license activation.  Expiring licenses are not restricted to expiring a given number of days after
        /// activation, any date/time may be specified.
        /// </summary>
        /// <param name="completionCallback">A callback that will be called when the query has completed (either
        /// successfully or with an error).  Passed the expiration date/time of the currently activated license or null
        /// if no license is activated or the activated license is not an expiring license.</param>
        public void QueryLicenseExpirationDateTime(Action<Exception, DateTime?> completionCallback)
        {
            var safeCompletionCallback = CreateSafeCompletionCallbackWrapper<Exception, DateTime?>(
                nameof(QueryLicenseExpirationDateTime), completionCallback);

            RunOnWorkerThread(() =>
            {
                // Returns null both when the license does not expire and when the fallback source
                // is chosen and holds nothing expiring.
                QueryLicenseExpirationDateTimeOnWorkerThread(safeCompletionCallback);
            }, e =>
            {
                safeCompletionCallback(e, null);
            }, "querying license expiration date/time");
        }

        /// <summary>
        /// Queries the valid feature IDs for the currently activated license.
        /// </summary>
        /// <param name="completionCallback">A callback that will be called when the query has completed (either
        /// successfully or with an error).  Passed a list of the valid feature IDs for the currently activated license,
        /// or null if no license is activated.</param>
        public void QueryLicenseValidFeatureIds(Action<Exception, IList<string>> completionCallback)
        {
            var safeCompletionCallback = CreateSafeCompletionCallbackWrapper<Exception, IList<string>>(
                nameof(QueryLicenseValidFeatureIds), completionCallback);

            RunOnWorkerThread(() =>
            {
                QueryLicenseValidFeatureIdsOnWorkerThread(safeCompletionCallback);
            }, e =>
            {
                safeCompletionCallback(e, null);
            }, "querying valid feature IDs for license");
        }

        /// <summary>
        /// Verifies the currently activated license, if any.
        ///
        /// Note that when checking whether a license is activated this method only queries TurboActivate, which handles
        /// bookkeping about which license is active automatically.  Licenses activated via the fallback licensing
        /// system are not queried by this method and are not verified by this method.
        /// </summary>
        /// <param name="completionCallback">A callback that will be called when the verification has completed (either
        /// successfully or with an error).</param>
        public void VerifyLicense(Action<Exception, ILicenseVerificationResult> completionCallback)
        {
            var safeCompletionCallback = CreateSafeCompletionCallbackWrapper<Exception, ILicenseVerificationResult>(
                nameof(VerifyLicense), completionCallback);

            RunOnWorkerThread(() =>
            {
                // Verification also refreshes the fallback activation data afterwards, so a
                // successful TurboActivate verification keeps the fallback copy current.
                VerifyLicenseOnWorkerThread(safeCompletionCallback);
            }, e =>
            {
                safeCompletionCallback(e, null);
            }, "verifying license");
        }

        /// <summary>
        /// Checks a license for updates.  Forces a refresh of information about the license from the server.
        /// 
        /// Note that when checking for updates on a license this method only queries TurboActivate, which handles
        /// bookkeeping about which license is active automatically.  Licenses activated via the fallback licensing
        /// system are not queried by this method and are not checked for updates by this method.
        /// </summary>
        /// <param name="completionCallback">A callback that will be called when the verification check has completed
        /// (either successfully or with an error).</param>
        public void CheckForLicenseUpdates(Action<Exception, ILicenseVerificationResult> completionCallback)
        {
            var safeCompletionCallback = CreateSafeCompletionCallbackWrapper<Exception, ILicenseVerificationResult>(
                nameof(CheckForLicenseUpdates), completionCallback);

            RunOnWorkerThread(() =>
            {
                // Same as VerifyLicense except that it forces a server refresh, so it can fail
                // with connection errors when offline.
                CheckForLicenseUpdatesOnWorkerThread(safeCompletionCallback);
            }, e =>
            {
                safeCompletionCallback(e, null);
            }, "checking for license updates");
        }

        /// <summary>
        /// Activate a license.  The license will be activated for the time of the activation duration specified in the
        /// license key.  Uses the license key passed.
        /// </summary>
        /// <param name="licenseKey">The license key to activate.</param>
        /// <param name="completionCallback">A callback that will be called when license activation has completed (either
        /// successfully or with an error).  The license verification result is passed if activation is successful.</param>
        public void ActivateLicense(string licenseKey, Action<Exception, ILicenseVerificationResult> completionCallback)
        {
            var safeCompletionCallback = CreateSafeCompletionCallbackWrapper<Exception, ILicenseVerificationResult>(
                nameof(ActivateLicense), completionCallback);

            RunOnWorkerThread(() =>
            {
                // An existing activation is deactivated first, so a failed activation of the new
                // key leaves no license active at all.
                ActivateLicenseOnWorkerThread(licenseKey, safeCompletionCallback);
            }, e =>
            {
                safeCompletionCallback(e, null);
            }, "activating license");
        }

        /// <summary>
        /// Deactivates the currently activated license.
        ///
        /// This method returns successfully even if there is no license currently activated.
        ///
        /// Note that when deactivating a license this method will perform bookkeeping in both TurboActivate, which
        /// will always handle bookkeeping about which license is active automatically since it is the latest licensing
        /// management system, and in the fallback licensing system, in case the active license was activated via the
        /// fallback licensing system.
        /// </summary>
        /// <param name="completionCallback">A callback that will be called when deactivation has completed (either
        /// successfully or with an error).</param>
        public void DeactivateLicense(Action<Exception> completionCallback)
        {
            var safeCompletionCallback = CreateSafeCompletionCallbackWrapper<Exception>(nameof(DeactivateLicense),
                completionCallback);

            RunOnWorkerThread(() =>
            {
                // Deactivation clears both TurboActivate and the fallback store, then resets the
                // stored verification state.
                DeactivateLicenseOnWorkerThread(safeCompletionCallback);
            }, e =>
            {
                safeCompletionCallback(e);
            }, "deactivating license");
        }

        /// <summary>
        /// Disposes of this LicenseManager instance.
        ///
        /// This method will block until the worker thread has finished processing all enqueued work, which could block
        /// for a relatively long amount of time.
        /// </summary>
        public void Dispose()
        {
            // Each handle is zeroed only after a successful free, so calling Dispose again retries
            // only the frees that failed and never frees a released handle twice.
            if (_turboActivateNativeLibraryHandle != IntPtr.Zero)
            {
                try
                {
                    Windows.FreeLibrary(_turboActivateNativeLibraryHandle);
                    _turboActivateNativeLibraryHandle = IntPtr.Zero;
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to free LimeLM TurboActivate native library DLL handle:");
                    Debug.LogException(e);
                }
            }
            
            if (_cytaVioLicensingNativeLibraryHandle != IntPtr.Zero)
            {
                try
                {
                    Windows.FreeLibrary(_cytaVioLicensingNativeLibraryHandle);
                    _cytaVioLicensingNativeLibraryHandle = IntPtr.Zero;
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to free cytaVio Licensing native library DLL handle:");
                    Debug.LogException(e);
                }
            }

            // The worker thread handle is disposed last; per the summary this blocks until queued
            // work finishes, so calling Dispose from inside a worker callback other than the
            // Create error path needs care.
            _workerThread.Dispose();
        }

        #endregion

        #region Public properties

        /// <summary>
        /// When true, the verification calls below pass this flag through so feature checks are
        /// skipped; it is read at each call, so changing it affects only work that runs later.
        /// </summary>
        internal bool ShouldSkipLicenseFeatureVerification { get; set; }

        #endregion

        #region Private methods

        #region Internal methods

        internal void QueryInternalLicenseActivationState(Action<Exception, InternalLicenseActivationState>
            completionCallback)
        {
            var safeCompletionCallback = CreateSafeCompletionCallbackWrapper<Exception, InternalLicenseActivationState>(
                nameof(QueryInternalLicenseActivationState), completionCallback);

            RunOnWorkerThread(() =>
            {
                QueryInternalLicenseActivationStateOnWorkerThread(safeCompletionCallback);
            }, e =>
            {
                // On failure the caller receives NotActivated together with the exception, so the
                // state value must not be trusted without checking the error.
                safeCompletionCallback(e, InternalLicenseActivationState.NotActivated);
            }, "querying internal license activation state");
        }

        internal void QueryInternalLicenseInfo(Action<Exception, InternalLicenseInfo> completionCallback)
        {
            var safeCompletionCallback = CreateSafeCompletionCallbackWrapper<Exception, InternalLicenseInfo>(
                nameof(QueryInternalLicenseInfo), completionCallback);

            RunOnWorkerThread(() =>
            {
                QueryInternalLicenseInfoOnWorkerThread(safeCompletionCallback);
            }, e =>
            {
                safeCompletionCallback(e, null);
            }, "querying internal license info");
        }

        #endregion

        /// <summary>
        /// Both overloads swallow and log callback exceptions; they exist so public operations
        /// never report twice or let caller errors surface as licensing failures.
        /// </summary>
        private static Action<T1> CreateSafeCompletionCallbackWrapper<T1>(string methodName, Action<T1> completionCallback)
        {
            return (a1) =>
            {
                try
                {
                    completionCallback(a1);
                }
                catch (Exception completionCallbackException)
                {
                    Debug.LogError("Completion callback passed to method \"{0}\" threw an exception:", methodName);
                    Debug.LogException(completionCallbackException);
                }
            };
        }

        private static Action<T1, T2> CreateSafeCompletionCallbackWrapper<T1, T2>(string methodName,
            Action<T1, T2> completionCallback)
        {
            return (a1, a2) =>
            {
                try
                {
                    completionCallback(a1, a2);
                }
                catch (Exception completionCallbackException)
                {
                    Debug.LogError("Completion callback passed to method \"{0}\" threw an exception:", methodName);
                    Debug.LogException(completionCallbackException);
                }
            };
        }

        private LicenseManager(string applicationProductId, string applicationVersion, string limeLmProductVersionGuid,
            string limeLmProductVersionTurboActivateDatFilePath, string cytaVioSystemSerialNumber,
            ILicensingStateStorage stateStorage)
        {
            _applicationProductId = applicationProductId;
            _applicationVersion = applicationVersion;
            _limeLmProductVersionGuid = limeLmProductVersionGuid;
            _limeLmProductVersionTurboActivateDatFilePath = limeLmProductVersionTurboActivateDatFilePath;
            _cytaVioSystemSerialNumber = cytaVioSystemSerialNumber;
            // An empty serial number is allowed; it only produces a warning and is still passed on
            // to the fallback system and the extra activation data.
            if (string.IsNullOrEmpty(_cytaVioSystemSerialNumber))
            {
                Debug.LogWarning("No cytaVio system serial number specified when creating LicenseManager instance."
                    + "  cytaVio system serial number will not be available for licensing operations.");
            }
            _stateStorage = stateStorage;
            // The worker thread comes from a shared singleton, so several LicenseManager instances
            // serialize their work on the same thread.
            _workerThread = LicensingWorkerThreadSingleton.GetWorkerThreadHandle();
            ShouldSkipLicenseFeatureVerification = false;
        }

        private void RunOnWorkerThread(Action workFunc, Action<Exception> errorCompletionCallback, string whileString)
        {
            _workerThread.EnqueueWorkFunc(() =>
            {
                try
                {
                    workFunc();
                }
                catch (Exception e)
                {
                    // Exceptions are wrapped with the description of the operation so that callers
                    // receive a licensing exception even for unexpected failures.
                    var wrappedException = LicensingExceptionUtility.WrapNonLicensingException(e, whileString);

                    // This callback is not guarded here; every caller passes either a safe wrapper
                    // or, in Create, a callback with its own try/catch.
                    errorCompletionCallback(wrappedException);
                }
            });
        }

        private void InitializeOnWorkerThread()
        {
            Debug.Log(LogLevel.VERBOSE, "Initializing LicensingManager...");

            Debug.Log(LogLevel.VERBOSE, "Loading LimeLM TurboActivate native library DLL...");
            // The native DLLs are loaded explicitly before any TurboActivate object is created; a
            // zero handle aborts initialization with an exception that reaches Create's error
            // path.
            _turboActivateNativeLibraryHandle = LibraryHelper.LoadLibrary("TurboActivate.dll");
            if (_turboActivateNativeLibraryHandle != IntPtr.Zero)
            {
                Debug.Log(LogLevel.VERBOSE, "Successfully loaded LimeLM TurboActivate native library DLL.");
            }
            else
            {
                Debug.LogError("Failed to load LimeLM TurboActivate native library DLL.");

                throw new Exception("Failed to load LimeLM TurboActivate native library DLL.");
            }
            
            Debug.Log(LogLevel.VERBOSE, "Loading cytaVio Licensing native library DLL...");
            _cytaVioLicensingNativeLibraryHandle = LibraryHelper.LoadLibrary("cytaVioLicensing.dll");
            if (_cytaVioLicensingNativeLibraryHandle != IntPtr.Zero)
            {
                Debug.Log(LogLevel.VERBOSE, "Successfully loaded cytaVio Licensing native library DLL.");
            }
            else
            {
                Debug.LogError("Failed to load cytaVio Licensing native library DLL.");

                throw new Exception("Failed to load cytaVio Licensing native library DLL.");
            }

            // The fallback system and both info sources depend on this wrapper, so it must be
            // created before them.
            var turboActivate = new TurboActivate(_limeLmProductVersionGuid,
                _limeLmProductVersionTurboActivateDatFilePath);
            _turboActivate = new TurboActivateWrapper(turboActivate);

            _fallbackLicensingSystem = new FallbackLicensingSystem(_turboActivate, _cytaVioSystemSerialNumber);

            _turboActivateLicenseInfoSource = new TurboActivateLicenseInfoSource(_turboActivate);
            _fallbackLicensingSystemLicenseInfoSource =
                new FallbackLicensingSystemLicenseInfoSource(_fallbackLicensingSystem);
        }

        private void QueryStoredLicenseKeyOnWorkerThread(Action<Exception, string> completionCallback)
        {
            Debug.Log(LogLevel.VERBOSE, "Querying currently stored license key...");

            RunWithLicensingInfoLogging(() =>
            {
                QueryStoredLicenseKeyOnWorkerThreadInner(completionCallback);
            }, "querying stored license key");
        }

        private void QueryStoredLicenseKeyOnWorkerThreadInner(Action<Exception, string> completionCallback)
        {
            // This reads the key saved in TurboActivate even when it is not activated, and it
            // never consults the fallback store.
            var storedLicenseKey = _turboActivate.GetLicenseKey();
            completionCallback(null, storedLicenseKey);
        }

        private void QueryActivatedLicenseKeyOnWorkerThread(Action<Exception, string> completionCallback)
        {
            Debug.Log(LogLevel.VERBOSE, "Querying currently activated license key...");

            RunWithLicensingInfoLogging(() =>
            {
                QueryActivatedLicenseKeyOnWorkerThreadInner(completionCallback);
            }, "querying activated license key");
        }

        private void QueryActivatedLicenseKeyOnWorkerThreadInner(Action<Exception, string> completionCallback)
        {
            // The source is chosen by TurboActivate's activation state alone, so the fallback
            // source is used whenever TurboActivate reports nothing active, even if the fallback
            // store holds nothing either.
            var activeLicenseInfoSource = QueryActiveLicenseInfoSource();
            var activatedLicenseKey = activeLicenseInfoSource.QueryActivatedLicenseKey();
            completionCallback(null, activatedLicenseKey);
        }

        private void QueryLicenseExpirationDateTimeOnWorkerThread(Action<Exception, DateTime?> completionCallback)
        {
            Debug.Log(LogLevel.VERBOSE, "Querying expiration date/time for currently activated license...");

            var activeLicenseInfoSource = QueryActiveLicenseInfoSource();

            // The expiration time is read only for expiring licenses, so non-expiring licenses
            // report null rather than a placeholder date.
            if (!activeLicenseInfoSource.QueryLicenseIsExpiring())
            {
                completionCallback(null, null);
                return;
            }

            var licenseExpirationDateTime = activeLicenseInfoSource.QueryLicenseExpirationDateTime();
            completionCallback(null, licenseExpirationDateTime);
        }

        private void QueryLicenseValidFeatureIdsOnWorkerThread(Action<Exception, IList<string>> completionCallback)
        {
            Debug.Log(LogLevel.VERBOSE, "Querying valid feature IDs for currently activated license...");

            var licenseValidFeatureIds = QueryActiveLicenseInfoSource().QueryLicenseValidFeatureIds();

            completionCallback(null, licenseValidFeatureIds);
        }

        private void VerifyLicenseOnWorkerThread(Action<Exception, ILicenseVerificationResult> completionCallback)
        {
            Debug.Log(LogLevel.VERBOSE, "Verifying currently activated license...");

            RunWithLicensingInfoLogging(() =>
            {
                VerifyLicenseOnWorkerThreadInner(completionCallback);
            }, "verifying license");
        }

        private void VerifyLicenseOnWorkerThreadInner(Action<Exception, ILicenseVerificationResult> completionCallback)
        {
            var verificationResult = LicenseVerificationUtility.VerifyLicense(_turboActivate,
                _fallbackLicensingSystem, _stateStorage, _applicationProductId, _applicationVersion,
                checkForUpdates: false,
                ShouldSkipLicenseFeatureVerification);
            // This runs only after verification succeeds; if verification throws, the fallback
            // data is left as it was.
            _fallbackLicensingSystem.UpdateActivationDataIfChanged();
            completionCallback(null, verificationResult);
        }

        private void CheckForLicenseUpdatesOnWorkerThread(Action<Exception, ILicenseVerificationResult> completionCallback)
        {
            Debug.Log(LogLevel.VERBOSE, "Checking for updates to currently activated license...");

            RunWithLicensingInfoLogging(() =>
            {
                CheckForLicenseUpdatesOnWorkerThreadInner(completionCallback);
            }, "checking for license updates");
        }

        private void CheckForLicenseUpdatesOnWorkerThreadInner(Action<Exception, ILicenseVerificationResult> completionCallback)
        {
            var verificationResult = LicenseVerificationUtility.VerifyLicense(_turboActivate,
                _fallbackLicensingSystem, _stateStorage, _applicationProductId, _applicationVersion, checkForUpdates: true,
                ShouldSkipLicenseFeatureVerification);
            _fallbackLicensingSystem.UpdateActivationDataIfChanged();
            completionCallback(null, verificationResult);
        }

        private void ActivateLicenseOnWorkerThread(string licenseKey, Action<Exception, ILicenseVerificationResult>
            completionCallback)
        {
            Debug.Log(LogLevel.VERBOSE, "Attempting to activate license...");

            RunWithLicensingInfoLogging(() =>
            {
                ActivateLicenseOnWorkerThreadInner(licenseKey, completionCallback);
            }, "activating license");
        }

        private void ActivateLicenseOnWorkerThreadInner(string licenseKey,
            Action<Exception, ILicenseVerificationResult> completionCallback)
        {
            // The TurboActivate docs say that the expected workflow is to check and save license, and then activate it.
            // However, there's no way to check whether a key has been checked and saved already, and attempting to
            // check and save an already checked and saved license (even if it's an identical license) will cause a
            // failure.  So, if there's already a license activated in TurboActivate, we'll deactivate it first here.
            // This shouldn't be too big of a deal because callers should still be responsible for checking if a license
            // is already activated, so they'll generally ask to activate a new/different license key if a key is
            // already activated.
            if (QueryLicenseIsActivatedInternal())
            {
                // Deactivation happens first because checking and saving a key that is already
                // saved fails, and there is no way to ask whether a key has been saved.
                Debug.Log(LogLevel.VERBOSE, "Deactivating currently actcivated key before attempting to save new key...");

                DeactivateLicenseInternal();
            }

            Debug.Log(LogLevel.VERBOSE, "Reseting licensing state related to license verification...");
            // The stored verification state is cleared before the new key is saved, so state left
            // over from the previous license cannot affect verifying the new one.
            LicenseVerificationUtility.ResetLicenseVerificationLicensingState(_stateStorage);

            Debug.Log(LogLevel.VERBOSE, "Checking and saving license key...");
            // assume system scope
            if (!_turboActivate.CheckAndSaveLicenseKey(licenseKey, TurboActivateWrapper.LicenseKeyScope.System))
            {
                Debug.LogError("Failed to check and save license key before attempting to activate it.  This may"
                    + " indicate that saving the license key to disk failed for some reason or that the license"
                    + " key is not valid for the current product).");

                // Leaving out supplementary exception information here for now because the native API function being
                // called is a direct bool query, not an error throwing function, so there's no additional information
                // to provide
                throw new LicenseKeyCheckAndSaveException("Failed to check and save license key before attempting to"
                    + " activate it.  This may indicate that saving the license key to disk failed for some reason or"
                    + " that the license key is not valid for the current product).", null);
            }

            Debug.Log(LogLevel.VERBOSE, "Gathering extra license activation data...");
            // The extra data is built from the system serial number and sent with the activation;
            // an empty serial number still yields a value from the utility.
            var extraActivationDataString =
                LicenseExtraActivationDataUtility.ComputeExtraActivationDataString(_cytaVioSystemSerialNumber);

            Debug.Log(LogLevel.VERBOSE, "Activating saved license key...");
            _turboActivate.ActivateLicense(extraActivationDataString);
            Debug.Log(LogLevel.VERBOSE, "Activated saved license key.");

            Debug.Log(LogLevel.VERBOSE, "Verifying activated license key.");

            // The activation is verified at once with a forced server check; if that fails, the
            // key is deactivated so that no unverified activation is left behind.
            LicenseVerificationResult verificationResult = null;
            try
            {
                verificationResult = LicenseVerificationUtility.VerifyLicense(_turboActivate, _fallbackLicensingSystem,
                    _stateStorage, _applicationProductId, _applicationVersion,
                    checkForUpdates: true,
                    ShouldSkipLicenseFeatureVerification);
            }
            catch (Exception e)
            {
                Debug.LogError("Verifying activated license key failed:");
                Debug.LogException(e);
                Debug.LogError("Deactivating currently activated key because it could not be verified...");
                try
                {
                    DeactivateLicenseInternal();
                }
                catch (Exception deactivationException)
                {
                    Debug.LogError("Failed to deactivate license key that could not be verified.  The deactivation"
                        + " error is logged here and the verification error will be propagated.  Deactivation error:");
                    Debug.LogException(deactivationException);
                }

                // The verification error is rethrown even when deactivation also fails, so the
                // caller sees the original cause.
                throw;
            }

            // Fallback activation data is stored only after activation has been verified.
            _fallbackLicensingSystem.UpdateActivationDataIfChanged();
            completionCallback(null, verificationResult);
        }

        // NOTE: When acivation/deactivation is done TurboActivate offers options for "device limiting", which is synced
        // accross machines.  We currently do not use this feature because testing the exact behavior is a bit
        // complicated.  In the future, we may want to consider using this somehow to restrict the number of machines
        // that a license key activated by an end user can be used on at any given time.  We could potentially either
        // let a single license key be active on an arbitrary number of machines at a time, or expose the number of
        // machines as a license parameter about which we then would lock licenses down/verify something about- or even
        // just automatically deactivate a key on other machines if the maximum number of machines was exceeded and
        // activation is attempted on a different machine.  This should be investigated in the future, to make sure we
        // weren't missing a feature or layer of security there.
        private void DeactivateLicenseOnWorkerThread(Action<Exception> completionCallback)
        {
            Debug.Log(LogLevel.VERBOSE, "Deactivating currently activated license...");
            RunWithLicensingInfoLogging(() =>
            {
                DeactivateLicenseOnWorkerThreadInner(completionCallback);
            }, "deactivating license");
        }

        private void DeactivateLicenseOnWorkerThreadInner(Action<Exception> completionCallback)
        {
            // If deactivation throws, the verification state is not reset and the callback
            // receives the error through the outer wrapper.
            DeactivateLicenseInternal();

            Debug.Log(LogLevel.VERBOSE, "Reseting licensing state related to license verification...");
            LicenseVerificationUtility.ResetLicenseVerificationLicensingState(_stateStorage);

            completionCallback(null);
        }

        private void QueryInternalLicenseActivationStateOnWorkerThread(Action<Exception, InternalLicenseActivationState>
            completionCallback)
        {
            Debug.Log(LogLevel.VERBOSE, "Querying internal license activation state...");

            RunWithLicensingInfoLogging(() =>
            {
                QueryInternalLicenseActivationStateOnWorkerThreadInner(completionCallback);
            }, "querying internal license activation state");
        }

        private void QueryInternalLicenseActivationStateOnWorkerThreadInner(
            Action<Exception, InternalLicenseActivationState> completionCallback)
        {
            var licenseActivationState = InternalLicenseActivationState.NotActivated;

            // TurboActivate takes precedence: a license active there is always reported as the
            // TurboActivate state, even when fallback data exists as well.
            if (_turboActivate.IsLicenseActivated())
            {
                licenseActivationState = InternalLicenseActivationState.ActivatedTurboActivate;
            }
            else if (_fallbackLicensingSystem.CheckLicenseActivated())
            {
                licenseActivationState = InternalLicenseActivationState.ActivatedFallback;
            }

            completionCallback(null, licenseActivationState);
        }

        private void QueryInternalLicenseInfoOnWorkerThread(Action<Exception, InternalLicenseInfo> completionCallback)
        {
            Debug.Log(LogLevel.VERBOSE, "Querying internal info for currently activated license...");

            // The inner query reports through a callback, and this variable captures its result;
            // it stays null only when the callback reported an error and already told the caller.
            InternalLicenseActivationState? licenseActivationState = null;
            QueryInternalLicenseActivationStateOnWorkerThreadInner(
                (Exception e, InternalLicenseActivationState activationState) =>
                {
                    if (e != null)
                    {
                        completionCallback(
                            new Exception("Exception thrown while querying internal license activation state", e), null);
                        return;
                    }

                    licenseActivationState = activationState;
                });

            // The caller was already notified of the error inside the lambda, so this returns
            // without a second callback.
            if (licenseActivationState == null)
            {
                return;
            }

            if (licenseActivationState == InternalLicenseActivationState.NotActivated)
            {
                completionCallback(null, null);
                return;
            }

            // This selects the source again by TurboActivate state alone, which matches the
            // activation state computed above because both check TurboActivate first.
            var activeLicenseInfoSource = QueryActiveLicenseInfoSource();

            var licenseInfo = new InternalLicenseInfo();

            licenseInfo.LicenseActivationState = (InternalLicenseActivationState)licenseActivationState;

            licenseInfo.LicenseKey = activeLicenseInfoSource.QueryActivatedLicenseKey();

            if (licenseActivationState == InternalLicenseActivationState.ActivatedTurboActivate)
            {
                // Extra activation data exists only on TurboActivate activations; fallback
                // activations report null.
                licenseInfo.ExtraActivationData = _turboActivate.GetLicenseExtraActivationData();
            }
            else
            {
                licenseInfo.ExtraActivationData = null;
            }

            licenseInfo.ValidProductIds = activeLicenseInfoSource.QueryLicenseValidProductIds();

            // The maximum version is read only for version-locked licenses and is null otherwise,
            // the same pattern used for the expiration time below.
            if (activeLicenseInfoSource.QueryLicenseIsVersionLocked())
            {
                licenseInfo.MaximumValidVersion = activeLicenseInfoSource.QueryLicenseMaximumValidVersion();
            }
            else
            {
                licenseInfo.MaximumValidVersion = null;
            }

            if (activeLicenseInfoSource.QueryLicenseIsExpiring())
            {
                licenseInfo.ExpirationDateTime = activeLicenseInfoSource.QueryLicenseExpirationDateTime();
            }
            else
            {
                licenseInfo.ExpirationDateTime = null;
            }

            licenseInfo.ValidFeatureIds = activeLicenseInfoSource.QueryLicenseValidFeatureIds();

            completionCallback(null, licenseInfo);
        }

        private ILicenseInfoSource QueryActiveLicenseInfoSource()
        {
            var isTurboActivateActive = _turboActivate.IsLicenseActivated();

            if (isTurboActivateActive)
            {
                Debug.LogVerbose("Using TurboActivate license info source.");

                return _turboActivateLicenseInfoSource;
            }
            else
            {
                Debug.LogVerbose("Using fallback licensing system license info source.");

                return _fallbackLicensingSystemLicenseInfoSource;
            }
        }

        private bool QueryLicenseIsActivatedInternal()
        {
            Debug.LogVerbose("Querying whether is license is activated...");

            // This short-circuits, so the fallback store is only checked when TurboActivate
            // reports no active license.
            var isTurboActivateLicenseActivated = _turboActivate.IsLicenseActivated();

            if (isTurboActivateLicenseActivated)
            {
                Debug.LogVerbose("License activated in TurboActivate.");

                return true;
            }
            
            Debug.LogVerbose("License not activated in TurboActivate.  Querying whether license is activated in fallback" +
                             " licensing system...");
            var isFallbackLicenseActivated = _fallbackLicensingSystem.CheckLicenseActivated();
            if(isFallbackLicenseActivated)
            {
                Debug.LogVerbose("License activated in fallback licensing system.");

                return true;
            }

            Debug.LogVerbose("No license activated.");

            return false;
        }

        private void DeactivateLicenseInternal()
        {
            Debug.LogVerbose("Deactivating license in TurboActivate...");
            try
            {
                // TurboActivate is deactivated first; the fallback data is removed on every path,
                // and a failure there is rethrown except when TurboActivate already failed with an
                // error other than "not activated".
                _turboActivate.DeactivateLicense();
            }
            catch (LicenseNotActivatedException e)
            {
                Debug.LogError("Failed to deactivate license in TurboActivate because no license is currently activated."
                    + "  Not propagating failure exception because TurboActivate is already in the desired state (i.e."
                    + " there is already no license activated).  Error details:");
                Debug.LogException(e);
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to deactivate license in TurboActivate:");
                Debug.LogException(e);

                // Even when TurboActivate fails, the fallback copy is removed so that the fallback
                // system does not keep reporting a license as activated.
                Debug.LogVerbose("Deactivating license in fallback licensing system...");
                try
                {
                    _fallbackLicensingSystem.RemoveActivationData();
                }
                catch (Exception exceptionFromFallbackLicensingSystem)
                {
                    Debug.LogError("Failed to deactivate license in fallback licensing system.  Exception from"
                        + " TurboActivate failure will be propagated.  Error details:");
                    Debug.LogException(exceptionFromFallbackLicensingSystem);
                }

                // The TurboActivate exception is rethrown in preference to any fallback error,
                // which is only logged.
                throw;
            }

            Debug.LogVerbose("Deactivating license in fallback licensing system...");
            try
            {
                _fallbackLicensingSystem.RemoveActivationData();
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to deactivate license in fallback licensing system:");
                Debug.LogException(e);

                throw;
            }
        }

        private void LogSystemInformation(string whenString)
        {
            Debug.Log(LogLevel.VERBOSE, "System information that may affect licensing ({0}):", whenString);
            try
            {
                LicensingSystemInformationUtility.LogLicensingSystemInformation(LogLevel.VERBOSE);
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to log system information that may affect licensing ({0}):", whenString);
                Debug.LogException(e);
            }
        }

        private void LogLicenseStorageFilesInfo(string whenString)
        {
            Debug.Log(LogLevel.VERBOSE, "License storage files info {0}:", whenString);
            try
            {
                LicenseDataFileUtility.LogLicenseStorageFilesInfo(LogLevel.VERBOSE, LogLevel.DEBUG9,
                    _limeLmProductVersionGuid);
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to log license storage file info {0}:", whenString);
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Both logging helpers catch their own exceptions, so diagnostics never change an
        /// operation's outcome; the "after" log runs in a finally block so it appears even when the
        /// action throws.
        /// </summary>
        private void RunWithLicensingInfoLogging(Action performActionFunc, string actionString)
        {
            var beforeString = $"before {actionString}";
            LogSystemInformation(beforeString);
            LogLicenseStorageFilesInfo(beforeString);

            try
            {
                performActionFunc();
            }
            finally
            {
                LogLicenseStorageFilesInfo($"after {actionString}");
            }
        }

        #endregion

        #region Private fields

        private static readonly DebugLogger Debug = Log.Debug(typeof(LicenseManager));

        private readonly string _applicationProductId;
        private readonly string _applicationVersion;

        private readonly string _limeLmProductVersionGuid;
        private readonly string _limeLmProductVersionTurboActivateDatFilePath;

        private readonly string _cytaVioSystemSerialNumber;

        private readonly ILicensingStateStorage _stateStorage;

        private readonly LicensingWorkerThreadSingleton.IWorkerThreadHandle _workerThread;

        private IntPtr _turboActivateNativeLibraryHandle;
        private IntPtr _cytaVioLicensingNativeLibraryHandle;

        private TurboActivateWrapper _turboActivate;
        private FallbackLicensingSystem _fallbackLicensingSystem;

        private TurboActivateLicenseInfoSource _turboActivateLicenseInfoSource;
        private FallbackLicensingSystemLicenseInfoSource _fallbackLicensingSystemLicenseInfoSource;

        #endregion

        #region Private types

        internal class InternalLicenseInfo
        {
            public InternalLicenseActivationState LicenseActivationState { get; set; }
            public string LicenseKey { get; set; }
            public string ExtraActivationData { get; set; }
            public IList<string> ValidProductIds { get; set; }
            public string MaximumValidVersion { get; set; }
            public DateTime? ExpirationDateTime { get; set; }
            public IList<string> ValidFeatureIds { get; set; }
        }

        internal enum InternalLicenseActivationState
        {
            NotActivated,
            ActivatedTurboActivate,
            ActivatedFallback
        }

        #endregion
    }
}
