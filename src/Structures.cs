/*
 * Places tree blocks into terrain chunks from JSON tree and forest definitions. Initialize must
 * run first: it loads every individual tree shape, then every forest, because forests look up
 * trees by name. For each 16x16 chunk column, NewTreeColumn gathers the blocks of all trees that
 * reach into that column, and GetTreeColumn caches the result. AddToChunk writes the part of that
 * column that falls inside one chunk. MoveUpToFreeSpace reads the same cached column to step a
 * position above tree blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using General.Settings;
using Welremex;
using Welremex.Collections;
using Welremex.JSON;
using NPC;
using static TerrainGenerator;
using static ItemTypes;
using static Structures.Trees;

public static class Structures
{
    public static void Initialize()
    {
        Trees.Initialize();
    }

    /// <summary>
    /// Builds one block per JSON child, taking the position from the child itself and the block
    /// type from its "t" name; returns null if the file cannot be read.
    /// </summary>
    private static StructureBlock[] ReadStructure(string filename)
    {
        JSONNode jsonNode;
        if (!JSON.Deserialize(filename, out jsonNode, true))
        {
            return null;
        }
        StructureBlock[] blocks = new StructureBlock[jsonNode.ChildCount];
        for (int i = 0; i < jsonNode.ChildCount; i++)
        {
            blocks[i] = new StructureBlock
            {
                position = (Vector3Int) jsonNode[i],
                type = IndexLookup.GetIndex(jsonNode[i].GetAs<string>("t"))
            };
        }
        return blocks;
    }

    public static void AddToChunk(Chunk c)
    {
        Trees.AddToChunk(c);
    }

    /// <summary>
    /// For a TreeConfig the position is relative to the tree origin; once AddTree copies a block
    /// into a column, it holds the world position.
    /// </summary>
    private struct StructureBlock
    {
        public ushort type;
        public Vector3Int position;
    }

    public static class Trees
    {
        /// <summary>
        /// BlocksToAdd stays null when no tree reaches the column, and callers test for that;
        /// BlocksToAddBounds is only set when BlocksToAdd is not null.
        /// </summary>
        private class TreeColumn
        {
            public StructureBlock[] BlocksToAdd;
            public BoundsInt BlocksToAddBounds;
        }

        /// <summary>
        /// Holds one tree shape together with the smallest box that covers all of its relative
        /// block positions.
        /// </summary>
        private struct TreeConfig
        {
            public StructureBlock[] blocks;
            public BoundsInt blockLimits;

            public TreeConfig(string jsonPath)
            {
                blocks = ReadStructure(jsonPath);
                // Starts from inverted extremes so that the first block sets both corners.
                Vector3Int min = Vector3Int.maximum;
                Vector3Int max = Vector3Int.minimum;
                for (int i = 0; i < blocks.Length; i++)
                {
                    min = Vector3Int.Min(min, blocks[i].position);
                    max = Vector3Int.Max(max, blocks[i].position);
                }
                blockLimits = new BoundsInt(min, max);
            }
        }

        private struct ForestConfig
        {
            /// <summary>
            /// Stores a running total rather than the tree's own weight, so IsTree can pick with a
            /// single ascending scan.
            /// </summary>
            private struct TreeConfigChance
            {
                public TreeConfig tree;
                public double chance;

                public TreeConfigChance(JSONNode node, ref double summedChance, double density)
                {
                    tree = treeStorage[node["tree"].GetAs<string>()];
                    double weightedChance = node["chance"].GetAs<double>() * density;
                    // Example: with density 0.5 and chances 0.2 and 0.4, the stored thresholds are
                    // 0.1 and 0.3, and 0.2 of the roll range is left with no tree.
                    chance = weightedChance + summedChance;
                    summedChance += weightedChance;
                }
            }

            private TreeConfigChance[] forestTrees;

            public ForestConfig(string jsonPath)
            {
                if (!JSON.Deserialize(jsonPath, out var jsonNode, true))
                {
                    forestTrees = null;
                }
                else
                {
                    // Density scales every tree's chance, which lowers or raises the total share
                    // of rolls that produce a tree.
                    double density = jsonNode["density"].GetAs<double>();
                    JSONNode json = jsonNode["trees"];
                    forestTrees = new TreeConfigChance[json.ChildCount];
                    double summedChance = 0.0;
                    for (int i = 0; i < forestTrees.Length; i++)
                    {
                        forestTrees[i] = new TreeConfigChance(json[i], ref summedChance, density);
                    }
                }
            }

            /// <summary>
            /// Returns the first tree whose running threshold is above the roll. With thresholds
            /// 0.1 and 0.3, a roll of 0.05 picks the first tree, 0.2 picks the second and 0.5 picks
            /// none.
            /// </summary>
            public bool IsTree(double roll, out TreeConfig rolledTree)
            {
                for (int i = 0; i < forestTrees.Length; i++)
                {
                    TreeConfigChance treeConfigChance = forestTrees[i];
                    if (roll < treeConfigChance.chance)
                    {
                        rolledTree = treeConfigChance.tree;
                        return true;
                    }
                }
                rolledTree = default(TreeConfig);
                return false;
            }
        }

        /// <summary>
        /// OneOverDivisor is the reciprocal of GeneratorDivisor, so taking the remainder and then
        /// multiplying maps any roll into the range 0 up to just below 1.
        /// </summary>
        private const double GeneratorDivisor = 0.00013;
        private const double OneOverDivisor = 7692.307692307693;

        private static Dictionary<string, TreeConfig> treeStorage;
        private static Dictionary<string, ForestConfig> forestStorage;
        /// <summary>
        /// Union of every tree's relative box. NewTreeColumn uses it to decide how far around a
        /// column to look for tree origins.
        /// </summary>
        private static BoundsInt maximumTreeSize;

        /// <summary>
        /// Created by Variables.ReloadSettingsExtension, so it must exist before any column is
        /// requested.
        /// </summary>
        private static CacheLastUsed<Vector2Int, TreeColumn> columnCache;

        public static void Initialize()
        {
            string[] treeFiles = Directory.GetFiles("gamedata/structures/trees/individualTrees/", "*.json");
            treeStorage = new Dictionary<string, TreeConfig>(treeFiles.Length);
            maximumTreeSize = default(BoundsInt);
            for (int i = 0; i < treeFiles.Length; i++)
            {
                string fileKey = Path.GetFileNameWithoutExtension(treeFiles[i]);
                TreeConfig treeConfig = new TreeConfig(treeFiles[i]);
                treeStorage.Add(fileKey, treeConfig);
                // The accumulated union only grows, so it covers the largest reach of any loaded
                // tree in each direction.
                maximumTreeSize = BoundsInt.Union(treeConfig.blockLimits, maximumTreeSize);
            }
            // Directory.GetFiles searches only the top directory here, so the individualTrees
            // files are not read as forests. Each forest's file name becomes its key, and that key
            // must match one of the forest name constants.
            string[] forestFiles = Directory.GetFiles("gamedata/structures/trees/", "*.json");
            forestStorage = new Dictionary<string, ForestConfig>(forestFiles.Length);
            for (int i = 0; i < forestFiles.Length; i++)
            {
                string forestName = Path.GetFileNameWithoutExtension(forestFiles[i]);
                Log.Write("[Initializing] Loading forest from file: {0}", forestName);
                forestStorage.Add(forestName, new ForestConfig(forestFiles[i]));
            }
        }

        /// <summary>
        /// Fills one chunk with the slice of its column's trees that lies inside the chunk's
        /// bounds.
        /// </summary>
        public static void AddToChunk(Chunk c)
        {
            TreeColumn treeColumn = GetTreeColumn(c.Position.xz);
            StructureBlock[] blocksToAdd = treeColumn.BlocksToAdd;
            if (blocksToAdd == null)
            {
                return;
            }
            BoundsInt bounds = c.Bounds;
            if (!BoundsInt.Intersection(bounds, treeColumn.BlocksToAddBounds, out BoundsInt intersection))
            {
                return;
            }
            Chunk.IChunkData data = c.Data;
            for (int i = 0; i < blocksToAdd.Length; i++)
            {
                StructureBlock structureBlock = blocksToAdd[i];
                if (bounds.Contains(structureBlock.position))
                {
                    Vector3Byte vector3Byte = structureBlock.position.ToChunkLocal();
                    ushort type = data[vector3Byte.Index];
                    // A tree block only replaces type 0 or a type whose parent is Leaves, so it
                    // does not overwrite terrain or trunks, while overlapping canopies can replace
                    // each other's leaves.
                    if (type == 0 || ItemTypesServer.TypeHasParentOfType(type, BlockTypes.Builtin.BuiltinBlocks.Leaves))
                    {
                        c.SetTypeAtSilent(vector3Byte, structureBlock.type);
                    }
                }
            }
        }

        /// <summary>
        /// Raises the position until neither it nor the block above it is a tree block in its
        /// column. Example: with tree blocks at y 10 and 11, a start at y 10 moves to 11, then to
        /// 12, and 12 is returned.
        /// </summary>
        public static Vector3Int MoveUpToFreeSpace(Vector3Int position)
        {
            var columnPosition = position.ToChunk().xz;
            var column = GetTreeColumn(columnPosition);
            if (column.BlocksToAdd == null)
            {
                return position;
            }

            var checkAgain = true;
            while (checkAgain)
            {
                checkAgain = false;
                BoundsInt blocksToAddBounds = column.BlocksToAddBounds;
                // Once both cells are outside the column's tree bounds, no block can match, so the
                // scans are skipped.
                if (!blocksToAddBounds.Contains(position) &&
                    !blocksToAddBounds.Contains(position.Add(0, 1, 0)))
                {
                    //terminate loop. Nothing here to check
                    return position;
                }
                foreach (var block in column.BlocksToAdd)
                {
                    if (block.position == position)
                    {
                        //this block is here. Move up and loop again.
                        position.y += 1;
                        checkAgain = true;
                        break;
                    }
                }
                if (checkAgain)
                {
                    continue;
                }

                //Checking also one block above
                var oneUp = position.Add(0, 1, 0);
                foreach (var block in column.BlocksToAdd)
                {
                    if (block.position == oneUp)
                    {
                        //this block is here. Move up one and check again.
                        position.y += 2;
                        checkAgain = true;
                        break;
                    }
                }
            }

            return position;
        }

        /// <summary>
        /// On a cache miss the column is built and stored, so later chunks and calls for the same
        /// column reuse the same block list.
        /// </summary>
        private static TreeColumn GetTreeColumn(Vector2Int column)
        {
            if (columnCache.TryGet(column, out TreeColumn result))
            {
                return result;
            }

            result = NewTreeColumn(column);
            columnCache.Add(column, result);

            return result;
        }

        /// <summary>
        /// Collects the blocks of every tree that lands inside this 16x16 column at any height.
        /// Trees whose origins lie in nearby columns are included, so trunks and canopies that
        /// cross chunk borders are complete.
        /// </summary>
        private static TreeColumn NewTreeColumn(Vector2Int column)
        {
            // Widening by the largest tree size on both sides, plus one extra column on the far
            // side, covers every origin whose tree could reach this column.
            Vector2Int first = column - maximumTreeSize.Size.xz;
            Vector2Int last = column + maximumTreeSize.Size.xz + new Vector2Int(16, 16);
            Vector2Int firstChunk = first.ToChunk();
            Vector2Int lastChunk = last.ToChunk();
            // The height range is so large that only x and z limit what is kept.
            BoundsInt box = new BoundsInt(
                new Vector3Int(column.x, -1000000000, column.y), new Vector3Int(column.x + 15, 1000000000, column.y + 15));
            // The shared list is cleared on each build and copied out with ToArray at the end, so
            // reusing it does not change earlier results.
            columnTreesCache.Clear();
            for (int c_x = firstChunk.x; c_x <= lastChunk.x; c_x += 16)
            {
                for (int c_z = firstChunk.y; c_z <= lastChunk.y; c_z += 16)
                {
                    GeneratorResultsBare[] resultsArray = TerrainGenerator.GetResultsArray(c_x, c_z);

                    for (int x = c_x; x < c_x + 16; x++)
                    {
                        for (int z = c_z; z < c_z + 16; z++)
                        {
                            // The generator results are stored x-major, 16 entries per x row.
                            GeneratorResultsBare generatorBare = resultsArray[(x - c_x) * 16 + (z - c_z)];
                            HeightResults heightResults = new HeightResults(x, z, generatorBare);
                            TreeResults treeResults = heightResults.GetTreeResults();

                            // A tree is only placed where the terrain reports a tree type and the
                            // roll is no higher than the local chance.
                            if (treeResults.treeType == TreeType.None || treeResults.treeRoll > treeResults.treeChance)
                            {
                                continue;
                            }
                            
                            //Doing this will narrow the roll down due to the previous divisions aginst quite large numbers
                            double roll = treeResults.treeRoll % GeneratorDivisor * OneOverDivisor;

                            // Example for the roll: a treeRoll of 0.0003 leaves 0.00004 after the
                            // remainder, which becomes about 0.308 after scaling.
                            ForestConfig forestConfig;
                            switch (treeResults.treeType)
                            {
                                case TreeType.Savanna:
                                    forestConfig = forestStorage[savannaForest];
                                    break;
                                case TreeType.Taiga:
                                    forestConfig = forestStorage[taigaForest];
                                    break;
                                case TreeType.Jungle:
                                    forestConfig = forestStorage[jungleForest];
                                    break;
                                // Tree types other than savanna, taiga and jungle use the
                                // temperate forest.
                                default:
                                    forestConfig = forestStorage[temperateForest];
                                    break;
                            }

                            TreeConfig rolledConfig;
                            if (forestConfig.IsTree(roll, out rolledConfig))
                            {
                                // Trees stand one block above the ground height.
                                AddTree(rolledConfig, new Vector3Int(x, treeResults.groundHeight + 1, z), columnTreesCache, box);
                            }
                        }
                    }
                }
            }

            TreeColumn result = new TreeColumn();
            // An empty build returns a column whose BlocksToAdd is null.
            if (columnTreesCache.Count == 0)
            {
                return result;
            }
            result.BlocksToAdd = columnTreesCache.ToArray();
            Vector3Int min = Vector3Int.maximum;
            Vector3Int max = Vector3Int.minimum;
            for (int k = 0; k < result.BlocksToAdd.Length; k++)
            {
                StructureBlock structureBlock = result.BlocksToAdd[k];
                min = Vector3Int.Min(min, structureBlock.position);
                max = Vector3Int.Max(max, structureBlock.position);
            }
            result.BlocksToAddBounds = new BoundsInt(min, max);
            return result;
        }

        /// <summary>
        /// Tests the tree's moved box against the column first, so trees that cannot reach the
        /// column are skipped whole. The remaining blocks are then filtered one by one, which keeps
        /// only this column's slice of a tree.
        /// </summary>
        private static void AddTree(TreeConfig t, Vector3Int position, List<StructureBlock> blocksToAdd, BoundsInt columnBox)
        {
            if (BoundsInt.Intersects(t.blockLimits.Translate(position), columnBox))
            {
                for (int i = 0; i < t.blocks.Length; i++)
                {
                    StructureBlock value = t.blocks[i];
                    value.position += position;
                    if (columnBox.Contains(value.position))
                    {
                        blocksToAdd.Add(value);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the Terrain section of the server settings.
        /// </summary>
        [AutoVariable]
        public class Variables : VariablesHelper
        {
            public Variables() : base("gamedata/settings/server.json", "Terrain")
            {

            }

            /// <summary>
            /// Replacing the cache on every reload drops every column cached so far and applies the
            /// new size.
            /// </summary>
            public override void ReloadSettingsExtension()
            {
                columnCache = new CacheLastUsed<Vector2Int, TreeColumn>(GetAs<int>("GeneratorTreeColumnCacheSize"));
            }
        }

        private static List<StructureBlock> columnTreesCache = new List<StructureBlock>();

        /// <summary>
        /// These names are looked up as forest file names, so a missing file makes the dictionary
        /// indexer in NewTreeColumn throw.
        /// </summary>
        private const string temperateForest = "temperate";
        private const string savannaForest = "savanna";
        private const string taigaForest = "taiga";
        private const string jungleForest = "jungle";

        public static Variables variables = new Variables();
    }
}
