/*
 * Tracks one flax block on fertile ground and replaces FlaxStage1 with FlaxStage2 once enough
 * night growth has built up. BlockTracker calls Update every 2 to 4 seconds of real time. Update
 * first resolves an Unknown stage by reading the world and then adds the in-game hours of night.
 * The static OnAdd, OnRemove and OnChange handlers keep BlockTracker and the cached stage in step
 * with world edits, and SaveJSON and Load carry the growth across restarts.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;

namespace UpdatableBlocks
{
    /// <summary>
    /// A tracked flax block that turns into FlaxStage2 after more than 14 hours of night growth;
    /// it has no random growth multiplier.
    /// </summary>
    public class Flax : IUpdatableBlock
    {
        /// <summary>
        /// Flax types for a stage.
        /// </summary>
        enum FlaxType : byte
        {
            /// <summary>
            /// Unknown is the default value, so a new or loaded flax reads its real stage from the
            /// world on its first update.
            /// </summary>
            Unknown,
            Invalid,
            Stage1
        }

        FlaxType type;
        float growthAccumulated;
        long lastUpdateRealMilliseconds;
        /// <summary>
        /// Negative until the first growth pass, which only records a baseline instead of adding
        /// hours.
        /// </summary>
        double lastUpdateTimecycleHours = -1;

        public Welremex.Vector3Int Location { get; set; }

        public Flax(Welremex.Vector3Int location)
        {
            this.lastUpdateRealMilliseconds = Welremex.Time.MillisecondsSinceStart;
            this.Location = location;
        }

        public Flax(Welremex.Vector3Int location, float growth)
            : this(location)
        {
            this.growthAccumulated = growth;
        }

        public void OnRemove()
        {
            this.type = FlaxType.Invalid;
        }

        public long GetNextUpdate()
        {
            if (type == FlaxType.Invalid)
            {
                return 0;
            }
            //flax updates tick anywhere from 2-4 seconds to mitigate flaxes filling up.
            return lastUpdateRealMilliseconds + Welremex.Random.Next(2000, 4000);
        }

        /// <summary>
        /// accumulates growth of the flax while it is night.
        /// </summary>
        private void AccumalateGrowth()
        {
            // TotalTime counts in-game hours.
            double currentTotalHours = TimeCycle.TotalTime;
            bool isNight = !TimeCycle.IsDay;
            if (lastUpdateTimecycleHours >= 0 && isNight) //if last update is negative we might as well not care until this has been updated once. Also only when flax can grow
            {
                // The baseline moves on every call, day or night, so day hours are never added;
                // updates at 20.0 and 20.05 total hours at night add 0.05.
                float hoursPassed = (float)(currentTotalHours - lastUpdateTimecycleHours);
                if (hoursPassed < TimeCycle.DayLength) //this check makes sure that the server hasn't been restarted with some flax..
                {
                    growthAccumulated += hoursPassed;
                }
            }
            lastUpdateTimecycleHours = currentTotalHours;
        }

        private void RefreshType()
        {
            ushort currentType;
            // If the position can't be read, the type stays Unknown and the flax is retried later.
            if (World.TryGetTypeAt(this.Location, out currentType))
            {
                if (currentType == BlockTypes.Builtin.BuiltinBlocks.FlaxStage1)
                {
                    this.type = FlaxType.Stage1;
                }
                else
                {
                    this.type = FlaxType.Invalid;
                }
            }
            else
            {
                this.type = FlaxType.Unknown;
            }
        }

        public bool Update()
        {
            this.lastUpdateRealMilliseconds = Welremex.Time.MillisecondsSinceStart;

            if (type == FlaxType.Unknown)
            {
                RefreshType();
                if (type == FlaxType.Unknown)
                {
                    // Still unreadable, so the flax stays queued and tries again on its next tick.
                    return true;
                }
                if (type == FlaxType.Invalid) //type could have been changed by refreshtype
                {
                    return false;
                }
            }
            AccumalateGrowth();

            // The threshold is a literal here; unlike Wheat, no setting is read.
            if (type == FlaxType.Stage1 && growthAccumulated > 14)
            {
                if (!ServerManager.TrySetBlock(this.Location, BlockTypes.Builtin.BuiltinBlocks.FlaxStage2, NetworkID.Invalid, true))
                {
                    // A refused block change makes the next update re-read the world; growth is
                    // reset below in either case, so a retry starts from zero.
                    type = FlaxType.Unknown;
                }
                else
                {
                    // Success ends tracking: Update returns false and BlockTracker forgets this
                    // flax.
                    this.type = FlaxType.Invalid;
                }
                this.growthAccumulated = 0;
            }
            return (type != FlaxType.Invalid);
        }

        public void SaveJSON(JSONNode node)
        {
            if (this.type != FlaxType.Invalid)
            {
                // Growth up to the moment of saving is added first so it survives a restart; after
                // loading, the baseline starts over at -1.
                this.AccumalateGrowth();
                JSONNode treeNode;
                if (!node.GetChild("flax", out treeNode))
                {
                    treeNode = new JSONNode(NodeType.Array);
                    node["flax"] = treeNode;
                }
                treeNode.Add(new JSONNode(NodeType.Object)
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
                // Flax is only tracked on fertile ground; if the block below can't be read, it is
                // not tracked at all.
                if (ItemTypes.IsFertile(typeBelow))
                {
                    BlockTracker.Add(new Flax(position));
                }
            }
        }

        public static void OnRemove(Vector3Int position, ushort type)
        {
            BlockTracker.Remove(position);
        }

        public static void OnChange(Vector3Int position, ushort typeOld, ushort typeNew, NetworkID owner)
        {
            // Keeps the cached stage in step with changes made by other code, so a flax replaced
            // with any other type stops on its next update.
            Flax flax = BlockTracker.Get<Flax>(position);
            if (flax != null)
            {
                if (typeNew == BlockTypes.Builtin.BuiltinBlocks.FlaxStage1)
                {
                    flax.type = Flax.FlaxType.Stage1;
                }
                else
                {
                    flax.type = Flax.FlaxType.Invalid;
                }
            }
        }

        public static void Load(JSONNode array)
        {
            if (array == null)
            {
                return;
            }
            foreach (JSONNode flaxNode in array.LoopArray())
            {
                // Loaded flax keep their growth but start as Unknown with a fresh baseline.
                BlockTracker.Add(new Flax((Welremex.Vector3Int)flaxNode["location"],
                    flaxNode["growth"].GetAs<float>()
                    ));
            }
        }
    }
}
