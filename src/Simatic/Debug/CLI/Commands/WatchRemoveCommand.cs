/*
 * Turns a "watch remove" console command into a location and variable list, and on execution finds
 * the matching watch add command in the session. It uninstalls that command's job and removes the
 * command from the list. Because that job was shared by its whole code block, a new job is then
 * installed for the commands left in the block. The new job id is written to each of those
 * commands.
 */
using AX.Simatic.Monitor.Debugging;
using AX.Simatic.Monitor.Output;
using AX.Simatic.Monitor.PlcCommands;
using Simatic.Debug.CLI.Commons;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AX.Simatic.Debug.CLI.Commands
{
	internal class WatchRemoveCommand : DebugCommand
	{
		internal const string Command = "watch remove";

		public DebugLocation Location { get; }

		public string[] VariableNames { get; }

		public WatchRemoveCommand(IDebugSession debugSession, DebugLocation location, string[] variableNames) : base(debugSession)
		{
			this.Location = location;
			this.VariableNames = variableNames;
		}

		public static ICommand ParseCommand(IDebugSession debugSession, string userInput)
		{
            // Input is trimmed before matching, so leading or trailing spaces do not make the
            // regex fail.
            userInput = userInput.Trim();
            var helpMessage = "watch" +
				" remove <function>|<path/to/file.st>:<line> <variables>" + Environment.NewLine +
				"    <function>: the function name" + Environment.NewLine +
				"        the log point from the first instruction will be removed" + Environment.NewLine +
				"    <path/to/file.st>:<line>: the path to the file and line number" + Environment.NewLine +
				"        the log point from the file in the according line will be removed" + Environment.NewLine +
				"    <variables>: One or more variables can be removed, separated by ';'  + " + Environment.NewLine +
				Environment.NewLine +
				$"  EXAMPLES: {Environment.NewLine}" +
				$"    'watch remove functionName variable1;variable2.x'{Environment.NewLine}" +
				$"    'watch remove c:/path/to/file.st:lineNumber variable1;variable2'{Environment.NewLine}";
			
			var match = CommandRegexHelpers.WatchRemoveCommandRegex.Match(userInput);

			if (match.Success)
			{
				DebugLocation location = CommandRegexHelpers.ExtractLocation(match, debugSession.DebugInformation);
				var variableNames = CommandRegexHelpers.ExtractVariables(match).ToArray();

				return new WatchRemoveCommand(debugSession, location, variableNames);
			}
			else if (CommandRegexHelpers.HelpRegex.IsMatch(userInput))
			{
				return new HelpCommand(helpMessage);
			}

			throw new NotSupportedException(
				"Could not parse watch remove command. You can get help with 'watch remove --help'");
		}

		public override void Execute()
		{
			// A match needs the same location name and the same variable list in the same order,
			// both ignoring case. So "a;b" does not find a command that was added with "b;a".
			var watchAddCommandToRemove = DebugSession.WatchAddCommands.FirstOrDefault(cmd =>
			 cmd.Location.Name.Equals(Location.Name, StringComparison.OrdinalIgnoreCase)
			 &&
			 cmd.VariableNames.SequenceEqual(VariableNames, StringComparer.OrdinalIgnoreCase)
			);

			if (watchAddCommandToRemove == null)
			{
				// When some command at the location shares at least one variable, the error asks
				// for the full list instead of reporting the job as missing.
				if (DebugSession.WatchAddCommands.Any(cmd => cmd.Location.Name.Equals(Location.Name, StringComparison.OrdinalIgnoreCase)
				 &&
				 cmd.VariableNames.Any(variable => VariableNames.Contains(variable, StringComparer.OrdinalIgnoreCase))
				))
				{
					throw new InvalidOperationException(
						"Command to remove could not be found, please make sure that all " +
						"variables are listed.");
				}
				else
				{
					throw new InvalidOperationException("Watch job for function " + Location.Name + " not found");
				}
			}

			// Uninstalling removes the whole shared job of the block, so the remaining block
			// commands lose their watch until the reinstall below.
			watchAddCommandToRemove.Uninstall();
			this.DebugSession.WatchAddCommands.Remove(watchAddCommandToRemove);

			//reinstall the job for other watchAddCommand in the same block. 
			//The other watchAddCommands are found by their block, not by the JobId.
			var watchCommandsInSameBlock = this.DebugSession.WatchAddCommands
					.Where(cmd => cmd.Location.SourceLocation.CodeLocation.IsSameBlockAs(this.Location.SourceLocation.CodeLocation))
					.ToList();
			if (watchCommandsInSameBlock.Any())
			{
				var variableNamesToLocationMaps = this.GenerateVariableNamesToLocationMaps(watchCommandsInSameBlock);
				// If nothing else is left in the block, no job is installed.
				var jobId = this.DebugSession.Watch.InstallJobOnPlc(variableNamesToLocationMaps);
				//set JobId to the same block WatchCommands
				foreach (var watchCommand in watchCommandsInSameBlock)
				{
					watchCommand.JobId = jobId;
				}
			}
		}

		/// <summary>
		/// Builds one definition per command, with variable names passed as they are stored,
		/// without the deduplication that WatchAddCommand applies.
		/// </summary>
		public List<WatchPointDefinition> GenerateVariableNamesToLocationMaps(List<IWatchAddCommand> watchCommandsInSameBlock)
		{
			var list = new List<WatchPointDefinition>();
			foreach (var watchCommand in watchCommandsInSameBlock)
			{
				list.Add(new WatchPointDefinition
				{
					VariableNames = watchCommand.VariableNames,
					Location = watchCommand.Location
				});
			}

			return list;
		}
	}
}
