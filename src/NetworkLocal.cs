/*
 * TCP client transport to a server on the loopback address at port 42060. The constructor connects
 * at once and, only when that succeeds, starts a thread that polls the socket and queues each
 * packet as a message from LocalHost for ClientWrapper.Update. keepAlive ties the thread,
 * IsConnected and OnDisconnect together, and Close clears it to end all three.
 */
using System.Net;
using General.Networking;
using General.Networking.Statistics;
using Welremex;
using Welremex.Networking;
using Welremex.Threading;
using System.Threading;
using System;
using Application = General.Application;

public class NetworkLocal : NetworkAbstracter {
	private const int GamePort = 42060;
	private readonly TcpClient client;
	private Thread receivingThread;
	private bool keepAlive;

	public NetworkLocal() {
		// Stays false when connecting fails, so IsConnected reports false and no thread runs.
		this.keepAlive = false;
		client = new TcpClient(IPAddress.Loopback, 42060, OnDisconnect);
        if (!client.IsConnected) {
            return;
        }
		this.keepAlive = true;
		this.receivingThread = new Thread(MultithreadedFunction);
		this.receivingThread.Start();
		Log.Write("[Initializing] Started local networking");
	}

	public bool IsConnected {
		get {
			return keepAlive && client.IsConnected;
		}
	}

	private void OnDisconnect() {
		// Only disconnects the player while the connection is still meant to be open.
		if (this.keepAlive) {
			Log.WriteWarning("NetworkLocal lost connection in an unintended way (OnDisconnect).");
			ThreadManager.InvokeOnMainThread(() => ServerManager.Disconnect(NetworkID.LocalHost));
		}
	}

	public override void Close() {
		if (IsConnected) {
			// A Dummy message goes out before the socket is disposed.
			using (ByteBuilder builder = ByteBuilder.Get()) {
				builder.Write((ushort)ServerMessageType.Dummy);
				this.Send(builder.ToArray());
			}
			client.Dispose();
		}
		keepAlive = false;
		base.Close();
	}

	public override void Send(byte[] data) {
		if (client.TrySendPacket(data)) {
			// Counted as the payload plus 4 bytes, the same as received packets.
			NetworkStatistics.SendBytes(data.Length + 4);
		}
	}

	private void MultithreadedFunction() {

		try {
			// Sleeps 1 ms when nothing is waiting. A dropped connection ends the loop, with a
			// warning only when it was not closed cleanly.
			while (keepAlive && !Application.IsQuiting) {
				if (client.IsConnected) {
                    if (client.PacketWaiting) {
                        byte[] data;
                        if (client.TryReadPacket(out data)) {
                            NetworkStatistics.ReceiveBytes(data.Length + 4);
                            messageQueueIn.Enqueue(new Message(data, NetworkID.LocalHost));
                        }
                    } else {
                        Thread.Sleep(1);
                    }
                } else {
                    if (!client.IsClosedCleanly) {
                        Log.WriteWarning("NetworkLocal lost connection in an unintended way (not connected).");
                    }

                    keepAlive = false;
				}
			}
		} catch (Exception e) {
			Log.WriteException("Exception in networkLocal thread:", e);
		}
	}
}
