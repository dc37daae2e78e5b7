/*
 * Holds one lazily created client connection and turns its incoming packets into game calls. One
 * of the Initialize methods picks the transport (single player, local TCP or Steam) and stores it
 * as the manager. Transports fill the manager's messageQueueIn from their own threads. Update,
 * called on the main thread, drains that queue through ProcessMessage, which reads a leading
 * ushort message type and hands the rest of the packet to the matching handler. Send goes straight
 * to the manager, and Close and Release end the connection; Close is also registered to run on
 * quit.
 */
using System;
using General.GameEvents;
using General.Networking;
using General.Networking.Statistics;
using Welremex;
using Welremex.AI.Areas;
using Welremex.Networking;
using Welremex.Threading;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using ColonySurvival.Client.UI.Ingame;
using ColonySurvival.Client.Scenes;
using ColonySurvival.Client;
using Scenes.ConnectionScreen;
using Application = General.Application;

public class ClientWrapper {
	/// <summary>
	/// Created on first use of Instance; Release sets it back to null, so the next Initialize call
	/// makes a new one.
	/// </summary>
	private static ClientWrapper instance;

	private NetworkAbstracter manager;

	/// <summary>
	/// Each new instance registers Close to run when the application quits.
	/// </summary>
	public ClientWrapper() {
		Application.OnQuit(0, new Action(Close), "Closing networkwrapper");
	}

	/// <summary>
	/// Closes the transport and forgets both it and the instance, while Close keeps both.
	/// </summary>
	public static void Release() {
		if (instance != null) {
			if (instance.manager != null) {
				instance.manager.Close();
				instance.manager = null;
			}
			instance = null;
		}
	}

	public static bool IsAlive {
		get {
			return instance != null && instance.manager != null;
		}
	}

    /// <summary>
    /// Goes through Instance, so a call before any Initialize creates an empty wrapper and returns
    /// null.
    /// </summary>
    public static NetworkAbstracter GetManager() {
        return Instance.manager;
    }

    private static ClientWrapper Instance {
		get {
			if (instance == null) {
				instance = new ClientWrapper();
			}

			return instance;
		}
	}

	public static void Close() {
		if (instance != null && instance.manager != null) {
			instance.manager.Close();
		}
	}

	public static void InitializeAsSinglePlayer(Action OnConnectionComplete) {
		Instance.manager = new NetworkSinglePlayer(OnConnectionComplete);
	}

	/// <summary>
	/// The transport is kept only when its constructor already connected; otherwise the wrapper is
	/// left as it was and false is returned.
	/// </summary>
	public static bool InitializeAsLocal() {
		NetworkLocal networkLocal = new NetworkLocal();
		if (networkLocal.IsConnected) {
			Instance.manager = networkLocal;
			return true;
		}

		return false;
	}

	public static void InitializeAsSteam(gameserveritem_t serverID) {
		Instance.manager = new NetworkSteam(serverID);
	}

	public static void InitializeAsSteam(ulong serverID) {
		Instance.manager = new NetworkSteam(serverID);
	}

	/// <summary>
	/// The message is only queued here and is handled by the next Update.
	/// </summary>
	public static void NewMessageIn(Message message) {
		Instance.manager.messageQueueIn.Enqueue(message);
	}

	/// <summary>
	/// An exception from any handler is logged and the reader is still disposed; returning true
	/// then lets Update go on with the next message.
	/// </summary>
	public static bool ProcessMessage(Message message) {
		ByteReader byteReader = ByteReader.Get(message.Packet, 0);

		try {
			return ProcessMessage((ClientMessageType)byteReader.ReadU16(), byteReader);
		} catch (Exception e) {
			Log.WriteException("Error processing network packet:", e);
		} finally {
			byteReader.Dispose();
		}

		return true;
	}

