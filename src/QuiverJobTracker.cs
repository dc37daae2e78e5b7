using General;
using Welremex;
using Welremex.JSON;

/// <summary>
/// Keeps one QuiverJob per placed quiver block, keyed by position,
/// and saves them under "quiver" at quit.
/// </summary>
public static class QuiverJobTracker
{
	/// <summary>
	/// A null node yields null, which Load skips.
	/// </summary>
	static BlockTracker<QuiverJob> tracker = new BlockTracker<QuiverJob>("quiver", (owner, node) => node == null ? null : new QuiverJob(owner, node));
	public static void Add(Vector3Int position, ushort type, NetworkID id)
	{
		// The placed type is not stored; new jobs start with npc id 0.
		tracker.Add(new QuiverJob(position, id, 0));
	}
	public static void Load()
	{
		tracker.Load();
		Log.Write("[Initializing] Loaded {0} Quivers.", tracker.Count);

		Application.OnQuit(0, tracker.Save, "Saving quivers");
	}
	/// <summary>
	/// The type is unused; removal goes by position only.
	/// </summary>
	public static void Remove(Vector3Int position, ushort type)
	{
		tracker.Remove(position);
	}
}
