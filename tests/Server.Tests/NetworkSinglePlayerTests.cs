/*
 * Tests the two single-player transports on loopback port 42060. NetworkSinglePlayer listens there
 * for one game client. The LAN type connects out to a client listening on that port. Neither test
 * reads results straight away: each pumps main-thread work in a loop until the expected effect
 * shows up. The LAN test uses the shared world and clears the local player and the network in
 * finally, so later tests do not inherit a connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using General.Networking;
using Welremex.Threading;
using Xunit;
using TcpClient = Welremex.Networking.TcpClient;

namespace Server.Tests {
	public class NetworkSinglePlayerTests {
		[Fact]
		public void AcceptsOneConnectionAndItsMessagesComeFromLocalHost() {
			int connections = 0;
			// The callback counts accepted connections, and the test expects exactly one.
			var network = new NetworkSinglePlayer(() => connections++);
			var client = new TcpClient(IPAddress.Loopback, 42060, null);
			try {
				Assert.True(client.IsConnected);
				Assert.True(client.TrySendPacket(new byte[] { 7, 0, 42 }));
				// This allows up to 1000 rounds of about 1 ms. It stops once a message is queued
				// and the connection callback has run, since either can come first.
				for (int i = 0; i < 1000 && (network.MessagesInCount == 0 || connections == 0); i++) {
					ThreadManager.ExecuteMainThread();
					Thread.Sleep(1);
				}
				Assert.Equal(1, connections);
				Message message = network.GetMessage();
				// Every message is attributed to LocalHost, whatever socket it came in on.
				Assert.Equal(NetworkID.LocalHost, message.Sender);
				Assert.Equal(new byte[] { 7, 0, 42 }, message.Packet);

				// The listener stopped with the first connection.
				Assert.False(new TcpClient(IPAddress.Loopback, 42060, null).IsConnected);

				// A send with no id goes to the single connected client.
				network.Send(new byte[] { 1, 2 });
				Assert.Equal(new byte[] { 1, 2 }, TcpClientTests.Read(client));
			} finally {
				network.Close();
				client.Dispose();
			}
		}

		/// <summary> The window's Singleplayer toggle picks LAN: the server connects out to the game client listening on the game port and serves it as the local player. </summary>
		[Fact]
		public void TheLanTypeServesTheClientListeningOnTheGamePortAsTheLocalPlayer() {
			TestWorld.EnsureStarted();
			// This listener plays the game client, so it must be listening before
			// InitializeNetwork connects out to it.
			var gameClient = new TcpListener(IPAddress.Loopback, 42060);
			gameClient.Start();
			try {
				ServerManager.InitializeNetwork(NetworkType.LAN);
				using (var client = new TcpClient(gameClient.AcceptTcpClient(), null)) {
					// A request is just its ushort message type, with no payload.
					Assert.True(client.TrySendPacket(BitConverter.GetBytes((ushort)ServerMessageType.RequestWorld)));
					byte[] answer = null;
					// Each round pumps the network and reads one packet. Packets of other types
					// are read and dropped until SetIndexLookup arrives.
					TestWorld.Run(() => {
						NetworkWrapper.Update();
						return client.PacketWaiting && client.TryReadPacket(out answer) && BitConverter.ToUInt16(answer, 0) == (ushort)ClientMessageType.SetIndexLookup;
					});
				}
			} finally {
				// The local player is disconnected here so that the shared world's next test
				// starts without it.
				Players.Disconnect(NetworkID.LocalHost);
				NetworkWrapper.Close();
				gameClient.Stop();
			}
		}
	}
}
