/*
 * Base class for commands that act on a debug session. It rejects a null session at construction
 * and gives derived commands a no-op Dispose to override.
 */
using System;
using AX.Simatic.Monitor.Debugging;

namespace AX.Simatic.Debug.CLI.Commands
{
    internal abstract class DebugCommand : IDisposable, ICommand
    {
        protected IDebugSession DebugSession { get; }

        protected DebugCommand(IDebugSession debugSession)
        {
            DebugSession = debugSession ?? throw new ArgumentNullException(nameof(DebugSession));
        }

        public virtual void Dispose()
        {
        }

        public abstract void Execute();
    }
}
