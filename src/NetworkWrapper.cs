/*
 * Holds the single transport chosen by SetType and routes traffic through it: Update drains its
 * incoming queue, each packet's leading ushort picks a handler, and handlers read their payload
 * fields in a fixed order and answer with ByteBuilder packets through Send or SendToAllBut.
 * SetType must run before messages are handled, since the disconnect and refusal paths call the
 * transport directly without a null check. Sending paths drop data quietly when no transport is
 * set, and Close tears it down and clears it.
 */
using General.Networking;
using Welremex;
using Welremex.Chatting;
using Welremex.Threading;

/// <summary>
/// I didn't feel the networking lib functionality was extensible enough.
/// </summary>
public static class NetworkWrapper
{
    #region variables

    /// <summary>
    /// Null until SetType picks a known type, and again after Close.
    /// </summary>
    private static NetworkAbstracter instance;

    /// <summary> The widest chunk box a client may request along an axis, in blocks (32 chunks) </summary>
    private const int MaxChunkBoxSize = 512;

    /// <summary> The transport SetType created, or null </summary>
    public static NetworkAbstracter Instance { get { return instance; } }

    #endregion

    #region supporting

    /// <summary> Turns a disconnect into a global event </summary>
    public static void InvokePlayerDisconnect(NetworkID id)
    {
        instance.OnDisconnect(id);
    }

    /// <summary> Sets up a networking interface </summary>
    /// <param name="type">Interface type</param>
    public static void SetType(NetworkType type)
    {
        switch (type)
        {
            // Both Steam modes share the same transport class.
            case NetworkType.SteamOnline:
            case NetworkType.SteamLAN:
                instance = new NetworkSteam();
                break;
            case NetworkType.LAN:
                instance = new NetworkLocal();
                // As for Singleplayer, the local player connects on the main thread once the connection is up.
                if (((NetworkLocal)instance).IsConnected) { ThreadManager.InvokeOnMainThread(() => Players.Connect(NetworkID.LocalHost)); }
                break;
            case NetworkType.Singleplayer:
                // The connect callback goes to the transport rather than being called here.
                instance = new NetworkSinglePlayer(() => Players.Connect(NetworkID.LocalHost));
                break;
            default:
                // An unknown type only logs, leaving any earlier transport in place.
                Log.WriteError("Trying to initialize network to some undefined state.");
                break;
        }
    }

    /// <summary> Shuts down the interface </summary>
    public static void Close()
    {
        if (instance != null)
        {
            // Closed before clearing so the transport shuts down; a second Close does nothing.
            instance.Close();
            instance = null;
        }
    }

    /// <summary> Handles the individual message components </summary>
    /// <param name="message">The message from an outside source to process</param>
    public static void ProcessMessage(Message message)
    {
        // The first two bytes name the message type; the same reader then carries the payload and
        // is disposed once the handler returns, so handlers must not keep it.
        using (ByteReader reader = ByteReader.Get(message.Packet, 0))
        {
            ServerMessageType type = (ServerMessageType)reader.ReadU16();
            ProcessMessage(type, message.Sender, reader);
        }
    }

