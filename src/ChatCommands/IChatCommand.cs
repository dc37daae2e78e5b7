/*
 * Chat command contract: match a chat line, then run it for its sender.
 */
namespace ChatCommands
{
	public interface IChatCommand
	{
		bool IsCommand(string chat);

		bool TryDoCommand(NetworkID owner, string chat);
	}
}
