/*
 * Keeps the persisted list of forester area jobs behind one static tracker, with the same add,
 * remove, count and client-data forwarding as the flax tracker; Load reads saved jobs and
 * registers saving on quit.
 */
using Welremex;
using Welremex.JSON;
using NPC;
using System.Collections.Generic;

using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

//Almost an exact copy of the miner tracker
public static class ForesterAreaJobTracker
{
    /// <summary>
    /// Entries failing IsValidJSON become null rather than a ForesterAreaJob.
    /// </summary>
    private static BlockTracker<ForesterAreaJob> areaJobTracker = new BlockTracker<ForesterAreaJob>("ForesterAreaJob", (NetworkID owner, JSONNode node) => IsValidJSON(node) ? new ForesterAreaJob(owner, node) : null);

    private static bool IsValidJSON(JSONNode node)
    {
        JSONNode n;
        // Requires both corners positionMin and positionMax with x, y and z, plus npcID; a null
        // node fails.
        return node != null && node.GetChild("positionMin", out n) && n.HasChild("x") && n.HasChild("y") && n.HasChild("z") &&
            node.GetChild("positionMax", out n) && n.HasChild("x") && n.HasChild("y") && n.HasChild("z") &&
            node.HasChild("npcID");
    }

    public static void Add(Bounds bounds, NetworkID id)
    {
        // New jobs start with npcID 0.
        areaJobTracker.Add(new ForesterAreaJob(bounds, id, 0));
    }

    public static void CopyData(NetworkID owner, ByteBuilder b)
    {
        areaJobTracker.CopyData(owner, b);
    }

    public static int GetCount(NetworkID id)
    {
        return areaJobTracker.GetCount(id);
    }

    public static void Load()
    {
        areaJobTracker.Load();
        Log.Write("[Initializing] Loaded {0} ForesterAreaJobs.", areaJobTracker.Count);
        General.Application.OnQuit(0, areaJobTracker.Save, "Saving foresterAreaJobs");
    }

    public static void Remove(Vector3Int position)
    {
        areaJobTracker.Remove(position);
    }
}
