/*
 * Entry point of the debugger CLI. It defines the command-line options and validates them; on
 * execution it connects to the PLC, loads debug information and hands a ready session to the
 * interactive loop. Startup checks run on a background task while arguments are parsed, and
 * execution waits for them before the loop starts. A dependency-injection container is built once
 * parsing completes and creates the debug session lazily, so the PLC connection opens only when
 * DebugCli is resolved in the execute handler. The OMS session sits in a static field so that
 * Main's finally block can dispose it.
 */
using AX.Simatic.Monitor.Output;
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using AX.Simatic.Monitor.Results.ResultForUserInput.TypeResults;
using AX.Simatic.Monitor.Results.Watch;
using System.Reflection;
using AX.Simatic.OMS.Utils;
using McMaster.Extensions.CommandLineUtils.Validation;
using McMaster.Extensions.CommandLineUtils;
using Simatic.Debug.CLI.Commons;
using AX.Simatic.Monitor.Debugging;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using AX.Simatic.Debug.CLI.Commands;
using System.IO;
using Microsoft.Extensions.Logging;
using AX.Simatic.Monitor.OMSImplementation;
using AX.Simatic.Monitor.OMSImplementation.PlcExplore;
using AX.Simatic.Debug.Reader;
using AX.Simatic.Monitor.Output.Formatting;
using AX.Verifier;

namespace AX.Simatic.Debug.CLI
{    
    internal class Program
    {
        /// <summary>
        /// Built in the parsing-complete handler and read in the execute handler; it is null before
        /// parsing completes.
        /// </summary>
        static IServiceProvider _serviceProvider;
        /// <summary>
        /// Set by CreateDebugSession before connecting, so it is non-null once session creation has
        /// started, even if connecting then throws.
        /// </summary>
        static OmsSession omsSession;

        private static string GetName => Assembly.GetExecutingAssembly().GetName().Name;
        private static string GetVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        private static IConsole OverrideConsole { get; set; }

        /// <summary>
        /// This method must be invoked by the test infrastructure so that the CLI inputs and outputs can be controlled during the tests.
        /// In this case OverrideConsole is not null and this instance is used to log the console outputs and inputs by the tests. 
        /// Otherwise when running the CLI directly by a Bash or when using the C# API it is NULL and the standard console I/O is used as before.
        /// </summary>
        /// <param name="args">The input arguments.</param>
        /// <param name="console">The console.</param>
        /// <returns>The exit code of the application.</returns>
        internal static int CallMain(string[] args, IConsole console)
        {
            OverrideConsole = console;
            return Main(args);
        }

        private static Task<bool> RunChecks()
        {
            // Runs on the thread pool so the checks overlap argument parsing. An exception from
            // them surfaces when the execute handler waits on the task.
            return Task.Run(() =>
            {
                AxVerifier.RunChecksOnStartup();
                return true;
            });
        }

