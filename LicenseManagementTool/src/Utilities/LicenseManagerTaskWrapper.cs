using System;
using System.Threading.Tasks;
using cytaVio.Licensing;

namespace cytaVio.LicenseManagementTool.Utilities
{
    /// <summary>
    /// Offers the callback operations of a <see cref="LicenseManager"/> as tasks.  An error passed to an
    /// operation's completion callback faults its task.
    /// </summary>
    internal class LicenseManagerTaskWrapper : IDisposable
    {
        private readonly LicenseManager _licenseManager;

        private LicenseManagerTaskWrapper(LicenseManager licenseManager)
        {
            _licenseManager = licenseManager;
        }

        /// <summary>
        /// Creates a <see cref="LicenseManager"/> (see <see cref="LicenseManager.Create"/>) and wraps it.
        /// </summary>
        public static Task<LicenseManagerTaskWrapper> CreateAsync(string applicationProductId,
            string applicationVersion, string limeLmProductVersionGuid, string turboActivateDatFilePath,
            string cytaVioSystemSerialNumber, ILicensingStateStorage stateStorage)
        {
            return RunAsync<LicenseManagerTaskWrapper>(completionCallback => LicenseManager.Create(
                applicationProductId, applicationVersion, limeLmProductVersionGuid, turboActivateDatFilePath,
                cytaVioSystemSerialNumber, stateStorage, (exception, licenseManager) => completionCallback(exception,
                    (exception == null) ? new LicenseManagerTaskWrapper(licenseManager) : null)));
        }

        /// <summary>
        /// See <see cref="LicenseManager.QueryInternalLicenseActivationState"/>.
        /// </summary>
        public Task<LicenseManager.InternalLicenseActivationState> QueryInternalLicenseActivationStateAsync()
        {
            return RunAsync<LicenseManager.InternalLicenseActivationState>(
                _licenseManager.QueryInternalLicenseActivationState);
        }

        /// <summary>
        /// See <see cref="LicenseManager.QueryInternalLicenseInfo"/>.
        /// </summary>
        public Task<LicenseManager.InternalLicenseInfo> QueryInternalLicenseInfoAsync()
        {
            return RunAsync<LicenseManager.InternalLicenseInfo>(_licenseManager.QueryInternalLicenseInfo);
        }

        /// <summary>
        /// See <see cref="LicenseManager.QueryStoredLicenseKey"/>; the result is null when no key is stored.
        /// </summary>
        public Task<string> QueryStoredLicenseKeyAsync()
        {
            return RunAsync<string>(_licenseManager.QueryStoredLicenseKey);
        }

        /// <summary>
        /// See <see cref="LicenseManager.ActivateLicense"/>.
        /// </summary>
        public Task<ILicenseVerificationResult> ActivateLicenseAsync(string licenseKey)
        {
            return RunAsync<ILicenseVerificationResult>(
                completionCallback => _licenseManager.ActivateLicense(licenseKey, completionCallback));
        }

        /// <summary>
        /// See <see cref="LicenseManager.DeactivateLicense"/>.
        /// </summary>
        public Task DeactivateLicenseAsync()
        {
            return RunAsync<object>(completionCallback =>
                _licenseManager.DeactivateLicense(exception => completionCallback(exception, null)));
        }

        /// <summary>
        /// See <see cref="LicenseManager.CheckForLicenseUpdates"/>.
        /// </summary>
        public Task<ILicenseVerificationResult> CheckForLicenseUpdatesAsync()
        {
            return RunAsync<ILicenseVerificationResult>(_licenseManager.CheckForLicenseUpdates);
        }

        /// <summary>
        /// Disposes of the wrapped <see cref="LicenseManager"/> (waits for its queued work).
        /// </summary>
        public void Dispose()
        {
            _licenseManager.Dispose();
        }

        // Starts an operation with a completion callback that completes the returned task.  Continuations run off
        // the licensing worker thread, which completes the tasks.
        private static Task<TResult> RunAsync<TResult>(Action<Action<Exception, TResult>> start)
        {
            var completionSource =
                new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);

            start((exception, result) =>
            {
                if (exception != null)
                {
                    completionSource.TrySetException(exception);
                }
                else
                {
                    completionSource.TrySetResult(result);
                }
            });

            return completionSource.Task;
        }
    }
}
