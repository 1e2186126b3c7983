/*
 * Ends a debugging run by disposing the shared debug session. The CLI loop stops reading once the
 * session no longer reports itself active.
 */
using AX.Simatic.Monitor.Debugging;

namespace AX.Simatic.Debug.CLI.Commands
{
    internal class ExitCommand : DebugCommand
    {
        internal const string Command = "exit";

        public ExitCommand(IDebugSession debugSession)
            : base(debugSession)
        {
        }

        public override void Execute()
        {
            DebugSession.Dispose();
        }
    }
}
