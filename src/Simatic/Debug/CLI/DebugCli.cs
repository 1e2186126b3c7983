/*
 * Runs the interactive debugger loop over an already created debug session. It prints the PLC
 * identity, then reads one line at a time, parses it into a command and executes it while the
 * session stays active. Ctrl+C, process exit and a PLC disconnect each dispose the session from
 * event handlers, which is how the loop gets ended from outside. Errors from a single command are
 * reported and the loop continues, while errors outside it end the run. The finally block disposes
 * the session when Main returns.
 */
using System;
using McMaster.Extensions.CommandLineUtils;
using AX.Simatic.Monitor.Output;
using AX.Simatic.Monitor.Debugging;
using System.Threading;
using AX.Simatic.Debug.CLI.Commands;

namespace AX.Simatic.Debug.CLI
{
    class DebugCli
    {
        private readonly IDebugSession _debugSession;
        private readonly IConsole _console;

        public DebugCli(IDebugSession debugSession, IConsole console)
        {
            _debugSession = debugSession;
            _console = console;
        }

        public void Main()
        {
            try
            {
                // The handlers are hooked before the first PLC request, so Ctrl+C during
                // identification still disposes the session.
                PrepareProcessExit();

                var plcInfo = _debugSession.OmsSession.IdentifyPlc();
                ConsoleOutput.WriteInfo($"Name: {plcInfo.Name}");
                ConsoleOutput.WriteInfo($"MLFB: {plcInfo.Mlfb}");

                RegisterForPlcDisconnect();

                while (_debugSession.IsActive)
                {
                    if (!_console.IsInputRedirected)
                    {
                        // The prompt is written only for interactive input, so piped input does
                        // not get prompts mixed into the output.
                        _console.Write(">");
                    }

                    var input = _console.In.ReadLine();
                    if (!_debugSession.IsActive) // Executed if the input returned because of an unexpected error, by an event, e.g. PLC disconnect
                    {
                        return;
                    }

                    // A null line means the input stream has ended. The loop then polls every 200
                    // ms until an event handler or the exit command deactivates the session.
                    if (input == null)
                    {
                        //if the console is redirected to a stream, we must wait until that streams receive the shutdown signal
                        while (_debugSession.IsActive)
                            Thread.Sleep(200);
                    }
                    else
                    {
                        try
                        {
                            // A failing command is reported as handled, and the loop continues
                            // with the next line.
                            Parser.Parse(_debugSession, input).Execute();
                        }
                        catch (WatchAddCommandFailed ex)
                        {
                            ConsoleOutput.WriteHandledCommandError("DebugCLI", ex);
                        }
                        catch (Exception ex)
                        {
                            ConsoleOutput.WriteHandledCommandError("DebugCLI", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ConsoleOutput.WriteCommandError("DebugCLI", ex);
            }
            finally
            {
                _debugSession?.Dispose();
            }
        }

        private void RegisterForPlcDisconnect()
        {
            _debugSession.OmsSession.Disconnected += HandlePlcDisconnect;
        }

        private void HandlePlcDisconnect(object sender, EventArgs e)
        {
            // Unsubscribing first keeps the handler from running a second time if Disconnected is
            // raised again.
            _debugSession.OmsSession.Disconnected -= HandlePlcDisconnect;

            if (_debugSession.IsActive)
            {
                ConsoleOutput.WriteHandledCommandError("DebugCLI", new Exception("Connection to PLC is lost"));

                _debugSession.Dispose();

                // Exit raises ProcessExit, so CurrentDomain_ProcessExit runs and disposes the
                // session again. Dispose can therefore be reached more than once.
                Environment.Exit(-1);
            }
        }

        private void PrepareProcessExit()
        {
            Console.CancelKeyPress += Console_CancelKeyPress;
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
        }

        private void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            Console.Error.WriteLine("Disconnecting from PLC...");

            // e.Cancel is left false, so the process still terminates after the session has been
            // disposed.
            _debugSession?.Dispose();
        }

        private void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            Console.Error.WriteLine("Quitting Debugger...");

            _debugSession?.Dispose();
        }
    }
}
