/*
 * Turns a "watch add" console command into a command that holds a debug location and variable
 * names, and on execution installs a watch job for it on the PLC. Watch points whose code
 * locations lie in the same block share one PLC job: the block's current job is uninstalled, and
 * one job with every block definition, this command's first, is installed in its place. The
 * returned job id is then written to every command of that block. The session's WatchAddCommands
 * list is shared state that WatchRemoveCommand also edits. On any failure this command is
 * disposed, taken out of the list, and the cause is wrapped in WatchAddCommandFailed.
 */
using AX.Simatic.Monitor;
using AX.Simatic.Monitor.Debugging;
using AX.Simatic.Monitor.Output;
using AX.Simatic.Monitor.PlcCommands;
using Simatic.Debug.CLI.Commons;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AX.Simatic.Debug.CLI.Commands
{
	internal class WatchAddCommand : DebugCommand, IWatchAddCommand
	{
		internal const string Command = "watch add";

		/// <summary>
		/// Used only in console messages; for example, names {"a", "b.x"} give "a;b.x".
		/// </summary>
		private string VariablesAsString => string.Join(';', this.VariableNames);

		public string[] VariableNames { get; }

		public DebugLocation Location { get; }

		/// <summary>
		/// This is settable because the block's shared job is reinstalled both here and in
		/// WatchRemoveCommand, and each reinstall rewrites the id on every command of the block.
		/// </summary>
		public Guid JobId { get; set; }

		public WatchAddCommand(IDebugSession debugSession, DebugLocation location, string[] variableNames) : base(debugSession)
		{
			this.Location = location;
			this.VariableNames = variableNames;
		}

		public static ICommand ParseCommand(IDebugSession debugSession, string userInput)
		{
			var helpMessage = "watch" +
			    " add <function>|<path/to/file.st>:<line> <variables> [-u]" + Environment.NewLine +
			    "    <function>: the function name" + Environment.NewLine +
                "        the log point will be set to the first instruction of this function" + Environment.NewLine +
			    "    <path/to/file.st>:<line>: the path to the file and line number" + Environment.NewLine +
			    "        the log point will be set to the file and according line number" + Environment.NewLine +
                "    <variables>: One or more variables can be added, separated by ';'  + " + Environment.NewLine +
                Environment.NewLine +
                $"  EXAMPLES: {Environment.NewLine}" +
                $"    'watch add functionName variable1;variable2.x -u'{Environment.NewLine}" +
                $"    'watch add c:/path/to/file.st:lineNumber variable1;variable2'{Environment.NewLine}";

			var match = CommandRegexHelpers.WatchAddCommandRegex.Match(userInput);
			if (match.Success)
			{
				DebugLocation location = CommandRegexHelpers.ExtractLocation(match, debugSession.DebugInformation);
				// An empty or missing checksum in the input skips the source comparison, as
				// ChecksumDoesNotEqualsChecksumOfLocation shows.
				string userInputChecksum = CommandRegexHelpers.RetrieveChecksum(match);
				if (ChecksumDoesNotEqualsChecksumOfLocation(location, userInputChecksum))
				{
					throw new SourceFilesDoNotMatchDebugInfo(location.SourceLocation.FileName);
				}
				var variableNames = CommandRegexHelpers.ExtractVariables(match).ToArray();
				return new WatchAddCommand(debugSession, location, variableNames);
			}
			else if (CommandRegexHelpers.HelpRegex.IsMatch(userInput))
			{
				return new HelpCommand(helpMessage);
			}

			throw new NotSupportedException(
				"Could not parse watch add command. You can get help with 'watch add --help'");
		}

		/// <summary>
		/// This is true only when both checksums are non-empty and they differ once dashes are
		/// stripped from the location's checksum, ignoring case. For example, location "AB-CD"
		/// matches input "abcd". If either side is empty, this counts as a match.
		/// </summary>
		private static bool ChecksumDoesNotEqualsChecksumOfLocation(DebugLocation location, string checksum)
		{
			return !string.IsNullOrEmpty(location.SourceLocation.CheckSum) &&
				!string.IsNullOrEmpty(checksum) &&
				!checksum.Equals(location.SourceLocation.CheckSum.Replace("-", ""), StringComparison.CurrentCultureIgnoreCase);
		}

		public override void Execute()
		{
			try
			{
				// Block watchpoints for the same block together (multiple uninstall/reinstall) 
				if (this.WatchpointAtLocationExistsAlready(this.DebugSession.WatchAddCommands, this.Location))
				{
					// Duplicates are found by location name alone, so a second watch at the same
					// location is refused even with other variables.
					throw new Exception("Watchpoint for location \"" + this.Location.Name + "\" exists already!");
				}
				// Block membership comes from the code location, not from the job id, so this also
				// finds commands whose job ids have drifted apart; the check below rejects that
				// case.
				var watchCommandsInSameBlock = this.DebugSession.WatchAddCommands
					.Where(cmd => cmd.Location.SourceLocation.CodeLocation.IsSameBlockAs(this.Location.SourceLocation.CodeLocation))
					.ToList();
				if (watchCommandsInSameBlock.Any())
				{
					var firstWatchCommand = watchCommandsInSameBlock.First();
					//check there is only one job, and if not throw exception
					if (watchCommandsInSameBlock.Any(x => x.JobId != firstWatchCommand.JobId))
					{
						throw new MonitorException(
						$"Block scope error for {this.Location.SourceLocation.CodeLocation.FunctionName} {this.Location.Name}");
					}
					// The block's job is removed first so that the install below can hold the
					// definitions of the whole block in one job.
					this.DebugSession.Watch.UninstallJobOnPlc(firstWatchCommand.JobId);
				}
				// This command's definition comes first, which lets the failure handler below drop
				// it with Skip(1).
				var variableNamesToLocationMaps = this.GenerateWatchPointDefinitions(watchCommandsInSameBlock);

				// The command is listed before the install; the outer catch removes it again if
				// any later step throws.
				this.DebugSession.WatchAddCommands.Add(this);
				try
				{
					this.JobId = this.DebugSession.Watch.InstallJobOnPlc(variableNamesToLocationMaps);
				}
				catch when (watchCommandsInSameBlock.Any())
				{
					// The shared job was uninstalled above, so it is installed again for the other
					// watch points of the block, which follow this one in the definitions.
					var jobId = this.DebugSession.Watch.InstallJobOnPlc(variableNamesToLocationMaps.Skip(1).ToList());
					// The other block commands take the new job id, and the rethrow reaches the
					// outer catch, which rolls this command back.
					watchCommandsInSameBlock.ForEach(watchCommand => watchCommand.JobId = jobId);
					throw;
				}

				//set JobId to the same block WatchCommands
				foreach (var watchCommand in watchCommandsInSameBlock)
				{
					// After a successful install, the single new job covers the whole block, so
					// every block command now points to it.
					watchCommand.JobId = this.JobId;
				}

				this.PrintJobSuccessful();
			}
			catch (Exception ex)
			{
				// The rollback takes this command out of the session list, so a retry at the same
				// location is not refused as a duplicate.
				this.Dispose();
				this.DebugSession.WatchAddCommands.Remove(this);
				throw new WatchAddCommandFailed(" " + this.Location.Name + " " + this.VariablesAsString, ex);
			}
		}

		private bool WatchpointAtLocationExistsAlready(IList<IWatchAddCommand> watchAddCommands, DebugLocation location)
		{
			return watchAddCommands.Any(addCommand => addCommand.Location.Name == location.Name);
		}

		public void Uninstall()
		{
			// This does not remove the command from the session list; WatchRemoveCommand does that
			// after calling Uninstall.
			this.Dispose();
			this.PrintJobRemoved();
		}

		public override void Dispose()
		{
			this.DebugSession.Watch.UninstallJobOnPlc(this.JobId);
			base.Dispose();
		}

		private void PrintJobSuccessful()
		{
			ConsoleOutput.WriteInfo(string.Format("{0} {1} {2} successful:{3}", Command, this.Location.Name, this.VariablesAsString, this.JobId));
		}

		private void PrintJobRemoved()
		{
			ConsoleOutput.WriteInfo("watch " + this.Location.Name + " " + this.VariablesAsString + " removed");
		}

		private List<WatchPointDefinition> GenerateWatchPointDefinitions(List<IWatchAddCommand> watchCommandsInSameBlock)
		{
			var list = new List<WatchPointDefinition>
			{
				new WatchPointDefinition
				{
					// Names are deduplicated ignoring case, and the first spelling is kept:
					// "a;A;b" installs "a" and "b".
					VariableNames = this.VariableNames.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
					Location = Location
				}
			};

			foreach (var watchCommand in watchCommandsInSameBlock)
			{
				list.Add(new WatchPointDefinition
				{
					VariableNames = watchCommand.VariableNames.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
					Location = watchCommand.Location
				});
			}

			return list;
		}
	}

	public class WatchAddCommandFailed : Exception
	{
		/// <summary>
		/// The command text is expected to start with a space; for example, " fn a;b" gives "watch
		/// add fn a;b failed:" followed by the inner message.
		/// </summary>
		public WatchAddCommandFailed(string userCommand, Exception exception) : base("watch add" + userCommand + " failed:" + exception.Message, exception)
		{

		}
	}
}