        private static int Main(string[] args)
        {
            var console = OverrideConsole ?? PhysicalConsole.Singleton;
            Task<bool> checkTask = RunChecks();

            var app = new CommandLineApplication(console)
            {
                Name = GetName,
                Description = $"SDB - AX SIMATIC Debugger V{GetVersion}.",
            };
            app.HelpOption();
            app.VersionOptionFromAssemblyAttributes(Assembly.GetExecutingAssembly());

            var commonOptions = app.CommonOptions();

            // Accepts rejects paths to files that do not exist. The .app or .lib suffix is checked
            // separately in OnValidate.
            var symbolsPath = app.Option("-s|--symbolsPath", "The path to the app or lib file. Must be a valid path.", CommandOptionType.SingleValue)
                .Accepts(p => p.ExistingFile("Path to Symbols does not lead to existing file!"));

            var baseFolder =
                app.Option("-b|--baseFolder",
                    "Use this for source path remapping: The folder where the project has been compiled. This should be the same path as used in 'stc -i'-option. --remappingPath also have to be specified when using this option.",
                    CommandOptionType.SingleValue);

            var remappingPath = app.Option("-r|--remappingPath",
                "Use this for source path remapping: The target directory where your source code is located now. --baseFolder also have to be specified when using this option.",
                CommandOptionType.SingleValue);

            // Only json or user are accepted. When the option is omitted, CreateDebugSession picks
            // the user format.
            var outputFormatting = app.Option("-o|--output",
                    "Specify how the monitor data will be formatted on the console. If not specified, the user-friendly format will be used." + Environment.NewLine +
                    "The following values are supported: " + Environment.NewLine +
                    "json - This is the default and will provide a json format." + Environment.NewLine +
                    "user - will show the values in a user-friendly format.",
                    CommandOptionType.SingleValue)
                .Accepts(o => o.Values("json", "user"));

            // The IDebugSession factory captures the option objects and reads their values only
            // when the session is first resolved.
            app.OnParsingComplete(a => {
                _serviceProvider = new ServiceCollection()
                .AddSingleton<IConsole>(console)
                .AddSingleton<IDebugSession>(_ => CreateDebugSession(commonOptions.TargetIp, symbolsPath.Value(), commonOptions.Password, commonOptions.Certificate, baseFolder.Value(), remappingPath.Value(), outputFormatting.Value()))
                .AddSingleton<DebugCli>()
                .AddLogging(l => l.AddConsole())
                .BuildServiceProvider();
            });


            app.OnValidate(_ =>
            {
                string symbolsPathValue = symbolsPath.Value();
                string baseFolderValue = baseFolder.Value();
                string remappingPathValue = remappingPath.Value();

                // Giving exactly one of the two remapping options is an error; giving both or
                // neither passes.
                if ((baseFolderValue == null && remappingPathValue != null) || (baseFolderValue != null && remappingPathValue == null))
                {
                    return new ValidationResult("If you want to do a source code remapping, please provide both basefolder and remapping path.");
                }

                // A missing symbols path is valid, because the debug information is then read from
                // the PLC.
                if (string.IsNullOrEmpty(symbolsPathValue))
                {
                    return null;
                }

                // This suffix test is case-sensitive: prog.app passes, while prog.APP and
                // prog.app.bak are rejected.
                const string fileValidationRegex = @"\.(lib|app)$";
                var regex = new Regex(fileValidationRegex);
                if (!regex.IsMatch(symbolsPathValue))
                {
                    return new ValidationResult($"Path {symbolsPathValue} is not valid. You have to chose a .app or .lib file.");
                }

                return null;
            });

            app.OnExecute(() =>
            {
                // Resolving DebugCli triggers the session factory, which connects to the PLC and
                // can throw; those errors reach the catch blocks below.
                var debugCli = _serviceProvider.GetService<DebugCli>();
                // Waits for the startup checks before the loop starts. A failed check is rethrown
                // here wrapped in an AggregateException, which the generic catch handles.
                checkTask.Wait();
                debugCli.Main();
                return 0;
            });

            try
            {
                return app.Execute(args);
            }
            catch (CommandParsingException pex)
            {
                app.Error.WriteLine(pex.Message);
                // Every failure path returns int.MaxValue, while success returns 0 from the
                // execute handler.
                return int.MaxValue;
            }
            catch (Exception ex) when (ex is MonitorException || ex is AccessDeniedException || ex is OmsException)
            {
                ConsoleOutput.WriteHandledCommandError("Execute", ex);
                return int.MaxValue;
            }
            catch (Exception ex)
            {
                ConsoleOutput.WriteCommandError("Execute", ex);
                return int.MaxValue;
            }
            finally
            {
                // Null when CreateDebugSession never ran, for example after a validation error.
                omsSession?.Dispose();
            }
        }

        private static DebugSession CreateDebugSession(string targetIp, string symbolsPath, string password, byte[] certificate,
            string basefolder, string remappingPath, string outputFormat)
        {
            // Anything other than json, including an omitted option (null), selects the
            // user-friendly formatter.
            ConsoleOutput.Formatter = OutputFormatterFactory.GetFormatter(outputFormat == "json" ? OutputFormats.Json : OutputFormats.User);

            omsSession = new OmsSession();
            omsSession.Connect(targetIp, password, 3, certificate);
            // Requires programming-level access and a supported PLC before any debug information
            // is read.
            omsSession.CheckLegitimation(OmsAccessLevel.Programming);
            omsSession.VerifyPlcSupport();

            IDebugInformation debugInformation;

            IPlcBlockInfos plcBlocks;

            IDebugInformationsReader reader;

            //No Symbols given. This means the debug OMSImplementation reads from the PLC
            if (!string.IsNullOrEmpty(symbolsPath))
            {
                // The path is made absolute against the current directory before the file reader
                // opens it.
                reader = new DebugInformationsFileReader(Path.GetFullPath(symbolsPath));
            }
            else
            {
                reader = new DebugInformationsPlcReader(omsSession);
            }

            debugInformation = reader.Read();
            plcBlocks = omsSession.ExploreBlocks();

            // Validation guarantees that both or neither are set. When both are present, the same
            // remapping that the set source-map command performs at runtime is applied here.
            if (basefolder != null && remappingPath != null)
            {
                debugInformation.SourceLocationRemapping(basefolder, remappingPath);
            }

            // OnNewResult is the callback through which watch results reach the console.
            return new DebugSession(omsSession, debugInformation, plcBlocks, OnNewResult);
        }

        private static void OnNewResult(object sender, IInterpretedWatchResult result)
        {
            try
            {
                foreach (var item in result.GetDTO())
                {
                    ConsoleOutput.WriteWatchResult(item);
                }
            }
            catch (WatchAbortedException ex)
            {
                // An aborted watch is reported once for each debug location it covered.
                foreach (var debugLocation in ex.DebugLocations)
                {
                    ConsoleOutput.WriteWatchError(debugLocation, ex.Message);
                }
            }
            catch (MonitorException ex)
            {
                // Other exception types are not caught here and propagate to the caller of the
                // callback.
                ConsoleOutput.WriteHandledCommandError(nameof(OnNewResult), ex);
            }
        }
    }
}
