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
            var completionSource = CreateCompletionSource<LicenseManagerTaskWrapper>();

            LicenseManager.Create(applicationProductId, applicationVersion, limeLmProductVersionGuid,
                turboActivateDatFilePath, cytaVioSystemSerialNumber, stateStorage,
                (exception, licenseManager) => Complete(completionSource, exception,
                    () => new LicenseManagerTaskWrapper(licenseManager)));

            return completionSource.Task;
        }

        /// <summary>
        /// See <see cref="LicenseManager.QueryInternalLicenseActivationState"/>.
        /// </summary>
        public Task<LicenseManager.InternalLicenseActivationState> QueryInternalLicenseActivationStateAsync()
        {
            var completionSource = CreateCompletionSource<LicenseManager.InternalLicenseActivationState>();
            _licenseManager.QueryInternalLicenseActivationState(
                (exception, state) => Complete(completionSource, exception, () => state));
            return completionSource.Task;
        }

        /// <summary>
        /// See <see cref="LicenseManager.QueryInternalLicenseInfo"/>.
        /// </summary>
        public Task<LicenseManager.InternalLicenseInfo> QueryInternalLicenseInfoAsync()
        {
            var completionSource = CreateCompletionSource<LicenseManager.InternalLicenseInfo>();
            _licenseManager.QueryInternalLicenseInfo(
                (exception, info) => Complete(completionSource, exception, () => info));
            return completionSource.Task;
        }

        /// <summary>
        /// See <see cref="LicenseManager.QueryStoredLicenseKey"/>; the result is null when no key is stored.
        /// </summary>
        public Task<string> QueryStoredLicenseKeyAsync()
        {
            var completionSource = CreateCompletionSource<string>();
            _licenseManager.QueryStoredLicenseKey(
                (exception, licenseKey) => Complete(completionSource, exception, () => licenseKey));
            return completionSource.Task;
        }

        /// <summary>
        /// See <see cref="LicenseManager.ActivateLicense"/>.
        /// </summary>
        public Task<ILicenseVerificationResult> ActivateLicenseAsync(string licenseKey)
        {
            var completionSource = CreateCompletionSource<ILicenseVerificationResult>();
            _licenseManager.ActivateLicense(licenseKey,
                (exception, result) => Complete(completionSource, exception, () => result));
            return completionSource.Task;
        }

        /// <summary>
        /// See <see cref="LicenseManager.DeactivateLicense"/>.
        /// </summary>
        public Task DeactivateLicenseAsync()
        {
            var completionSource = CreateCompletionSource<object>();
            _licenseManager.DeactivateLicense(
                exception => Complete(completionSource, exception, () => null));
            return completionSource.Task;
        }

        /// <summary>
        /// See <see cref="LicenseManager.CheckForLicenseUpdates"/>.
        /// </summary>
        public Task<ILicenseVerificationResult> CheckForLicenseUpdatesAsync()
        {
            var completionSource = CreateCompletionSource<ILicenseVerificationResult>();
            _licenseManager.CheckForLicenseUpdates(
                (exception, result) => Complete(completionSource, exception, () => result));
            return completionSource.Task;
        }

        /// <summary>
        /// Disposes of the wrapped <see cref="LicenseManager"/> (waits for its queued work).
        /// </summary>
        public void Dispose()
        {
            _licenseManager.Dispose();
        }

        // Continuations run off the licensing worker thread, which completes the tasks.
        private static TaskCompletionSource<TResult> CreateCompletionSource<TResult>()
        {
            return new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private static void Complete<TResult>(TaskCompletionSource<TResult> completionSource, Exception exception,
            Func<TResult> resultFunc)
        {
            if (exception != null)
            {
                completionSource.TrySetException(exception);
            }
            else
            {
                completionSource.TrySetResult(resultFunc());
            }
        }
    }
}
