/// <summary>
/// How far the path-finding data of a chunk is built: its own regions first, then the links to its
/// neighbours.
/// </summary>
public enum ChunkState
{
	None,
	StaticDone,
	DynamicDone
}
