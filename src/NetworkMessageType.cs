/// <summary>
/// Server to client messages about the player's connection and health; ids beside
/// ClientMessageType's.
/// </summary>
public enum NetworkMessageType : ushort
{
	FoundNames = 7,
	SetHealth = 8,
	Disconnected = 10,
}