    /// <summary>
    /// Each case consumes only its own payload, in the order the client wrote it.
    /// </summary>
    public static void ProcessMessage(ServerMessageType type, NetworkID sender, ByteReader data)
    {
        switch (type)
        {
            //used as a mechanism to push all messages before it to the client, for ordering
            case ServerMessageType.BufferFlush:
                break;
            case ServerMessageType.ConnectionRequest:
                ConnectionRequest(sender);
                break;
            case ServerMessageType.RequestChunkBox:
                RequestChunkBox(sender, data, false);
                break;
            case ServerMessageType.RequestChunkBoxMasked:
                RequestChunkBox(sender, data, true);
                break;
            case ServerMessageType.QuitServer:
                // Only senders holding the quitserver permission can stop the server.
                if (Permissions.PermissionsManager.CheckAndWarnPermission(sender, "quitserver"))
                {
                    General.Application.QueueKill();
                }
                break;
            case ServerMessageType.RequestWorld:
                using (ByteBuilder answer = ByteBuilder.Get())
                {
                    // The world request is answered with four sends in this order: index lookup,
                    // world data, banners, then player names.
                    answer.Write((ushort)ClientMessageType.SetIndexLookup);
                    ItemTypes.WriteIndexLookup(answer);
                    Send(answer.ToArray(), sender);
                }
                    Send(World.GetData(sender), sender);
                    BannerTracker.SendTo(sender);
                    Players.SendNames(sender);
                break;
            case ServerMessageType.ChangeBlock:
                ChangeBlock(data, sender);
                break;
            case ServerMessageType.UpdatePlayerPosition:
                UpdatePlayer(data, sender);
                break;
            case ServerMessageType.HitNPC:
                HitNPC(data, sender);
                break;
            case ServerMessageType.NewProjectile:
                ShotProjectile(data);
                break;
            case ServerMessageType.AddLaborer:
                Colony colony = Colony.Get(sender);
                // A sender with no colony is ignored.
                if(colony != null) { colony.TryAddLaborer(); }
                break;
            case ServerMessageType.RequestStockpile:
                Stockpile.GetStockPile(sender).SendUpdate();
                break;
            case ServerMessageType.RequestInventory:
                Send(Inventory.GetBytes(sender), sender);
                break;
            case ServerMessageType.SelectionMade:
                ProcessSelection(data, sender);
                break;
            case ServerMessageType.ClientDisconnect:
                ServerManager.Disconnect(sender);
                break;
            case ServerMessageType.SetInventory:
                Inventory.Update(sender, data);
                break;
            case ServerMessageType.Chat:
                Chat.Receive(sender, data);
                break;
            case ServerMessageType.RequestAreaData:
                AreaClientTracker.SendData(sender);
                break;
            case ServerMessageType.SetName:
                // The stored name is read back from the player record and broadcast to everyone
                // else with the sender's ID.
                Players.SetName(sender, data);
                using (ByteBuilder answer = ByteBuilder.Get())
                {
                    answer.Write((ushort)ClientMessageType.UpdatePlayerName);
                    sender.GetBytes(answer);
                        answer.Write(Players.GetPlayer(sender).Name);
                    NetworkWrapper.SendToAllBut(answer.ToArray(), sender);
                }
                break;
            case ServerMessageType.RequestBedCount:
                BedBlockTracker.SendCount(sender);
                break;
            case ServerMessageType.RequestLaborerCount:
                Colony.SendLaborerCount(sender);
                break;
			case ServerMessageType.RequestColonistCount:
				Colony.SendColonistCount(sender);
				break;
			case ServerMessageType.RequestFoodUsage:
				Colony.SendFoodUsage(sender);
				break;
            case ServerMessageType.StockpileAddItems:
                Stockpile.GetStockPile(sender).ClientAdd(data);
                break;
            case ServerMessageType.StockpileAddItemsWithCallback:
                Stockpile.GetStockPile(sender).ClientAddWithCallback(data);
                break;
            case ServerMessageType.StockpileGrabIndex:
                Stockpile.GetStockPile(sender).ClientGrab(data);
                break;
            case ServerMessageType.RequestBakingLimits:
                RecipeLimits.SendLimitsBaking(sender);
                break;
            case ServerMessageType.RequestCraftingLimits:
                RecipeLimits.SendLimitsCrafting(sender);
                break;
            case ServerMessageType.RequestSmeltingLimits:
                RecipeLimits.SendLimitsSmelting(sender);
                break;
            case ServerMessageType.RequestMintingLimits:
                RecipeLimits.SendLimitsMinting(sender);
                break;
            case ServerMessageType.RequestShoppingLimits:
                RecipeLimits.SendLimitsShopping(sender);
                break;
            case ServerMessageType.TakePlayerDamage:
                // The damage amount comes from the client as a 32-bit float.
                Players.TakeHit(sender, data.ReadF32(), true);
                break;
            case ServerMessageType.OnPlayerDeath:
                Players.OnDeath(sender);
                break;
            case ServerMessageType.OnPlayerDeathReset:
                Players.OnDeathReset(sender);
                break;
            case ServerMessageType.SetCraftingLimit:
                // C# evaluates arguments left to right, so the ushort is read before the int,
                // matching the wire order.
                RecipeLimits.SetLimit(sender, data.ReadU16(), data.ReadS32());
                break;
            default:
                // Unknown types are logged and their payload is left unread.
                Log.Write("Received unknown message of type (?) {0}; did nothing", type);
                break;
        }
    }

    private static void ProcessSelection(ByteReader data, NetworkID sender)
    {
        // A ushort selection type comes first; additions then carry bounds and deletions a single
        // position.
        switch ((SelectionType)data.ReadU16())
        {
            case SelectionType.FlaxFarmer:
                FlaxFarmerJobTracker.Add(data.ReadBounds(), sender);
                break;
            case SelectionType.FlaxFarmerDeletion:
                FlaxFarmerJobTracker.Remove(data.ReadVector3Int());
                break;
            case SelectionType.WheatFarmer:
                WheatFarmerJobTracker.Add(data.ReadBounds(), sender);
                break;
            case SelectionType.WheatFarmerDeletion:
                WheatFarmerJobTracker.Remove(data.ReadVector3Int());
                break;
            case SelectionType.Forester:
                ForesterAreaJobTracker.Add(data.ReadBounds(), sender);
                break;
            case SelectionType.ForesterDeletion:
                ForesterAreaJobTracker.Remove(data.ReadVector3Int());
                break;
            case SelectionType.Miner:
                MinerAreaJobTracker.Add(data.ReadBounds(), sender);
                break;
            case SelectionType.MinerDeletion:
                MinerAreaJobTracker.Remove(data.ReadVector3Int());
                break;
            // Unknown selection types are ignored.
            default:
                break;
        }
    }

    #endregion



    #region interface

