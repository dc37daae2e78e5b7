using General;
using Welremex;
using Welremex.JSON;

/// <summary>
/// Keeps one ShopJob per placed shop block, keyed by position,
/// and saves them under "shop" at quit.
/// </summary>
public static class ShopJobTracker
{
	/// <summary>
	/// A null node yields null, which Load skips.
	/// </summary>
	static BlockTracker<ShopJob> tracker = new BlockTracker<ShopJob>("shop", (owner, node) => node == null ? null : new ShopJob(owner, node));
	public static void Add(Vector3Int position, ushort type, NetworkID id)
	{
		// The placed type is not stored; new jobs start with npc id 0.
		tracker.Add(new ShopJob(position, id, 0));
	}
	public static void Load()
	{
		tracker.Load();
		Log.Write("[Initializing] Loaded {0} Shops.", tracker.Count);

		Application.OnQuit(0, tracker.Save, "Saving shops");
	}
	/// <summary>
	/// The type is unused; removal goes by position only.
	/// </summary>
	public static void Remove(Vector3Int position, ushort type)
	{
		tracker.Remove(position);
	}
}
