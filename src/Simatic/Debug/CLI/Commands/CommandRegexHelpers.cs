/*
 * Defines the regular expressions that CLI commands match user input against, and pulls values out
 * of successful matches. The watch pattern takes a location followed by a semicolon-separated
 * variable list. The location is either an .st file with a line and an optional checksum, or a
 * dotted function name. The extract methods turn the named groups into a resolved debug location,
 * a checksum string and trimmed variable names.
 */
using AX.Simatic.Monitor.Debugging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace AX.Simatic.Debug.CLI.Commands
{
    static class CommandRegexHelpers
    {
        /// <summary>
        /// Matches empty or whitespace-only text as well as ?, -?, -h and --help, so a bare command
        /// word with nothing after it also counts as a help request.
        /// </summary>
        public static Regex HelpRegex { get; } = new Regex(
            $@"^\s*((-?\?)?\s*|-h\s*|--help\s*)$",
            RegexOptions.ExplicitCapture);

        #region WatchAddRegex
        private const string LocationRegexPattern = @"((?<file>.*?\.[sS][tT]):(?<line>\d+)(?<checksum>:[\w-]+){0,1}|(?<function>[_A-Za-z0-9]+(\.[_A-Za-z0-9]+)*))";
        private const string VariableNamePattern = @"[^\s;]+";
        private const string VariableListRegexPattern = @"(?<variables>" + VariableNamePattern + @"(\s*;\s*" + VariableNamePattern + @")*)";

        public static Regex WatchAddCommandRegex { get; } = new Regex(
            $@"^\s*{LocationRegexPattern}\s+{VariableListRegexPattern}\s*$",
            RegexOptions.ExplicitCapture);

        /// <summary>
        /// Returns the same instance as the add pattern, so remove accepts exactly the add syntax.
        /// </summary>
        public static Regex WatchRemoveCommandRegex { get { return WatchAddCommandRegex; } }

        public static DebugLocation ExtractLocation(Match m, IDebugInformation debugInfo)
        {
            if (m == null) throw new ArgumentNullException(nameof(m));
            if (debugInfo == null) throw new ArgumentNullException(nameof(debugInfo));

            if (m.Groups["file"].Success)
            {
                var file = m.Groups["file"].Value;
                // The line group holds only digits, so parsing fails only on overflow, for example
                // 99999999999.
                if (!int.TryParse(m.Groups["line"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var line))
                    throw new MonitorException($"Line {m.Groups["line"].Value} out of range");

                return debugInfo.ResolveSourceLocationForFile(file, line);
            }
            if (m.Groups["function"].Success)
            {
                return debugInfo.ResolveSourceLocationForFunction(m.Groups["function"].Value);
            }

            throw new ArgumentException("The match holds neither a file nor a function location.", nameof(m));
        }

        public static string RetrieveChecksum(Match m)
        {
            // Drops the leading colon that the group captures, so :ab-3 yields ab-3. Returns an
            // empty string when no checksum was given.
            return m.Groups["checksum"].Success
                ? m.Groups["checksum"].Value.Remove(0, 1)
                : String.Empty;
        }

        public static IEnumerable<string> ExtractVariables(Match m)
        {
            if (m == null) throw new ArgumentNullException(nameof(m));

            // The pattern guarantees non-empty names, so x ; y splits and trims to x and y. The
            // sequence is evaluated lazily.
            return m.Groups["variables"].Value.Split(';').Select(z => z.Trim());
        }
        #endregion WatchAddRegex

        #region SetSourceMapping
        /// <summary>
        /// The pattern is not anchored at the end. The greedy from group backtracks to the last
        /// whitespace, so a b c gives from a b and to c, and text without whitespace does not
        /// match.
        /// </summary>
        public static Regex SetSourceMappingCommandRegex { get; } = new Regex(
            $@"^\s*(?<from>.*)\s+(?<to>.*)\s*",
            RegexOptions.ExplicitCapture);

        public static (string, string) ExtractSourceMappingPaths(Match m) {
            if (m == null) throw new ArgumentNullException(nameof(m));

            return (m.Groups["from"].Value, m.Groups["to"].Value);

        }
        #endregion SetSourceMapping
    }
}