    /// <summary> Sends a message to a player </summary>
    public static void Send(byte[] data, Players.Player player)
    {
        // Data is dropped unless a transport exists and the player is connected.
        if (instance != null && player.IsConnected)
        {
            instance.Send(data, player.ID);
        }
    }

    /// <summary> Sends a message to a player </summary>
    public static void Send(byte[] data, NetworkID owner)
    {
        Send(data, Players.GetPlayer(owner));
    }

    /// <summary> Sends message to all users </summary>
    public static void SendToAll(byte[] data)
    {
        if (instance == null) { return; }
        // Delivery to each player is left to Players.
        Players.SendToAll(data);
    }

    /// <summary> Send message to all users, besides the player given </summary>
    /// <param name="data">Packet</param>
    /// <param name="exception">Player</param>
    public static void SendToAllBut(byte[] data, NetworkID exception)
    {
        if (instance == null) { return; }
        Players.SendToAllBut(data, exception);
    }

    /// <summary> Processes incoming connections, recieves messages </summary>
    public static void Update()
    {
        if (instance == null) { return; }

        // Drains the whole incoming queue in one call, handling every message on the calling
        // thread.
        while (instance.MessagesInCount > 0)
        {
            ProcessMessage(instance.GetMessage());
        }
    }

    #endregion

    #region Message handling

    /// <summary> A Steam player asks to join: the white- and blacklist and the player limit decide </summary>
    private static void ConnectionRequest(NetworkID sender)
    {
        ulong steamID = sender.steamID.m_SteamID;
        // Joining needs the whitelist, the blacklist and a free player slot; failing any one
        // refuses.
        if (BlackAndWhitelisting.IsAllowedWhiteList(steamID) && BlackAndWhitelisting.IsAllowedBlackList(steamID)
            && Players.CountConnected < ServerManager.ServerVariables.MaxPlayerCount)
        {
            Players.Connect(sender);
            using (ByteBuilder answer = ByteBuilder.Get())
            {
                answer.Write((ushort)ClientMessageType.ConnectionAccepted);
                Send(answer.ToArray(), sender);
            }
        }
        else
        {
            Log.Write("Refused connection of {0}", sender.ToStringReadable());
            // Not connected, so the answer goes to the transport directly.
            using (ByteBuilder answer = ByteBuilder.Get())
            {
                answer.Write((ushort)NetworkMessageType.Disconnected);
                instance.Send(answer.ToArray(), sender);
            }
            // The transport hears of the disconnect only after the refusal message has been sent.
            instance.OnDisconnect(sender);
        }
    }

    private static void ChangeBlock(ByteReader data, NetworkID sender)
    {
        // The wire order is position, then block type as a ushort.
        ServerManager.TrySetBlockUser(data.ReadVector3Int(), data.ReadU16(), sender);
    }

    private static void RequestChunkBox(NetworkID sender, ByteReader r, bool useMask)
    {
        Vector3Int start = r.ReadVector3Int();
        Vector3Int end = r.ReadVector3Int();
        // A box wider than MaxChunkBoxSize blocks along an axis is refused whole.
        if ((long)end.x - start.x > MaxChunkBoxSize || (long)end.y - start.y > MaxChunkBoxSize || (long)end.z - start.z > MaxChunkBoxSize)
        {
            return;
        }
        Players.Player player = Players.GetPlayer(sender);
        // Steps one chunk of 16 blocks with an exclusive end: start.x 0 and end.x 48 give 0, 16
        // and 32; an end at or below the start queues nothing.
        for (int i = start.x; i < end.x; i += 16)
        {
            for (int j = start.y; j < end.y; j += 16)
            {
                for (int k = start.z; k < end.z; k += 16)
                {
                    // In masked mode one bool is read per chunk, with z varying fastest, then y,
                    // then x, so the client must write them in that order.
                    if (!useMask || r.ReadBool())
                    {
                        ChunkQueue.AddChunk(new ChunkToSend(new Vector3Int(i, j, k), player));
                    }
                }
            }
        }
        // The queue thread is woken once, after every chunk in the box is queued.
        ChunkQueue.PokeThread();
    }

    private static void HitNPC(ByteReader data, NetworkID sender)
    {

    }

    private static void ShotProjectile(ByteReader data)
    {
        // Two single-precision vectors are read, in order, and passed on as they came.
        Arrow.New(data.ReadVector3Single(), data.ReadVector3Single());
    }

    private static void UpdatePlayer(ByteReader data, NetworkID sender)
    {
        // Position is read before angle; the position is stored as doubles but relayed to others
        // as sent, followed by the angle and the sender's ID.
        UnityEngine.Vector3 newPos = data.ReadVector3Single();
        float angle = data.ReadF32();
        Players.GetPlayer(sender).Position = new Vector3Double(newPos);
        using (ByteBuilder answer = ByteBuilder.Get())
        {
            answer.Write((ushort)ClientMessageType.UpdatePlayerPosition);
            answer.Write(newPos);
            answer.Write(angle);
            sender.GetBytes(answer);
            SendToAllBut(answer.ToArray(), sender);
        }
    }

    #endregion
}
