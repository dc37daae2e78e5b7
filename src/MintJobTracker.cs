/*
 * Tracks mint jobs per owner through a BlockTracker saved under "minter". Add records a job at a
 * position, and Remove drops it. Load restores saved jobs and registers Save for quit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using General;
using Welremex;
using Welremex.JSON;

public static class MintJobTracker
{
	static BlockTracker<MintJob> tracker = new BlockTracker<MintJob>("minter", (owner, node) => node == null ? null : new MintJob(owner, node));
	public static void Add(Vector3Int position, ushort type, NetworkID id)
	{
		// The type argument is not passed to MintJob.
		tracker.Add(new MintJob(position, id, 0));
	}
	public static void Load()
	{
		tracker.Load();
		Log.Write("[Initializing] Loaded {0} Minters.", tracker.Count);

		Application.OnQuit(0, tracker.Save, "Saving minters");
	}
	public static void Remove(Vector3Int position, ushort type)
	{
		tracker.Remove(position);
	}
}
