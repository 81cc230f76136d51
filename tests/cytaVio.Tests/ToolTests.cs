/*
 * Runs the License Management Tool's Main in-process with its console captured, against a fresh
 * test directory and licence files prepared by LicenceFiles. Each test sets up licence files,
 * calls RunCommand with extra options, then checks the exit code and the captured output and error
 * text. Dispose removes the test directory and the licence files, and removes the machine-wide
 * state folder only when the test created it. Tests in the "Log" collection do not run in parallel
 * with each other.
 */
using System;
using System.IO;
using System.Linq;
using cytaVio.LicenseManagementTool;
using Xunit;
using Environment = System.Environment;

namespace cytaVio.Tests
{
    /// <summary>
    /// The License Management Tool run from its start as a user types it, on a machine where nothing is activated.
    /// </summary>
    [Collection("Log")]
    public class ToolTests : IDisposable
    {
        /// <summary>
        /// Besides being passed to the tool, this name is expected to appear in the usage text.
        /// </summary>
        private const string Command = "TryEnsureLicenseActivatedAndUpToDate";
        private readonly string _directory = TestFiles.NewDirectory();
        private readonly LicenceFiles _licenceFiles = new LicenceFiles();
        /// <summary>
        /// The shared application-data folder is recorded before the test so Dispose never deletes
        /// a folder that already existed on the machine.
        /// </summary>
        private readonly string _toolStateFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "cytaVio");
        private readonly bool _toolStateFolderExisted;
        /// <summary>
        /// Overwritten by every Run, so assertions must read them right after the run they check.
        /// </summary>
        private string _output;
        private string _error;

        public ToolTests()
        {
            _toolStateFolderExisted = Directory.Exists(_toolStateFolder);
        }

        public void Dispose()
        {
            if (!_toolStateFolderExisted && Directory.Exists(_toolStateFolder))
            {
                Directory.Delete(_toolStateFolder, true);
            }
            _licenceFiles.Dispose();
            Directory.Delete(_directory, true);
        }

        private int Run(params string[] arguments)
        {
            // Returns Main's exit code.
            return TestFiles.CaptureConsole(() => Program.Main(arguments), out _output, out _error);
        }

        private int RunCommand(params string[] options)
        {
            // Every run gets the command plus the three required options, which point the state
            // and activation files into this test's own directory. Extra options follow.
            return Run(new[]
            {
                Command,
                "--product-version-guid=" + _licenceFiles.ProductVersionGuid,
                "--licensing-state-file=" + Path.Combine(_directory, "LicensingState.json"),
                "--turboactivate-dat-file=" + Path.Combine(_directory, "TurboActivate.dat"),
            }.Concat(options).ToArray());
        }

        [Fact]
        public void NoCommandAnUnknownCommandOrAWrongOptionShowsTheUsage()
        {
            // Usage text goes to standard output even when the exit code signals failure.
            Assert.NotEqual(0, Run());
            Assert.Contains(Command, _output);

            Assert.NotEqual(0, Run("Nope"));
            Assert.Contains(Command, _output);

            // A known command with an unknown option prints the option list instead.
            Assert.NotEqual(0, Run(Command, "--no-such-option"));
            Assert.Contains("--product-version-guid=", _output);
        }

        [Fact]
        public void NothingActivatedAndNoActivationDataOnlyWarns()
        {
            // With no licence files written, the tool exits with 0 and only warns on standard
            // error.
            Assert.Equal(0, RunCommand());
            Assert.Contains("LimeLM activation data does not exist", _error);
        }

        [Fact]
        public void ActivationDataWithAStoredKeyIsRefusedAndTheLicenceFilesAreRestored()
        {
            _licenceFiles.Write(_licenceFiles.KeyStorageFile, "AAAA-BBBB-CCCC-DDDD");
            _licenceFiles.Write(_licenceFiles.ActivationStorageFile, "activation data");
            _licenceFiles.Write(_licenceFiles.FallbackActivationDataFile, "fallback data");
            // Snapshot of the temp folder, used to check that the run leaves no new files there.
            var tempFiles = Directory.GetFiles(Path.GetTempPath());

            // The stored key is refused, so the run fails. The checks below show that all three
            // licence files keep their exact contents.
            Assert.NotEqual(0, RunCommand());

            Assert.Contains("Attempting to activate using stored license key", _output);
            Assert.Contains("LIC1040", _error);
            Assert.Equal("AAAA-BBBB-CCCC-DDDD", File.ReadAllText(_licenceFiles.KeyStorageFile));
            Assert.Equal("activation data", File.ReadAllText(_licenceFiles.ActivationStorageFile));
            Assert.Equal("fallback data", File.ReadAllText(_licenceFiles.FallbackActivationDataFile));
            Assert.Empty(Directory.GetFiles(Path.GetTempPath()).Except(tempFiles));
        }

        [Fact]
        public void ActivationDataWithoutAStoredKeyWarns()
        {
            _licenceFiles.Write(_licenceFiles.ActivationStorageFile, "activation data");

            Assert.Equal(0, RunCommand());

            Assert.Contains("No stored license key found.", _error);
        }

        [Fact]
        public void RunOnceModeSkipsTheSecondRun()
        {
            // Both runs share this test's state file, so the second run sees the first run's
            // record and skips.
            Assert.Equal(0, RunCommand("--enable-run-once-mode"));
            Assert.DoesNotContain("Skipping running the command again", _output);

            Assert.Equal(0, RunCommand("--enable-run-once-mode"));
            Assert.Contains("Skipping running the command again", _output);
        }

        [Fact]
        public void MinimumExecutableVersionCheckSkipsAMissingExeStopsAtAnOlderOneAndRefusesAMalformedVersion()
        {
            // The tool's own assembly serves as an existing executable whose version is below
            // 99.0.
            var exe = typeof(Program).Assembly.Location;

            // A missing executable only skips the check, and the command still runs, as the
            // activation warning shows.
            Assert.Equal(0, RunCommand("--ensure-exe-has-at-least-minimum-version", Path.Combine(_directory, "missing.exe"), "99.0"));
            Assert.Contains("does not exist.  Skipping minimum version check.", _output);
            Assert.Contains("LimeLM activation data does not exist", _error);

            // An older executable exits with 0 but stops before the command runs.
            Assert.Equal(0, RunCommand("--ensure-exe-has-at-least-minimum-version", exe, "99.0"));
            Assert.Contains("Not running command", _error);
            Assert.DoesNotContain("LimeLM activation data does not exist", _error);

            // A malformed version fails with a nonzero exit code before the command runs.
            Assert.NotEqual(0, RunCommand("--ensure-exe-has-at-least-minimum-version", exe, "1.x"));
            Assert.DoesNotContain("LimeLM activation data does not exist", _error);
        }
    }
}
