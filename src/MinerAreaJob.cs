/*
 * Defines a single-cell mining job and its tracker. The job remembers the block type under its
 * cell when created and, on each timed cycle, gives the NPC that type's removal drops, plays a
 * sound and sets a cooldown. Do does not change the world, so the same type is mined every cycle.
 * The tracker saves jobs with their position, npcID and typeBelow and loads them back.
 */
using Welremex;
using Welremex.JSON;
using NPC;
using System.Collections.Generic;

using UnityEngine;
using System.Linq;
using Vector3Int = Welremex.Vector3Int;


public class MinerAreaJob : Job
{
    private ushort typeBelow;

    public MinerAreaJob(Bounds box, NetworkID id, int npcID)
    {
        // Only the box's min corner is used; the rest of the box is ignored.
        position = new Vector3Int(box.min);
        // The block directly below: from (5,12,7) it reads (5,11,7).
        World.TryGetTypeAt(position.Add(0, -1, 0), out typeBelow);
        base.InitializeJob(id, position, npcID);
    }

    public MinerAreaJob(NetworkID owner, JSONNode node)
    {
        // The saved typeBelow is reused as is, without rereading the world.
        typeBelow = node.GetAs<ushort>("typeBelow");
        this.InitializeJob(owner, (Vector3Int)node["position"], node["npcID"].GetAs<int>());
    }

    public override NPCType NeedsNPCType
    {
        get
        {
            return NPCType.Miner;
        }
    }

    public override float TimeBetweenJobs
    {
        get
        {
            return 2f;
        }
    }

    public override InventoryItem NPCRecruitItem
    {
        get
        {
            return new InventoryItem(BlockTypes.Builtin.BuiltinBlocks.PickAxe, 1);
        }
    }

    public override JSONNode GetJSON()
    {
        return base.GetJSON().SetChild("position", (JSONNode)this.position).SetAs<ushort>("typeBelow", this.typeBelow);
    }

    public override void Do(ref NPCBase.NPCState state)
    {
        if (base.CheckTime())
        {
            // The sound plays at the job cell on every timed cycle.
            ServerManager.SendAudio(position.Vector, "stoneDelete");
            List<ItemTypes.ItemTypeDrops> drops = ItemTypes.RemovalItems(this.typeBelow);
            state.Inventory.Add(drops);
            state.JobIsDone = true;
            // Cooldown is 8 s, or 3 s when mining InfiniteStone, and the same value sets the
            // indicator time.
            float cooldown = 8f;
            if (this.typeBelow == BlockTypes.Builtin.BuiltinBlocks.InfiniteStone)
            {
                cooldown = 3f;
            }
            // A type without drops (such as air) shows no indicator.
            if (drops.Count > 0)
            {
                state.SetIndicator(NPCIndicatorType.Crafted, cooldown, drops[0].item.Type);
            }
            base.OverrideCooldown(cooldown);
        }
    }

    public override void CopyData(ByteBuilder b)
    {
        b.Write(this.position.Vector);
        // Same two-vector layout as AreaJob.CopyData, with the position followed by a zero size.
        b.Write(Vector3.zero);
    }
}

public static class MinerAreaJobTracker
{
    private static BlockTracker<MinerAreaJob> areaJobTracker = new BlockTracker<MinerAreaJob>("MinerAreaJob", (NetworkID owner, JSONNode node) => IsValidJSON(node) ? new MinerAreaJob(owner, node) : null);

    private static bool IsValidJSON(JSONNode node)
    {
        JSONNode n;
        // Unlike the area trackers, entries need a single position plus npcID and typeBelow.
        return node != null && node.GetChild("position", out n) && n.HasChild("x") && n.HasChild("y") && n.HasChild("z") &&
            node.HasChild("npcID") &&
            node.HasChild("typeBelow");
    }

    public static void Add(Bounds bounds, NetworkID id)
    {
        // Each job is built from the box's min corner and starts with npcID 0.
        areaJobTracker.Add(new MinerAreaJob(bounds, id, 0));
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
        Log.Write("[Initializing] Loaded {0} MinerAreaJobs.", areaJobTracker.Count);
        General.Application.OnQuit(0, areaJobTracker.Save, "Saving MinerAreaJobs");
    }

    public static void Remove(Vector3Int position)
    {
        areaJobTracker.Remove(position);
    }
}
