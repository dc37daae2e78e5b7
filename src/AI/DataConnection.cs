using Welremex;

namespace AI
{
	//connection between two nodes are in between chunks because we don't want to complicate things when resolving
	//between chunks that are in between datalists.

	public struct DataConnectionWorld
	{
		/// <summary>
		/// Positions are stored in world coordinates, so a connection stays meaningful across
		/// chunks.
		/// </summary>
		public Vector3Int start, end;

		public DataConnectionWorld(Vector3Int startNode, Vector3Int endNode)
		{
			this.start = startNode;
			this.end = endNode;
		}

		public bool IsValid
		{
			get
			{
				// Zero and invalidPos both count as unset, so a link touching the world origin
				// reads as invalid.
				return start != Vector3Int.zero && start != Vector3Int.invalidPos && end != Vector3Int.zero && end != Vector3Int.invalidPos;
			}
		}

		/// <summary>
		/// The end may sit outside this chunk, so its local form can fall out of the 0..15 range.
		/// </summary>
		public DataConnectionChunk ToChunk(Vector3Int chunkPosition)
		{
			return new DataConnectionChunk(this.start.ToChunkLocal(chunkPosition), this.end.ToChunkLocal(chunkPosition));
		}
	}

	public struct DataConnectionChunk
	{
		public Vector3Byte start, end;

		public DataConnectionChunk(Vector3Byte startNode, Vector3Byte endNode)
		{
			this.start = startNode;
			this.end = endNode;
		}

		public DataConnectionWorld ToWorld(Vector3Int chunkPosition)
		{
			return new DataConnectionWorld(this.start.ToWorld(chunkPosition), this.end.ToWorld(chunkPosition));
		}
	}
}
