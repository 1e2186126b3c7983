// Stand-in of the debugging library (AX.Simatic.Monitor.Debugging): the debug information of a
// program (the JSON file described in the README), its locations, and the debug session with its
// watch jobs on the PLC.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using AX.Simatic.Monitor.OMSImplementation;
using AX.Simatic.Monitor.OMSImplementation.PlcExplore;
using AX.Simatic.Monitor.PlcCommands;
using AX.Simatic.Monitor.Results.Watch;
using AX.Simatic.OMS.Utils;
using Simatic.Debug.CLI.Commons;

namespace AX.Simatic.Monitor.Debugging
{
    public class MonitorException : Exception
    {
        public MonitorException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public record CodeLocation(string FunctionName, string BlockName)
    {
        public bool IsSameBlockAs(CodeLocation other) => string.Equals(BlockName, other?.BlockName, StringComparison.OrdinalIgnoreCase);
    }

    public record SourceLocation(string FileName, int Line, string CheckSum, CodeLocation CodeLocation);

    public record DebugLocation(string Name, SourceLocation SourceLocation);

    public interface IDebugInformation
    {
        DebugLocation ResolveSourceLocationForFile(string file, int line);

        DebugLocation ResolveSourceLocationForFunction(string functionName);

        void SourceLocationRemapping(string originalPath, string targetPath);

        /// <summary>
        /// The declared type of a variable of the location's function, or null when it is not declared.
        /// </summary>
        string GetVariableType(CodeLocation codeLocation, string variableName);
    }

    internal class DebugInformation : IDebugInformation
    {
        [JsonRequired]
        public List<Source> Sources { get; set; }

