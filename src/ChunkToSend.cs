using Welremex;

/// <summary>
/// A player's request for one chunk.
/// </summary>
public struct ChunkToSend
{
	public Vector3Int Position;

	public Players.Player Player;

	public ChunkToSend(Vector3Int position, Players.Player player)
	{
		Position = position;
		Player = player;
	}
}
