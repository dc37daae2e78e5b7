/*
 * Tests the TcpClient wrapper on a real loopback socket pair. Packets of several sizes must arrive
 * intact in both directions. A peer closing is reported as a lost connection, while a client's own
 * Dispose is not. Connecting to a closed port must fail without throwing. Read is also used by
 * NetworkSinglePlayerTests.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using TcpClient = Welremex.Networking.TcpClient;

namespace Server.Tests {
	public class TcpClientTests {
		[Fact]
		public void PacketsOfSeveralSizesGoBothWays() {
			// Port 0 lets the system pick a free port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			int lost = 0;
			var connecting = new TcpClient(IPAddress.Loopback, port, () => Interlocked.Increment(ref lost));
			var accepted = new TcpClient(listener.AcceptTcpClient(), () => Interlocked.Increment(ref lost));
			// Stopping the listener leaves the already accepted connection open.
			listener.Stop();
			Assert.True(connecting.IsConnected);
			Assert.True(accepted.IsConnected);

			// The sizes run from empty to 100000 bytes to check the packet framing at both
			// extremes.
			foreach (int size in new[] { 0, 1, 300, 100000 }) {
				byte[] packet = new byte[size];
				for (int i = 0; i < size; i++) {
					// The fill depends on size, so a packet that arrives swapped or truncated
					// fails the comparison.
					packet[i] = (byte)(i * 7 + size);
				}
				Assert.True(connecting.TrySendPacket(packet));
				Assert.Equal(packet, Read(accepted));
				Assert.True(accepted.TrySendPacket(packet));
				Assert.Equal(packet, Read(connecting));
			}

			// The other side closing is a lost connection for the one left; Dispose is not.
			connecting.Dispose();
			Assert.True(connecting.IsClosedCleanly);
			for (int i = 0; i < 200 && accepted.IsConnected; i++) {
				Assert.False(accepted.PacketWaiting);
				Thread.Sleep(5);
			}
			Assert.False(accepted.IsConnected);
			Assert.False(accepted.IsClosedCleanly);
			Assert.Equal(1, lost);
		}

		[Fact]
		public void FailedConnectIsNotConnected() {
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			// Freeing the port makes the next connect get refused.
			listener.Stop();
			var client = new TcpClient(IPAddress.Loopback, port, null);
			Assert.False(client.IsConnected);
			Assert.False(client.TrySendPacket(new byte[] { 1 }));
		}

		/// <summary> The next packet client receives, waiting up to a second for it. </summary>
		internal static byte[] Read(TcpClient client) {
			// This waits up to 1000 rounds of 1 ms, then asserts that a packet could be read.
			for (int i = 0; i < 1000 && !client.PacketWaiting; i++) {
				Thread.Sleep(1);
			}
			Assert.True(client.TryReadPacket(out byte[] data));
			return data;
		}
	}
}
