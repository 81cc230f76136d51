// Stand-in for ManyConsole's ConsoleCommandDispatcher class (the ManyConsole console-command library is
// not served here).  Written from the License Management Tool's one call, DispatchCommand: it picks the
// command named by the first argument, parses its options with Mono.Options and runs it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Options;

namespace ManyConsole
{
    /// <summary>
    /// Chooses and runs one of a console program's commands.
    /// </summary>
    public static class ConsoleCommandDispatcher
    {
        /// <summary>
        /// The exit code for input that names no known command or has a bad option.
        /// </summary>
        private const int UsageErrorExitCode = 2;

        /// <summary>
        /// Runs the command named by the first argument with the remaining arguments as its options.  With no
        /// arguments or an unknown command, writes the list of commands; with a bad option, writes its message
        /// and the command's option help; both return a non-zero exit code.  Otherwise returns the command's
        /// exit code.
        /// </summary>
        public static int DispatchCommand(IEnumerable<ConsoleCommand> commands, string[] arguments,
            TextWriter consoleOut)
        {
            var commandList = commands.ToList();

            if (arguments == null || arguments.Length == 0)
            {
                WriteCommandList(commandList, consoleOut);
                return UsageErrorExitCode;
            }

            var command = commandList.FirstOrDefault(
                c => String.Equals(c.Command, arguments[0], StringComparison.OrdinalIgnoreCase));

            if (command == null)
            {
                consoleOut.WriteLine("Unknown command: \"{0}\".", arguments[0]);
                consoleOut.WriteLine();
                WriteCommandList(commandList, consoleOut);
                return UsageErrorExitCode;
            }

            List<string> remainingArguments;

            try
            {
                remainingArguments = command.Options.Parse(arguments.Skip(1));

                // Mono.Options hands back the options it does not know among the remaining arguments.
                var unknownOption = remainingArguments.FirstOrDefault(a => a.Length > 1 && a.StartsWith("-"));

                if (unknownOption != null)
                {
                    throw new OptionException($"Unknown option: \"{unknownOption}\".", unknownOption);
                }
            }
            catch (Exception exception)
            {
                consoleOut.WriteLine("Error: {0}", exception.Message);
                consoleOut.WriteLine();
                WriteCommandHelp(command, consoleOut);
                return UsageErrorExitCode;
            }

            return command.Run(remainingArguments.ToArray());
        }

        private static string ProgramName
        {
            get
            {
                var entryAssembly = Assembly.GetEntryAssembly();
                return entryAssembly == null ? "<program>" : Path.GetFileName(entryAssembly.Location);
            }
        }

        private static void WriteCommandList(IList<ConsoleCommand> commands, TextWriter consoleOut)
        {
            consoleOut.WriteLine("Usage: {0} <command> [options]", ProgramName);
            consoleOut.WriteLine();
            consoleOut.WriteLine("Available commands:");
            consoleOut.WriteLine();

            foreach (var command in commands)
            {
                consoleOut.WriteLine(String.IsNullOrEmpty(command.OneLineDescription)
                    ? $"    {command.Command}"
                    : $"    {command.Command} - {command.OneLineDescription}");
            }
        }

        private static void WriteCommandHelp(ConsoleCommand command, TextWriter consoleOut)
        {
            consoleOut.WriteLine("Usage: {0} {1} [options]", ProgramName, command.Command);

            if (!String.IsNullOrEmpty(command.OneLineDescription))
            {
                consoleOut.WriteLine(command.OneLineDescription);
            }

            consoleOut.WriteLine();
            consoleOut.WriteLine("Options:");
            command.Options.WriteOptionDescriptions(consoleOut);
        }
    }
}
