// Stand-in of the output library (AX.Simatic.Monitor.Output): one line each on standard output,
// as user text or as a JSON object.
using System;
using System.Text.Json;
using AX.Simatic.Monitor.Debugging;
using AX.Simatic.Monitor.Output.Formatting;
using AX.Simatic.Monitor.Results.ResultForUserInput.TypeResults;

namespace AX.Simatic.Monitor.Output
{
    public static class ConsoleOutput
    {
        public static IOutputFormatter Formatter { get; set; } = OutputFormatterFactory.GetFormatter(OutputFormats.User);

        public static void WriteInfo(string message) => Console.WriteLine(Formatter.Info(message));

        public static void WriteHandledCommandError(string source, Exception ex) => Console.WriteLine(Formatter.Error(source, ex.Message));

        /// <summary>
        /// For errors nobody expected: the message also names the exception's type.
        /// </summary>
        public static void WriteCommandError(string source, Exception ex) => Console.WriteLine(Formatter.Error(source, $"{ex.GetType().Name}: {ex.Message}"));

        public static void WriteWatchResult(TypeResult item) => Console.WriteLine(Formatter.Watch(item));

        public static void WriteWatchError(DebugLocation location, string message) => Console.WriteLine(Formatter.WatchError(location, message));
    }
}

namespace AX.Simatic.Monitor.Output.Formatting
{
    public enum OutputFormats
    {
        Json,
        User
    }

    public interface IOutputFormatter
    {
        string Info(string message);

        string Error(string source, string message);

        string Watch(TypeResult item);

        string WatchError(DebugLocation location, string message);
    }

    public static class OutputFormatterFactory
    {
        public static IOutputFormatter GetFormatter(OutputFormats format) => format == OutputFormats.Json ? new JsonFormatter() : new UserFormatter();
    }

    internal class UserFormatter : IOutputFormatter
    {
        public string Info(string message) => message;

        public string Error(string source, string message) => $"Error ({source}): {message}";

        public string Watch(TypeResult item) => $"{item.LocationName}: {item.VariableName} = {item.Value}";

        public string WatchError(DebugLocation location, string message) => $"{location.Name}: {message}";
    }

    internal class JsonFormatter : IOutputFormatter
    {
        public string Info(string message) => JsonSerializer.Serialize(new { type = "info", message });

        public string Error(string source, string message) => JsonSerializer.Serialize(new { type = "error", source, message });

        public string Watch(TypeResult item) => JsonSerializer.Serialize(new
        {
            type = "watch",
            location = item.LocationName,
            variable = item.VariableName,
            dataType = item.DataType,
            value = item.Value
        });

        public string WatchError(DebugLocation location, string message) => JsonSerializer.Serialize(new { type = "watchError", location = location.Name, message });
    }
}
