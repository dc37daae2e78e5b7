/*
 * Keeps the persisted list of wheat farmer jobs under the tracker name FarmerAreaJob and forwards
 * add, remove, count and client-data calls to it; Load reads saved jobs and registers a save on
 * quit.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

public static class WheatFarmerJobTracker
{
    /// <summary>
    /// Saved nodes failing IsValidJSON yield null instead of a WheatFarmerJob.
    /// </summary>
    private static BlockTracker<WheatFarmerJob> areaJobTracker = new BlockTracker<WheatFarmerJob>("FarmerAreaJob", (NetworkID owner, JSONNode node) => IsValidJSON(node) ? new WheatFarmerJob(owner, node) : null);

    private static bool IsValidJSON(JSONNode node)
    {
        JSONNode n;
        // Checks the fields AreaJob.InitializeAreaJob reads: both corners with x, y and z, and
        // npcID.
        return node != null && node.GetChild("positionMin", out n) && n.HasChild("x") && n.HasChild("y") && n.HasChild("z") &&
            node.GetChild("positionMax", out n) && n.HasChild("x") && n.HasChild("y") && n.HasChild("z") &&
            node.HasChild("npcID");
    }

    public static void Add(Bounds bounds, NetworkID id)
    {
        // New jobs start with npcID 0, and the constructor also lays the dirt layer.
        areaJobTracker.Add(new WheatFarmerJob(bounds, id, 0));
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
        Log.Write("[Initializing] Loaded {0} FarmerAreaJobs.", areaJobTracker.Count);
        General.Application.OnQuit(0, areaJobTracker.Save, "Saving farmerAreaJobs");
    }

    public static void Remove(Vector3Int position)
    {
        areaJobTracker.Remove(position);
    }
}
