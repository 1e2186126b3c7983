// Stand-in of the PLC connection library (OMS): a client of the PLC stand-in in stubs/PlcSimulator,
// over its line-based protocol: a request a line, answered "OK <payload>", "ERR <message>" or
// "DENIED <message>"; the PLC pushes "RESULT <job> <point> <variable>=<hex>..." and
// "ABORT <job> <message>" for its watch jobs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using AX.Simatic.Monitor.OMSImplementation.PlcExplore;
using AX.Simatic.Monitor.PlcCommands;
using AX.Simatic.OMS.Utils;

namespace AX.Simatic.OMS.Utils
{
    public class OmsException : Exception
    {
        public OmsException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class AccessDeniedException : Exception
    {
        public AccessDeniedException(string message) : base(message)
        {
        }
    }
}

namespace AX.Simatic.Monitor.OMSImplementation.PlcExplore
{
    public interface IPlcBlockInfos
    {
        bool Contains(string blockName);
    }

    internal class PlcBlockInfos : IPlcBlockInfos
    {
        private readonly HashSet<string> _blockNames;

        public PlcBlockInfos(IEnumerable<string> blockNames)
        {
            _blockNames = new HashSet<string>(blockNames, StringComparer.OrdinalIgnoreCase);
        }

        public bool Contains(string blockName) => _blockNames.Contains(blockName);
    }
}

namespace AX.Simatic.Monitor.OMSImplementation
{
    public enum OmsAccessLevel
    {
        Programming
    }

    public class PlcIdentity
    {
        public string Name { get; set; }

        public string Mlfb { get; set; }

        public bool SupportsDebug { get; set; }
    }

    public class OmsSession : IDisposable
    {
        private const int DefaultPort = 102;
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(10);

        private readonly BlockingCollection<string> _answers = new BlockingCollection<string>();
        private readonly object _requestLock = new object();
        private TcpClient _client;
        private StreamWriter _writer;
        private string _targetIp;
        private string _password;
        private volatile bool _disposed;

        /// <summary>
        /// Raised once when the connection ends without Dispose.
        /// </summary>
        public event EventHandler Disconnected;

        internal event Action<Guid, int, Dictionary<string, byte[]>> JobResult;

        internal event Action<Guid, string> JobAborted;

        /// <summary>
        /// Tries the address (IP or IP:port) the given number of times, then checks the certificate
        /// that the PLC presents against the given one, if any.
        /// </summary>
        public void Connect(string targetIp, string password, int attempts, byte[] certificate)
        {
            _targetIp = targetIp;
            _password = password;
            var address = targetIp.Split(':');
            var port = address.Length > 1 ? int.Parse(address[1]) : DefaultPort;
            for (var attempt = 1; _client == null; attempt++)
            {
                try
                {
                    _client = new TcpClient(address[0], port);
                }
                catch (SocketException ex)
                {
                    if (attempt >= attempts)
                    {
                        throw new OmsException($"Could not connect to the PLC at {targetIp} after {attempts} attempts: {ex.Message}", ex);
                    }
                    Thread.Sleep(500);
                }
            }
            _writer = new StreamWriter(_client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(_client.GetStream());
            new Thread(() => Receive(reader)) { IsBackground = true }.Start();

            var plcCertificate = Request("HELLO");
            if (certificate != null && plcCertificate != Convert.ToHexString(certificate))
            {
                throw new OmsException($"The PLC at {targetIp} presents another certificate than the one given.");
            }
        }

        public void CheckLegitimation(OmsAccessLevel accessLevel)
        {
            Request($"LOGIN {accessLevel} {_password}");
        }

        public void VerifyPlcSupport()
        {
            if (!IdentifyPlc().SupportsDebug)
            {
                throw new OmsException($"The PLC at {_targetIp} does not support debugging.");
            }
        }

        public PlcIdentity IdentifyPlc()
        {
            return JsonSerializer.Deserialize<PlcIdentity>(Request("IDENTIFY"), JsonSerializerOptions.Web);
        }

        public IPlcBlockInfos ExploreBlocks()
        {
            return new PlcBlockInfos(Request("BLOCKS").Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// The debug information of the program loaded on the PLC.
        /// </summary>
        internal string ReadDebugInformation()
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(Request("PROGRAM")));
        }

        internal void InstallJob(Guid jobId, IEnumerable<WatchPointDefinition> definitions)
        {
            var watchPoints = definitions.Select(d => new { Function = d.Location.SourceLocation.CodeLocation.FunctionName, Variables = d.VariableNames });
            Request($"INSTALL {jobId} {JsonSerializer.Serialize(watchPoints, JsonSerializerOptions.Web)}");
        }

        internal void UninstallJob(Guid jobId)
        {
            Request($"UNINSTALL {jobId}");
        }

        public void Dispose()
        {
            _disposed = true;
            _client?.Dispose();
        }

        private string Request(string request)
        {
            lock (_requestLock)
            {
                try
                {
                    _writer.WriteLine(request);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    throw new OmsException($"The connection to the PLC at {_targetIp} is lost.", ex);
                }
                if (!_answers.TryTake(out var answer, AnswerTimeout))
                {
                    throw new OmsException($"The PLC at {_targetIp} did not answer.");
                }
                var parts = answer.Split(' ', 2);
                var payload = parts.Length > 1 ? parts[1] : string.Empty;
                switch (parts[0])
                {
                    case "OK":
                        return payload;
                    case "DENIED":
                        throw new AccessDeniedException(payload);
                    default:
                        throw new OmsException(payload);
                }
            }
        }

        private void Receive(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var parts = line.Split(' ', 4);
                    if (parts[0] == "RESULT")
                    {
                        var values = parts.Length > 3 ? parts[3].Split(' ').Select(v => v.Split('=')) : Enumerable.Empty<string[]>();
                        JobResult?.Invoke(Guid.Parse(parts[1]), int.Parse(parts[2]), values.DistinctBy(v => v[0]).ToDictionary(v => v[0], v => Convert.FromHexString(v[1])));
                    }
                    else if (parts[0] == "ABORT")
                    {
                        JobAborted?.Invoke(Guid.Parse(parts[1]), line.Split(' ', 3)[2]);
                    }
                    else
                    {
                        _answers.Add(line);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
            _answers.CompleteAdding();
            if (!_disposed)
            {
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
