using ChatCommands;

namespace Welremex.Chatting
{
	/// <summary>
	/// Chat lines between the players and the server. A line sent to NetworkID.Server, the console,
	/// goes to the log.
	/// </summary>
	public static class Chat
	{
		/// <summary>
		/// A line from a player: a command takes it, or else it goes to everyone with the sender's
		/// name.
		/// </summary>
		public static void Receive(NetworkID sender, ByteReader data)
		{
			string text = data.ReadString();
			if (CommandManager.TryDoCommand(sender, text)) {
				return;
			}
			string line = string.Format("{0}: {1}", Players.GetPlayer(sender).Name, text);
			Log.Write("{0}", line);
			SendToAll(line, ChatSenderType.Player);
		}

		public static void Send(NetworkID id, string text, ChatSenderType type)
		{
			if (id == NetworkID.Server) {
				Log.Write("{0}", text);
				return;
			}
			NetworkWrapper.Send(GetBytes(text, type), id);
		}

		public static void SendToAll(string text, ChatSenderType type)
		{
			NetworkWrapper.SendToAll(GetBytes(text, type));
		}

		public static void SendToAllBut(NetworkID exception, string text, ChatSenderType type)
		{
			NetworkWrapper.SendToAllBut(GetBytes(text, type), exception);
		}

		static byte[] GetBytes(string text, ChatSenderType type)
		{
			using (ByteBuilder builder = ByteBuilder.Get()) {
				builder.Write((ushort)ClientMessageType.Chat);
				builder.Write((byte)type);
				builder.Write(text);
				return builder.ToArray();
			}
		}
	}
}
