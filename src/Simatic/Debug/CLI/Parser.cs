/*
 * Turns one line of user input into an executable command. The input is trimmed, then checked in a
 * fixed order: top-level help, a watch prefix, a set prefix and the exact word exit, all compared
 * case-insensitively. Each prefix first gets a help check on the rest of the line, then is handed
 * to a sub-parser that builds the concrete command. Unrecognised input raises
 * NotSupportedException, which the CLI loop reports before reading the next line.
 */
using System;
using AX.Simatic.Debug.CLI.Commands;
using AX.Simatic.Monitor.Debugging;

namespace AX.Simatic.Debug.CLI
{
    internal static class Parser
    {
        private static string watchCommand = "watch";
        private static string setCommand = "set";

        public static ICommand Parse(IDebugSession debugSession, string userInput)
        {
            if (userInput == null)
                throw new ArgumentNullException(nameof(userInput));

            // Because of this trim, an empty or blank line matches the help pattern below and
            // shows the top-level usage.
            userInput = userInput.Trim();

            if (CommandRegexHelpers.HelpRegex.IsMatch(userInput))
            {
                return new HelpCommand(
                    "Usage:" + Environment.NewLine +
                    Environment.NewLine +
                    "1. watch [command] [options]          add/remove logpoint with options" + Environment.NewLine +
                    "2. set [command] [options]          change monitor's configurations" + Environment.NewLine +
                    "-?|-h|--help       Show help information" + Environment.NewLine +
                    Environment.NewLine                     
                );
            }

            // This is only a prefix test, so both WATCH add and watchfoo land here; watchfoo is
            // rejected later in CreateWatchCommand.
            if (userInput.StartsWith(watchCommand, StringComparison.OrdinalIgnoreCase))
            {
                // Only the text after the prefix is checked. Since the help pattern accepts empty
                // text, watch, watch -h and watch --help all show the watch usage.
                if (CommandRegexHelpers.HelpRegex.IsMatch(userInput.Substring(watchCommand.Length)))
                {
                    return new HelpCommand(
                        "Usage: watch [command] [options]" + Environment.NewLine +
                        Environment.NewLine +
                        "Commands: " + Environment.NewLine +
                        " add               Add new log point" + Environment.NewLine +
                        " remove            Remove existing log point" + Environment.NewLine +
                        "Options:" + Environment.NewLine +
                        "-?|-h|--help       Show help information" + Environment.NewLine +
                        Environment.NewLine
                    );
                }

                return CreateWatchCommand(userInput, debugSession);
            }

            if (userInput.StartsWith(setCommand, StringComparison.OrdinalIgnoreCase))
            {
                if (CommandRegexHelpers.HelpRegex.IsMatch(userInput.Substring(setCommand.Length)))
                {
                    return new HelpCommand(
                        "Usage: set [command] [options]" + Environment.NewLine +
                        Environment.NewLine +
                        "Commands: " + Environment.NewLine +
                        " source-map               Set source path remapping" + Environment.NewLine +
                        "Options:" + Environment.NewLine +
                        "-?|-h|--help       Show help information" + Environment.NewLine +
                        Environment.NewLine
                    );
                }

                return CreateSetCommand(userInput, debugSession);
            }

            // Unlike watch and set, exit must make up the whole trimmed line.
            if (userInput.Equals("exit", StringComparison.OrdinalIgnoreCase))
            {
                return new ExitCommand(debugSession);
            }

            throw new NotSupportedException($"Command not recognized. You can get help with '{watchCommand} --help'");
        }

        private static ICommand CreateWatchCommand(string userInput, IDebugSession debugSession)
        {
            //Checks if Watch Add or Watch remove
            if (userInput.StartsWith("watch add", StringComparison.OrdinalIgnoreCase))
            {
                // The remainder keeps its leading space, so watch add foo.st:3 x passes " foo.st:3
                // x". The watch pattern allows leading whitespace.
                string addWatchString = userInput.Remove(0, "watch add".Length);

                try
                {
                    return WatchAddCommand.ParseCommand(debugSession, addWatchString);
                }
                catch (Exception e)
                {
                    // Parse failures of watch add are wrapped together with the argument text, and
                    // the CLI loop reports them like other command errors.
                    throw new WatchAddCommandFailed(addWatchString, e);
                }
            }
            else if (userInput.StartsWith("watch remove", StringComparison.OrdinalIgnoreCase))
            {
                string removeWatchString = userInput.Remove(0, "watch remove".Length);

                // Unlike add, errors from parsing remove propagate unwrapped.
                return WatchRemoveCommand.ParseCommand(debugSession, removeWatchString);
            }
            else
            {
                throw new NotSupportedException($"Command not recognized. You can get help with '{watchCommand} --help'");
            }
        }

        private static ICommand CreateSetCommand(string userInput, IDebugSession debugSession)
        {

            if (userInput.StartsWith("set source-map", StringComparison.OrdinalIgnoreCase))
            {
                // Trimming lets set source-map alone become empty text, which the source-map
                // parser answers with usage help.
                string setSourceMappingString = userInput.Remove(0, "set source-map".Length).Trim();
                return SetSourceMappingCommand.ParseCommand(debugSession, setSourceMappingString);
            } else
            {
                throw new NotSupportedException($"Command not recognized. You can get help with '{setCommand} --help'");
            }
            
        }


    }
}
