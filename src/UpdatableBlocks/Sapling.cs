/*
 * Grows a sapling into a small temperate tree once it has accumulated enough in-game hours. Each
 * instance draws a random growth multiplier from the Sappling settings, and each update adds the
 * elapsed in-game hours times that multiplier, day or night. GetNextUpdate schedules the next
 * check for about when growth should pass GrowthTime1, capped at UpdateTimeMaximum, or after a
 * short random wait while the type is unknown. Past the threshold GrowTree places logs and leaves;
 * blocked growth re-checks the world, and a finished tree leaves BlockTracker.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;

namespace UpdatableBlocks
{
    public class Sapling : IUpdatableBlock
    {
        /// <summary>
        /// Sapling types for a stage.
        /// </summary>
        enum SaplingType : byte
        {
            /// <summary>
            /// Unknown is the default value, so new and loaded saplings read the world before
            /// growing.
            /// </summary>
            Unknown,
            Stage1,
            Invalid
        }

        SaplingType type;
        float growthAccumulated;
        /// <summary>
        /// Fixed per instance at construction, between GrowthRandomMinimal and GrowthRandomMaximal;
        /// a loaded sapling gets a fresh roll.
        /// </summary>
        float growthMultiplier;
        long lastUpdateRealMilliseconds;
        double lastUpdateTimecycleHours = -1;

        [General.Settings.AutoVariable]
        public class Variables : General.Settings.VariablesHelper
        {
            public float GrowthTime1;
            public float GrowthRandomMinimal;
            public float GrowthRandomMaximal;
            public int UpdateTimeOnUnknownTypeMinimum;
            public int UpdateTimeOnUnknownTypeMaximum;
            public int UpdateTimeMaximum;

            public Variables()
            : base("gamedata/settings/server.json", "Sappling")
            {
            }
        }

        static Variables variables = new Variables();

        public Welremex.Vector3Int Location { get; set; }

        public Sapling(Welremex.Vector3Int location)
        {
            this.lastUpdateRealMilliseconds = Welremex.Time.MillisecondsSinceStart;
            this.Location = location;
            this.growthMultiplier = Welremex.Random.NextFloat(variables.GrowthRandomMinimal, variables.GrowthRandomMaximal);
        }

        public Sapling(Welremex.Vector3Int location, float growth) 
            : this(location)
        {
            this.growthAccumulated = growth;
        }

        public void OnRemove()
        {
            this.type = SaplingType.Invalid;
        }

        public long GetNextUpdate()
        {
            if (type == SaplingType.Invalid)
            {
                return this.lastUpdateRealMilliseconds;
            }
            if (type == SaplingType.Unknown)// return sooner
            {
                return this.lastUpdateRealMilliseconds + Welremex.Random.Next(variables.UpdateTimeOnUnknownTypeMinimum, variables.UpdateTimeOnUnknownTypeMaximum);
            }
            
            float timeUntilNextUpdate = 0;

            if (type == SaplingType.Stage1)
            {
                // Remaining growth divided by the multiplier gives the in-game hours still needed;
                // for example, GrowthTime1 10, growth 4 and multiplier 2 give 3 hours, which the
                // return below turns into milliseconds through SecondsPerHour, plus 50 and capped
                // at UpdateTimeMaximum.
                timeUntilNextUpdate = (variables.GrowthTime1 - growthAccumulated) / growthMultiplier;
            }
            //round this one up, wait a small time extra.
            return this.lastUpdateRealMilliseconds + Welremex.Math.Min(variables.UpdateTimeMaximum, Welremex.Math.RoundToInt(1000 * timeUntilNextUpdate * TimeCycle.SecondsPerHour) + 50);
        }

		/// <summary>
		/// Grows the tree. If true, the tree has been grown, and is considered done
		/// </summary>
		/// <returns><c>true</c>, if tree was grown, <c>false</c> otherwise.</returns>
        private bool GrowTree()
        {
            // The single & evaluates every GrowBlock even after one fails, so as much of the tree
            // as possible is placed each attempt, and the result is true only if all succeed. Logs
            // fill the sapling position and the two blocks above it, eight leaves ring the top log
            // at height 2, and one leaf caps it at height 3.
            return  GrowBlock(0,  0, 0, BlockTypes.Builtin.BuiltinBlocks.LogTemperate)
                  & GrowBlock(0,  1, 0, BlockTypes.Builtin.BuiltinBlocks.LogTemperate)
            
                  & GrowBlock(0,  2, 0, BlockTypes.Builtin.BuiltinBlocks.LogTemperate)
                  & GrowBlock(1,  2, 1, BlockTypes.Builtin.BuiltinBlocks.LeavesTemperate)
                  & GrowBlock(1,  2, 0, BlockTypes.Builtin.BuiltinBlocks.LeavesTemperate)
                  & GrowBlock(1,  2, -1, BlockTypes.Builtin.BuiltinBlocks.LeavesTemperate)
                  & GrowBlock(0,  2, -1, BlockTypes.Builtin.BuiltinBlocks.LeavesTemperate)
                  & GrowBlock(-1, 2, -1, BlockTypes.Builtin.BuiltinBlocks.LeavesTemperate)
                  & GrowBlock(-1, 2, 0, BlockTypes.Builtin.BuiltinBlocks.LeavesTemperate)
                  & GrowBlock(-1, 2, 1, BlockTypes.Builtin.BuiltinBlocks.LeavesTemperate)
                  & GrowBlock(0,  2, 1, BlockTypes.Builtin.BuiltinBlocks.LeavesTemperate)

                  & GrowBlock(0,  3, 0, BlockTypes.Builtin.BuiltinBlocks.LeavesTemperate)
                  ;
        }

        private bool GrowBlock(int dX, int dY, int dZ, ushort type)
        {
            Vector3Int offset = this.Location.Add(dX, dY, dZ);
            ushort currentType;
            // Returns false when the position can't be read, true without changes when another
            // block type occupies it, and otherwise the result of placing the block.
            if (World.TryGetTypeAt(offset, out currentType))
            {
                // Type 0 and the tree's own block types may be overwritten, so a retry after
                // partial growth can replace the logs and leaves placed earlier.
                if (currentType == 0 ||
                    currentType == BlockTypes.Builtin.BuiltinBlocks.LogTemperate ||
                    currentType == BlockTypes.Builtin.BuiltinBlocks.Sapling ||
                    currentType == BlockTypes.Builtin.BuiltinBlocks.LeavesTemperate
                    )
                {
                    return ServerManager.TrySetBlock(offset, type, NetworkID.Invalid, true);
                }
                return true;
            }
            return false;
        }

        private void AccumalateGrowth()
        {
            double currentTotalHours = TimeCycle.TotalTime;
            // The first call only records a baseline, so hours before it are not counted.
            if (lastUpdateTimecycleHours < 0)
            {
                lastUpdateTimecycleHours = currentTotalHours;
                return;
            }
            // Unlike wheat and flax, hours count day and night and large gaps are not discarded;
            // for example, 3 hours at multiplier 0.8 add 2.4.
            growthAccumulated += (float)(currentTotalHours - lastUpdateTimecycleHours) * growthMultiplier;
            lastUpdateTimecycleHours = currentTotalHours;
        }

        private void RefreshType()
        {
            ushort currentType;
            if (World.TryGetTypeAt(this.Location, out currentType))
            {
                if (currentType == BlockTypes.Builtin.BuiltinBlocks.Sapling)
                {
                    this.type = SaplingType.Stage1;
                }
                else
                {
                    this.type = SaplingType.Invalid;
                }
            }
            else
            {
                this.type = SaplingType.Unknown;
            }
        }

        public bool Update()
        {
            this.lastUpdateRealMilliseconds = Welremex.Time.MillisecondsSinceStart;
            
            if (type == SaplingType.Unknown)
            {
                RefreshType();
                // An unknown sapling only resolves its type on this tick; a position that still
                // can't be read stays Unknown and keeps the sapling queued.
                return (type != SaplingType.Invalid);
            }
            this.AccumalateGrowth();
            
            if (type == SaplingType.Stage1)
            {
                // Growth is kept when GrowTree fails, so the next Stage1 update after the type is
                // re-read tries again at once.
                if (growthAccumulated > variables.GrowthTime1)
                {
                    if(!GrowTree())
                        type = SaplingType.Unknown; //something is in the way of the growth, check next time.
                    else
                    {
                        // A grown tree ends tracking for this position.
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        public void SaveJSON(JSONNode node)
        {
            if (this.type != SaplingType.Invalid)
            {
                // Growth up to the save time is added first so it is not lost on restart.
                this.AccumalateGrowth();
                JSONNode treeNode;
                // Saplings are saved under "sappling" with a "position" key, while wheat and flax
                // use "location"; Load below reads the same key.
                if (!node.GetChild("sappling", out treeNode))
                {
                    treeNode = new JSONNode(NodeType.Array);
                    node.SetChild("sappling", treeNode);
                }
                treeNode.Add(new JSONNode(NodeType.Object)
                    .SetChild("position", this.Location)
                    .SetAs("growth", growthAccumulated)
                    );
            }
        }

        public static void OnAdd(Vector3Int position, ushort type, NetworkID owner)
        {
            ushort typeBelow;
            if (World.TryGetTypeAt(position.Add(0, -1, 0), out typeBelow))
            {
                if (ItemTypes.IsFertile(typeBelow))
                {
                    BlockTracker.Add(new Sapling(position));
                }
            }
        }

        public static void OnRemove(Vector3Int position, ushort type)
        {
            BlockTracker.Remove(position);
        }

        public static void Load(JSONNode array)
        {
            if (array == null)
            {
                return;
            }
            foreach (JSONNode saplingNode in array.LoopArray())
            {
                BlockTracker.Add(new Sapling((Welremex.Vector3Int)saplingNode["position"],
                    saplingNode["growth"].GetAs<float>()
                    ));
            }
        }
    }
}
