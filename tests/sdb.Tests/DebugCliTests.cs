using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AX.Simatic.Monitor.Debugging;
using AX.Simatic.OMS.Utils;
using AX.Verifier.Linux;
using Stubs.PlcSimulator;
using Xunit;
using static AX.Simatic.Debug.CLI.Tests.DebugCliRun;

namespace AX.Simatic.Debug.CLI.Tests
{
    public class DebugCliTests
    {
        /// <summary>
        /// Third part of a file location such as main.st:17:&lt;checksum&gt;; a location with
        /// another checksum is refused, as WatchAddRefusesWhatCannotBeWatched checks.
        /// </summary>
        private const string Checksum = "E6989B952ECD5798F16DB7427B79927DFC17DC28647E839BB4AD0B62E41F691C";

        [Fact]
        public void SessionStartsWithDebugInformationFromPlcAndExitEndsIt()
        {
            // The wait makes sure a value arrived before the appended exit ends the session; with
            // no symbols file the session has to get its debug information elsewhere.
            var (output, session) = Run(new[] { "watch add Conveyor.Run count", "wait Conveyor.Run: count = 42" }, symbols: null);

            Assert.Contains("Name: PLC_Demo", output);
            Assert.Contains("MLFB: 6XX0 000-0DEMO-0AA0", output);
            // The exit that Run appends must have ended the session.
            Assert.False(session.IsActive);
        }

        [Fact]
        public void SessionStartRefusesAbsentPlcWrongPasswordNoDebugSupportOtherCertificateAndMalformedFile()
        {
            // Taking a free port and then stopping the listener leaves a port where nothing
            // answers; the refusal must name that endpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var absentPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.Contains($"127.0.0.1:{absentPort}", Assert.Throws<OmsException>(() => CreateSession(absentPort, "demo", null, null)).Message);

            var certificate = Path.Combine(Directory.CreateTempSubdirectory().FullName, "plc.cer");
            File.WriteAllBytes(certificate, new byte[] { 1, 2, 3 });
            var malformed = Path.Combine(Directory.CreateTempSubdirectory().FullName, "broken.app");
            // The one source of this program has no functions, which CreateSession refuses with a
            // MonitorException.
            File.WriteAllText(malformed, "{ \"sources\": [ { \"file\": \"/build/main.st\" } ] }");
            using var plc = new SimulatedPlc(PlcDescription.Load(WriteDescription(d => d["certificate"] = certificate)), new IPEndPoint(IPAddress.Loopback, 0));
            var port = plc.Start().Port;
            using var noDebug = new SimulatedPlc(PlcDescription.Load(WriteDescription(d => d["supportsDebug"] = false)), new IPEndPoint(IPAddress.Loopback, 0));

            CreateSession(port, "demo", null, new byte[] { 1, 2, 3 }).Dispose();
            Assert.Throws<OmsException>(() => CreateSession(port, "demo", null, new byte[] { 1, 2, 4 }));
            Assert.Throws<AccessDeniedException>(() => CreateSession(port, "wrong", null, null));
            Assert.Throws<OmsException>(() => CreateSession(noDebug.Start().Port, "demo", null, null));
            Assert.Throws<MonitorException>(() => CreateSession(port, "demo", malformed, null));
        }

        [Fact]
        public void HelpIsPrintedForEachCommandAndUnknownInputIsRefused()
        {
            // Each input is answered and the script goes on, so one run covers every help form and
            // the unknown command.
            var (output, _) = Run(new[] { "", "?", "-h", "--help", "watch", "set", "watch add --help", "watch remove --help", "set source-map", "run" });

            // Exactly four of the inputs must print the list of commands that starts with "1.
            // watch [command]".
            Assert.Equal(4, Regex.Matches(output, "1. watch \\[command\\]").Count);
            Assert.Contains("Usage: watch [command] [options]", output);
            Assert.Contains("Usage: set [command] [options]", output);
            Assert.Contains("watch add <function>|<path/to/file.st>:<line>", output);
            Assert.Contains("watch remove <function>|<path/to/file.st>:<line>", output);
            Assert.Contains("Usage: set source-map <path-before> <path-after>", output);
            Assert.Contains("Error (DebugCLI): Command not recognized. You can get help with 'watch --help'", output);
        }

