using System.Collections.Concurrent;
using System.Collections.Generic;
using General.Networking;
using Welremex;

/// <summary>
/// The server's loaded chunks. A chunk is loaded when a player asks for it or when a block in it is
/// read or set; it is then filled from its region or by the terrain generator, and blocks in it can
/// be used once that is done.
/// </summary>
public static class World
{
	static readonly ConcurrentDictionary<Vector3Int, Chunk> chunks = new ConcurrentDictionary<Vector3Int, Chunk>();

	/// <summary> Set by ServerManager once the world's types, saver and generator are ready. </summary>
	public static bool Initialized { get; set; }

	public static int ChunkCount {
		get { return chunks.Count; }
	}

	/// <summary> The loaded chunk at a chunk position, or null. </summary>
	public static Chunk GetChunk(Vector3Int chunkPosition)
	{
		Chunk chunk;
		chunks.TryGetValue(chunkPosition, out chunk);
		return chunk;
	}

	/// <summary> The chunk at a chunk position; one not loaded yet is added and queued for filling. </summary>
	public static Chunk GetOrLoadChunk(Vector3Int chunkPosition)
	{
		Chunk chunk;
		if (chunks.TryGetValue(chunkPosition, out chunk)) {
			return chunk;
		}
		Chunk created = new Chunk(chunkPosition);
		chunk = chunks.GetOrAdd(chunkPosition, created);
		if (chunk == created) {
			if (ServerManager.fileSaver != null) {
				ServerManager.fileSaver.QueueJob(FileSaver.JobType.FillChunk, chunkPosition);
			} else {
				TerrainGenerator.QueueChunk(chunkPosition);
			}
		}
		return chunk;
	}

	/// <summary> Drops a chunk; a changed chunk should be saved first. </summary>
	public static void Unload(Vector3Int chunkPosition)
	{
		Chunk chunk;
		if (chunks.TryRemove(chunkPosition, out chunk)) {
			ChunkQueue.OnChunkUnloaded(chunk);
		}
	}

	/// <summary> The loaded chunks at this moment. </summary>
	public static ICollection<Chunk> GetChunks()
	{
		return chunks.Values;
	}

	/// <summary>
	/// False while the block's chunk is not loaded and filled; once the world is initialized the chunk
	/// is then loaded for a later try.
	/// </summary>
	public static bool TryGetTypeAt(Vector3Int position, out ushort type)
	{
		Chunk chunk = GetUsableChunk(position);
		if (chunk == null) {
			type = 0;
			return false;
		}
		type = chunk.GetTypeAt(position.ToChunkLocal());
		return true;
	}

	/// <summary> Sets the type silently (no handlers, no messages); false while the chunk is not ready. </summary>
	public static bool TrySetTypeAt(Vector3Int position, ushort type)
	{
		Chunk chunk = GetUsableChunk(position);
		if (chunk == null) {
			return false;
		}
		chunk.SetTypeAt(position.ToChunkLocal(), type);
		return true;
	}

	static Chunk GetUsableChunk(Vector3Int position)
	{
		Vector3Int chunkPosition = position.ToChunk();
		Chunk chunk = Initialized ? GetOrLoadChunk(chunkPosition) : GetChunk(chunkPosition);
		return (chunk != null && chunk.HasData) ? chunk : null;
	}

	/// <summary> isSolid is true when the block can't be read, so callers ignoring the result treat it as solid. </summary>
	public static bool TryIsSolid(Vector3Int position, out bool isSolid)
	{
		ushort type;
		if (!TryGetTypeAt(position, out type)) {
			isSolid = true;
			return false;
		}
		isSolid = ItemTypes.Solids[type];
		return true;
	}

	/// <summary> Queues every changed chunk to be put into its region. </summary>
	public static void SaveAll()
	{
		foreach (Chunk chunk in chunks.Values) {
			if (chunk.IsDirty) {
				ServerManager.fileSaver.QueueJob(FileSaver.JobType.SaveChunk, chunk);
			}
		}
	}

	/// <summary> The world message for a player: where the player is and its health. </summary>
	public static byte[] GetData(NetworkID id)
	{
		Players.Player player = Players.GetPlayer(id);
		using (ByteBuilder builder = ByteBuilder.Get()) {
			builder.Write((ushort)ClientMessageType.ReceiveWorldData);
			builder.Write(player.Position.ToVector3);
			builder.Write(player.Health);
			return builder.ToArray();
		}
	}
}
