/*
 * On the client, each Send is buffered by Steam and sets toFlushBuffer, and FlushBuffers follows
 * up with one reliable BufferFlush message; the server tracks the same per player in
 * playersToFlush. ReceivePackets runs on its own thread and puts each packet, tagged with the
 * sender's NetworkID, into messageQueueIn until gameServerConnection becomes None, which Close
 * sets. A client goes from Authorizing to Authorized through SetAuthorized, which ClientWrapper
 * calls on ConnectionAccepted. It sends its auth ticket at most once per connection through
 * SendTicket.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using General.Networking;
using General.Networking.Statistics;
using Welremex;
using Steamworks;
using Application = General.Application;

/// <summary>
/// Steam P2P transport. A client addresses the server by Steam ID; the server (the constructor
/// without arguments) addresses each player by theirs. The receive thread starts in the constructor.
/// </summary>
public class NetworkSteam : NetworkAbstracter {
    /// <summary>
    /// Both the authorization state and the stop flag for ReceivePackets, since None ends that
    /// thread.
    /// </summary>
    private ConnectionState gameServerConnection;
    public const ushort GamePort = 42040;
    public const ushort QueryPort = 42050;
    public const ushort SteamPort = 42030;

	private readonly gameserveritem_t serverDescription;
	private ulong serverID;
	private bool sentTicket;

	private bool toFlushBuffer;
	/// <summary>
	/// The ushort BufferFlush type as raw bytes, sent to the server by FlushBuffers.
	/// </summary>
	private readonly byte[] flushMessage = BitConverter.GetBytes((ushort)ServerMessageType.BufferFlush);

	private readonly bool isServer;
	/// <summary>
	/// Server only: the players sent buffered messages since the last flush.
	/// </summary>
	private readonly HashSet<CSteamID> playersToFlush = new HashSet<CSteamID>();
	/// <summary>
	/// The player-side flush marker; ClientWrapper.ProcessMessage accepts this type and does
	/// nothing with it.
	/// </summary>
	private readonly byte[] flushMessagePlayer = BitConverter.GetBytes((ushort)ClientMessageType.BufferFlush);

	/// <summary>
	/// The server's transport: messages come from any player, each from their own NetworkID.
	/// </summary>
	public NetworkSteam() {
		isServer = true;
		gameServerConnection = ConnectionState.Authorized;

		new Thread(ReceivePackets).Start();

		Log.Write("Steam server listening on game port {0}", GamePort);
	}

    /// <summary>
    /// A client addressed through a server description, which supplies the Steam ID. The receive
    /// thread starts before the ConnectionRequest goes out.
    /// </summary>
    public NetworkSteam(gameserveritem_t serverDescription) {
        this.serverDescription = serverDescription;
        gameServerConnection = ConnectionState.Authorizing;

        new Thread(ReceivePackets).Start();

		using (ByteBuilder builder = ByteBuilder.Get()) {
			builder.Write((ushort)ServerMessageType.ConnectionRequest);
			this.Send(builder.ToArray(), EP2PSend.k_EP2PSendReliable);
		}

        Log.Write("Set Server to name: [{0}] with ID = {1}", serverDescription.GetServerName(), this.ServerID);
    }

	public NetworkSteam(ulong steamID) {
		this.serverID = steamID;
		gameServerConnection = ConnectionState.Authorizing;

		new Thread(ReceivePackets).Start();

		using (ByteBuilder builder = ByteBuilder.Get()) {
			builder.Write((ushort)ServerMessageType.ConnectionRequest);
			this.Send(builder.ToArray(), EP2PSend.k_EP2PSendReliable);
		}

		Log.Write("Set Server to ID = {0}", this.serverID);
	}

    private enum ConnectionState {
        None,
		Authorizing,
        Authorized,
    }

    /// <summary>
    /// From the description when there is one, otherwise from the raw ID given to the other client
    /// constructor.
    /// </summary>
    private CSteamID ServerID {
		get {
			return serverDescription != null ? serverDescription.m_steamID : new CSteamID(serverID);
		}
    }

    public void SetAuthorized() {
        gameServerConnection = ConnectionState.Authorized;
        // Friends see a connect string with this server's Steam ID, and a status with the server
        // name, or with the raw ID when there is no description.
        SteamFriends.SetRichPresence("connect", String.Format("-serverID={0}", this.ServerID.m_SteamID));
		if (serverDescription != null) {
			SteamFriends.SetRichPresence("status", String.Format("Playing on {0}", serverDescription.GetServerName()));
		} else {
			SteamFriends.SetRichPresence("status", String.Format("Playing on {0}", serverID));
        }
	}

	/// <summary>
	/// Reads, in this order, a Steam ID (U64), then a U32 and a U16 passed to
	/// InitiateGameConnection. The returned length is how much of the 2048-byte buffer goes to the
	/// server. Only the first call per connection sends, and Close resets that.
	/// </summary>
	public void SendTicket(ByteReader r) {
		if (sentTicket)
			return;

		sentTicket = true;

		byte[] ticket = new byte[2048];
		int length = SteamUser.InitiateGameConnection(ticket, 2048, new CSteamID(r.ReadU64()), r.ReadU32(), r.ReadU16(), true);
		SteamNetworking.SendP2PPacket(this.ServerID, ticket, (uint)length, EP2PSend.k_EP2PSendReliable, 0);
	}

	public override void Send(byte[] data) {
        // Marks that the next FlushBuffers must send a flush message.
        this.toFlushBuffer = true;
		this.Send(data, EP2PSend.k_EP2PSendReliableWithBuffering);
	}

	/// <summary>
	/// Server: buffered like the client's sends; FlushBuffers pushes them out.
	/// </summary>
	public override void Send(byte[] data, NetworkID id) {
		// The set is only read or changed under its own lock.
		lock (playersToFlush) {
			playersToFlush.Add(id.steamID);
		}
		SteamNetworking.SendP2PPacket(id.steamID, data, (uint)data.Length, EP2PSend.k_EP2PSendReliableWithBuffering, 0);
	}

	/// <summary>
	/// Server: pushes out what is buffered for that player (the Disconnected message last), then
	/// closes the session.
	/// </summary>
	public override void OnDisconnect(NetworkID id) {
		bool buffered;
		lock (playersToFlush) {
			buffered = playersToFlush.Remove(id.steamID);
		}
		// The flush goes out only when something was buffered since the last one; the session is
		// closed either way.
		if (buffered) {
			SteamNetworking.SendP2PPacket(id.steamID, flushMessagePlayer, (uint)flushMessagePlayer.Length, EP2PSend.k_EP2PSendReliable, 0);
		}
		SteamNetworking.CloseP2PSessionWithUser(id.steamID);
	}

	public override void Close() {
		if (isServer) {
			// The last buffered messages go out; None ends the receive thread.
			FlushBuffers();
			gameServerConnection = ConnectionState.None;
			return;
		}
        // The Dummy is sent unreliably with no delay, and the 20 ms sleep sits between it and
        // closing the session. None then stops ReceivePackets, and sentTicket is reset for a later
        // SendTicket.
        if (gameServerConnection != ConnectionState.None) {
            using (ByteBuilder builder = ByteBuilder.Get()) {
                builder.Write((ushort)ServerMessageType.Dummy);
                Send(builder.ToArray(), EP2PSend.k_EP2PSendUnreliableNoDelay);
            }
        }
        
        if (gameServerConnection != ConnectionState.None) {
            SteamFriends.SetRichPresence("connect", null);
            SteamFriends.SetRichPresence("status", null);
			Thread.Sleep(20);
			SteamNetworking.CloseP2PSessionWithUser(this.ServerID);
			gameServerConnection = ConnectionState.None;
			this.sentTicket = false;
		}
	}

	/// <summary>
	/// Every client-side send goes to ServerID, buffered unless a type is given.
	/// </summary>
	private void Send(byte[] data, EP2PSend type = EP2PSend.k_EP2PSendReliableWithBuffering) {
		SteamNetworking.SendP2PPacket(this.ServerID, data, (uint)data.Length, type, 0);
	}

    /// <summary>
    /// Server: sends one flush message per player in playersToFlush, then empties the set. Client:
    /// sends one flush only if Send was called since the last flush.
    /// </summary>
    public void FlushBuffers() {
		if (isServer) {
			lock (playersToFlush) {
				foreach (CSteamID player in playersToFlush) {
					SteamNetworking.SendP2PPacket(player, flushMessagePlayer, (uint)flushMessagePlayer.Length, EP2PSend.k_EP2PSendReliable, 0);
				}
				playersToFlush.Clear();
			}
			return;
		}
		if (this.toFlushBuffer) {
			Send(flushMessage, EP2PSend.k_EP2PSendReliable);
			this.toFlushBuffer = false;
		}
	}

    private void ReceivePackets() {
		try {
			uint currentSize = 0u;
			while (!Application.IsQuiting && gameServerConnection != ConnectionState.None) {
				// Reads every waiting packet before sleeping 1 ms. The buffer is sized from
				// IsP2PPacketAvailable, and currentSize is then overwritten with the number of
				// bytes actually read.
				while (gameServerConnection != ConnectionState.None && SteamNetworking.IsP2PPacketAvailable(out currentSize, 0)) {

					byte[] buffer = new byte[currentSize];
					CSteamID fromIdentity;

					//Read and convert data
					if (SteamNetworking.ReadP2PPacket(buffer, currentSize, out currentSize, out fromIdentity, 0)) {
						NetworkStatistics.ReceiveBytes((int)currentSize);
						messageQueueIn.Enqueue(new Message(buffer, new NetworkID(fromIdentity)));
					}
				}

                Thread.Sleep(1);
			}

		} catch (Exception e) {
			Log.WriteException("Exception receiving steam packets:", e);
		} finally {
			Log.WriteWarning("SteamManager.ReceivePackets stopped");
        }
    }
}
