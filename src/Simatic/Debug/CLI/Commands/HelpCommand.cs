/*
 * Command that writes a fixed help text, supplied by whoever constructs it, to the info output.
 */
using AX.Simatic.Monitor.Output;

namespace AX.Simatic.Debug.CLI.Commands
{
    internal class HelpCommand : ICommand
    {
        private readonly string _helpText;

        public HelpCommand(string helpText)
        {
            _helpText = helpText;
        }

        public void Execute()
        {
            ConsoleOutput.WriteInfo(_helpText);
        }
    }
}
