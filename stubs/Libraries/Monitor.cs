// Stand-in of the monitor library (AX.Simatic.Monitor): its exceptions, watch point definitions and
// the interpretation of the raw bytes that the PLC pushes for a watch job.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using AX.Simatic.Monitor.Debugging;
using AX.Simatic.Monitor.PlcCommands;
using AX.Simatic.Monitor.Results.ResultForUserInput.TypeResults;

namespace AX.Simatic.Monitor
{
    public class SourceFilesDoNotMatchDebugInfo : MonitorException
    {
        public SourceFilesDoNotMatchDebugInfo(string fileName)
            : base($"The checksum of {fileName} does not match the debug information")
        {
        }
    }
}

namespace AX.Simatic.Monitor.PlcCommands
{
    public class WatchPointDefinition
    {
        public string[] VariableNames { get; set; }

        public DebugLocation Location { get; set; }
    }
}

namespace AX.Simatic.Monitor.Results.Watch
{
    public interface IInterpretedWatchResult
    {
        IEnumerable<TypeResult> GetDTO();
    }

    public class WatchAbortedException : MonitorException
    {
        public WatchAbortedException(string message, IEnumerable<DebugLocation> debugLocations) : base(message)
        {
            DebugLocations = debugLocations;
        }

        public IEnumerable<DebugLocation> DebugLocations { get; }
    }

    /// <summary>
    /// What the PLC pushed for one watch point of a job, or that it aborted the job.
    /// </summary>
    internal class InterpretedWatchResult : IInterpretedWatchResult
    {
        private readonly WatchPointDefinition _definition;
        private readonly Dictionary<string, byte[]> _values;
        private readonly IDebugInformation _debugInformation;
        private readonly string _abortMessage;
        private readonly IEnumerable<DebugLocation> _jobLocations;

        public InterpretedWatchResult(WatchPointDefinition definition, Dictionary<string, byte[]> values, IDebugInformation debugInformation)
        {
            _definition = definition;
            _values = values;
            _debugInformation = debugInformation;
        }

        public InterpretedWatchResult(string abortMessage, IEnumerable<DebugLocation> jobLocations)
        {
            _abortMessage = abortMessage;
            _jobLocations = jobLocations;
        }

        public IEnumerable<TypeResult> GetDTO()
        {
            if (_abortMessage != null)
            {
                throw new WatchAbortedException(_abortMessage, _jobLocations);
            }
            var location = _definition.Location;
            return _definition.VariableNames
                .Select(v => TypeResult.Read(location.Name, v, _debugInformation.GetVariableType(location.SourceLocation.CodeLocation, v), _values[v]))
                .ToList();
        }
    }
}

namespace AX.Simatic.Monitor.Results.ResultForUserInput.TypeResults
{
    /// <summary>
    /// The value of one watched variable at a location that was hit.
    /// </summary>
    public record TypeResult(string LocationName, string VariableName, string DataType, string Value)
    {
        /// <summary>
        /// Reads raw bytes, big-endian as in PLC memory, by their declared type; an unknown type as hex bytes.
        /// </summary>
        public static TypeResult Read(string locationName, string variableName, string dataType, byte[] bytes)
        {
            var value = (dataType.ToUpperInvariant(), bytes.Length) switch
            {
                ("BOOL", 1) => bytes[0] == 0 ? "FALSE" : "TRUE",
                ("INT", 2) => BinaryPrimitives.ReadInt16BigEndian(bytes).ToString(CultureInfo.InvariantCulture),
                ("DINT", 4) => BinaryPrimitives.ReadInt32BigEndian(bytes).ToString(CultureInfo.InvariantCulture),
                ("REAL", 4) => BinaryPrimitives.ReadSingleBigEndian(bytes).ToString(CultureInfo.InvariantCulture),
                ("LREAL", 8) => BinaryPrimitives.ReadDoubleBigEndian(bytes).ToString(CultureInfo.InvariantCulture),
                ("STRING", _) => Encoding.UTF8.GetString(bytes),
                ("BOOL" or "INT" or "DINT" or "REAL" or "LREAL", _) =>
                    throw new MonitorException($"The {bytes.Length} bytes of {variableName} can't be read as {dataType}"),
                _ => BitConverter.ToString(bytes).Replace('-', ' ')
            };
            return new TypeResult(locationName, variableName, dataType, value);
        }
    }
}
