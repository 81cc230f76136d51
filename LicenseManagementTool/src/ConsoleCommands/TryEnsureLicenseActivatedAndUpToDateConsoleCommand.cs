/*
 * Brings a machine's license to an activated, current state, choosing the action from the
 * activation state reported by the license manager. Before doing anything it can stop early in two
 * ways: a "run once" JSON state file under the common application data folder shows this command
 * version already ran, or an executable named on the command line is older than its required
 * minimum version. Network-bound license calls go through a fixed-schedule retry helper.
 * Activation and reactivation first copy the key, activation and fallback data files to the temp
 * folder, restore them if the operation fails, and delete the copies afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using System.Security.AccessControl;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Options;
using cytaVio.Licensing;
using cytaVio.Licensing.Internal;
using cytaVio.Licensing.Internal.LimeLm;
using cytaVio.Licensing.Internal.LimeLm.TurboActivate;
using cytaVio.Licensing.Internal.Fallback;
using cytaVio.Logging;
using cytaVio.LicenseManagementTool.Utilities;
using Newtonsoft.Json;
using Environment = System.Environment;

namespace cytaVio.LicenseManagementTool.ConsoleCommands
{
    internal class TryEnsureLicenseActivatedAndUpToDateConsoleCommand : LicensingConsoleCommand
    {
        /// <summary>
        /// Verbose diagnostic logger for this type; the general Logger below is built on it.
        /// </summary>
        private static readonly DebugLogger Debug
            = Log.Debug(typeof(TryEnsureLicenseActivatedAndUpToDateConsoleCommand));

        private static readonly Logger Logger
            = new Logger(Debug);

        /// <summary>
        /// Relative path joined under the common application data folder to hold the "run once"
        /// state file; it is not tied to a single user profile.
        /// </summary>
        private const string CommandStateDirectoryRelativePath
            = @"cytaVio\LicenseManagementTool\TryEnsureLicenseActivatedAndUpToDate";

        /// <summary>
        /// Accepts only dot-separated digit groups such as "10.0.2". Empty components and leading
        /// or trailing dots are rejected, so ParseVersionString never sees an empty component from
        /// a minimum version string.
        /// </summary>
        private const string ExecutableVersionStringRegexPattern
            = @"^\d+([.]\d+)*$";

        /// <summary>
        /// Upper bound on random backup file names tried in the temp folder before BackUpFile gives
        /// up and throws.
        /// </summary>
        private const int MaxBackupTries = 100;

        /// <summary>
        /// Value written to the run-once state after a run and compared against the stored value.
        /// Raising it makes every machine whose stored value is lower run the command once more.
        /// </summary>
        private const int CurrentRunOnceVersion = 2;

        /// <summary>
        /// Set only by the run-once option handler; false when the option is absent.
        /// </summary>
        private bool _isRunOnceModeEnabled;

        /// <summary>
        /// One requested minimum-version check, collected from the command line and evaluated in
        /// CheckRequestedExecutableVersions.
        /// </summary>
        private struct MinExecutableVersionCheckInfo
        {
            public string ExeFilePath { get; set; }

            public string MinVersionString { get; set; }
        }

        /// <summary>
        /// Filled in command-line order; an empty list means no checks and the command proceeds.
        /// </summary>
        private List<MinExecutableVersionCheckInfo> _minExeVersionCheckInfos
            = new List<MinExecutableVersionCheckInfo>();

        /// <summary>
        /// Registers the command name, the shared licensing options and the two command-specific
        /// options; option callbacks run during argument parsing, before PerformLicensingOperation.
        /// </summary>
        public TryEnsureLicenseActivatedAndUpToDateConsoleCommand()
        {
            IsCommand("TryEnsureLicenseActivatedAndUpToDate", "");

            ConfigureCommonOptions();

            // The trailing ':' gives this option an optional value, so a bare flag arrives as
            // null.
            this.HasOption(
                "enable-run-once-mode:",
                "Enable a mode that causes this command to only run once on the current system for each LimeLM"
                    + " product version and each major command version.",
                shouldEnableRunOnceMode =>
                {
                    // A bare flag with no value enables the mode.
                    if (shouldEnableRunOnceMode == null)
                    {
                        _isRunOnceModeEnabled = true;
                    }
                    else
                    {
                        // Convert.ToBoolean accepts "true" or "false" in any letter case; any
                        // other text throws FormatException during argument parsing.
                        _isRunOnceModeEnabled = Convert.ToBoolean(shouldEnableRunOnceMode);
                    }
                });

            this.HasOption(
                "ensure-exe-has-at-least-minimum-version={}",
                  "Before performing any operations, ensure that, if the specified executable is on the system,"
                      + " then its version is not less than the specified minimum version.  This option takes two"
                      + " values:  The first is the executable path and the second is the minimum version number."
                      + "  This option can be specified multiple times to caused multiple executable minimum version"
                      + " checks to be performed.",
                (string exeFilePath, string minVersionString) =>
                {
                    // Each occurrence of the option appends one entry; entries are not validated
                    // here, only later in CheckMinExecutableVersion.
                    _minExeVersionCheckInfos.Add(new MinExecutableVersionCheckInfo()
                    {
                        ExeFilePath = exeFilePath,
                        MinVersionString = minVersionString
                    });
                }
            );
        }

        /// <summary>
        /// Every path that returns gives 0, including both early skips; failures leave this method
        /// as exceptions from the helpers.
        /// </summary>
        protected override int PerformLicensingOperation(
            string[] remainingArguments,
            LicenseManagerTaskWrapper licenseManager)
        {
            // Must come first so a machine that already ran this command version performs no
            // version checks and no license calls.
            if (!this.CheckShouldRunInRunOnceMode())
            {
                Logger.LogInfo(
                    "\"Run once\" mode is enabled and the stored state indicates that the command has been"
                        + " previously run.  Skipping running the command again.");

                return 0;
            }

            // Runs before any license call. A failed check is a warning with a 0 exit code, while
            // malformed check input throws from CheckMinExecutableVersion.
            if (!this.CheckRequestedExecutableVersions())
            {
                Logger.LogWarning(
                    "Some requested executable version checks did not pass.  Not running command in order to"
                        + " avoid version compatibility issues.");

                return 0;
            }

            // The query is retried on connection failures per
            // LicensingOperationRetryWaitTimesMilliseconds before its exception propagates.
            var licenseActivationState
                = this.PerformRetriableLicensingOperation(
                    () => licenseManager.QueryInternalLicenseActivationStateAsync(),
                    "querying license activation state");

            // Each recognized state gets exactly one handler; all three handlers end by trying to
            // set permissions on the fallback activation data.
            switch (licenseActivationState)
            {
                case LicenseManager.InternalLicenseActivationState.NotActivated:
                    this.HandleNotActivatedLicenseActivationState(licenseManager);
                break;

                case LicenseManager.InternalLicenseActivationState.ActivatedTurboActivate:
                    this.HandleActivatedLimeLmLicenseActivationState(licenseManager);
                break;

                case LicenseManager.InternalLicenseActivationState.ActivatedFallback:
                    this.HandleActivatedFallbackLicenseActivationState(licenseManager);
                break;

                default:
                    throw new Exception(
                        $"Unrecognized license activation state {licenseActivationState:G}"
                            + $" {licenseActivationState:D}.  Cannot ensure license is activate"
                            + " and up-to-date.");
            }

            // Reached only when the chosen handler returned without throwing, so a failed run
            // leaves the stored version unchanged and the command runs again next time.
            if (_isRunOnceModeEnabled)
            {
                this.UpdateRunOnceModeStateWithCurrentVersion();
            }

            return 0;
        }

        /// <summary>
        /// Shape of the JSON state file, for example {"LastRunVersion":2}.
        /// </summary>
        private class RunOnceModeState
        {
            public int LastRunVersion { get; set; }
        }

        /// <summary>
        /// Builds the state file name from the product version GUID with four character pairs
        /// swapped. The pairs are the 4th and last, 2nd and second-to-last, 3rd and third-to-last,
        /// and 1st and fourth-from-last. Tracing "ABCDEFGH" gives ABCHEFGD, then AGCHEFBD, then
        /// AGFHECBD, then EGFHACBD, so the name is "EGFHACBD_RunOnce.json". The input needs at
        /// least four characters or an index falls outside the array.
        /// </summary>
        private static string ComputeRunOnceModeStateFileName(string limeLmProductVersionGuid)
        {
            var limeLmProductVersionGuidChars = limeLmProductVersionGuid.ToCharArray();

            SwapCharArrayElements(limeLmProductVersionGuidChars, 3, -1);
            SwapCharArrayElements(limeLmProductVersionGuidChars, 1, -2);
            SwapCharArrayElements(limeLmProductVersionGuidChars, 2, -3);
            SwapCharArrayElements(limeLmProductVersionGuidChars, 0, -4);

            var obfuscatedLimeLmProductVersionGuid
                = new String(limeLmProductVersionGuidChars);

            return $"{obfuscatedLimeLmProductVersionGuid}_RunOnce.json";
        }

        /// <summary>
        /// Swaps two entries in place; a negative index counts from the end, so -1 on an
        /// 8-character array becomes 7.
        /// </summary>
        private static void SwapCharArrayElements(char[] array, int index0, int index1)
        {
            if (index0 < 0)
            {
                index0 += array.Length;
            }

            if (index1 < 0)
            {
                index1 += array.Length;
            }

            var tmp = array[index0];
            array[index0] = array[index1];
            array[index1] = tmp;
        }

        /// <summary>
        /// Full path: common application data folder, then CommandStateDirectoryRelativePath, then
        /// the computed file name.
        /// </summary>
        private static string ComputeRunOnceModeStateFilePath(string limeLmProductVersionGuid)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                CommandStateDirectoryRelativePath,
                ComputeRunOnceModeStateFileName(limeLmProductVersionGuid));
        }

        /// <summary>
        /// Uses the product version GUID from the shared licensing options, so each product version
        /// keeps its own state file.
        /// </summary>
        private string ComputeRunOnceModeStateFilePath()
        {
            return ComputeRunOnceModeStateFilePath(ProductVersionGuid);
        }

        /// <summary>
        /// Returns null for a missing file, an unreadable file or unparsable JSON, so
        /// CheckShouldRunInRunOnceMode treats every failure as "not run before". JSON text "null"
        /// also yields null.
        /// </summary>
        private RunOnceModeState LoadRunOnceModeState()
        {
            var stateFilePath = this.ComputeRunOnceModeStateFilePath();

            string stateFileContents;

            try
            {
                // A missing directory throws DirectoryNotFoundException rather than
                // FileNotFoundException, which is why the filter below accepts both.
                stateFileContents = File.ReadAllText(stateFilePath);
            }
            catch (Exception exception)
                when (exception is FileNotFoundException || exception is DirectoryNotFoundException)
            {
                Logger.LogVerbose(
                    "Cannot read \"run once\" mode state file because it does not exist"
                        + " (file path = \"{0}\").  Exception details:\n{1}",
                    stateFilePath,
                    exception);

                return null;
            }
            catch (Exception exception)
            {
                // Any other read failure, such as denied access, is logged as an exception but
                // still treated as absent state.
                Logger.LogException(
                    exception,
                    "Failed to read \"run once\" mode state file (file path = \"{0}\")."
                        + "  Continuing as though no state file existed.",
                    stateFilePath);

                return null;
            }

            RunOnceModeState state;

            try
            {
                // Deserialization failures are logged together with the raw file contents for
                // diagnosis.
                state = JsonConvert.DeserializeObject<RunOnceModeState>(stateFileContents);
            }
            catch (Exception exception)
            {
                Logger.LogException(
                    exception,
                    "Failed to parse \"run once\" mode state file contents (file path = \"{0}\")."
                        + "  Continuing as though no state file existed.\n\n"
                        + "State file contents:\n\n{1}",
                    stateFilePath,
                    stateFileContents);

                return null;
            }

            return state;
        }

        /// <summary>
        /// Creates the state directory if needed and overwrites the state file; exceptions are not
        /// caught, so a write failure propagates out of PerformLicensingOperation after the license
        /// work has finished.
        /// </summary>
        private void StoreRunOnceModeState(RunOnceModeState state)
        {
            var stateFilePath = this.ComputeRunOnceModeStateFilePath();

            var stateFileDirectoryPath = Path.GetDirectoryName(stateFilePath);

            // The access rule grants full access to everyone; the security object is supplied when
            // the directory is created.
            var stateFileDirectorySecurity = new DirectorySecurity();
            stateFileDirectorySecurity.AddAccessRule(WindowsFileSystemUtility.CreateEveryoneFullAccessAccessRule());

            Directory.CreateDirectory(stateFileDirectoryPath, stateFileDirectorySecurity);

            var stateFileContentsString = JsonConvert.SerializeObject(state);

            // WriteAllText replaces any earlier state file entirely.
            File.WriteAllText(stateFilePath, stateFileContentsString);
        }

        /// <summary>
        /// Returns true when the mode is off, when no usable state exists, or when the stored
        /// version is lower than CurrentRunOnceVersion. Example: stored 1 against current 2 runs;
        /// stored 2 or 3 skips.
        /// </summary>
        private bool CheckShouldRunInRunOnceMode()
        {
            Logger.LogVerbose(
                "Checking if command should run based on \"run once\" mode option and state...");

            if (!_isRunOnceModeEnabled)
            {
                Logger.LogVerbose(
                    "\"Run once\" mode is not enabled.  Running command...");

                return true;
            }

            var state = this.LoadRunOnceModeState();

            if (state == null)
            {
                Logger.LogVerbose(
                    "No \"run once\" mode state is available.  Command has not been run previously."
                        + "  Running command...");

                return true;
            }

            var currentCommandVersion = CurrentRunOnceVersion;

            if (state.LastRunVersion < currentCommandVersion)
            {
                Logger.LogVerbose(
                    "\"Run once\" mode state is available, but last run version in state is less than current"
                        + " version (last run version = {0}, current version = {1})."
                        + "  Current version of command has not been run previously.  Running command...",
                    state.LastRunVersion,
                    currentCommandVersion);

                return true;
            }

            Logger.LogVerbose(
                "\"Run once\" mode state is available and last run version in state is greater than or equal to"
                    + " current version (last run version = {0}, current version = {1})."
                    + "  Current version (or higher) of command has already been run previously."
                    + "  Not running command.",
                state.LastRunVersion,
                currentCommandVersion);

            return false;
        }

        /// <summary>
        /// Always records CurrentRunOnceVersion, even when the stored value was higher.
        /// </summary>
        private void UpdateRunOnceModeStateWithCurrentVersion()
        {
            var state = new RunOnceModeState()
            {
                LastRunVersion = CurrentRunOnceVersion
            };

            this.StoreRunOnceModeState(state);
        }

        /// <summary>
        /// Splits on '.' and parses each part as uint. Both failure kinds are rethrown as
        /// FormatException naming the whole string and the bad part, and the original exception is
        /// kept as the inner exception.
        /// </summary>
        private static List<uint> ParseVersionString(string versionString)
        {
            return versionString
                .Split(new char[] { '.' })
                .Select(componentString =>
                {
                    try
                    {
                        // NumberStyles.None rejects signs, whitespace and separators, so "1. 2" or
                        // "-1" fail; an empty component such as in "1..2" fails as well.
                        return uint.Parse(componentString, NumberStyles.None, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException exception)
                    {
                        throw new FormatException(
                            $"Failed to parse version string \"{versionString}\" because component"
                                + $" \"{componentString}\" is not an integer",
                            exception);
                    }
                    catch (OverflowException exception)
                    {
                        throw new FormatException(
                            $"Failed to parse version string \"{versionString}\" because component"
                                + $" \"{componentString}\" represents an integer that is too large to fit"
                                + $" in a 32-bit unsigned integer",
                            exception);
                    }
                })
                .ToList();
        }

        private static int CompareVersionStrings(string versionString0, string versionString1)
        {
            Debug.LogVerbose("Comparing version strings \"{0}\" and \"{1}\"...", versionString0, versionString1);

            var versionList0 = ParseVersionString(versionString0);
            var versionList1 = ParseVersionString(versionString1);

            Debug.LogVerbose(
                () => $"Parsed version strings to integer component lists:"
                    + $"\nVersion Component List 0 = {{ {String.Join(", ", versionList0.Select(c => c.ToString()).ToArray())} }}"
                    + $"\nVersion Component List 1 = {{ {String.Join(", ", versionList1.Select(c => c.ToString()).ToArray())} }}");

            List<uint> shorterVersionList = null;
            List<uint> longerVersionList = null;

            // On equal lengths the second list is labelled shorter and receives zero padding,
            // which is a no-op.
            if (versionList0.Count < versionList1.Count)
            {
                shorterVersionList = versionList0;
                longerVersionList = versionList1;
            }
            else
            {
                shorterVersionList = versionList1;
                longerVersionList = versionList0;
            }

            // Pads the list object in place; because it is the same object as versionList0 or
            // versionList1, the loop below sees equal lengths.
            shorterVersionList.AddRange(Enumerable.Repeat(0U, longerVersionList.Count - shorterVersionList.Count));

            Debug.LogVerbose(
                () => $"Version component lists after padding:"
                    + $"\nVersion Component List 0 = {{ {String.Join(", ", versionList0.Select(c => c.ToString()).ToArray())} }}"
                    + $"\nVersion Component List 1 = {{ {String.Join(", ", versionList1.Select(c => c.ToString()).ToArray())} }}");

            Debug.Assert(
                versionList0.Count == versionList1.Count,
                "Version component lists are not equal after padding the shorter of the two lists to be the same"
                    + " length as the longer of the two lists");

            // The first differing component decides; a trailing zero never changes the result, so
            // "2" equals "2.0.0".
            for (int i = 0; i < versionList0.Count; i++)
            {
                var versionComponent0 = versionList0[i];
                var versionComponent1 = versionList1[i];

                if (versionComponent0 < versionComponent1)
                {
                    Debug.LogVerbose(
                        "Version string \"{0}\" is less than version string \"{1}\".",
                        versionString0,
                        versionString1);

                    return -1;
                }

                if (versionComponent0 > versionComponent1)
                {
                    Debug.LogVerbose(
                        "Version string \"{0}\" is greater than version string \"{1}\".",
                        versionString0,
                        versionString1);

                    return 1;
                }
            }

            Debug.LogVerbose(
                "Version strings \"{0}\" and \"{1}\" are equal.",
                versionString0,
                versionString1);

            return 0;
        }

        /// <summary>
        /// Returns false only when the file exists and its product version is below the minimum. A
        /// missing file passes. Blank paths, malformed minimum versions, missing version resources
        /// and negative components throw instead of returning.
        /// </summary>
        private bool CheckMinExecutableVersion(MinExecutableVersionCheckInfo checkInfo)
        {
            Logger.LogInfo(
                "Checking that executable \"{0}\" has version that is at least version \"{1}\"...",
                checkInfo.ExeFilePath,
                checkInfo.MinVersionString);

            if (String.IsNullOrWhiteSpace(checkInfo.ExeFilePath))
            {
                throw new Exception(
                    $"Invalid executable path for minimum version check (executable path ="
                        + $" \"{checkInfo.ExeFilePath}\", minimum version = \"{checkInfo.MinVersionString}\")");
            }

            // The path is trimmed and made absolute relative to the current working directory
            // before the existence check.
            var exeFilePath = Path.GetFullPath(checkInfo.ExeFilePath.Trim());

            // Validation happens before the existence check, so a malformed minimum version throws
            // even when the executable is absent.
            if (String.IsNullOrWhiteSpace(checkInfo.MinVersionString)
                || !Regex.IsMatch(checkInfo.MinVersionString, ExecutableVersionStringRegexPattern))
            {
                throw new Exception(
                    $"Invalid minimum version for executable minimum version check (minimum version ="
                        + $" \"{checkInfo.MinVersionString}\", executable path = \"{checkInfo.ExeFilePath}\")");
            }

            var minVersionString
                = checkInfo.MinVersionString;

            // An absent executable counts as a pass, since the check only guards executables that
            // are installed.
            if (!File.Exists(exeFilePath))
            {
                Logger.LogInfo(
                    "Executable \"{0}\" does not exist.  Skipping minimum version check.",
                    exeFilePath);

                return true;
            }

            // The four numeric product version parts are used below; the ProductVersion text is
            // only logged and tested for null.
            var versionInfo
                = FileVersionInfo.GetVersionInfo(exeFilePath);

            Debug.LogVerbose(
                "Executable \"{0}\" raw version info:\n"
                    + "- Product Version String:  {1}\n"
                    + "- Product Version Major Component:  {2}\n"
                    + "- Product Version Minor Component:  {3}\n"
                    + "- Product Version Build Component:  {4}\n"
                    + "- Product Version Private Component:  {5}",
                exeFilePath,
                versionInfo.ProductVersion == null ? "<null>" : $"\"{versionInfo.ProductVersion}\"",
                versionInfo.ProductMajorPart,
                versionInfo.ProductMinorPart,
                versionInfo.ProductBuildPart,
                versionInfo.ProductPrivatePart);

            // A null ProductVersion is treated as missing version information and throws rather
            // than returning false.
            if (versionInfo.ProductVersion == null)
            {
                throw new Exception(
                    $"Executable \"{exeFilePath}\" does not contain version information; assuming executable"
                        + $" is too old to meet specified minimum version requirement"
                        + $" (minimum version = \"{minVersionString}\")");
            }

            if (versionInfo.ProductMajorPart < 0 || versionInfo.ProductMinorPart < 0
                || versionInfo.ProductBuildPart < 0 || versionInfo.ProductPrivatePart < 0)
            {
                throw new Exception(
                    $"Version information for executable \"{exeFilePath}\" contains version components that"
                        + $" are out of range; cannot perform minimum version check"
                        + $" (major version component = {versionInfo.ProductMajorPart},"
                        + $" minor version componenet = {versionInfo.ProductMinorPart},"
                        + $" build version component = {versionInfo.ProductBuildPart},"
                        + $" private version component = {versionInfo.ProductPrivatePart},"
                        + $" specified minimum version = \"{minVersionString}\")");
            }

            var actualVersionString
                = $"{versionInfo.ProductMajorPart}.{versionInfo.ProductMinorPart}.{versionInfo.ProductBuildPart}"
                    + $".{versionInfo.ProductPrivatePart}";

            Debug.LogVerbose(
                "Constructed version string for executable \"{0}\":  {1}",
                exeFilePath,
                actualVersionString);

            // Equal versions pass; only a strictly lower actual version fails the check.
            if (CompareVersionStrings(actualVersionString, minVersionString) < 0)
            {
                Logger.LogWarning(
                    "Version of executable \"{0}\" is less than specified minimum required version"
                        + " (executable version = \"{1}\", minimum version = \"{2}\").",
                    exeFilePath,
                    actualVersionString,
                    minVersionString);

                return false;
            }

            Logger.LogInfo(
                "Executable \"{0}\" meets minimum version requirement (executable version = \"{1}\","
                    + " minimum version = \"{2}\").",
                exeFilePath,
                actualVersionString,
                minVersionString);

            return true;
        }

        /// <summary>
        /// Stops at the first failing check, so later checks are not logged; a throwing check also
        /// ends the loop.
        /// </summary>
        private bool CheckRequestedExecutableVersions()
        {
            foreach (var exeVersionCheckInfo in _minExeVersionCheckInfos)
            {
                if (!this.CheckMinExecutableVersion(exeVersionCheckInfo))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Waits between attempts: 2, 5, 10 and 30 seconds. Their count also caps the retries at
        /// four, giving at most five attempts and 47 seconds of waiting.
        /// </summary>
        private static readonly int[] LicensingOperationRetryWaitTimesMilliseconds
            = new int[] { 2000, 5000, 10000, 30000 };

        /// <summary>
        /// Task.Result wraps failures in AggregateException, so a single inner exception is
        /// unwrapped before testing its type. Multiple inner exceptions are never retried.
        /// </summary>
        private static bool IsRetriableLicensingOperationException(Exception exception)
        {
            if (exception is AggregateException)
            {
                var aggregateException = exception as AggregateException;

                if (aggregateException.InnerExceptions.Count != 1)
                {
                    return false;
                }

                exception = aggregateException.InnerExceptions[0];
            }

            if (exception is LicensingServerInternetConnectionException)
            {
                return true;
            }

            if (exception is InternetException)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Blocks on the task and returns its result. Non-retriable exceptions leave immediately
        /// through the exception filter. Retriable ones are logged, followed by a wait from the
        /// schedule, and the operation is called again.
        /// </summary>
        private TResult PerformRetriableLicensingOperation<TResult>(
            Func<System.Threading.Tasks.Task<TResult>> operationFunc,
            string operationDescription)
        {
            var currentRetryWaitTimeIndex = 0;

            while (true)
            {
                // Reset on each pass; it is non-null after the try block only when a retriable
                // failure was caught, since success returns and other failures propagate.
                Exception lastRetriableException = null;

                try
                {
                    // Calls the delegate again on every attempt, so each retry starts a fresh
                    // task.
                    return operationFunc().Result;
                }
                catch (Exception exception)
                    when (IsRetriableLicensingOperationException(exception))
                {
                    // With four wait times, the fifth consecutive retriable failure finds index 4
                    // and rethrows the caught exception unchanged.
                    if (currentRetryWaitTimeIndex >= LicensingOperationRetryWaitTimesMilliseconds.Length)
                    {
                        throw;
                    }

                    lastRetriableException = exception;
                }

                Logger.LogException(lastRetriableException, "Retriable failure occurred while {0}.", operationDescription);

                // The index is read before incrementing, so the first retry waits 2 seconds and
                // logs "retry 1 of 4".
                var retryWaitTimeMilliseconds = LicensingOperationRetryWaitTimesMilliseconds[currentRetryWaitTimeIndex];

                currentRetryWaitTimeIndex += 1;

                Logger.LogInfo(
                    "Retrying {0} (retry {1} of {2}).  Waiting {3} seconds before retry...",
                    operationDescription,
                    currentRetryWaitTimeIndex,
                    LicensingOperationRetryWaitTimesMilliseconds.Length,
                    retryWaitTimeMilliseconds / 1000.0f);

                System.Threading.Thread.Sleep(retryWaitTimeMilliseconds);
            }
        }

        /// <summary>
        /// Adapts a result-less task to the generic helper by awaiting it and returning null, so
        /// both overloads share one retry loop.
        /// </summary>
        private void PerformRetriableLicensingOperation(
            Func<System.Threading.Tasks.Task> operationFunc,
            string operationDescription)
        {
            PerformRetriableLicensingOperation(
                async () => { await operationFunc(); return null as object; },
                operationDescription);
        }

        /// <summary>
        /// Activates from the stored key only when non-empty LimeLM activation data exists; no such
        /// data is treated as never activated or deliberately deactivated.
        /// </summary>
        private void HandleNotActivatedLicenseActivationState(LicenseManagerTaskWrapper licenseManager)
        {
            if (!this.CheckLimeLmActivationDataExists())
            {
                Logger.LogWarning(
                    "License is not activated and LimeLM activation data does not exist.  Assuming that"
                        + " license was either never activated or explicitly deactivated.  Not attempting"
                        + " to activate using stored license key.");

                return;
            }

            Logger.LogNotice(
                "License is not activated, but LimeLM activation data appears to exist."
                    + "  Attempting to activate using stored license key...");

            // Exceptions from activation propagate, so the permission step below runs only after a
            // successful activation or a missing stored key.
            this.TryActivateLicenseFromStoredKey(licenseManager);

            this.TryEnsureFallbackActivationDataPermissions();
        }

        /// <summary>
        /// Chooses from a three-valued check: unknown and true both lead to an update check, while
        /// false leads to reactivation with no update check.
        /// </summary>
        private void HandleActivatedLimeLmLicenseActivationState(LicenseManagerTaskWrapper licenseManager)
        {
            var doesLimeLmExtraActivationDataContainCytavioSerialNumber
                = this.CheckLimeLmExtraActivationDataContainsCytavioSerialNumber(licenseManager);

            bool shouldCheckForLicenseUpdates;

            if (!doesLimeLmExtraActivationDataContainCytavioSerialNumber.HasValue)
            {
                Logger.LogWarning(
                    "License is already activated in LimeLM, but cannot determine whether extra activation"
                        + " data contains cytaVio serial number or not.  Assuming that extra activation data"
                        + " contains cytaVio serial number and not reactivating.  Checking for license updates...");

                shouldCheckForLicenseUpdates = true;
            }
            else if (!doesLimeLmExtraActivationDataContainCytavioSerialNumber.Value)
            {
                Logger.LogWarning(
                    "License is already activated in LimeLM, but extra activation data does not contain"
                        + " cytaVio serial number.  Deactivating and then reactivating license to store"
                        + " cytaVio serial number in extra activation data...");

                // Reactivation takes the place of the update check in this branch.
                this.ReactivateCurrentlyActivatedLicense(licenseManager);

                shouldCheckForLicenseUpdates = false;
            }
            else
            {
                Logger.LogNotice(
                    "License is already activated in LimeLM and extra activation data contains cytaVio"
                        + " serial number.  No need to reactivate.  Checking for license updates...");

                shouldCheckForLicenseUpdates = true;
            }

            if (shouldCheckForLicenseUpdates)
            {
                var checkForLicenseUpdatesResult
                    = this.PerformRetriableLicensingOperation(
                        () => licenseManager.CheckForLicenseUpdatesAsync(),
                        "checking for license updates");

                if (checkForLicenseUpdatesResult.WasLicenseUpdated)
                {
                    Logger.LogSuccess("License has been updated.");
                }
                else
                {
                    Logger.LogSuccess("License is already up-to-date.");
                }
            }

            // Reached only when the preceding steps did not throw.
            this.TryEnsureFallbackActivationDataPermissions();
        }

        /// <summary>
        /// Queries BIOS and base board details but uses only the system model name, which selects
        /// whether to reactivate from the stored key.
        /// </summary>
        private void HandleActivatedFallbackLicenseActivationState(LicenseManagerTaskWrapper licenseManager)
        {
            LicensingSystemInformationUtility.QueryWindowsWmiUnitBiosAndBaseBoardInfo(
                out var biosName,
                out var biosSerialNumber,
                out var biosSmbiosBiosVersion,
                out var biosManufacturer,
                out var biosVersion,
                out var biosSystemModelName,
                out var baseBoardManufacturer);

            // The model name is compared with a fixed literal; on a match reactivation is skipped,
            // and per the log text this keeps a truncated name out of the hardware fingerprint.
            if (biosSystemModelName == "zS")
            {
                Logger.LogWarning(
                    "License is activated through fallback licensing system only, but BIOS system model name"
                        + " appears to be truncated.  Not attempting to reactivate using stored license key"
                        + " in order to avoid capturing truncated system model name in hardware fingerprint.");
            }
            else
            {
                Logger.LogNotice(
                    "License is activated through fallback licensing system only and BIOS system model name"
                        + " appears to be non-truncated.  Attempting to reactivate using stored license key...");

                this.TryActivateLicenseFromStoredKey(licenseManager);
            }

            this.TryEnsureFallbackActivationDataPermissions();
        }

        /// <summary>
        /// Treats a missing or zero-length activation file as no activation data; any file with one
        /// or more bytes counts as present, with no check of its contents.
        /// </summary>
        private bool CheckLimeLmActivationDataExists()
        {
            var limeLmActivationDataFilePath
                = LicenseDataFileUtility.GetLicenseActivationStorageFilePath(ProductVersionGuid);

            if (!System.IO.File.Exists(limeLmActivationDataFilePath))
            {
                Debug.LogVerbose(
                    "LimeLM activation data file does not exist, therefore LimeLM"
                        + " activation data does not exist (activation data file path ="
                        + " \"{0}\").",
                    limeLmActivationDataFilePath);

                return false;
            }

            var limeLmActivationDataFileInfo = new FileInfo(limeLmActivationDataFilePath);

            if (limeLmActivationDataFileInfo.Length == 0)
            {
                Debug.LogVerbose(
                    "LimeLM activation data file exists, but is zero bytes in size, therefore LimeLM"
                        + " activation data does not exist (activation data file path ="
                        + " \"{0}\").",
                    limeLmActivationDataFilePath);

                return false;
            }

            Debug.LogVerbose(
                "LimeLM activation data file exists and is larger than zero bytes"
                    + " in size.  Assuming that LimeLM activation data exists"
                    + " (activation data file path = \"{0}\").",
                limeLmActivationDataFilePath);

            return true;
        }

        /// <summary>
        /// Returns true, false, or null when the data uses an unrecognized format version or the
        /// wrong component count. The license info query uses Task.Result directly, so a connection
        /// failure here is not retried.
        /// </summary>
        private bool? CheckLimeLmExtraActivationDataContainsCytavioSerialNumber(
            LicenseManagerTaskWrapper licenseManager)
        {
            using (Debug.Method())
            {
                var internalLicenseInfo
                    = licenseManager.QueryInternalLicenseInfoAsync().Result;

                // Returns false when LimeLM is not the active system, although callers only invoke
                // this in the LimeLM-activated state.
                if (internalLicenseInfo.LicenseActivationState
                    != LicenseManager.InternalLicenseActivationState.ActivatedTurboActivate)
                {
                    Debug.LogWarning(
                        "Trying to check if LimeLM extra activation data contains cytaVio"
                            + " serial number, but license is not activated in LimeLM.");

                    return false;
                }

                var extraActivationData
                    = internalLicenseInfo.ExtraActivationData;

                Debug.LogVerbose(
                    "LimeLM extra activation data for currently activated license:  {0}",
                    extraActivationData == null ? "<null>" : $"\"{extraActivationData}\"");

                if (string.IsNullOrEmpty(extraActivationData))
                {
                    Debug.LogVerbose(
                        "LimeLM extra activation data is null or the empty string."
                            + "  cytaVio serial number is not contained within extra"
                            + " activation data.");

                    return false;
                }

                // Version 0 data has five '|'-separated fields, for example "0|a|b|Z123|c"; the
                // fourth field is checked below.
                var extraActivationDataComponents
                    = extraActivationData.Split(new char[] { '|' });

                // NOTE:  Valid non-empty extra activation data must contain at least one '|'-delimited
                //        component.
                if (extraActivationDataComponents.Length < 1)
                {
                    Debug.LogVerbose(
                        "LimeLM extra activation data does not contain at least one '|'-delimited component."
                            + "  cytaVio serial number is not contained within extra activation data.");

                    return false;
                }

                // The first field is compared as exact text, so "00" or " 0" count as unrecognized
                // and yield null.
                var extraActivationDataFormatVersion
                    = extraActivationDataComponents[0];

                // NOTE:  Recognized extra activation data format versions will be listed here.
                if (!"0".Equals(extraActivationDataFormatVersion))
                {
                    Debug.LogWarning(
                        "LimeLM extra activation data does not use a recognized format version (actual"
                            + " format version = \"{0}\").  Cannot tell if cytaVio serial number is"
                            + " contained within extra activation data or not.",
                        extraActivationDataFormatVersion);

                    return default(bool?);
                }

                // NOTE:  This code assumes extra activation data format version 0, which has the expectation
                //        of 5 '|'-delimited components.
                if (extraActivationDataComponents.Length != 5)
                {
                    Debug.LogWarning(
                        "LimeLM extra activation data appears to use format version 0, but does not contain"
                            + " the expected number of '|'-delimited components.  Cannot tell if cytaVio serial"
                            + " number is contained within extra activation data or not.");

                    return default(bool?);
                }

                // Index 3 is the fourth field of the five-field version 0 layout.
                var cytaVioSerialNumberString
                    = extraActivationDataComponents[3];

                Debug.LogVerbose(
                    "cytaVio serial number from LimeLM extra activation data:  \"{0}\"",
                    cytaVioSerialNumberString);

                if (cytaVioSerialNumberString.Length == 0)
                {
                    Debug.LogVerbose(
                        "cytaVio serial number from LimeLM extra activation data is empty."
                            + "  cytaVio serial number is not contained within extra activation data.");

                    return false;
                }

                // Only the first character is checked; any value starting with an uppercase 'Z' is
                // accepted.
                if (cytaVioSerialNumberString[0] != 'Z')
                {
                    Debug.LogVerbose(
                        "cytaVio serial number from LimeLM extra activation data does not start with"
                            + " a captial letter 'Z'.  Assuming that cytaVio serial number is invalid."
                            + "  cytaVio serial number is not contained within extra activation data.");

                    return false;
                }

                Debug.LogVerbose(
                    "cytaVio serial number from LimeLM extra activation data starts with a captial letter 'Z'.  Assuming"
                        + " that cytaVio serial number is valid.  cytaVio serial number is contained within extra"
                        + " activation data.");

                return true;
            }
        }

        /// <summary>
        /// Unlike TryActivateLicenseFromStoredKey, a missing stored key throws here, because the
        /// license is currently activated and cannot be rebuilt without it.
        /// </summary>
        private void ReactivateCurrentlyActivatedLicense(LicenseManagerTaskWrapper licenseManager)
        {
            var storedLicenseKey
                = PerformRetriableLicensingOperation(
                    () => licenseManager.QueryStoredLicenseKeyAsync(),
                    "querying stored license key");

            if (storedLicenseKey == null)
            {
                throw new Exception("No stored license key found.  Cannot reactivate currently activated license.");
            }

            Logger.LogInfo(
                "Attempting to deactivate and then reactivate currently activated license using"
                    + " key {0}...",
                LicenseKeyUtility.MaskLicenseKey(storedLicenseKey));

            string limeLmLicenseKeyStorageDataBackupFilePath = null;
            string limeLmActivationDataBackupFilePath = null;
            string fallbackActivationDataBackupFilePath = null;

            // The outer finally deletes whatever backups were made, even if a later backup step
            // throws. In that case no restore happens, because the inner try has not started.
            try
            {
                limeLmLicenseKeyStorageDataBackupFilePath = this.BackUpLimeLmLicenseKeyStorageData();
                limeLmActivationDataBackupFilePath = this.BackUpLimeLmActivationData();
                fallbackActivationDataBackupFilePath = this.BackUpFallbackActivationData();

                // Both deactivation and reactivation sit in one try, so a failure in either
                // restores all three files from the copies taken before deactivation.
                try
                {
                    Logger.LogInfo("Deactivating currently activated license...");

                    this.PerformRetriableLicensingOperation(() => licenseManager.DeactivateLicenseAsync(),
                        "deactivating license (before reactivating it)");

                    Logger.LogInfo("Successfully deactivated license.  Reactivating with previously activated license key...");

                    this.PerformRetriableLicensingOperation(() => licenseManager.ActivateLicenseAsync(storedLicenseKey),
                        "reactivating license");

                    Logger.LogSuccess("Successfully reactivated license.");
                }
                catch
                {
                    // Each restore skips a null backup path and swallows its own failure, so all
                    // three are attempted before the original exception is rethrown.
                    TryRestoreBackedUpFile(
                        this.RestoreLimeLmLicenseKeyStorageFileBackup,
                        "LimeLM license key storage",
                        limeLmLicenseKeyStorageDataBackupFilePath);

                    TryRestoreBackedUpFile(
                        this.RestoreLimeLmActivationDataFileBackup,
                        "LimeLM license activation data",
                        limeLmActivationDataBackupFilePath);

                    TryRestoreBackedUpFile(
                        this.RestoreFallbackActivationFileBackup,
                        "cytaVio fallback licensing system activation data",
                        fallbackActivationDataBackupFilePath);

                    // Rethrows the deactivation or activation failure unchanged, ending the
                    // command with that exception.
                    throw;
                }
            }
            finally
            {
                // Runs on success and on failure; a null path means the source file did not exist
                // and there is nothing to delete.
                TryCleanUpBackupFile("LimeLM license key storage", limeLmLicenseKeyStorageDataBackupFilePath);
                TryCleanUpBackupFile("LimeLM license activation data", limeLmActivationDataBackupFilePath);
                TryCleanUpBackupFile("cytaVio fallback licensing system activation data", fallbackActivationDataBackupFilePath);
            }
        }

        /// <summary>
        /// A missing stored key only logs a warning; otherwise activation runs with the same
        /// backup, restore and cleanup pattern as reactivation.
        /// </summary>
        private void TryActivateLicenseFromStoredKey(LicenseManagerTaskWrapper licenseManager)
        {
            var storedLicenseKey
                = PerformRetriableLicensingOperation(
                    () => licenseManager.QueryStoredLicenseKeyAsync(),
                    "querying stored license key");

            if (storedLicenseKey == null)
            {
                Logger.LogWarning("No stored license key found.  Cannot activate license.");
                return;
            }

            Logger.LogInfo(
                "Found stored license key {0}.  Attempting to activate license...",
                LicenseKeyUtility.MaskLicenseKey(storedLicenseKey));

            string limeLmLicenseKeyStorageDataBackupFilePath = null;
            string limeLmActivationDataBackupFilePath = null;
            string fallbackActivationDataBackupFilePath = null;

            try
            {
                limeLmLicenseKeyStorageDataBackupFilePath = this.BackUpLimeLmLicenseKeyStorageData();
                limeLmActivationDataBackupFilePath = this.BackUpLimeLmActivationData();
                fallbackActivationDataBackupFilePath = this.BackUpFallbackActivationData();

                try
                {
                    // Activation is retried on connection failures; after retries run out, or on
                    // any other failure, the catch below restores the backed-up files.
                    this.PerformRetriableLicensingOperation(() => licenseManager.ActivateLicenseAsync(storedLicenseKey),
                        "activating license");

                    Logger.LogSuccess("Successfully activated license.");
                }
                catch
                {
                    TryRestoreBackedUpFile(
                        this.RestoreLimeLmLicenseKeyStorageFileBackup,
                        "LimeLM license key storage",
                        limeLmLicenseKeyStorageDataBackupFilePath);

                    TryRestoreBackedUpFile(
                        this.RestoreLimeLmActivationDataFileBackup,
                        "LimeLM license activation data",
                        limeLmActivationDataBackupFilePath);

                    TryRestoreBackedUpFile(
                        this.RestoreFallbackActivationFileBackup,
                        "cytaVio fallback licensing system activation data",
                        fallbackActivationDataBackupFilePath);

                    throw;
                }
            }
            finally
            {
                TryCleanUpBackupFile("LimeLM license key storage", limeLmLicenseKeyStorageDataBackupFilePath);
                TryCleanUpBackupFile("LimeLM license activation data", limeLmActivationDataBackupFilePath);
                TryCleanUpBackupFile("cytaVio fallback licensing system activation data", fallbackActivationDataBackupFilePath);
            }
        }

        /// <summary>
        /// Copies the LimeLM key storage file for this product version to the temp folder; returns
        /// null if the file is absent.
        /// </summary>
        private string BackUpLimeLmLicenseKeyStorageData()
        {
            var limeLmLicenseKeyStorageFilePath
                = LicenseDataFileUtility.GetLicenseKeyStorageFilePath(ProductVersionGuid);

            return BackUpFile(
                limeLmLicenseKeyStorageFilePath,
                "LimeLM license key storage",
                "LimeLmKeyStore");
        }

        /// <summary>
        /// Requires the key storage file to still exist, because RestoreBackedUpFile opens it
        /// without create.
        /// </summary>
        private void RestoreLimeLmLicenseKeyStorageFileBackup(string backupFilePath)
        {
            var limeLmLicenseKeyStorageFilePath
                = LicenseDataFileUtility.GetLicenseKeyStorageFilePath(ProductVersionGuid);

            RestoreBackedUpFile(limeLmLicenseKeyStorageFilePath, "LimeLM license key storage", backupFilePath);
        }

        private string BackUpLimeLmActivationData()
        {
            var limeLmActivationDataFilePath
                = LicenseDataFileUtility.GetLicenseActivationStorageFilePath(ProductVersionGuid);

            return BackUpFile(
                limeLmActivationDataFilePath,
                "LimeLM license activation data",
                "LimeLmActDat");
        }

        private void RestoreLimeLmActivationDataFileBackup(string backupFilePath)
        {
            var limeLmActivationDataFilePath
                = LicenseDataFileUtility.GetLicenseActivationStorageFilePath(ProductVersionGuid);

            RestoreBackedUpFile(limeLmActivationDataFilePath, "LimeLM license activation data", backupFilePath);
        }

        /// <summary>
        /// The fallback system's label goes into the backup file name so copies of different files
        /// can be told apart.
        /// </summary>
        private string BackUpFallbackActivationData()
        {
            var fallbackActivationDataFilePath
                = FallbackActivationDataFileUtility.GetFallbackActivationDataFilePath(ProductVersionGuid);

            return BackUpFile(
                fallbackActivationDataFilePath,
                "cytaVio fallback licensing system activation data",
                "FallbackActDat");
        }

        /// <summary>
        /// Passes shouldAllowNonExistentOriginalFile so a failed operation that removed the
        /// fallback file can still have it recreated from the backup.
        /// </summary>
        private void RestoreFallbackActivationFileBackup(string backupFilePath)
        {
            var fallbackActivationDataFilePath
                = FallbackActivationDataFileUtility.GetFallbackActivationDataFilePath(ProductVersionGuid);

            RestoreBackedUpFile(fallbackActivationDataFilePath, "cytaVio fallback licensing system activation data", backupFilePath, shouldAllowNonExistentOriginalFile: true);
        }

        /// <summary>
        /// Returns the backup path, or null when the source file does not exist. Tries up to
        /// MaxBackupTries random names in the temp folder and throws if none can be created.
        /// </summary>
        private string BackUpFile(
            string filePath,
            string fileTypeDescription,
            string fileTypeIdentifier)
        {
            Logger.LogVerbose(
                "Backing up {0} file (path = \"{1}\")...",
                fileTypeDescription,
                filePath);

            if (!File.Exists(filePath))
            {
                Logger.LogVerbose(
                    "{0} file (path = \"{1}\") does not exist.  No need to back up.",
                    fileTypeDescription,
                    filePath);

                return null;
            }

            var fileName
                = Path.GetFileName(filePath);

            var backupDirectoryPath
                = Path.GetTempPath();

            string backupFilePath = null;

            var backupSucceeded = false;

            for (int backupTryCount = 1; backupTryCount <= MaxBackupTries; backupTryCount++)
            {
                // The name combines a fixed prefix, the type identifier, the original file name
                // and a random component, for example prefix_LimeLmActDat_name_random.
                var backupFileName =
                    $"norleRio_{fileTypeIdentifier}_{fileName}_{Path.GetRandomFileName()}";

                backupFilePath = Path.Combine(backupDirectoryPath, backupFileName);

                Logger.LogVerbose(
                    "Attempting to back up {0} file to \"{1}\" (attempt {2} of {3})...",
                    fileTypeDescription,
                    backupFilePath,
                    backupTryCount,
                    MaxBackupTries);

                FileStream backupFileStream = null;
                try
                {
                    // CreateNew with no sharing fails if the name already exists, so a collision
                    // moves on to the next random name instead of overwriting another file.
                    backupFileStream
                        = File.Open(backupFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                }
                catch (Exception exception)
                {
                    Logger.LogException(
                        exception,
                        "Failed to create {0} file backup (backup attempt {1} of {2}, backup file path = \"{3}\").",
                        fileTypeDescription,
                        backupTryCount,
                        MaxBackupTries,
                        backupFilePath);

                    // Only failures to create the backup file lead to another attempt; read or
                    // write errors below propagate out of the loop.
                    continue;
                }

                using (backupFileStream)
                {
                    var originalFileContents = File.ReadAllBytes(filePath);

                    backupFileStream.Write(originalFileContents, 0, originalFileContents.Length);

                    // Flushing to disk makes sure the copy is written out before the licensing
                    // operation can change the original.
                    backupFileStream.Flush(flushToDisk: true);
                }

                backupSucceeded = true;

                break;
            }

            if (!backupSucceeded)
            {
                Debug.LogError("Failed to create {0} file backup after maximum number of attempts.", fileTypeDescription);
                throw new Exception(String.Format("Failed to create {0} file backup after maximum number of attempts.", fileTypeDescription));
            }

            Logger.LogVerbose(
                "Successfully backed up {0} file to \"{1}\".",
                fileTypeDescription,
                backupFilePath);

            return backupFilePath;
        }

        /// <summary>
        /// Overwrites the original file in place with the backup bytes. Without
        /// shouldAllowNonExistentOriginalFile, a missing original throws FileNotFoundException,
        /// which TryRestoreBackedUpFile logs.
        /// </summary>
        private void RestoreBackedUpFile(
            string filePath,
            string fileTypeDescription,
            string backupFilePath,
            bool shouldAllowNonExistentOriginalFile = false)
        {
            Logger.LogVerbose(
                "Restoring {0} file from backup"
                    + " (activation data file path = \"{1}\", backup file path = \"{2}\")...",
                fileTypeDescription,
                filePath,
                backupFilePath);

            using (var fileStream
                = File.Open(
                    filePath,
                    shouldAllowNonExistentOriginalFile ? FileMode.OpenOrCreate : FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None))
            {
                var backupFileContents
                    = File.ReadAllBytes(backupFilePath);

                // Truncation is required because the current file may be longer than the backup;
                // without it, trailing bytes would remain after the restored content.
                fileStream.SetLength(0);

                fileStream.Write(backupFileContents, 0, backupFileContents.Length);

                fileStream.Flush(flushToDisk: true);
            }

            Logger.LogVerbose(
                "Successfully restored {0} file from backup"
                    + " (activation data file path = \"{1}\", backup file path = \"{2}\").",
                fileTypeDescription,
                filePath,
                backupFilePath);
        }

        /// <summary>
        /// Turns any restore failure into a log entry, so the caller can try its other restores and
        /// still rethrow its own exception.
        /// </summary>
        private void TryRestoreBackedUpFile(
            Action<string> restoreFunc,
            string fileTypeDescription,
            string backupFilePath)
        {
            if (backupFilePath != null)
            {
                try
                {
                    restoreFunc(backupFilePath);
                }
                catch (Exception exception)
                {
                    Logger.LogException(
                        exception,
                        "Failed to restore {0} file from backup (backup file path = \"{1}\").",
                        fileTypeDescription,
                        backupFilePath);
                }
            }
        }

        /// <summary>
        /// Deletion failures are logged and swallowed, so cleanup inside a finally block never
        /// replaces the exception that is being propagated.
        /// </summary>
        private void TryCleanUpBackupFile(string fileTypeDescription, string backupFilePath)
        {
            if (backupFilePath != null)
            {
                Logger.LogVerbose(
                    "Deleting backup {0} file (backup file path = \"{1}\")...",
                    fileTypeDescription,
                    backupFilePath);

                try
                {
                    File.Delete(backupFilePath);
                }
                catch (Exception exception)
                {
                    Logger.LogException(
                        exception,
                        "Failed to delete backup {0} file (backup file path = \"{1}\").",
                        fileTypeDescription,
                        backupFilePath);
                }
            }
        }

        /// <summary>
        /// Applies full-control permissions for everyone to the fallback data directory and then to
        /// the file, in two independent tries so a failure on one still attempts the other. The
        /// closing success message is logged in every case.
        /// </summary>
        private static void TryEnsureFallbackActivationDataPermissions(string limeLmProductVersionGuid)
        {
            Logger.LogVerbose(
                "Trying to ensure that fallback licensing system activation data directory and file have"
                    + " \"everyone\" full-control permissions to allow for any user to update the data...");

            try
            {
                WindowsFileSystemUtility.SetEveryoneFullControlPermissionsOnFileOrDirectory(
                    FallbackActivationDataFileUtility.GetFallbackActivationDataDirectoryPath());
            }
            catch (Exception exception)
            {
                Logger.LogException(
                    exception,
                    "Failed to ensure that activation data directory for fallback licensing system has"
                        + " \"everyone\" full-control permissions.");
            }

            try
            {
                // The file path depends on the product version GUID, while the directory path
                // takes no argument.
                WindowsFileSystemUtility.SetEveryoneFullControlPermissionsOnFileOrDirectory(
                    FallbackActivationDataFileUtility.GetFallbackActivationDataFilePath(limeLmProductVersionGuid));
            }
            catch (Exception exception)
            {
                Logger.LogException(
                    exception,
                    "Failed to ensure that activation data file for fallback licensing system has"
                        + " \"everyone\" full-control permissions.");
            }

            Logger.LogVerbose(
                "Successfully ensured that fallback licensing system activation"
                    + " data directory and file have \"everyone\" full-control permissions.");
        }

        /// <summary>
        /// Uses the product version GUID from the shared licensing options; each activation-state
        /// handler calls this as its final step.
        /// </summary>
        private void TryEnsureFallbackActivationDataPermissions()
        {
            TryEnsureFallbackActivationDataPermissions(
                ProductVersionGuid);
        }
    }
}
