using System;
using ManyConsole;
using cytaVio.Logging;
using cytaVio.Logging.Journals;
using cytaVio.LicenseManagementTool.ConsoleCommands;

namespace cytaVio.LicenseManagementTool
{
    /// <summary>
    /// The start of the License Management Tool.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Writes the debug log to a file journal at its default path (LogOptions.json decides what it keeps)
        /// and runs the command named by the first argument; returns its exit code.  The journal is closed and
        /// the one before it put back when the command is done.
        /// </summary>
        public static int Main(string[] args)
        {
            var previousJournal = Log.Options.Journal;

            using (var journal = new FileSystemJournal(null))
            {
                Log.Options.Journal = journal;

                try
                {
                    var commands = new ConsoleCommand[]
                    {
                        new TryEnsureLicenseActivatedAndUpToDateConsoleCommand()
                    };

                    return ConsoleCommandDispatcher.DispatchCommand(commands, args, Console.Out);
                }
                finally
                {
                    Log.Options.Journal = previousJournal;
                }
            }
        }
    }
}