        [Fact]
        public void WatchAddPrintsJobIdThenLiveValuesOfFunctionAndFileLocations()
        {
            // One function location with three variables and one file location with a checksum are
            // watched at the same time.
            var (output, _) = Run(new[]
            {
                "watch add Conveyor.Run running;count;speed",
                $"watch add main.st:17:{Checksum} running",
                "wait Conveyor.Run: speed = 1.5",
                "wait /build/demo/src/main.st:17: running = TRUE",
            });

            // The success line ends with the job id, a GUID in its 36-character hyphenated form.
            Assert.Matches("watch add Conveyor.Run running;count;speed successful:[0-9a-f-]{36}", output);
            Assert.Contains("Conveyor.Run: running = TRUE", output);
            Assert.Contains("Conveyor.Run: count = 42", output);
        }

        [Fact]
        public void WatchAddRefusesWhatCannotBeWatched()
        {
            // Every refusal is printed and the script goes on, so one run checks all of these
            // refusals in turn.
            var (output, _) = Run(new[]
            {
                "watch add Conveyor.Run",
                "watch add Conveyor.Jump count",
                "watch add other.st:10 count",
                "watch add main.st:14 count",
                "watch add main.st:10:ABCDEF count",
                "watch add Conveyor.Run pressure",
                "watch add Conveyor.Run count",
                "watch add conveyor.run speed",
            });

            Assert.Contains("watch add Conveyor.Run failed:Could not parse watch add command", output);
            Assert.Contains("Function Conveyor.Jump not found", output);
            Assert.Contains("No source file other.st", output);
            Assert.Contains("Line 14 of /build/demo/src/main.st holds no code", output);
            Assert.Contains("The checksum of /build/demo/src/main.st does not match", output);
            Assert.Contains("Error (DebugCLI): watch add Conveyor.Run pressure failed:Variable pressure is not declared in Conveyor.Run", output);
            Assert.Contains("Watchpoint for location \"Conveyor.Run\" exists already!", output);
        }

        [Fact]
        public void WatchAddResolvesFilesByWholePathEndAndRefusesBlocksNotOnPlc()
        {
            var program = JsonNode.Parse(File.ReadAllText(Data("demo.app")));
            program["sources"].AsArray().Add(JsonNode.Parse(
                "{ \"file\": \"C:\\\\build\\\\valve\\\\main.st\", \"functions\": [ { \"name\": \"Valve.Open\", \"block\": \"Valve\", \"lines\": [ 3 ], \"variables\": { \"open\": \"BOOL\" } } ] }"));
            var symbols = Path.Combine(Directory.CreateTempSubdirectory().FullName, "valve.app");
            File.WriteAllText(symbols, program.ToJsonString());

            // A bare main.st now matches two files, while src/main.st matches only the demo one,
            // since path ends are compared segment by segment.
            var (output, _) = Run(new[] { "watch add main.st:10 count", "watch add src/main.st:10 count", "watch add C:\\build\\valve\\main.st:3 open" }, symbols: symbols);

            Assert.Contains("Several source files match main.st", output);
            Assert.Contains("watch add /build/demo/src/main.st:10 count successful", output);
            Assert.Contains("Block Valve of C:\\build\\valve\\main.st:3 is not loaded on the PLC", output);
        }

        [Fact]
        public void PointsOfOneBlockShareOneJobAndEachGoesOnReporting()
        {
            var (_, session) = Run(new[]
            {
                "watch add Conveyor.Run count",
                "watch add Conveyor.Stop speed",
                "watch add Mixer.Heat heating",
                "watch add main.st:11 pressure",
                "wait Conveyor.Run: count = 42",
                "wait Conveyor.Stop: speed = 1.5",
                "wait Mixer.Heat: heating = FALSE",
            });

            // Conveyor.Run and Conveyor.Stop are in one block and must share a job id, while
            // Mixer.Heat gets another.
            var jobIds = session.WatchAddCommands.Select(c => c.JobId).ToArray();
            Assert.Equal(jobIds[0], jobIds[1]);
            Assert.NotEqual(jobIds[0], jobIds[2]);
        }

        [Fact]
        public void WatchRemoveEndsThePointAndTheOtherOfItsBlockGoesOnReporting()
        {
            var (output, _) = Run(new[]
            {
                "watch add Conveyor.Run running;count",
                "watch add Conveyor.Stop speed",
                "watch remove Conveyor.Run running;count",
                "wait Conveyor.Stop: speed = 1.5",
            });

            // After the removal is confirmed, no Conveyor.Run value may follow, while the wait
            // above shows Conveyor.Stop still reporting.
            var afterRemoval = output.Substring(output.IndexOf("watch Conveyor.Run running;count removed", StringComparison.Ordinal));
            Assert.DoesNotContain("Conveyor.Run:", afterRemoval);
        }

