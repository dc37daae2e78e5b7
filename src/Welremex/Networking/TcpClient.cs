using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Welremex.Networking
{
	/// <summary>
	/// Packets over one TCP connection, each framed by a 4-byte little-endian length. The disconnect
	/// callback runs once, on the thread that finds the connection lost; never after Dispose.
	/// </summary>
	public class TcpClient : IDisposable
	{
		readonly System.Net.Sockets.TcpClient client;
		readonly Action onDisconnect;
		readonly object sendLock = new object();
		readonly object stateLock = new object();
		NetworkStream stream;
		volatile bool isConnected;
		volatile bool isClosedCleanly;

		/// <summary>
		/// Connects to address:port; when that fails IsConnected stays false.
		/// </summary>
		public TcpClient(IPAddress address, int port, Action onDisconnect)
		{
			this.onDisconnect = onDisconnect;
			client = new System.Net.Sockets.TcpClient();
			try {
				client.Connect(address, port);
			} catch (SocketException) {
				client.Close();
				return;
			}
			Open();
		}

		/// <summary>
		/// Wraps a connection accepted by a listener.
		/// </summary>
		public TcpClient(System.Net.Sockets.TcpClient accepted, Action onDisconnect)
		{
			this.onDisconnect = onDisconnect;
			client = accepted;
			Open();
		}

		void Open()
		{
			client.NoDelay = true;
			stream = client.GetStream();
			isConnected = true;
		}

		public bool IsConnected { get { return isConnected; } }

		/// <summary>
		/// True once Dispose closed the connection.
		/// </summary>
		public bool IsClosedCleanly { get { return isClosedCleanly; } }

		/// <summary>
		/// True when received bytes wait to be read. Finding the connection closed by the other
		/// side marks it lost.
		/// </summary>
		public bool PacketWaiting {
			get {
				if (!isConnected) {
					return false;
				}
				try {
					Socket socket = client.Client;
					if (socket.Available > 0) {
						return true;
					}
					// Readable with nothing to read: the other side closed the connection.
					if (socket.Poll(0, SelectMode.SelectRead)) {
						Lost();
					}
				} catch (Exception) {
					Lost();
				}
				return false;
			}
		}

		/// <summary>
		/// Sends one packet; false when the connection is closed or lost.
		/// </summary>
		public bool TrySendPacket(byte[] data)
		{
			if (!isConnected) {
				return false;
			}
			byte[] frame = new byte[data.Length + 4];
			BinaryPrimitives.WriteInt32LittleEndian(frame, data.Length);
			Buffer.BlockCopy(data, 0, frame, 4, data.Length);
			try {
				// Several threads send; the lock keeps each frame whole.
				lock (sendLock) {
					stream.Write(frame, 0, frame.Length);
				}
				return true;
			} catch (Exception) {
				Lost();
				return false;
			}
		}

		/// <summary>
		/// Reads one whole packet, waiting for all of its bytes; false when the connection is lost.
		/// </summary>
		public bool TryReadPacket(out byte[] data)
		{
			data = null;
			try {
				byte[] header = new byte[4];
				stream.ReadExactly(header, 0, 4);
				byte[] packet = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
				stream.ReadExactly(packet, 0, packet.Length);
				data = packet;
				return true;
			} catch (Exception) {
				Lost();
				return false;
			}
		}

		void Lost()
		{
			lock (stateLock) {
				if (!isConnected) {
					return;
				}
				isConnected = false;
			}
			client.Close();
			if (onDisconnect != null) {
				onDisconnect();
			}
		}

		public void Dispose()
		{
			lock (stateLock) {
				isClosedCleanly = true;
				isConnected = false;
			}
			client.Close();
		}
	}
}
