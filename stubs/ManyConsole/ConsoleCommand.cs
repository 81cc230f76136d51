// Stand-in for ManyConsole's ConsoleCommand class (the ManyConsole console-command library is not served
// here).  Written from the License Management Tool's calls only: IsCommand, HasOption with one value and
// with two values, and Run; the options are kept in a Mono.Options OptionSet.
using System;
using Mono.Options;

namespace ManyConsole
{
    /// <summary>
    /// A command of a console program: its name, its one-line description, its options and its work.
    /// </summary>
    public abstract class ConsoleCommand
    {
        /// <summary>
        /// The name by which the command is chosen (the program's first argument).
        /// </summary>
        public string Command { get; private set; }

        /// <summary>
        /// The description shown in the list of commands.
        /// </summary>
        public string OneLineDescription { get; private set; }

        /// <summary>
        /// The command's options, parsed by <see cref="ConsoleCommandDispatcher"/> before <see cref="Run"/>.
        /// </summary>
        public OptionSet Options { get; } = new OptionSet();

        /// <summary>
        /// Names the command and describes it in one line.
        /// </summary>
        public ConsoleCommand IsCommand(string command, string oneLineDescription = "")
        {
            Command = command;
            OneLineDescription = oneLineDescription;
            return this;
        }

        /// <summary>
        /// Adds an option with (at most) one value; see Mono.Options for the prototype syntax.
        /// </summary>
        public ConsoleCommand HasOption(string prototype, string description, Action<string> action)
        {
            Options.Add(prototype, description, action);
            return this;
        }

        /// <summary>
        /// Adds an option with two values; see Mono.Options for the prototype syntax.
        /// </summary>
        public ConsoleCommand HasOption<TKey, TValue>(string prototype, string description,
            OptionAction<TKey, TValue> action)
        {
            Options.Add(prototype, description, action);
            return this;
        }

        /// <summary>
        /// Runs the command after its options were parsed; returns the program's exit code.
        /// </summary>
        public abstract int Run(string[] remainingArguments);
    }
}
