/*
 * Tracks furnace jobs per owner through a BlockTracker saved under "furnace". Add records a new
 * job at a position and Remove drops the one there. Load restores saved jobs and registers Save to
 * run on quit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using General;
using Welremex;
using Welremex.JSON;

public static class FurnaceJobTracker
{
	static BlockTracker<FurnaceJob> tracker = new BlockTracker<FurnaceJob>("furnace", (owner, node) => node == null ? null : new FurnaceJob(owner, node));
	public static void Add(Vector3Int position, ushort type, NetworkID id)
	{
		tracker.Add(new FurnaceJob(position, type, id, 0));
	}
	public static void Load()
	{
		tracker.Load();
		Log.Write("[Initializing] Loaded {0} Furnaces.", tracker.Count);

		Application.OnQuit(0, tracker.Save, "Saving furnaces");
	}
	public static void Remove(Vector3Int position, ushort type)
	{
		// The block type is ignored; removal goes by position alone.
		tracker.Remove(position);
	}
}
