/*
 * Grows a wheat block through two stages: WheatStage1 becomes WheatStage2 after GrowthTime1
 * growth, and WheatStage2 becomes WheatStage3 after GrowthTime2, which ends tracking. Growth is
 * in-game night hours times a random per-instance multiplier from the Wheat settings, and
 * BlockTracker calls Update every 2 to 4 seconds of real time. An Unknown stage is resolved from
 * the world before growing. The static OnAdd, OnRemove and OnChange handlers keep BlockTracker and
 * the cached stage in step with world edits, and SaveJSON and Load keep growth across restarts.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;

namespace UpdatableBlocks
{
    public class Wheat : IUpdatableBlock
    {
        /// <summary>
        /// Wheat types for a stage.
        /// </summary>
        enum WheatType : byte
        {
            /// <summary>
            /// Unknown is the default value, so new and loaded wheat read their stage from the
            /// world on their first update.
            /// </summary>
            Unknown,
            Invalid,
            Stage1,
            Stage2
        }

        WheatType type;
        float growthAccumulated;
        /// <summary>
        /// Random multiplier applied to the growth this wheat accumulates.
        /// </summary>
        float growthMultiplier;
        long lastUpdateRealMilliseconds;
        /// <summary>
        /// Negative until the first growth pass, which only sets the baseline.
        /// </summary>
        double lastUpdateTimecycleHours = -1;

        [General.Settings.AutoVariable]
        public class Variables : General.Settings.VariablesHelper
        {
            public float GrowthTime1;
            public float GrowthTime2;
            public float GrowthRandomMinimal;
            public float GrowthRandomMaximal;
            public int UpdateTimeOnUnknownTypeMinimum;
            public int UpdateTimeOnUnknownTypeMaximum;
            public int UpdateTimeMaximum;

            public Variables()
            : base("gamedata/settings/server.json", "Wheat")
            {
            }
        }

        static Variables variables = new Variables();

        public Welremex.Vector3Int Location { get; set; }

        public Wheat(Welremex.Vector3Int location)
        {
            this.lastUpdateRealMilliseconds = Welremex.Time.MillisecondsSinceStart;
            this.Location = location;
            // Drawn once per instance; loaded wheat gets a fresh roll.
            this.growthMultiplier = Welremex.Random.NextFloat(variables.GrowthRandomMinimal, variables.GrowthRandomMaximal);
        }

        public Wheat(Welremex.Vector3Int location, float growth)
            : this(location)
        {
            this.growthAccumulated = growth;
        }

        public void OnRemove()
        {
            this.type = WheatType.Invalid;
        }

        public long GetNextUpdate()
        {
            if (type == WheatType.Invalid)
            {
                return 0;
            }
            //wheats tick anywhere from 2-4 seconds to mitigate crops filling up.
            return lastUpdateRealMilliseconds + Welremex.Random.Next(2000, 4000);
        }

        /// <summary>
        /// accumulates growth of the wheat while it is night.
        /// </summary>
        private void AccumalateGrowth()
        {
            double currentTotalHours = TimeCycle.TotalTime;
            bool isNight = !TimeCycle.IsDay;
            if (lastUpdateTimecycleHours >= 0 && isNight) //if last update is negative we might as well not care until this has been updated once. Also only when crops can grow
            {
                // The baseline moves on every call, so hours that pass during the day are never
                // added.
                float hoursPassed = (float)(currentTotalHours - lastUpdateTimecycleHours);
                if (hoursPassed < TimeCycle.DayLength) //this check makes sure that the server hasn't been restarted with some crops..
                {
                    // For example, 10 night hours at a multiplier of 1.2 add 12 growth.
                    growthAccumulated += hoursPassed * this.growthMultiplier;
                }
            }
            lastUpdateTimecycleHours = currentTotalHours;
        }

        private void RefreshType()
        {
            ushort currentType;
            // A position that can't be read leaves the stage Unknown, so the wheat stays queued
            // and retries.
            if (World.TryGetTypeAt(this.Location, out currentType))
            {
                if (currentType == BlockTypes.Builtin.BuiltinBlocks.WheatStage1)
                {
                    this.type = WheatType.Stage1;
                }
                else if (currentType == BlockTypes.Builtin.BuiltinBlocks.WheatStage2)
                {
                    this.type = WheatType.Stage2;
                }
                else
                {
                    this.type = WheatType.Invalid;
                }
            }
            else
            {
                this.type = WheatType.Unknown;
            }
        }

        public bool Update()
        {
            this.lastUpdateRealMilliseconds = Welremex.Time.MillisecondsSinceStart;

            if (type == WheatType.Unknown)
            {
                RefreshType();
                if (type == WheatType.Unknown)
                {
                    return true;
                }
                if (type == WheatType.Invalid) //type could have been changed by refreshtype
                {
                    return false;
                }
            }
            // A stage just resolved from the world also grows in this same update.
            this.AccumalateGrowth();
            
            if (type == WheatType.Stage1)
            {
                // For example, with GrowthTime1 at 10, a stage-one wheat advances once growth
                // passes 10, not when it equals 10.
                if (growthAccumulated > variables.GrowthTime1)
                {
                    if (!ServerManager.TrySetBlock(this.Location, BlockTypes.Builtin.BuiltinBlocks.WheatStage2, NetworkID.Invalid, true))
                    {
                        // A refused block change makes the next update re-read the stage from the
                        // world; growth resets to 0 either way.
                        type = WheatType.Unknown;
                    }
                    else
                    {
                        // The cached stage is set directly, so the next update grows toward
                        // GrowthTime2 without reading the world.
                        this.type = WheatType.Stage2;
                    }
                    this.growthAccumulated = 0;
                }
            }
            else if (type == WheatType.Stage2)
            {
                if (growthAccumulated > variables.GrowthTime2)
                {
                    if (!ServerManager.TrySetBlock(this.Location, BlockTypes.Builtin.BuiltinBlocks.WheatStage3, NetworkID.Invalid, true))
                    {
                        type = WheatType.Unknown;
                    }
                    else
                    {
                        // Reaching WheatStage3 ends tracking: Update returns false and
                        // BlockTracker drops this wheat.
                        this.type = WheatType.Invalid;
                    }
                    this.growthAccumulated = 0;
                }
            }
            return (type != WheatType.Invalid);
        }

        public void SaveJSON(JSONNode node)
        {
            if (this.type != WheatType.Invalid)
            {
                // Growth up to the save time is added first so it survives a restart.
                this.AccumalateGrowth();
                JSONNode wheatNode;
                if (!node.GetChild("wheat", out wheatNode))
                {
                    wheatNode = new JSONNode(NodeType.Array);
                    node["wheat"] = wheatNode;
                }
                // Appends to the shared "wheat" array, which BlockTracker.Load passes back to
                // Wheat.Load.
                wheatNode.Add(new JSONNode(NodeType.Object)
                    .SetChild("location", this.Location)
                    .SetAs("growth", growthAccumulated)
                    );
            }
        }

        public static void OnAdd(Vector3Int position, ushort type, NetworkID owner)
        {
            ushort typeBelow;
            if (World.TryGetTypeAt(position.Add(0, -1, 0), out typeBelow))
            {
                // Wheat is only tracked on fertile ground; if the block below can't be read, it is
                // not tracked.
                if (ItemTypes.IsFertile(typeBelow))
                {
                    BlockTracker.Add(new Wheat(position));
                }
            }
        }

        public static void OnRemove(Vector3Int position, ushort type)
        {
            BlockTracker.Remove(position);
        }

        public static void OnChange(Vector3Int position, ushort typeOld, ushort typeNew, NetworkID owner)
        {
            // A change made by other code updates the cached stage; any type other than stage 1 or
            // 2 stops tracking on the next update.
            Wheat wheat = BlockTracker.Get<Wheat>(position);
            if (wheat != null)
            {
                if (typeNew == BlockTypes.Builtin.BuiltinBlocks.WheatStage1)
                {
                    wheat.type = WheatType.Stage1;
                }
                else if (typeNew == BlockTypes.Builtin.BuiltinBlocks.WheatStage2)
                {
                    wheat.type = WheatType.Stage2;
                }
                else
                {
                    wheat.type = WheatType.Invalid;
                }
            }
        }

        public static void Load(JSONNode array)
        {
            if (array == null)
            {
                return;
            }
            foreach (JSONNode wheatNode in array.LoopArray())
            {
                // Each entry becomes a new Wheat with its saved growth, added through BlockTracker
                // so duplicate positions are ignored.
                BlockTracker.Add(new Wheat((Welremex.Vector3Int)wheatNode["location"],
                    wheatNode["growth"].GetAs<float>()
                    ));
            }
        }
    }
}
