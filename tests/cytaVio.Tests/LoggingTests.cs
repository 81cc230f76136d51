/*
 * Tests the logging layer through the global Log facade. It checks which records each detail level
 * lets through and how an options file in the current directory changes levels. It also checks
 * what the analytics, console, Visual Studio output, OS debug and multi journals write, and how
 * Logger splits user messages between the console and the debug log. Most tests point
 * Log.Options.Journal at a file journal in a temporary directory, dispose it, and read back the
 * single resulting file line by line. Because the log options, the console and standard error are
 * global, the class runs in the non-parallel "Log" collection, and Dispose restores them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using cytaVio.Logging;
using cytaVio.Logging.Journals;
using cytaVio.Logging.Util;
using Newtonsoft.Json.Linq;
using Xunit;
using Environment = System.Environment;

namespace cytaVio.Tests
{
    [Collection("Log")]
    public class LoggingTests : IDisposable
    {
        private readonly string _directory = TestFiles.NewDirectory();
        /// <summary>
        /// ReadLines and Dispose dispose the journals registered here; journals created without
        /// Journal(...) are left to the test.
        /// </summary>
        private readonly List<Journal> _journals = new List<Journal>();

        /// <summary>
        /// The journal is detached before the journals are disposed and the directory is deleted,
        /// so no later record is written to a closed journal.
        /// </summary>
        public void Dispose()
        {
            Log.Options.Journal = null;
            Log.Options.DetailLevels.Clear();
            _journals.ForEach(journal => journal.Dispose());
            Directory.Delete(_directory, true);
        }

        private T Journal<T>(T journal) where T : Journal
        {
            _journals.Add(journal);
            return journal;
        }

        /// <summary>
        /// Disposing the journals first closes their files, and Single then requires exactly one
        /// file to match the pattern.
        /// </summary>
        private string[] ReadLines(string pattern)
        {
            _journals.ForEach(journal => journal.Dispose());
            var file = Directory.GetFiles(_directory, pattern).Single();
            return File.ReadAllLines(file);
        }

        [Fact]
        public void DebugLoggerWritesRecordsAtAndBelowItsLevelOnly()
        {
            Log.Options.Journal = Journal(new FileSystemJournal(Path.Combine(_directory, "Log-{#}.txt")));
            // With DebugLogger.LevelLog set for this class, records at that level and more severe
            // ones such as warnings are written, while verbose ones are dropped.
            Log.Options.DetailLevels[typeof(LoggingTests).FullName] = DebugLogger.LevelLog;
            var debug = Log.Debug(typeof(LoggingTests));
            var evaluated = false;

            debug.Log("at {0}", "level");
            debug.LogWarning("below");
            debug.LogVerbose("above");
            // The message factory of a filtered record must not even run, which the evaluated flag
            // checks.
            debug.LogVerbose(() => { evaluated = true; return "lazy"; });

            var lines = ReadLines("Log-*.txt");
            Assert.Equal(2, lines.Length);
            // The first record shows the logger id in brackets, a tab and the formatted message.
            Assert.EndsWith("[cytaVio.Tests.LoggingTests]\tat level", lines[0]);
            // The second record carries its type and level number, Warn(2).
            Assert.Contains("Warn(2)", lines[1]);
            Assert.False(evaluated);
        }

        [Fact]
        public void OptionsFileRaisesAPrefixLevelAndItsChangesArePickedUp()
        {
            // LogOptions looks for its options file in the current directory, and the finally
            // block removes that file again.
            var optionsFile = Path.Combine(Environment.CurrentDirectory, LogOptions.OptionsFileName);
            Log.Options.Journal = Journal(new FileSystemJournal(Path.Combine(_directory, "Log-{#}.txt")));
            var debug = Log.Debug(typeof(LoggingTests));
            try
            {
                // A level of 9 for the cytaVio.Tests prefix also applies to the longer
                // LoggingTests id, so the verbose record is kept.
                File.WriteAllText(optionsFile, "{ \"DetailLevels\": { \"cytaVio.Tests\": 9 } }");
                // The file is picked up in the background, so the test polls until the new level
                // shows before logging.
                Assert.True(WaitFor(() => Log.Options.GetFineDetailLevel(typeof(LoggingTests).FullName) == 9));
                debug.LogVerbose("kept");

                // Lowering the prefix level to 1 makes the next verbose record drop.
                File.WriteAllText(optionsFile, "{ \"DetailLevels\": { \"cytaVio.Tests\": 1 } }");
                Assert.True(WaitFor(() => Log.Options.GetFineDetailLevel(typeof(LoggingTests).FullName) == 1));
                debug.LogVerbose("dropped");

                // With the options file disallowed, the file's levels no longer apply and the
                // lookup answers null.
                Log.Options.OptionsFileAllowed = false;
                Assert.Null(Log.Options.GetFineDetailLevel(typeof(LoggingTests).FullName));
            }
            finally
            {
                Log.Options.OptionsFileAllowed = true;
                File.Delete(optionsFile);
                // Waiting until the options file is Absent keeps the deleted file's levels from
                // leaking into the next test.
                Assert.True(WaitFor(() => Log.Options.OptionsFileStatus == OptionsFileStatus.Absent));
            }

            var records = ReadLines("Log-*.txt").Where(line => line.Contains("[cytaVio.Tests.LoggingTests]")).ToList();
            // Only the record logged while the level was 9 reached the file.
            Assert.Single(records);
            Assert.EndsWith("kept", records[0]);
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Checks up to 100 times, 100 ms apart, about ten seconds in all, and returns the
            // result of one last check.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        [Fact]
        public void AnalyticsJournalWritesAnEventAsOneJsonLine()
        {
            Log.Options.Journal = Journal(new AnalyticsJournal(Path.Combine(_directory, "Analytics-{#}.txt")));
            Log.Options.DetailLevels["Analytics"] = AnalyticsLogger.LevelAnalytics;

            // A plain error record must not reach the analytics journal; only the event line is
            // written.
            Log.Debug(typeof(LoggingTests)).LogError("not an event");
            Log.Analytics("Licensing.Checked").LogEvent(new Dictionary<string, object> { { "Result", "Refused" } });

            var line = ReadLines("Analytics-*.txt").Single();
            var json = JObject.Parse(line);
            // The event's _Type is its name prefixed with Analytics., and its fields sit at the
            // top level beside _Type and _Timestamp.
            Assert.Equal("Analytics.Licensing.Checked", (string) json["_Type"]);
            // The timestamp is UTC with milliseconds.
            Assert.Matches("\"_Timestamp\":\"\\d{4}-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\d\\.\\d{3}Z\"", line);
            Assert.Equal("Refused", (string) json["Result"]);
        }

        [Fact]
        public void MultiJournalWritesARecordOnlyToTheJournalsThatAcceptIt()
        {
            var console = new ConsoleJournal();
            var visualStudio = new VisualStudioOutputWindowJournal();
            Log.Options.Journal = new MultiJournal(
                Journal(new FileSystemJournal(Path.Combine(_directory, "Log-{#}.txt"))), console, visualStudio);
            // LevelError lets the error record through the level filter, so only the journals
            // decide where it goes.
            Log.Options.DetailLevels[typeof(LoggingTests).FullName] = DebugLogger.LevelError;
            var error = new StringWriter();
            var trace = new StringWriter();
            var traceListener = new TextWriterTraceListener(trace);
            var originalError = Console.Error;
            Console.SetError(error);
            Trace.Listeners.Add(traceListener);
            try
            {
                // The anonymous object is written as JSON, here {"Code":42}.
                Log.Debug(typeof(LoggingTests)).LogError(new { Code = 42 });
                // Without a debugger attached the console and Visual Studio output journals refuse the record.
                Assert.Equal("", error.ToString() + trace.ToString());

                // Calling Write directly, outside the MultiJournal, does produce output: the
                // console journal writes to standard error and the Visual Studio one to the Trace
                // listeners.
                console.Write(typeof(LoggingTests).FullName, 1, "Error", "1", new LazyValue<object>(() => new { Code = 42 }));
                visualStudio.Write(typeof(LoggingTests).FullName, 1, "Error", "1", new LazyValue<object>(() => new { Code = 42 }));
            }
            finally
            {
                Trace.Listeners.Remove(traceListener);
                Console.SetError(originalError);
            }

            // Flushing puts the listener's text into the StringWriter before it is read.
            traceListener.Flush();
            Assert.EndsWith("{\"Code\":42}", ReadLines("Log-*.txt").Single());
            // Both outputs share one format: a magic prefix, the record type with its level, then
            // the id and the JSON data ending in CRLF.
            foreach (var line in new[] { error.ToString(), trace.ToString() })
            {
                Assert.StartsWith(ConsoleJournal.MagicPrefix.ToString(), line);
                Assert.Contains("Error(1)", line);
                Assert.Contains("[cytaVio.Tests.LoggingTests]\t{\"Code\":42}\r\n", line);
            }
        }

        [Fact]
        public void EnvironmentLoggingWritesTheEnvironmentOrItsOwnErrorReport()
        {
            Log.Options.Journal = Journal(new FileSystemJournal(Path.Combine(_directory, "Log-{#}.txt")));

            // The test expects a single Environment(0) record holding the error report that is
            // written when gathering the environment fails.
            Log.Debug(typeof(LoggingTests)).LogEnvironment();

            var record = ReadLines("Log-*.txt").Single();
            Assert.Contains("Environment(0)", record);
            Assert.Contains("\"Message\":\"Error while gathering environment information.\"", record);
        }

        [Fact]
        public void LoggerWritesUserLinesToTheConsoleAndForwardsThemToTheDebugLog()
        {
            Log.Options.Journal = Journal(new FileSystemJournal(Path.Combine(_directory, "Log-{#}.txt")));
            // The verbose level for this class lets Logger's verbose line reach the file.
            Log.Options.DetailLevels[typeof(LoggingTests).FullName] = DebugLogger.LevelLogVerbose;
            var logger = new Logger(Log.Debug(typeof(LoggingTests)));
            string output, error;
            TestFiles.CaptureConsole(() =>
            {
                logger.LogInfo("Checking {0}...", "license");
                logger.LogVerbose("Only in the debug log.");
                logger.LogWarning("No stored license key found.");
                logger.LogException(new InvalidOperationException("Key refused."), "Failed while {0}.", "activating");
                return 0;
            }, out output, out error);

            // Only the info line goes to standard output, formatted and followed by a newline, and
            // the verbose line reaches no console stream.
            Assert.Equal("Checking license..." + Environment.NewLine, output);
            var errorLines = error.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Standard error gets the warning and the exception line; the exception line starts
            // with ERROR: and the formatted message and ends with the exception's message.
            Assert.Equal(2, errorLines.Length);
            Assert.Contains("No stored license key found.", errorLines[0]);
            Assert.StartsWith("ERROR: Failed while activating.", errorLines[1]);
            Assert.EndsWith("Key refused.", errorLines[1]);
            var debugLog = ReadLines("Log-*.txt");
            Assert.Contains(debugLog, line => line.EndsWith("Only in the debug log."));
            // The exception is also forwarded to the debug log as an Exception(1) record.
            Assert.Contains(debugLog, line => line.Contains("Exception(1)") && line.Contains("Key refused."));
        }

        /// <summary>
        /// These libc calls point file descriptor 2 at a file so that native writes to standard
        /// error can be read back.
        /// </summary>
        [DllImport("libc")]
        private static extern int dup(int fd);

        [DllImport("libc")]
        private static extern int dup2(int fd, int newFd);

        [DllImport("libc")]
        private static extern int open(string path, int flags, int mode);

        [DllImport("libc")]
        private static extern int close(int fd);

        [Fact]
        public void OSDebugJournalSendsARecordToTheOSDebugOutput()
        {
            Log.Options.Journal = new OSDebugJournal("[test] ");
            Log.Options.DetailLevels[typeof(LoggingTests).FullName] = DebugLogger.LevelLog;
            var errorFile = Path.Combine(_directory, "stderr.txt");
            // dup keeps a copy of the original descriptor 2 so it can be restored afterwards.
            var savedError = dup(2);
            var file = open(errorFile, 577 /* O_WRONLY | O_CREAT | O_TRUNC */, 420);
            // From here on, descriptor 2 is the file, which catches output written below the .NET
            // Console streams.
            dup2(file, 2);
            try
            {
                Log.Debug(typeof(LoggingTests)).Log("to the debugger");
            }
            finally
            {
                // Descriptor 2 is restored before the file and the saved copy are closed.
                dup2(savedError, 2);
                close(file);
                close(savedError);
            }

            // The record carries the journal's prefix, a thread id in braces, Debug(3), the id and
            // the message.
            Assert.Matches(@"^\[test\] \{\d+\}\tDebug\(3\)\s+\t\[cytaVio.Tests.LoggingTests\]\tto the debugger", File.ReadAllText(errorFile));
        }

        /// <summary>
        /// Every write to this journal fails, to show that a failing journal does not break the
        /// caller.
        /// </summary>
        private class ThrowingJournal : Journal
        {
            public override void Write(string logId, int detailLevel, string recordType, string threadId, cytaVio.Logging.Util.LazyValue<object> data)
            {
                throw new IOException("disk full");
            }
        }

        [Fact]
        public void LoggingNeverBreaksTheCallerAndWritesOnlyWhatPasses()
        {
            Log.Options.DetailLevels[typeof(LoggingTests).FullName] = DebugLogger.LevelLog;
            var debug = Log.Debug(typeof(LoggingTests));

            Log.Options.Journal = new ThrowingJournal();
            // The failure must not reach the caller, and the record is simply lost.
            debug.Log("lost");

            Log.Options.Journal = Journal(new FileSystemJournal(Path.Combine(_directory, "Log-{#}.txt")));
            // With null arguments the text is written as it is, braces included.
            debug.Log("{0} kept as it is", (object[]) null);
            // A malformed format string produces a record naming the FormatException instead of
            // throwing.
            debug.Log("{0} and {1", 1, 2);
            // An expectation that holds writes nothing, while a failed one writes an Expect(2)
            // record with its message.
            debug.Expect(() => true, () => "expectation held");
            debug.Expect(() => false, () => "expectation failed");

            var lines = ReadLines("Log-*.txt");
            // The three lines are the unformatted text, the format failure and the failed
            // expectation.
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("\t{0} kept as it is", lines[0]);
            Assert.Contains("FormatException", lines[1]);
            Assert.Contains("Expect(2)", lines[2]);
            Assert.EndsWith("\texpectation failed", lines[2]);
        }
    }
}
