/*
 * Transport for single player: listens on loopback port 42060, accepts the first connection that
 * comes in and then exchanges packets with it over TCP. Its thread first polls the listener. After
 * the accept it stops the listener, calls OnConnectionComplete once on the main thread, and from
 * then on reads packets into messageQueueIn as messages from LocalHost. Close ends the thread by
 * clearing keepAlive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using General.Networking;
using General.Networking.Statistics;
using Welremex;
using Welremex.Networking;
using Welremex.Threading;
using TcpClient = Welremex.Networking.TcpClient;
using Application = General.Application;

public class NetworkSinglePlayer : NetworkAbstracter {
	private const int GamePort = 42060;

	private TcpListener listener;
	private TcpClient client;

	private bool keepAlive;
	private Thread thread;

	private Action OnConnectionComplete;
	public NetworkSinglePlayer(Action OnConnectionComplete) {
		this.OnConnectionComplete = OnConnectionComplete;
        // Set before the thread starts so UpdateLoop runs at once; if starting the listener
        // throws, the error is logged and no thread runs.
        keepAlive = true;
        try {
		    listener = new TcpListener(IPAddress.Loopback, 42060);
		    listener.Start();

		    thread = new Thread(UpdateLoop);
		    thread.Start();
		    Log.Write("[Initializing] Started singleplayer networking");
        } catch (Exception e) {
            Log.WriteException("Error starting singleplayer networking. Are you sure the server is running and responsive?", e);
        }
	}


	public override void Close() {
		// This is cleared first, so an OnDisconnect raised while the client is disposed doesn't
		// disconnect the player.
		keepAlive = false;
		if (this.client != null && client.IsConnected) {
			using (ByteBuilder builder = ByteBuilder.Get()) {
				builder.Write((ushort)ServerMessageType.Dummy);
				Send(builder.ToArray());
			}
			client.Dispose();
		}

		if (this.listener != null) {
			listener.Stop();
		}

		base.Close();
	}

	private void OnDisconnect() {
		if (keepAlive) {
			Log.WriteWarning("NetworkSingleplayer lost connection in an unintended way (OnDisconnect)");

			ThreadManager.InvokeOnMainThread(() => ServerManager.Disconnect(NetworkID.LocalHost));
		}
	}

	public override void Send(byte[] data) {
		if (this.client.TrySendPacket(data)) {
			NetworkStatistics.SendBytes(data.Length + 4);
		}
	}

	private void UpdateLoop() {
		try {
            
			while (this.keepAlive && !Application.IsQuiting) {
				if (this.listener != null) {
					if (listener.Pending()) {
						// Only one connection is accepted; the listener is stopped and nulled so
						// the loop switches to reading from client.
						client = new TcpClient(listener.AcceptTcpClient(), OnDisconnect);
						listener.Stop();
						listener = null;
						ThreadManager.InvokeOnMainThread(OnConnectionCompleteInvoker);
					}
                    // Waits 1 ms between polls of the listener, whether or not a connection came
                    // in.
                    Thread.Sleep(1);
				} else if (client.IsConnected) {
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
						Log.WriteWarning("NetworkSinglePlayer stopping. Lost connection in an unintended way (!IsConnected)");
					}

					this.keepAlive = false;
				}
			}

		} catch (Exception ex) {
			Log.WriteException("Exception in networkLocal thread:", ex);
		}
	}

	/// <summary>
	/// Runs on the main thread through ThreadManager; the callback is dropped after its one call.
	/// </summary>
	private void OnConnectionCompleteInvoker() {
		OnConnectionComplete();
		OnConnectionComplete = null;
	}
}