        [Fact]
        public void WatchRemoveRefusesPartialVariableListsAndPointsNotFound()
        {
            // A removal must list all variables the point was added with; naming only count is
            // refused.
            var (output, _) = Run(new[] { "watch add Conveyor.Run running;count", "watch remove Conveyor.Run count", "watch remove Mixer.Heat heating" });

            Assert.Contains("Command to remove could not be found, please make sure that all variables are listed.", output);
            Assert.Contains("Watch job for function Mixer.Heat not found", output);
        }

        [Fact]
        public void SourceMapsMoveFileLocationsAndAnUnknownPathFails()
        {
            // With baseFolder and remappingPath, file locations are shown under /home/demo at
            // first, then under /work/demo once the source map is changed.
            var (output, _) = Run(new[]
            {
                "watch add main.st:10 count",
                "set source-map /home/demo /work/demo",
                "watch add main.st:16 speed",
                "set source-map /build/demo /x",
            }, baseFolder: "/build/demo", remappingPath: "/home/demo");

            Assert.Contains("watch add /home/demo/src/main.st:10 count successful", output);
            Assert.Contains("set source-map /home/demo /work/demo successful.", output);
            Assert.Contains("watch add /work/demo/src/main.st:16 speed successful", output);
            // After the remapping, no source path still starts with /build/demo, so this mapping
            // is refused.
            Assert.Contains("set source-map /build/demo /x failed. Reason: No source path starts with /build/demo", output);
        }

        [Fact]
        public void JsonOutputWritesOneObjectALine()
        {
            var description = WriteDescription(d => d["memory"]["Mixer.Heat"].AsObject().Remove("heating"));

            var (output, _) = Run(new[]
            {
                "watch add Conveyor.Run speed",
                "wait \"variable\":\"speed\"",
                "watch add Mixer.Heat heating",
                "wait watchError",
                "run",
            }, description, format: "json");

            // Every printed line must parse as JSON; a line of plain text would throw here.
            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)).ToList();
            Assert.Contains(lines, l => (string)l["type"] == "info" && (string)l["message"] == "Name: PLC_Demo");
            // Compared as a whole string, so property names, their order and the value text must
            // all match.
            Assert.Contains(lines, l => l.ToJsonString() == "{\"type\":\"watch\",\"location\":\"Conveyor.Run\",\"variable\":\"speed\",\"dataType\":\"REAL\",\"value\":\"1.5\"}");
            Assert.Contains(lines, l => (string)l["type"] == "watchError" && (string)l["location"] == "Mixer.Heat");
            Assert.Contains(lines, l => (string)l["type"] == "error" && (string)l["source"] == "DebugCLI");
        }

        [Fact]
        public void AbortedJobsAndUnreadableValuesArePrintedAndTheSessionGoesOn()
        {
            var description = WriteDescription(d =>
            {
                // Two hex digits are one byte, too few for an INT, so every result for count is
                // printed as an error while the job runs on.
                d["memory"]["Conveyor.Run"]["count"] = "2A";
                d["memory"]["Conveyor.Stop"].AsObject().Remove("running");
            });

            var (output, _) = Run(new[]
            {
                "watch add Conveyor.Run count",
                "wait Error (OnNewResult): The 1 bytes of count can't be read as INT",
                "watch add Conveyor.Stop running",
                "wait Conveyor.Stop: Watch job aborted",
                "watch add Mixer.Heat heating",
                "wait Mixer.Heat: heating = FALSE",
            }, description);

            // Single checks the job ended after one abort instead of being reported again each
            // cycle.
            Assert.Single(Regex.Matches(output, "Conveyor.Run: Watch job aborted: Conveyor.Stop.running has no bytes"));
            Assert.Single(Regex.Matches(output, "Conveyor.Stop: Watch job aborted"));
        }

        [Fact]
        public void LinuxVerifierRefusesThisUnsignedBuild()
        {
            // The build under test is unsigned, so the check must fail and name the sdb assembly.
            var (success, message) = new LinuxVerifier().CheckReferencedAssembliesAreSignedWithCorrectCertificate(null);

            Assert.False(success);
            Assert.Contains("sdb", message);
        }
    }
}
