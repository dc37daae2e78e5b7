using General;
using Welremex;
using Welremex.JSON;

/// <summary>
/// Keeps one WorkBenchJob per placed workbench block, keyed by position,
/// and saves them under "workbench" at quit.
/// </summary>
public static class WorkBenchJobTracker
{
	/// <summary>
	/// A null node yields null, which Load skips.
	/// </summary>
	static BlockTracker<WorkBenchJob> tracker = new BlockTracker<WorkBenchJob>("workbench", (owner, node) => node == null ? null : new WorkBenchJob(owner, node));
	public static void Add(Vector3Int position, ushort type, NetworkID id)
	{
		// The placed type is not stored; new jobs start with npc id 0.
		tracker.Add(new WorkBenchJob(position, id, 0));
	}
	public static void Load()
	{
		tracker.Load();
		Log.Write("[Initializing] Loaded {0} Workbenches.", tracker.Count);

		Application.OnQuit(0, tracker.Save, "Saving workbenches");
	}
	/// <summary>
	/// The type is unused; removal goes by position only.
	/// </summary>
	public static void Remove(Vector3Int position, ushort type)
	{
		tracker.Remove(position);
	}
}
