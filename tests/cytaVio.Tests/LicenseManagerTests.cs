/*
 * Drives LicenseManager through each public operation for a fresh product version GUID with no
 * licence activated, checking the error codes, null answers and files each operation leaves
 * behind. Every asynchronous operation reports through an (error, result) callback, and Call turns
 * that callback into a blocking call so a test can assert on both values. Each test instance gets
 * its own temporary directory, file journal and licence files. The global log options are set in
 * the constructor and cleared in Dispose, which is why the class joins the non-parallel "Log"
 * collection. Two tests also check the extra activation data string and the network adapter list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using cytaVio.Common.Win32;
using cytaVio.Licensing;
using cytaVio.Licensing.Internal;
using cytaVio.Logging;
using cytaVio.Logging.Journals;
using Xunit;
using Environment = System.Environment;

namespace cytaVio.Tests
{
    /// <summary>
    /// Every operation of <see cref="LicenseManager"/> on a machine where nothing is activated.
    /// </summary>
    [Collection("Log")]
    public class LicenseManagerTests : IDisposable
    {
        /// <summary>
        /// A fresh directory per test instance holds the journal files, the TurboActivate.dat path
        /// and the JSON state file, and Dispose deletes it recursively.
        /// </summary>
        private readonly string _directory = TestFiles.NewDirectory();
        /// <summary>
        /// Licence file paths are made under a new random product version GUID, so each test starts
        /// with no key, activation or fallback data; disposing it removes those files again.
        /// </summary>
        private readonly LicenceFiles _licenceFiles = new LicenceFiles();
        private readonly FileSystemJournal _journal;
        /// <summary>
        /// Create sets this field so that Dispose can release the manager even when an assertion
        /// fails before the test disposes it.
        /// </summary>
        private LicenseManager _licenseManager;

        public LicenseManagerTests()
        {
            _journal = new FileSystemJournal(Path.Combine(_directory, "Log-{#}.txt"));
            Log.Options.Journal = _journal;
            // Verbose detail for the whole cytaVio prefix lets the licensing records that the
            // journal-reading tests look for reach the file.
            Log.Options.DetailLevels["cytaVio"] = LogLevel.VERBOSE;
        }

        /// <summary>
        /// The order matters: the manager is disposed while the journal is still attached, then the
        /// journal is detached from the global options before it is disposed, so no later record
        /// targets it. The directory is deleted last, after the files in it are closed.
        /// </summary>
        public void Dispose()
        {
            _licenseManager?.Dispose();
            Log.Options.Journal = null;
            Log.Options.DetailLevels.Clear();
            _journal.Dispose();
            _licenceFiles.Dispose();
            Directory.Delete(_directory, true);
        }

        /// <summary>
        /// Runs a callback-style operation and blocks until its callback fires, then returns the
        /// result and hands the error back through the out parameter. If the callback never fires,
        /// the test fails after one minute. A second callback would make SetResult throw, since a
        /// TaskCompletionSource completes only once.
        /// </summary>
        private static T Call<T>(Action<Action<Exception, T>> operation, out Exception error)
        {
            var done = new TaskCompletionSource<Tuple<Exception, T>>();
            operation((e, result) => done.SetResult(Tuple.Create(e, result)));
            Assert.True(done.Task.Wait(TimeSpan.FromMinutes(1)), "The operation did not complete.");
            error = done.Task.Result.Item1;
            return done.Task.Result.Item2;
        }

        private LicenseManager Create()
        {
            Exception error;
            // Every manager in these tests uses product version 1.2.3, the test GUID, serial-1 and
            // files under the test directory, and creation itself must report no error.
            _licenseManager = Call<LicenseManager>(callback => LicenseManager.Create("product", "1.2.3",
                _licenceFiles.ProductVersionGuid, Path.Combine(_directory, "TurboActivate.dat"), "serial-1",
                new JsonFileLicensingStateStorage(Path.Combine(_directory, "LicensingState.json")), callback), out error);
            Assert.Null(error);
            return _licenseManager;
        }

        private string JournalText()
        {
            // The journal is disposed before reading so that what it wrote is closed out; nothing
            // in the same test should log to it afterwards.
            _journal.Dispose();
            // All files matching Log-*.txt are joined with newlines, so a test can search the
            // journal without knowing how many files it spans.
            return string.Join("\n", Directory.GetFiles(_directory, "Log-*.txt").Select(File.ReadAllText));
        }

        private static void AssertRefused(Exception error, string code)
        {
            // Fails if the error is null or not a LicensingException, then compares its Code, for
            // example LIC1035.
            Assert.Equal(code, Assert.IsAssignableFrom<LicensingException>(error).Code);
        }

        [Fact]
        public void CreateLoadsTheNativeLibrariesAndDisposeStopsTheWorkerThread()
        {
            // Raises the cytaVio level to DebugLogger.LevelLogVerbose so the library-loading and
            // worker-thread messages asserted below are written.
            Log.Options.DetailLevels["cytaVio"] = DebugLogger.LevelLogVerbose;
            var licenseManager = Create();

            licenseManager.Dispose();

            // After Dispose the manager rejects further operations by throwing at once, not by
            // reporting through the callback.
            Assert.Throws<InvalidOperationException>(() => licenseManager.QueryStoredLicenseKey((e, key) => { }));
            var journal = JournalText();
            Assert.Contains("Successfully loaded LimeLM TurboActivate native library DLL.", journal);
            Assert.Contains("Successfully loaded cytaVio Licensing native library DLL.", journal);
            Assert.Contains("Got null work func.  Exiting worker thread.", journal);
            // No record may report a failure to free a library during Dispose.
            Assert.DoesNotContain("Failed to free", journal);

            // The licensing DLL must still be loadable by name after Dispose; the handle is freed
            // right away so the test adds no lasting reference.
            var handle = LibraryHelper.LoadLibrary(new[] { "cytaVioLicensing.dll" }, new[] { LibraryHelper.KeywordAssembly }, true, false);
            Assert.NotEqual(IntPtr.Zero, handle);
            Windows.FreeLibrary(handle);
        }

        [Fact]
        public void StoredLicenseKeyIsNullWithoutAKeyFileAndTheKeyWithOne()
        {
            var licenseManager = Create();
            Exception error;

            Assert.Null(Call<string>(licenseManager.QueryStoredLicenseKey, out error));
            Assert.Null(error);

            // The stored file ends with a newline, but the query answers the bare key, so the
            // trailing newline is not part of the answer.
            _licenceFiles.Write(_licenceFiles.KeyStorageFile, "AAAA-BBBB-CCCC-DDDD\n");
            Assert.Equal("AAAA-BBBB-CCCC-DDDD", Call<string>(licenseManager.QueryStoredLicenseKey, out error));
            Assert.Null(error);
        }

        [Fact]
        public void ActivatedLicenseQueriesAnswerNullWhenNothingIsActivated()
        {
            var licenseManager = Create();
            Exception keyError, expirationError, featuresError;

            Assert.Null(Call<string>(licenseManager.QueryActivatedLicenseKey, out keyError));
            Assert.Null(Call<DateTime?>(licenseManager.QueryLicenseExpirationDateTime, out expirationError));
            Assert.Null(Call<IList<string>>(licenseManager.QueryLicenseValidFeatureIds, out featuresError));
            // The ?? chain yields null only when all three errors are null; otherwise it reports
            // the first one that is set.
            Assert.Null(keyError ?? expirationError ?? featuresError);
        }

        [Fact]
        public void VerifyingOrCheckingForUpdatesIsRefusedAsNotActivated()
        {
            var licenseManager = Create();
            Exception verifyError, updateError;

            // VerifyLicense answers a null result alongside its refusal, while the update check's
            // result is not asserted.
            Assert.Null(Call<ILicenseVerificationResult>(licenseManager.VerifyLicense, out verifyError));
            Call<ILicenseVerificationResult>(licenseManager.CheckForLicenseUpdates, out updateError);

            AssertRefused(verifyError, "LIC1035");
            AssertRefused(updateError, "LIC1035");
        }

        [Fact]
        public void ActivatingAKeyIsRefusedAndNothingIsStored()
        {
            var licenseManager = Create();
            Exception error, storedKeyError;

            Call<ILicenseVerificationResult>(
                callback => licenseManager.ActivateLicense("AAAA-BBBB-CCCC-DDDD", callback), out error);

            // A refused activation must leave no stored key behind.
            AssertRefused(error, "LIC1040");
            Assert.Null(Call<string>(licenseManager.QueryStoredLicenseKey, out storedKeyError));
        }

        [Fact]
        public void DeactivatingSucceedsAndEmptiesTheFallbackActivationData()
        {
            var licenseManager = Create();
            _licenceFiles.Write(_licenceFiles.FallbackActivationDataFile, "not activation data");

            Exception error;
            // DeactivateLicense reports only an error, so its callback is adapted to Call with a
            // null result.
            Call<object>(callback => licenseManager.DeactivateLicense(e => callback(e, null)), out error);

            Assert.Null(error);
            // FileInfo.Length throws if the file is missing, so a zero length means the fallback
            // file was kept but emptied.
            Assert.Equal(0, new FileInfo(_licenceFiles.FallbackActivationDataFile).Length);
        }

        [Fact]
        public void InternalActivationStateIsNotActivatedAndThereIsNoLicenseInfo()
        {
            var licenseManager = Create();
            Exception stateError, infoError;

            Assert.Equal(LicenseManager.InternalLicenseActivationState.NotActivated,
                Call<LicenseManager.InternalLicenseActivationState>(licenseManager.QueryInternalLicenseActivationState, out stateError));
            Assert.Null(Call<LicenseManager.InternalLicenseInfo>(licenseManager.QueryInternalLicenseInfo, out infoError));
            Assert.Null(stateError ?? infoError);
        }

        [Fact]
        public void OperationsLogTheSystemInformationAndTheLicenceFiles()
        {
            var licenseManager = Create();
            // Writing a key file gives the post-query file listing something to report.
            _licenceFiles.Write(_licenceFiles.KeyStorageFile, "AAAA-BBBB-CCCC-DDDD");
            Exception error;

            Call<string>(licenseManager.QueryStoredLicenseKey, out error);
            licenseManager.Dispose();

            var journal = JournalText();
            Assert.Contains("System information that may affect licensing (before querying stored license key)", journal);
            Assert.Contains("License storage files info after querying stored license key", journal);
            // The "lo" entry is the loopback adapter's name in the logged system information.
            Assert.Contains("- \"lo\":", journal);
            Assert.Contains("- BIOS Name:  \"", journal);
            Assert.Contains("SMBIOS Data From Windows Registry:", journal);
        }

        [Fact]
        public void ExtraActivationDataCarriesTheMachineNameAndTheEthernetMacAddresses()
        {
            // The string has five |-separated fields, for example 0|<UTC time to the
            // second>|<machine name>|serial-1|<MAC addresses>.
            var fields = LicenseExtraActivationDataUtility.ComputeExtraActivationDataString("serial-1").Split('|');

            Assert.Equal(5, fields.Length);
            Assert.Equal("0", fields[0]);
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ$", fields[1]);
            Assert.Equal(Environment.MachineName, fields[2]);
            Assert.Equal("serial-1", fields[3]);
            var ethernetMacs = NetworkAdapterEnumerator.ListNetworkAdapters()
                .Where(adapter => adapter.InterfaceType == Windows.IfType.IF_TYPE_ETHERNET_CSMACD)
                .Select(adapter => adapter.PhysicalAddress.ToString()).ToList();
            Assert.NotEmpty(ethernetMacs);
            // Colons and dashes are stripped from the MAC field because each adapter address is
            // compared as bare hex digits, and every Ethernet adapter's address must appear in it.
            Assert.All(ethernetMacs, mac => Assert.Contains(mac, fields[4].Replace(":", "").Replace("-", "")));
        }

        [Fact]
        public void NetworkAdaptersAreListedWithTheirTypeAndAddress()
        {
            var adapters = NetworkAdapterEnumerator.ListNetworkAdapters();

            // Single fails unless exactly one adapter is named lo, and that adapter must not be
            // typed as Ethernet.
            var loopback = adapters.Single(adapter => adapter.Name == "lo");
            Assert.NotEqual(Windows.IfType.IF_TYPE_ETHERNET_CSMACD, loopback.InterfaceType);
            // Both name lists are sorted, so the adapters must match the interface directories
            // under /sys/class/net one for one, in any order.
            var interfaceNames = Directory.GetDirectories("/sys/class/net").Select(Path.GetFileName).OrderBy(name => name);
            Assert.Equal(interfaceNames, adapters.Select(adapter => adapter.Name).OrderBy(name => name));
            foreach (var adapter in adapters.Where(adapter => adapter.Name != "lo"))
            {
                // A sysfs address such as aa:bb:cc:dd:ee:ff with a trailing newline becomes
                // AABBCCDDEEFF, which must equal the adapter's address string.
                var mac = File.ReadAllText("/sys/class/net/" + adapter.Name + "/address").Trim().Replace(":", "").ToUpperInvariant();
                Assert.Equal(mac, adapter.PhysicalAddress.ToString());
            }
        }
    }
}
