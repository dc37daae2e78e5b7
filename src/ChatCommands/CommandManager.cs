using System;
using System.Collections.Generic;

namespace ChatCommands
{
	/// <summary>
	/// The chat commands, asked in turn for each line typed by a player or on the console.
	/// </summary>
	public static class CommandManager
	{
		static List<IChatCommand> commands = new List<IChatCommand>();

		public static void Initialize()
		{
			commands = new List<IChatCommand> {
				new Implementations.Time(),
				new Implementations.Teleport(),
				new Implementations.SetFlight(),
				new Implementations.PrintBiome(),
				new Implementations.ReloadVariablesServer(),
				new Implementations.Permissions(),
				new Implementations.WhiteBlackList(),
				new Implementations.RecipeLimitsCommand(),
			};
		}

		/// <summary>
		/// Runs the first command that takes the line; a command that returns false leaves it to the
		/// next. False when none took it.
		/// </summary>
		public static bool TryDoCommand(NetworkID id, string text)
		{
			for (int i = 0; i < commands.Count; i++) {
				if (commands[i].IsCommand(text) && commands[i].TryDoCommand(id, text)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The words of the line, split at spaces.
		/// </summary>
		public static string[] SplitCommand(string text)
		{
			return text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// At most maxParts words; the last part keeps the rest of the line.
		/// </summary>
		public static string[] SplitCommand(string text, int maxParts)
		{
			return text.Split(' ', maxParts, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		}
	}
}
