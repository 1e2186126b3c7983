// Stand-in of the PLC, a device that can't be had: it "runs" the program of its description file
// and answers the requests of the OMS stand-in (stubs/Libraries/Oms.cs) over TCP, a line each:
// "OK <payload>", "ERR <message>" or "DENIED <message>". Every cycle it pushes, for each installed
// watch job, the bytes of each watch point's variables from its memory, or aborts the job when a
// variable has none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Stubs.PlcSimulator
{
    public class PlcDescription
    {
        public string Name { get; set; }

        public string Mlfb { get; set; }

        public string Password { get; set; }

        public bool SupportsDebug { get; set; }

        public string Certificate { get; set; }

        public string Program { get; set; }

        public int CycleMs { get; set; }

        public Dictionary<string, Dictionary<string, string>> Memory { get; set; }

        /// <summary>
        /// Reads the description; its file paths are relative to its folder, and names in memory are
        /// compared without regard to case, as structured text does.
        /// </summary>
        public static PlcDescription Load(string path)
        {
            var description = JsonSerializer.Deserialize<PlcDescription>(File.ReadAllText(path), JsonSerializerOptions.Web);
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            description.Program = Path.Combine(folder, description.Program);
            description.Certificate = description.Certificate == null ? null : Path.Combine(folder, description.Certificate);
            description.Memory = description.Memory.ToDictionary(f => f.Key,
                f => new Dictionary<string, string>(f.Value, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            return description;
        }
    }

    public class SimulatedPlc : IDisposable
    {
        private readonly PlcDescription _description;
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public SimulatedPlc(PlcDescription description, IPEndPoint endPoint)
        {
            _description = description;
            _listener = new TcpListener(endPoint);
        }

        /// <summary>
        /// Listens in the background and returns where (port 0 takes a free port).
        /// </summary>
        public IPEndPoint Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return (IPEndPoint)_listener.LocalEndpoint;
        }

        /// <summary>
        /// Stops listening and drops every connection, as a PLC that is switched off.
        /// </summary>
        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
            {
                _clients.ForEach(c => c.Dispose());
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException)
            {
                // The listener was stopped, during an accept or between two.
            }
        }

        private void Serve(TcpClient client)
        {
            var jobs = new Dictionary<Guid, WatchPoint[]>();
            var loggedIn = _description.Password == null;
            try
            {
                using var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
                using var timer = new Timer(_ => Cycle(jobs, writer), null, _description.CycleMs, _description.CycleMs);
                string request;
                while ((request = reader.ReadLine()) != null)
                {
                    lock (jobs)
                    {
                        writer.WriteLine(Answer(request.Split(' ', 3), jobs, ref loggedIn));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // The connection was dropped.
            }
            lock (jobs)
            {
                jobs.Clear();
            }
            client.Dispose();
        }

        private string Answer(string[] request, Dictionary<Guid, WatchPoint[]> jobs, ref bool loggedIn)
        {
            switch (request[0])
            {
                case "HELLO":
                    return "OK " + (_description.Certificate == null ? string.Empty : Convert.ToHexString(File.ReadAllBytes(_description.Certificate)));
                case "LOGIN":
                    loggedIn = _description.Password == null || (request.Length > 2 && request[2] == _description.Password);
                    return loggedIn ? "OK" : "DENIED The password is wrong";
            }
            if (!loggedIn)
            {
                return "DENIED No programming access";
            }
            switch (request[0])
            {
                case "IDENTIFY":
                    return "OK " + JsonSerializer.Serialize(new { _description.Name, _description.Mlfb, _description.SupportsDebug }, JsonSerializerOptions.Web);
                case "PROGRAM":
                    return "OK " + Convert.ToBase64String(File.ReadAllBytes(_description.Program));
                case "BLOCKS":
                    var blocks = JsonNode.Parse(File.ReadAllText(_description.Program))["sources"].AsArray()
                        .SelectMany(s => s["functions"].AsArray()).Select(f => (string)f["block"]).Distinct();
                    return "OK " + string.Join(' ', blocks);
                case "INSTALL":
                    jobs[Guid.Parse(request[1])] = JsonSerializer.Deserialize<WatchPoint[]>(request[2], JsonSerializerOptions.Web);
                    return "OK";
                case "UNINSTALL":
                    jobs.Remove(Guid.Parse(request[1]));
                    return "OK";
                default:
                    return "ERR Unknown request " + request[0];
            }
        }

        /// <summary>
        /// Runs under the lock of the jobs, so that no result of a job follows the answer that
        /// uninstalled it.
        /// </summary>
        private void Cycle(Dictionary<Guid, WatchPoint[]> jobs, StreamWriter writer)
        {
            try
            {
                lock (jobs)
                {
                    foreach (var (jobId, watchPoints) in jobs.ToList())
                    {
                        var missing = watchPoints.SelectMany(p => p.Variables.Where(v => ReadMemory(p.Function, v) == null)
                            .Select(v => $"{p.Function}.{v}")).FirstOrDefault();
                        if (missing != null)
                        {
                            jobs.Remove(jobId);
                            writer.WriteLine($"ABORT {jobId} Watch job aborted: {missing} has no bytes in the PLC's memory");
                            continue;
                        }
                        for (var i = 0; i < watchPoints.Length; i++)
                        {
                            var values = watchPoints[i].Variables.Select(v => v + "=" + ReadMemory(watchPoints[i].Function, v).Replace(" ", string.Empty));
                            writer.WriteLine($"RESULT {jobId} {i} {string.Join(' ', values)}");
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // The connection was dropped; Serve ends it.
            }
        }

        private string ReadMemory(string function, string variable)
        {
            return _description.Memory.GetValueOrDefault(function)?.GetValueOrDefault(variable);
        }

        private record WatchPoint(string Function, string[] Variables);
    }
}
