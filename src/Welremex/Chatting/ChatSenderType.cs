namespace Welremex.Chatting
{
	/// <summary>
	/// Who a chat line comes from, sent with the line.
	/// </summary>
	public enum ChatSenderType : byte
	{
		Server,
		Player,
	}
}
