/*
 * Drives a flax farmer NPC over a rectangular field whose row lies at positionMin.y, with dirt
 * laid one layer below when the job is created from a box. Each cycle JobLocation obtains a cell
 * from CalculateSubPosition, and Do plants, harvests or waits on it and then clears it, so the
 * next cycle picks again. When seeds are missing or the cell holds another block,
 * shouldDumpInventory is raised if the NPC carries anything, which turns on NeedsItems until
 * TakeItems clears it.
 */
using System;
using NPC;
using Welremex;
using Welremex.JSON;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;



/// <summary>
/// Same flow as WheatFarmerJob: plants FlaxStage1 (flax seeds) on empty cells of the field row and
/// harvests FlaxStage2 (ripe flax). One cell is handled per cycle.
/// </summary>
public class FlaxFarmerJob : AreaJob
{
    private bool shouldDumpInventory;

    public FlaxFarmerJob(Bounds box, NetworkID id, int npcID)
    {
        this.InitializeAreaJob(new Vector3Int(box.min), new Vector3Int(box.max), id, npcID);
        // Layer -1 is the row just under the field row, so the dirt goes beneath the crops.
        base.SetLayer(BlockTypes.Builtin.BuiltinBlocks.Dirt, -1);
    }

    /// <summary>
    /// Loaded jobs skip SetLayer, so the ground is not rewritten on load.
    /// </summary>
    public FlaxFarmerJob(NetworkID owner, JSONNode node)
    {
        this.InitializeAreaJob(owner, node);
    }

    public override float TimeBetweenJobs
    {
        get
        {
            return 2f;
        }
    }

    public override NPCType NeedsNPCType
    {
        get
        {
            return NPCType.FlaxFarmer;
        }
    }

    public override bool NeedsItems
    {
        get
        {
            return this.shouldDumpInventory;
        }
    }

    public override void TakeItems(ref NPCBase.NPCState state)
    {
        base.TakeItems(ref state);
        this.shouldDumpInventory = false;
    }

    public override void SetInvalid()
    {
        base.SetInvalid();
    }

    public override void Do(ref NPCBase.NPCState state)
    {
        // JobIsDone is set on every timed cycle, even when there is no target or the block cannot
        // be read.
        if (base.CheckTime())
        {
            state.JobIsDone = true;
            if (this.positionSub.IsValid)
            {
                ushort type;
                if (World.TryGetTypeAt(this.positionSub, out type))
                {
                    if (type == 0)
                    {
                        // The inventory is tried first; the stockpile is only tried when the NPC
                        // carries no seed.
                        if (!
                            (state.Inventory.TryGetOneItem(BlockTypes.Builtin.BuiltinBlocks.FlaxStage1) ||
                            usedNPC.Colony.UsedStockpile.TryGetOneItem(BlockTypes.Builtin.BuiltinBlocks.FlaxStage1)))
                        {
                            state.SetIndicator(NPCIndicatorType.MissingItem, 2f, BlockTypes.Builtin.BuiltinBlocks.FlaxStage1);
                            base.OverrideCooldown(2.0);
                            // Without seeds the NPC is sent to drop off whatever it carries, and
                            // the job waits 2 s.
                            shouldDumpInventory = (state.Inventory.UsedCapacity > 0f);
                        }
                        else
                        {
                            ServerManager.TrySetBlockUser(this.positionSub, BlockTypes.Builtin.BuiltinBlocks.FlaxStage1, NetworkID.Invalid);
                            state.SetCooldown(1.0);
                            base.OverrideCooldown(1.0);
                            shouldDumpInventory = false;
                        }
                    }
                    else if (type == BlockTypes.Builtin.BuiltinBlocks.FlaxStage2)
                    {
                        // Drops are only added when the block was actually cleared to type 0.
                        if (ServerManager.TrySetBlockUser(this.positionSub, 0, NetworkID.Invalid))
                        {
                            usedNPC.Inventory.Add(ItemTypes.RemovalItems(BlockTypes.Builtin.BuiltinBlocks.FlaxStage2));
                        }
                        state.SetCooldown(1.0);
                        base.OverrideCooldown(1.0);
                        shouldDumpInventory = false;
                    }
                    else
                    {
                        // Any other block, such as growing flax, only waits 5 s.
                        state.SetCooldown(5.0);
                        shouldDumpInventory = (state.Inventory.UsedCapacity > 0f);
                    }
                }
                // Clearing the target makes the next JobLocation read call CalculateSubPosition
                // again.
                this.positionSub = Vector3Int.invalidPos;
            }
        }
    }

    /// <summary>
    /// Serpentine walk over the field row. A ripe cell wins at once, and so does the first empty
    /// cell when the stockpile holds seeds. Otherwise the first empty cell is used only if no ripe
    /// cell is found.
    /// </summary>
    public override void CalculateSubPosition()
    {
        bool stockpileHasSeeds = usedNPC.Colony.UsedStockpile.AmountContained(BlockTypes.Builtin.BuiltinBlocks.FlaxStage1) > 0;
        bool reverseZ = false;
        Vector3Int firstEmpty = Vector3Int.invalidPos;
        for (int i = positionMin.x; i <= positionMax.x; i++)
        {
            // Rows alternate direction: for x 0..1 and z 0..2 the order is
            // (0,0),(0,1),(0,2),(1,2),(1,1),(1,0).
            for (int j = reverseZ ? positionMax.z : positionMin.z; reverseZ ? (j >= positionMin.z) : (j <= positionMax.z); j = (reverseZ ? (j - 1) : (j + 1)))
            {
                Vector3Int cell = new Vector3Int(i, positionMin.y, j);
                ushort type;
                // An unloaded or unreadable cell ends the search with positionSub unchanged,
                // normally still invalid.
                if (!(AI.AI.Loaded(cell) && World.TryGetTypeAt(cell, out type)))
                {
                    return;
                }
                if (type == 0)
                {
                    // firstEmpty is only recorded when the stockpile lacks seeds; with seeds the
                    // first empty cell is returned right away.
                    if (!stockpileHasSeeds && !firstEmpty.IsValid)
                    {
                        firstEmpty = cell;
                    }
                    if (stockpileHasSeeds)
                    {
                        positionSub = cell;
                        return;
                    }
                }
                if (type == BlockTypes.Builtin.BuiltinBlocks.FlaxStage2)
                {
                    positionSub = cell;
                    return;
                }
            }
            reverseZ = !reverseZ;
        }
        if (firstEmpty.IsValid)
        {
            positionSub = firstEmpty;
            return;
        }
        // With neither ripe nor empty cells, a random cell of the field row at positionMin.y is
        // still chosen.
        int x = Welremex.Random.Next(positionMin.x, positionMax.x + 1);
        int z = Welremex.Random.Next(positionMin.z, positionMax.z + 1);
        positionSub = new Vector3Int(x, positionMin.y, z);
    }
}
