using Welremex.Collections.Threadsafe;

namespace General.Networking
{
	/// <summary>
	/// A transport: its receive thread queues incoming messages, the main thread takes them with
	/// GetMessage.
	/// </summary>
	public abstract class NetworkAbstracter
	{
		protected readonly ThreadedQueue<Message> messageQueueIn = new ThreadedQueue<Message>(32);

		public int MessagesInCount { get { return messageQueueIn.Count; } }

		public Message GetMessage()
		{
			return messageQueueIn.Dequeue();
		}

		public abstract void Send(byte[] data);

		/// <summary>
		/// A transport with a single peer sends everything to that peer.
		/// </summary>
		public virtual void Send(byte[] data, NetworkID id)
		{
			Send(data);
		}

		/// <summary>
		/// Called after the player with this id was disconnected.
		/// </summary>
		public virtual void OnDisconnect(NetworkID id)
		{
		}

		public virtual void Close()
		{
		}
	}
}
