using Welremex;
using Welremex.JSON;

/// <summary>
/// Tracks the crate blocks of each owner; NPCs bring goods to the closest crate of their colony.
/// </summary>
public static class StockpileBlockTracker
{
	/// <summary>
	/// Stays null until Load runs.
	/// </summary>
	private static BlockTracker<TrackedBlock> tracker;

	public static void Add(Vector3Int position, ushort type, NetworkID owner)
	{
		tracker.Add(new TrackedBlock(position, owner));
	}

	public static void Remove(Vector3Int position, ushort type)
	{
		tracker.Remove(position);
	}

	/// <summary>
	/// The owner's crate with the smallest squared distance to position, or invalidPos without
	/// crates.
	/// </summary>
	public static Vector3Int GetClosest(NetworkID owner, Vector3Int position)
	{
		TrackedBlock crate = tracker.GetByOwnerWhereMinimum(owner, (block) => (position - block.KeyLocation).SqrMagnitude);
		return crate == null ? Vector3Int.invalidPos : crate.KeyLocation;
	}

	public static void Load()
	{
		tracker = new BlockTracker<TrackedBlock>("stockpileblock", (NetworkID owner, JSONNode node) => (node == null) ? null : new TrackedBlock((Vector3Int)node, owner));
		tracker.Load();
		Log.Write("[Initializing] Loaded {0} crates.", tracker.Count);
		General.Application.OnQuit(0, () => tracker.Save(), "Saving crates");
	}
}
