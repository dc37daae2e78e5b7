/// <summary>
/// Server to client colony messages; ids beside ClientMessageType's.
/// </summary>
public enum ColonyChangeMessageType : ushort
{
	BANNER_UPDATE = 11,
}
