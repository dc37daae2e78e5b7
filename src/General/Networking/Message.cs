namespace General.Networking
{
	/// <summary>
	/// One received packet and who sent it.
	/// </summary>
	public struct Message
	{
		public readonly byte[] Packet;
		public readonly NetworkID Sender;

		public Message(byte[] packet, NetworkID sender)
		{
			Packet = packet;
			Sender = sender;
		}
	}
}
