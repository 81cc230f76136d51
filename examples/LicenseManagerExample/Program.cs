/*
 * Example driver for LicenseManager. After checking its arguments, it sends logging to a file
 * journal and creates the manager through the callback API. It then runs the operations one after
 * another inside a using block. Wait turns each callback into a blocking call, prints one line per
 * operation and yields default(T) on error, so a failed operation never stops the rest. Only a
 * missing argument or a failed Create gives exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using cytaVio.Licensing;
using cytaVio.Logging;
using cytaVio.Logging.Journals;

namespace LicenseManagerExample
{
    /// <summary>
    /// Usage: LicenseManagerExample.exe PRODUCT_VERSION_GUID [LICENSE_KEY]
    /// Runs each licensing operation once and prints its answer; the debug log goes to Log-*.txt.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: LicenseManagerExample.exe PRODUCT_VERSION_GUID [LICENSE_KEY]");
                return 1;
            }

            // Logging is set up before Create so that records made while creating the manager
            // reach the file.
            Log.Options.Journal = new FileSystemJournal("Log-{#}.txt");
            Log.Options.DetailLevel = LogLevel.VERBOSE;

            var licenseManager = Wait<LicenseManager>("Create", callback => LicenseManager.Create(
                "example-product", "1.0.0", args[0], Path.GetFullPath("TurboActivate.dat"), "example-serial",
                new JsonFileLicensingStateStorage(Path.GetFullPath("LicensingState.json")), callback));
            // Create's callback brought an error instead of a manager, and Wait has already
            // printed it.
            if (licenseManager == null)
            {
                return 1;
            }

            using (licenseManager)
            {
                Wait<ILicenseVerificationResult>("VerifyLicense", licenseManager.VerifyLicense);
                Wait<string>("QueryStoredLicenseKey", licenseManager.QueryStoredLicenseKey);
                Wait<string>("QueryActivatedLicenseKey", licenseManager.QueryActivatedLicenseKey);
                Wait<DateTime?>("QueryLicenseExpirationDateTime", licenseManager.QueryLicenseExpirationDateTime);
                Wait<IList<string>>("QueryLicenseValidFeatureIds", licenseManager.QueryLicenseValidFeatureIds);
                Wait<ILicenseVerificationResult>("CheckForLicenseUpdates", licenseManager.CheckForLicenseUpdates);
                // With no key argument, an empty string is passed.
                Wait<ILicenseVerificationResult>("ActivateLicense",
                    callback => licenseManager.ActivateLicense(args.Length > 1 ? args[1] : "", callback));
                // DeactivateLicense reports only an error, so the adapter passes "done" as the
                // result for Wait to print.
                Wait<object>("DeactivateLicense", callback => licenseManager.DeactivateLicense(e => callback(e, "done")));
            }

            return 0;
        }

        /// <summary>
        /// The start action must invoke the callback exactly once. Result blocks until it does, and
        /// a second call makes SetResult or SetException throw.
        /// </summary>
        private static T Wait<T>(string operation, Action<Action<Exception, T>> start)
        {
            var completion = new TaskCompletionSource<T>();
            start((error, result) =>
            {
                if (error == null)
                {
                    completion.SetResult(result);
                }
                else
                {
                    completion.SetException(error);
                }
            });

            try
            {
                var result = completion.Task.Result;
                var list = result as IList<string>;
                // Null prints as "null", a list of strings a and b prints as "[a, b]", and
                // anything else uses ToString.
                Console.WriteLine("{0}: {1}", operation,
                    result == null ? "null" : list != null ? "[" + string.Join(", ", list) + "]" : result.ToString());
                return result;
            }
            catch (AggregateException aggregate)
            {
                // Result wraps the error in an AggregateException. Its inner exception is the one
                // given to the callback, and only a LicensingException supplies a code.
                var error = aggregate.InnerException;
                var licensingError = error as LicensingException;
                Console.WriteLine("{0}: error {1}: {2}", operation, licensingError != null ? licensingError.Code : "-", error.Message);
                return default(T);
            }
        }
    }
}
