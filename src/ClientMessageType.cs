/// <summary>
/// Messages from the server to a client: the first ushort of each packet. The enums
/// NetworkMessageType, ColonyChangeMessageType and NetworkMessageTypes share this range, and
/// ids 2 (position), 4 (block change), 9 (audio), 14 (area data), 19 (bed count), 20 (colonists),
/// 21 (laborers), 22 (food use), 23 (limits), 27 (force), 30 (flight) and 32 (blacklisted) are
/// written as literals by their senders, so none of these take them.
/// </summary>
public enum ClientMessageType : ushort
{
	/// <summary> No payload: sent unbuffered, it pushes out the messages buffered before it. </summary>
	BufferFlush = 0,
	SetIndexLookup = 1,
	UpdatePlayerPosition = 3,
	UpdatePlayerName = 5,
	Chat = 6,
	ReceiveChunk = 13,
	ReceiveWorldData = 15,
	ReceiveBiomeData = 16,
	StockpileUpdate = 17,
	InventoryUpdate = 18,
	SetGrabbingItems = 24,
	NPCPosition = 25,
	NPCRemoval = 26,
	NPCIndicator = 28,
	NPCRagdoll = 29,
	/// <summary> No payload: the answer to an allowed ConnectionRequest. </summary>
	ConnectionAccepted = 31,
}