	/// <summary>
	/// The result tells Update whether to keep draining the queue in the same call. It is false
	/// after type data (which reloads the scenes), a disconnect or a refused connection, so the
	/// remaining messages wait for the next Update. Unknown types are logged and skipped.
	/// </summary>
	public static bool ProcessMessage(ClientMessageType type, ByteReader data) {
		switch (type) {
			// Nothing to read: NetworkSteam sends this type to players as its flush marker, and it
			// is accepted here as a no-op.
			case ClientMessageType.BufferFlush:
				return true;
			case ClientMessageType.ReceiveChunk:
				ChunkManager.AddNetworkChunk(data);
				return true;

			case ClientMessageType.ReceiveTypeData:
				ItemTypes.ReadTypes(data);
				SceneManagerWrapper.ClearScenes();
				SceneManagerWrapper.LoadFirstPersonMenu();
				return false;

			// The payload is read in order: position as a single-precision Vector3, then health as
			// F32. Creating the World afterwards sends the server a request for the chunks around
			// that position.
			case ClientMessageType.ReceiveWorldData:
				if (GetManager() is NetworkSteam) {
					SteamManager.StatsManager.SetStat("JoinedMultiplayer", 1);
				}
				ToolActionManager.InitializeTools();
				Vector3 position = data.ReadVector3Single();
				FloatingOrigin.SetOriginTo(position);
				PlayerBody.SetPosition(new Vector3Double(position));
				PlayerBody.SetHealth(data.ReadF32());

				Data.World = new World(position);
				return true;

			case ClientMessageType.ReceivePosition:
				PlayerBody.SetPosition(data.ReadVector3Double());
				return true;

			case ClientMessageType.ReceiveTimeData:
				TimeCycle.UpdateTime(data.ReadS64());
				return true;

			case ClientMessageType.BlockChange:
				GameAction.SetBlock(data.ReadVector3Int(), data.ReadU16());
				return true;

			case ClientMessageType.ProjectileUpdate:
				Projectile.Update(data);
				return true;

			case ClientMessageType.StockpileUpdate:
				Stockpile.LoadFromBytes(data);
				return true;

			case ClientMessageType.InventoryUpdate:
				Inventory.LoadFromBytes(data);
				return true;

			case ClientMessageType.PlayAudio:
				AudioManager.Play(data);
				return true;

			case ClientMessageType.NPCPosition:
				NPC.NPCManager.UpdatePosition(data);
				return true;

			case ClientMessageType.NPCRemoval:
				NPC.NPCManager.Remove((NPC.NPCIdentifier)data.ReadS32());
				return true;

			case ClientMessageType.NPCIndicator:
			    NPCIndicator.Process(data);
                return true;

			case ClientMessageType.NPCRagdoll:
				NPC.NPCManager.Ragdoll((NPC.NPCIdentifier)data.ReadS32());
				return true;

			case ClientMessageType.PlayerUpdate:
				NetworkBody.UpdateBytes(data);
				return true;

			case ClientMessageType.ReceiveAreaData:
				AreaTracker.ProcessUpdate(data);
				return true;

			case ClientMessageType.Chat:
				ChatBox.AddText(data);
				return true;

			case ClientMessageType.ConnectionAccepted:
				Log.Write("Connection to server was authorized");
				(GetManager() as NetworkSteam).SetAuthorized();
				ConnectionScreenSteam.OnAuthorized();
				return true;

			case ClientMessageType.ConnectionMade:
				ConnectionScreenSteam.OnConnectionMade(data);
				Log.Write("Connection to server was made");
				return true;
                
			case ClientMessageType.DataBedCount:
				FirstPersonData.SetBedCount(data.ReadS32());
				return true;

			case ClientMessageType.DataColonistCount:
				FirstPersonData.SetColonistCount(data.ReadS32());
				return true;

			case ClientMessageType.DataLaborerCount:
				FirstPersonData.SetLaborerCount(data.ReadS32());
				return true;

			case ClientMessageType.DataFoodUsage:
				FirstPersonData.SetFoodUsage(data.ReadF32(), data.ReadF32());
				return true;

			case ClientMessageType.Dummy:
				Log.Write("Dummy");
				return true;

			case ClientMessageType.SetGrabbingItems:
				Stockpile.SetGrabbingItems(data);
				return true;

			case ClientMessageType.ReceiveLimits:
				PopupCraftingLimit.ReceiveLimits(data);
				return true;

			case ClientMessageType.ReceiveBiomeData:
				AudioManager.SetBiomes(data);
				return true;

			case ClientMessageType.SetPlayerHealth:
				PlayerBody.SetHealth(data.ReadF32());
				return true;

			case ClientMessageType.ReceiveForce:
				PlayerBody.AddForce(data.ReadVector3Single());
				return true;

			case ClientMessageType.ReceiveBannerPosition:
				Banner.Location = data.ReadVector3Int();
				return true;

			case ClientMessageType.SetFlight:
				PlayerController.AllowsFlight = data.ReadBool();
				return true;
            
			case ClientMessageType.SetNetworkedName:
				NetworkBody.ProcessNames(data);
				return true;

			case ClientMessageType.OnDisconnect:
				GameManager.ReloadToMainMenu();
				return false;
				
			case ClientMessageType.ConnectionRefused:
				ConnectionScreenSteam.OnRefused(data);
				return false;
		}

		Log.WriteError("Unknown message type received. type = {0}", type);
		return true;
	}

	public static void Send(byte[] data) {
		Instance.manager.Send(data);
	}

	/// <summary>
	/// Does nothing until a transport is set. Messages are handled until the queue is empty or a
	/// handler returns false, and an exception in one message is logged before the loop moves on.
	/// Chunks queued with AddToMakingBuffered, for example by World.TryRefreshBlockSilent, are
	/// flushed once at the end.
	/// </summary>
	public static void Update() {
		if (instance == null || instance.manager == null) {
			return;
		}

		while (Instance.manager.MessagesInCount > 0) {
			try {

				if (!ProcessMessage(Instance.manager.GetMessage())) {
					break;
				}

			} catch (Exception e) {
				Log.WriteException("Caught exception in processing messages:", e);
			}
		}

		ChunkManager.FlushMakingBuffer();
	}
}
