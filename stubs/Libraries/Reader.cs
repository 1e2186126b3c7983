// Stand-in of the debug information reader library (AX.Simatic.Debug.Reader): reads the debug
// information from a file or from the PLC, with the one parser of AX.Simatic.Monitor.Debugging.
using System.IO;
using AX.Simatic.Monitor.Debugging;
using AX.Simatic.Monitor.OMSImplementation;

namespace AX.Simatic.Debug.Reader
{
    public interface IDebugInformationsReader
    {
        IDebugInformation Read();
    }

    public class DebugInformationsFileReader : IDebugInformationsReader
    {
        private readonly string _path;

        public DebugInformationsFileReader(string path)
        {
            _path = path;
        }

        public IDebugInformation Read() => DebugInformation.Parse(File.ReadAllText(_path));
    }

    public class DebugInformationsPlcReader : IDebugInformationsReader
    {
        private readonly OmsSession _omsSession;

        public DebugInformationsPlcReader(OmsSession omsSession)
        {
            _omsSession = omsSession;
        }

        public IDebugInformation Read() => DebugInformation.Parse(_omsSession.ReadDebugInformation());
    }
}
