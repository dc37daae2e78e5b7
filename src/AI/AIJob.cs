/*
 * Job record that pairs a chunk with the kind of AI work to do.
 */
namespace AI
{
	public enum AIJobType
	{
		RenderNodes,
		RenderConnections,
		ChunkUpdate
	}

	public struct AIJob
	{
		public Chunk chunk;

		public AIJobType type;
	}
}
