using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using AX.Simatic.Monitor.Debugging;
using McMaster.Extensions.CommandLineUtils;
using Stubs.PlcSimulator;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AX.Simatic.Debug.CLI.Tests
{
    /// <summary>
    /// Runs the debugger behind its start-up checks: the PLC stand-in in-process, the session made by
    /// Program's own CreateDebugSession, and DebugCli.Main on a scripted console that ends with exit.
    /// </summary>
    internal static class DebugCliRun
    {
        /// <summary>
        /// Test data sits in a "plc" folder beside the test assembly, e.g. Data("demo.app") gives
        /// &lt;base&gt;/plc/demo.app.
        /// </summary>
        public static string Data(string file) => Path.Combine(AppContext.BaseDirectory, "plc", file);

        /// <summary>
        /// A null description takes the demo plc.json; a null symbols passes no symbols path to the
        /// session.
        /// </summary>
        public static (string Output, DebugSession Session) Run(string[] script, string description = null, string symbols = "demo.app",
            string format = null, string baseFolder = null, string remappingPath = null)
        {
            using var plc = new SimulatedPlc(PlcDescription.Load(description ?? Data("plc.json")), new IPEndPoint(IPAddress.Loopback, 0));
            var port = plc.Start().Port;
            var output = new StringWriter();
            // Anything printed through Console during the run lands in the same StringWriter the
            // script console writes to, so waits can find it.
            Console.SetOut(output);
            var session = CreateSession(port, "demo", symbols == null ? null : Data(symbols), null, baseFolder, remappingPath, format);
            var console = new ScriptConsole(new Queue<string>(script), output);
            // Main returns on exit; without it, Dequeue on the empty queue would throw once the
            // script ran out.
            console.Lines.Enqueue("exit");
            new DebugCli(session, console).Main();
            // Each wait gets at most 10 seconds; a wait that never matched fails the test here
            // rather than at a later assertion.
            Assert.Empty(console.MissedWaits);
            return (ReadOutput(output), session);
        }

        public static DebugSession CreateSession(int port, string password, string symbolsPath, byte[] certificate,
            string baseFolder = null, string remappingPath = null, string format = null)
        {
            // The method is private and static, so it is reached by reflection; the argument array
            // must keep its parameter order.
            var create = typeof(Program).GetMethod("CreateDebugSession", BindingFlags.NonPublic | BindingFlags.Static);
            // DoNotWrapExceptions lets tests assert on the method's own exception types instead of
            // a TargetInvocationException.
            return (DebugSession)create.Invoke(null, BindingFlags.DoNotWrapExceptions, null,
                new object[] { $"127.0.0.1:{port}", symbolsPath, password, certificate, baseFolder, remappingPath, format }, null);
        }

        /// <summary>
        /// Writes a copy of the demo PLC's description, changed as the test needs, into a new folder.
        /// </summary>
        public static string WriteDescription(Action<JsonObject> change)
        {
            var description = JsonNode.Parse(File.ReadAllText(Data("plc.json"))).AsObject();
            // The path is absolute, so Load's Path.Combine with the temp folder returns it
            // unchanged and the copy still finds demo.app.
            description["program"] = Data("demo.app");
            change(description);
            // Each call gets its own temp folder, so two changed copies never overwrite each
            // other.
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "plc.json");
            File.WriteAllText(path, description.ToJsonString());
            return path;
        }

        private static string ReadOutput(StringWriter output)
        {
            // Console.SetOut wraps the writer in one that locks itself while writing.
            lock (Console.Out)
            {
                return output.ToString();
            }
        }

        /// <summary>
        /// A line "wait &lt;text&gt;" is no command: it waits until what was printed after the previous
        /// command ended holds the text.
        /// </summary>
        private sealed class ScriptConsole : TextReader, IConsole
        {
            private readonly StringWriter _output;
            /// <summary>
            /// Length of the output when the last line was handed out; a wait searches only what
            /// follows it.
            /// </summary>
            private int _mark;

            public ScriptConsole(Queue<string> lines, StringWriter output)
            {
                Lines = lines;
                _output = output;
            }

            public Queue<string> Lines { get; }

            public List<string> MissedWaits { get; } = new List<string>();

            public override string ReadLine()
            {
                // ReadLine is called once the previous command has finished, so the mark falls
                // after that command's output. If 120 characters were printed by then, only text
                // from index 120 on satisfies a wait.
                _mark = DebugCliRun.ReadOutput(_output).Length;
                var line = Lines.Dequeue();
                // Consecutive waits are all handled in one call and share one mark; the first line
                // that is not a wait is returned as the command.
                while (line.StartsWith("wait "))
                {
                    var text = line.Substring("wait ".Length);
                    var deadline = DateTime.UtcNow.AddSeconds(10);
                    while (!DebugCliRun.ReadOutput(_output).Substring(_mark).Contains(text))
                    {
                        if (DateTime.UtcNow > deadline)
                        {
                            // A timed-out wait is recorded and the script goes on, so Run's
                            // assertion reports it.
                            MissedWaits.Add(text);
                            break;
                        }
                        Thread.Sleep(20);
                    }
                    line = Lines.Dequeue();
                }
                return line;
            }

            /// <summary>
            /// Errors go to the same writer as normal output, so tests see both in order.
            /// </summary>
            public TextWriter Out => _output;
            public TextWriter Error => _output;
            public TextReader In => this;
            public bool IsInputRedirected => true;
            public bool IsOutputRedirected => true;
            public bool IsErrorRedirected => true;
            public ConsoleColor ForegroundColor { get; set; }
            public ConsoleColor BackgroundColor { get; set; }
            public event ConsoleCancelEventHandler CancelKeyPress { add { } remove { } }
            public void ResetColor() { }
        }
    }
}
