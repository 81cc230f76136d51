/*
 * Tests the licensing data helpers without a LicenseManager: the JSON file state storage, reading
 * and removing the fallback activation data file, the mapping of TurboActivate exceptions to
 * licensing error codes, and licence key masking. The fallback tests write the file under a fresh
 * product version GUID through LicenceFiles. They then ask a FallbackLicensingSystem built over
 * that GUID whether it sees an activation. The class joins the non-parallel "Log" collection
 * because those licence files live in a shared application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using cytaVio.Licensing;
using cytaVio.Licensing.Internal;
using cytaVio.Licensing.Internal.Fallback;
using cytaVio.Licensing.Internal.LimeLm.TurboActivate;
using Xunit;

namespace cytaVio.Tests
{
    [Collection("Log")]
    public class LicensingDataTests : IDisposable
    {
        private readonly string _directory = TestFiles.NewDirectory();
        private readonly LicenceFiles _licenceFiles = new LicenceFiles();

        /// <summary>
        /// Removes the temporary directory, then the licence files and any folders that the test
        /// created for them.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(_directory, true);
            _licenceFiles.Dispose();
        }

        [Fact]
        public void StateStorageSavesEachKindOfStateAndNullRemovesAKey()
        {
            var filePath = Path.Combine(_directory, "LicensingState.json");
            var checkedAt = new DateTime(2026, 12, 14, 10, 30, 15, DateTimeKind.Utc);
            var storage = new JsonFileLicensingStateStorage(filePath);

            storage.SetBoolState("verified", true);
            storage.SetIntState("tries", 3);
            storage.SetStringState("key", "value");
            storage.SetDateTimeState("checkedAt", checkedAt);
            // Setting a string key to null removes the key from the file rather than storing a
            // null value.
            storage.SetStringState("key", null);

            // A second instance reads the file again, so each value must have survived the round
            // trip through JSON.
            var reread = new JsonFileLicensingStateStorage(filePath);
            Assert.True(reread.GetBoolState("verified"));
            Assert.Equal(3, reread.GetIntState("tries"));
            // Converting to UTC lets the check pass whatever DateTimeKind the value comes back
            // with.
            Assert.Equal(checkedAt, reread.GetDateTimeState("checkedAt").Value.ToUniversalTime());
            Assert.Null(reread.GetStringState("key"));
            Assert.DoesNotContain("\"key\"", File.ReadAllText(filePath));
            // A key that was never written reads as null.
            Assert.Null(reread.GetIntState("missing"));
        }

        [Fact]
        public void StateStorageReadsAValueOfAnotherKindAsNull()
        {
            var filePath = Path.Combine(_directory, "LicensingState.json");
            // A hand-written file holds a number and a string that is not a date.
            File.WriteAllText(filePath, "{ \"number\": 3, \"text\": \"not a date\" }");
            var storage = new JsonFileLicensingStateStorage(filePath);

            // Each getter answers null for a value of the wrong JSON kind instead of converting it
            // or throwing: 3 is neither a bool nor a string, and "not a date" is neither an int
            // nor a date.
            Assert.Null(storage.GetBoolState("number"));
            Assert.Null(storage.GetStringState("number"));
            Assert.Null(storage.GetIntState("text"));
            Assert.Null(storage.GetDateTimeState("text"));
            Assert.Null(storage.GetDateTimeState("number"));
        }

        private FallbackLicensingSystem FallbackLicensingSystem()
        {
            // The TurboActivate data file lives in the test directory, while the fallback data is
            // found through the product version GUID.
            var turboActivate = new TurboActivate(_licenceFiles.ProductVersionGuid, Path.Combine(_directory, "TurboActivate.dat"));
            return new FallbackLicensingSystem(new TurboActivateWrapper(turboActivate), "serial-1");
        }

        private void WriteFallbackActivationDataFile(string contents)
        {
            _licenceFiles.Write(_licenceFiles.FallbackActivationDataFile, contents);
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void FallbackActivationDataThatIsAbsentOrEmptyGivesNoActivation()
        {
            // A missing file reads as null, not as an error.
            Assert.Null(FallbackActivationDataFileUtility.ReadFallbackActivationDataFile(_licenceFiles.ProductVersionGuid));
            Assert.False(FallbackLicensingSystem().CheckLicenseActivated());

            // An empty file, as RemoveActivationData leaves it, also reads as null.
            WriteFallbackActivationDataFile("");
            Assert.Null(FallbackActivationDataFileUtility.ReadFallbackActivationDataFile(_licenceFiles.ProductVersionGuid));
            Assert.False(FallbackLicensingSystem().CheckLicenseActivated());
        }

        [Theory]
        [InlineData("not activation data")]
        [InlineData("e30=.e30=.!!")]
        [InlineData("tampered")]
        public void FallbackActivationDataThatIsMalformedOrTamperedIsRefused(string contents)
        {
            // InlineData takes only constants, so the tampered case is built here from a marker
            // value.
            if (contents == "tampered")
            {
                // A well-formed header and payload whose signature was not made with the signing key.
                contents = Base64("{\"f\":\"zsfad\",\"v\":0}") + "." + Base64("{\"f\":\"zsfad\",\"v\":0,\"lk\":\"KEY\"}")
                    + "." + Convert.ToBase64String(new byte[32]);
            }
            WriteFallbackActivationDataFile(contents);

            // Reading throws for each malformed case, while CheckLicenseActivated answers false
            // instead of letting the exception out.
            Assert.Throws<InvalidFallbackActivationDataException>(
                () => FallbackActivationDataFileUtility.ReadFallbackActivationDataFile(_licenceFiles.ProductVersionGuid));
            Assert.False(FallbackLicensingSystem().CheckLicenseActivated());
        }

        [Fact]
        public void RemovingFallbackActivationDataEmptiesTheFile()
        {
            WriteFallbackActivationDataFile("not activation data");

            FallbackLicensingSystem().RemoveActivationData();

            // The file is emptied, not deleted, because FileInfo.Length would throw for a missing
            // file.
            Assert.Equal(0, new FileInfo(_licenceFiles.FallbackActivationDataFile).Length);
        }

        [Fact]
        public void WrappingGivesEachTurboActivateExceptionItsLicensingErrorCode()
        {
            // The keys are distinct exception instances, so each entry is its own case. Each
            // subclass maps to its own code, the base TurboActivateException maps to LIC1023 and a
            // plain IOException maps to LIC1025.
            var expectedCodes = new Dictionary<Exception, string>
            {
                { new InternetException("x"), "LIC1006" },
                { new DateTimeException("x"), "LIC1007" },
                { new NoMoreDeactivationsException("x"), "LIC1008" },
                { new PermissionException("x"), "LIC1009" },
                { new PkeyMaxUsedException("x"), "LIC1010" },
                { new PkeyRevokedException("x"), "LIC1037" },
                { new VirtualMachineException("x"), "LIC1011" },
                { new COMException("x"), "LIC1012" },
                { new ProductDetailsException("x"), "LIC1014" },
                { new EnableNetworkAdaptersException("x"), "LIC1028" },
                { new InvalidProductKeyException("x"), "LIC1015" },
                { new NotActivatedException("x"), "LIC1016" },
                { new ExtraDataTooLongException("x"), "LIC1017" },
                { new InvalidArgsException("x"), "LIC1018" },
                { new InvalidFlagsException("x"), "LIC1019" },
                { new InvalidHandleException("x"), "LIC1026" },
                { new AccountCanceledException("x"), "LIC1027" },
                { new AlreadyActivatedException("x"), "LIC1029" },
                { new TrialExtExpiredException("x"), "LIC1020" },
                { new TrialExtUsedException("x"), "LIC1021" },
                { new TurboFloatKeyException("x"), "LIC1022" },
                { new AlreadyVerifiedTrialException("x"), "LIC1030" },
                { new TrialExpiredException("x"), "LIC1031" },
                { new NoMoreTrialsAllowedException("x"), "LIC1032" },
                { new MustSpecifyTrialTypeException("x"), "LIC1033" },
                { new MustUseTrialException("x"), "LIC1034" },
                { new TurboActivateException("x"), "LIC1023" },
                { new IOException("x"), "LIC1025" },
            };

            foreach (var pair in expectedCodes)
            {
                // The cast fails if the wrapper returns anything but a LicensingException. The
                // original exception becomes its InnerException, and the action text is appended
                // after "while", as in "... while testing".
                var wrapped = (LicensingException) LicensingExceptionUtility.WrapNonLicensingException(pair.Key, "testing");
                // Assert.True with a message names the exception type whose code differed, which
                // the bare comparison alone would not show.
                Assert.True(pair.Value == wrapped.Code, pair.Key.GetType().Name + " gave " + wrapped.Code);
                Assert.Same(pair.Key, wrapped.InnerException);
                Assert.EndsWith("while testing", wrapped.Message);
            }

            var licensingException = new LicenseKeyCheckAndSaveException("refused");
            // An exception that already is a LicensingException is returned as the same instance,
            // not wrapped again.
            Assert.Same(licensingException, LicensingExceptionUtility.WrapNonLicensingException(licensingException, "testing"));
        }

        [Fact]
        public void MaskedLicenseKeyKeepsOnlyItsLastNineCharacters()
        {
            // Only the last nine characters are kept, preceded by a fixed five-group prefix
            // whatever the input length: the 29-character key keeps 5678-ABCD, and ABCD, being
            // shorter than nine, is kept whole.
            Assert.Equal("XXXX-XXXX-XXXX-XXXX-XXXX-5678-ABCD", LicenseKeyUtility.MaskLicenseKey("1111-2222-3333-4444-5678-ABCD"));
            Assert.Equal("XXXX-XXXX-XXXX-XXXX-XXXX-ABCD", LicenseKeyUtility.MaskLicenseKey("ABCD"));
        }
    }
}