        /// <summary>
        /// Reads the debug information file's text, the same whether it comes from a file or the PLC.
        /// </summary>
        public static DebugInformation Parse(string text)
        {
            try
            {
                return JsonSerializer.Deserialize<DebugInformation>(text, JsonSerializerOptions.Web);
            }
            catch (JsonException ex)
            {
                throw new MonitorException("The debug information is malformed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The file is the source's whole path or its end after a "/"; backslashes read as slashes.
        /// </summary>
        public DebugLocation ResolveSourceLocationForFile(string file, int line)
        {
            var wanted = file.Replace('\\', '/');
            var sources = Sources.Where(s =>
            {
                var path = s.File.Replace('\\', '/');
                return path == wanted || path.EndsWith("/" + wanted, StringComparison.Ordinal);
            }).ToList();
            if (sources.Count == 0)
            {
                throw new MonitorException($"No source file {file} in the debug information");
            }
            if (sources.Count > 1)
            {
                throw new MonitorException($"Several source files match {file}: {string.Join(", ", sources.Select(s => s.File))}");
            }
            var function = sources[0].Functions.FirstOrDefault(f => f.Lines.Contains(line))
                ?? throw new MonitorException($"Line {line} of {sources[0].File} holds no code");
            return CreateLocation(sources[0].File + ":" + line, sources[0], function, line);
        }

        /// <summary>
        /// Function names are compared without regard to case, as structured text does.
        /// </summary>
        public DebugLocation ResolveSourceLocationForFunction(string functionName)
        {
            foreach (var source in Sources)
            {
                var function = source.Functions.FirstOrDefault(f => f.Name.Equals(functionName, StringComparison.OrdinalIgnoreCase));
                if (function != null)
                {
                    return CreateLocation(function.Name, source, function, function.Lines.First());
                }
            }
            throw new MonitorException($"Function {functionName} not found in the debug information");
        }

        public void SourceLocationRemapping(string originalPath, string targetPath)
        {
            var sources = Sources.Where(s => s.File.StartsWith(originalPath, StringComparison.Ordinal)).ToList();
            if (sources.Count == 0)
            {
                throw new MonitorException($"No source path starts with {originalPath}");
            }
            foreach (var source in sources)
            {
                source.File = targetPath + source.File.Substring(originalPath.Length);
            }
        }

        public string GetVariableType(CodeLocation codeLocation, string variableName)
        {
            return Sources.SelectMany(s => s.Functions)
                .Where(f => f.Name.Equals(codeLocation.FunctionName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(f => f.Variables)
                .FirstOrDefault(v => v.Key.Equals(variableName, StringComparison.OrdinalIgnoreCase)).Value;
        }

        private static DebugLocation CreateLocation(string name, Source source, Function function, int line)
        {
            return new DebugLocation(name, new SourceLocation(source.File, line, source.Checksum, new CodeLocation(function.Name, function.Block)));
        }

        internal class Source
        {
            [JsonRequired]
            public string File { get; set; }

            public string Checksum { get; set; }

            [JsonRequired]
            public List<Function> Functions { get; set; }
        }

        internal class Function
        {
            [JsonRequired]
            public string Name { get; set; }

            [JsonRequired]
            public string Block { get; set; }

            [JsonRequired]
            public List<int> Lines { get; set; }

            [JsonRequired]
            public Dictionary<string, string> Variables { get; set; }
        }
    }

    public interface IDebugSession : IDisposable
    {
        OmsSession OmsSession { get; }

        IDebugInformation DebugInformation { get; }

        IList<IWatchAddCommand> WatchAddCommands { get; }

        WatchJobs Watch { get; }

        bool IsActive { get; }
    }

    public class DebugSession : IDebugSession
    {
        private int _disposed;

        public DebugSession(OmsSession omsSession, IDebugInformation debugInformation, IPlcBlockInfos plcBlocks,
            EventHandler<IInterpretedWatchResult> onNewResult)
        {
            OmsSession = omsSession;
            DebugInformation = debugInformation;
            Watch = new WatchJobs(this, plcBlocks, onNewResult);
        }

        public OmsSession OmsSession { get; }

        public IDebugInformation DebugInformation { get; }

        public IList<IWatchAddCommand> WatchAddCommands { get; } = new List<IWatchAddCommand>();

        public WatchJobs Watch { get; }

        public bool IsActive => Volatile.Read(ref _disposed) == 0;

        /// <summary>
        /// Ends the session first, then uninstalls the jobs left and closes the connection; later
        /// calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }
            try
            {
                foreach (var jobId in WatchAddCommands.Select(c => c.JobId).Distinct().ToList())
                {
                    Watch.UninstallJobOnPlc(jobId);
                }
            }
            catch (OmsException)
            {
                // The connection is lost, and the jobs on the PLC with it.
            }
            OmsSession.Dispose();
        }
    }

    /// <summary>
    /// The watch jobs of a session on the PLC; hands each result the PLC pushes for them on.
    /// </summary>
    public class WatchJobs
    {
        private readonly IDebugSession _session;
        private readonly IPlcBlockInfos _plcBlocks;
        private readonly EventHandler<IInterpretedWatchResult> _onNewResult;
        private readonly ConcurrentDictionary<Guid, List<WatchPointDefinition>> _jobs = new ConcurrentDictionary<Guid, List<WatchPointDefinition>>();

        internal WatchJobs(DebugSession session, IPlcBlockInfos plcBlocks, EventHandler<IInterpretedWatchResult> onNewResult)
        {
            _session = session;
            _plcBlocks = plcBlocks;
            _onNewResult = onNewResult;
            session.OmsSession.JobResult += OnJobResult;
            session.OmsSession.JobAborted += OnJobAborted;
        }

        /// <summary>
        /// Installs nothing unless every block is on the PLC and every variable is declared in its function.
        /// </summary>
        public Guid InstallJobOnPlc(IList<WatchPointDefinition> definitions)
        {
            foreach (var definition in definitions)
            {
                var codeLocation = definition.Location.SourceLocation.CodeLocation;
                if (!_plcBlocks.Contains(codeLocation.BlockName))
                {
                    throw new MonitorException($"Block {codeLocation.BlockName} of {definition.Location.Name} is not loaded on the PLC");
                }
                var undeclared = definition.VariableNames.FirstOrDefault(v => _session.DebugInformation.GetVariableType(codeLocation, v) == null);
                if (undeclared != null)
                {
                    throw new MonitorException($"Variable {undeclared} is not declared in {codeLocation.FunctionName}");
                }
            }
            var jobId = Guid.NewGuid();
            // Known before the PLC is asked, so that no result it pushes is missed.
            _jobs[jobId] = definitions.ToList();
            _session.OmsSession.InstallJob(jobId, definitions);
            return jobId;
        }

        /// <summary>
        /// An id that is not installed, such as Guid.Empty, is ignored.
        /// </summary>
        public void UninstallJobOnPlc(Guid jobId)
        {
            if (_jobs.TryRemove(jobId, out _))
            {
                _session.OmsSession.UninstallJob(jobId);
            }
        }

        private void OnJobResult(Guid jobId, int watchPoint, Dictionary<string, byte[]> values)
        {
            if (_jobs.TryGetValue(jobId, out var definitions))
            {
                _onNewResult?.Invoke(_session, new InterpretedWatchResult(definitions[watchPoint], values, _session.DebugInformation));
            }
        }

        private void OnJobAborted(Guid jobId, string message)
        {
            if (_jobs.TryRemove(jobId, out var definitions))
            {
                _onNewResult?.Invoke(_session, new InterpretedWatchResult(message, definitions.Select(d => d.Location).ToList()));
            }
        }
    }
}
