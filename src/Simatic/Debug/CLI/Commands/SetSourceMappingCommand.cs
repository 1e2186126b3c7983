/*
 * Parses and runs the command that remaps source paths in the session's debug information, from a
 * compile-time base folder to a local folder. ParseCommand splits the argument text into the two
 * paths, returns usage help, or throws for anything else. Execute applies the mapping and reports
 * the outcome on the console instead of letting errors escape.
 */
using AX.Simatic.Monitor.Debugging;
using AX.Simatic.Monitor.Output;
using System;
using System.Text.RegularExpressions;

namespace AX.Simatic.Debug.CLI.Commands
{
    class SetSourceMappingCommand : DebugCommand
    {
        internal const string Command = "set source-map";
        public string OriginalSourcePath { get; }
        public string TargetSourcePath { get; }

        public static ICommand ParseCommand(IDebugSession debugSession, string userInput)
        {
            // The parser passes this text already trimmed. The split happens at the last
            // whitespace, so /a b /c yields from /a b and to /c.
            Match m = CommandRegexHelpers.SetSourceMappingCommandRegex.Match(userInput);

            // Matching is tried before the help check, so help is shown only for input the
            // mapping regex rejects, such as a single word or an empty string.
            if (m.Success)
            {
                var (originalPath, targetPath) = CommandRegexHelpers.ExtractSourceMappingPaths(m);

                return new SetSourceMappingCommand(debugSession, originalPath, targetPath);
            }
            // Reached only for text without inner whitespace. Empty text or a help flag such as
            // --help gives usage; any other single word falls through to the exception.
            if (CommandRegexHelpers.HelpRegex.IsMatch(userInput))
            {
                return new HelpCommand(
                    "Usage: set source-map <path-before> <path-after>" + Environment.NewLine +
                    Environment.NewLine +
                    "Options:" + Environment.NewLine +
                    "    <path-before>: the original basefolder path" + Environment.NewLine +
                    "        the folder where project has been compiled" + Environment.NewLine +
                    "    <path-after>: the target source folder's path" + Environment.NewLine +
                    "        this is probably the project folder where you are debugging from" + Environment.NewLine +
                    Environment.NewLine +
                    "EXAMPLES: " + Environment.NewLine +
                    "    'set source-map /home/path/to/online/workspace c:/path/to/local/workspace'" + Environment.NewLine
                );

            }
            throw new NotSupportedException($"Could not parse set source-map command. You can get help with '{Command} --help'");
        }

        public SetSourceMappingCommand(IDebugSession debugSession, string originalPath, string targetPath)
            : base(debugSession)
        {
            OriginalSourcePath = originalPath;
            TargetSourcePath = targetPath;
        }

        public override void Execute()
        {
            // Any failure, including one from the remapping call, becomes a printed message, so
            // the CLI loop never sees an exception from this command.
            try
            {
                DebugSession.DebugInformation.SourceLocationRemapping(OriginalSourcePath, TargetSourcePath);
                PrintJobSuccessful();
            }
            catch (Exception e)
            {
                PrintJobFailed(e.Message);
            }
        }

        private void PrintJobSuccessful()
        {
            ConsoleOutput.WriteInfo($"{Command} {OriginalSourcePath} {TargetSourcePath} successful.");
        }

        private void PrintJobFailed(string reason)
        {
            ConsoleOutput.WriteInfo($"{Command} {OriginalSourcePath} {TargetSourcePath} failed. Reason: {reason}");
        }
    }
}
