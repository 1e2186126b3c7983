// Stand-in of the library Simatic.Debug.CLI.Commons: the options every debugger command takes,
// and the contract of a watch add command.
using System;
using System.IO;
using AX.Simatic.Monitor.Debugging;
using McMaster.Extensions.CommandLineUtils;

namespace Simatic.Debug.CLI.Commons
{
    public static class CommonOptionsExtensions
    {
        /// <summary>
        /// Registers the target address (IP or IP:port, port 102 by default), the password and the
        /// certificate file of the PLC.
        /// </summary>
        public static CommonOptionValues CommonOptions(this CommandLineApplication app)
        {
            return new CommonOptionValues(
                app.Option("-t|--targetIP", "The IP address of the PLC, optionally with :port (102 by default).", CommandOptionType.SingleValue).IsRequired(),
                app.Option("-p|--password", "The password for programming access to the PLC.", CommandOptionType.SingleValue),
                app.Option("-c|--certificate", "The certificate file the PLC must present.", CommandOptionType.SingleValue)
                    .Accepts(c => c.ExistingFile()));
        }
    }

    public class CommonOptionValues
    {
        private readonly CommandOption _targetIp;
        private readonly CommandOption _password;
        private readonly CommandOption _certificate;

        public CommonOptionValues(CommandOption targetIp, CommandOption password, CommandOption certificate)
        {
            _targetIp = targetIp;
            _password = password;
            _certificate = certificate;
        }

        public string TargetIp => _targetIp.Value();

        public string Password => _password.Value();

        public byte[] Certificate => _certificate.HasValue() ? File.ReadAllBytes(_certificate.Value()) : null;
    }

    public interface IWatchAddCommand
    {
        DebugLocation Location { get; }

        string[] VariableNames { get; }

        Guid JobId { get; set; }

        void Uninstall();
    }
}
