/*
 * Runs timed updates for blocks such as crops and saplings. A min-heap keyed by each block's due
 * time in milliseconds orders the work, and a dictionary keeps at most one block per position for
 * lookup and removal. Update pops each due block and reinserts it at its new due time while its
 * Update returns true. Save writes queued blocks to the world's JSON file at quit, and Load hands
 * each saved array to its block type, which re-adds entries through Add.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Welremex.JSON;
using Welremex.Collections;
using Welremex;
using Welremex.Threading;

namespace UpdatableBlocks
{
    public static class BlockTracker
    {
        /// <summary>
        /// The comparer a &lt; b makes this a min-heap, so the earliest due time is extracted
        /// first.
        /// </summary>
        static BinaryHeap<long, IUpdatableBlock> blockQueue = new BinaryHeap<long, IUpdatableBlock>(64, delegate(long a, long b)
        {
            return a < b;
        });
        static readonly Dictionary<Welremex.Vector3Int, IUpdatableBlock> blockTable;
        
        static BlockTracker()
        {
            blockTable = new Dictionary<Vector3Int, IUpdatableBlock>(64);
            General.Application.OnQuit(0, Save, "Saving updatableblocks");
        }

        static public void Add(IUpdatableBlock block)
        {
            // A duplicate position is ignored, so the first block added there stays tracked.
            if (blockTable.ContainsKey(block.Location))
            {
                return;
            }
            // The key is the due time the block reports at insertion; for example, a new Flax
            // created at 10000 ms gets a key between 12000 and 14000.
            blockQueue.Add(block.GetNextUpdate(), block);
            blockTable[block.Location] = block;
        }

        static public void Update()
        {
            long currentTimeMS = Time.MillisecondsSinceStart;

            IUpdatableBlock currentBlock;
            // Strict less-than leaves a block due exactly now for a later frame.
            while (blockQueue.Count > 0 && blockQueue.PeekMinKey() < currentTimeMS)
            {
                currentBlock = blockQueue.ExtractValueMin();
                if (currentBlock != null && currentBlock.Update()) // check if the current block is not null, and then update it
                {
                    blockQueue.Add(currentBlock.GetNextUpdate(), currentBlock);
                }
                else if (blockTable.TryGetValue(currentBlock.Location, out IUpdatableBlock tracked) && tracked == currentBlock)
                {
                    // A block that returns false leaves the position table, unless a newer block
                    // took its position. A null entry would throw here when its Location is read.
                    blockTable.Remove(currentBlock.Location);
                }
            }
        }

        static string GetJSONPath()
        {
            return string.Format("gamedata/savegames/{0}/updatableblocks.json", ServerManager.WorldName);
        }

        public static void Save()
        {
            try
            {
                // With nothing queued, the old file is deleted rather than written empty.
                if (blockQueue.Count == 0) //no updatable blocks
                {
                    File.Delete(GetJSONPath());
                    return;
                }

                JSONNode blocks = new JSONNode(NodeType.Object);
                long key;
                IUpdatableBlock currentBlock;
                // Extracting drains the heap, so it is empty after Save; a block that throws is
                // logged and skipped so the rest are still written.
                while (blockQueue.TryExtractKeyValueMin(out key, out currentBlock))
                {
                    if (currentBlock != null)
                    {
                        try
                        {
                            currentBlock.SaveJSON(blocks);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException("Exception in saving individual updatable block:", ex);
                        }
                    }
                }
                JSON.Serialize(GetJSONPath(), blocks);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in saving all UpdatableBlocks:", ex);
            }
        }

        public static void Load()
        {
            JSONNode blockNode;
            if (JSON.Deserialize(GetJSONPath(), out blockNode, false))
            {
                JSONNode childNode;
                // These keys must match those written by each type's SaveJSON; each loader is
                // guarded separately so one bad array doesn't stop the others.
                if (blockNode.GetChild("wheat", out childNode))
                {
                    try
                    {
                        Wheat.Load(childNode);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception in loading wheat:", ex);
                    }
                }
                if (blockNode.GetChild("sappling", out childNode))
                {
                    try
                    {
                        Sapling.Load(childNode);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception in loading sapling:", ex);
                    }
                }
                if (blockNode.GetChild("flax", out childNode))
                {
                    try
                    {
                        Flax.Load(childNode);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception in loading flax:", ex);
                    }
                }
            }
            Log.Write("[Initializing] Loaded {0} updatable blocks.", blockQueue.Count);
        }

        static public void Remove(Welremex.Vector3Int location)
        {
            IUpdatableBlock block;
            if (blockTable.TryGetValue(location, out block))
            {
                // OnRemove marks the block invalid; it stays in the heap until due, and its Update
                // then returns false, so it is dropped without touching a newer table entry.
                block.OnRemove();
                blockTable.Remove(location);
            }
        }

        static public T Get<T>(Welremex.Vector3Int location)
            where T : IUpdatableBlock
        {
            IUpdatableBlock block;
            // An untracked position leaves block null, which casts to null for class types such as
            // Flax; a block of another type at that position makes the cast throw.
            blockTable.TryGetValue(location, out block);
            return (T)block;
        }
    }
}
