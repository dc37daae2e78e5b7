using Welremex;

/// <summary>
/// Main-thread upkeep of the loaded chunks: every few seconds changed chunks are put into their
/// regions, and chunks no player or banner keeps are saved and dropped.
/// </summary>
public static class ChunkUpdating
{
	const long MillisecondsBetweenChecks = 5000;

	static long lastCheck;

	public static void Update()
	{
		if (!World.Initialized || ServerManager.fileSaver == null) {
			return;
		}
		long now = Time.MillisecondsSinceStart;
		if (now - lastCheck < MillisecondsBetweenChecks) {
			return;
		}
		lastCheck = now;
		foreach (Chunk chunk in World.GetChunks()) {
			// The job holds the chunk itself, so it is saved even after the unload below.
			if (chunk.IsDirty) {
				ServerManager.fileSaver.QueueJob(FileSaver.JobType.SaveChunk, chunk);
			}
			if (!Players.ShouldKeepChunkAlive(chunk.Position) && !BannerTracker.ShouldKeepChunk(chunk.Position)) {
				World.Unload(chunk.Position);
			}
		}
	}
}
