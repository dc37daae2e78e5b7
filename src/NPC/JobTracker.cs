/*
 * Collects open jobs per colony owner and, at most every three seconds, hands them to unemployed
 * colonists. Add and Remove change a per-owner JobFinder, created with the owner's first job, and
 * then send the colony's laborer count. Update throttles on game time, runs each JobFinder and
 * drops those left with no jobs. A JobFinder assigns jobs in list order, spending each job's
 * recruit item from the stockpile. It sends chat warnings when jobs outnumber laborers or lack
 * items, repeating a warning only when its count changes.
 */
using System;
using System.Collections.Generic;
using Welremex.Chatting;
using Welremex;

namespace NPC
{
    public static class JobTracker
    {
        private static readonly Dictionary<NetworkID, JobFinder> tracker;
        private static readonly List<NetworkID> trackerTempRemovals;
        /// <summary>
        /// Starts at 0, so the first pass runs once the clock reaches TIMETOWAIT seconds.
        /// </summary>
        private static double lastCheckTime;

        static JobTracker()
        {
            tracker = new Dictionary<NetworkID, JobFinder>(1);
            trackerTempRemovals = new List<NetworkID>(1);
            lastCheckTime = 0.0;
        }

        /// <summary>
        /// An owner without a finder counts 0, including one removed by Update after its jobs ran
        /// out.
        /// </summary>
        public static int GetCount(NetworkID owner)
        {
            JobFinder finder;
            return tracker.TryGetValue(owner, out finder) ? finder.JobCount : 0;
        }

        public static void Add(Job job)
        {
            if (job == null)
            {
                Log.Write("Ignored new job, job == null");
                return;
            }
            if (!job.IsValid)
            {
                Log.Write("Ignored new job, says !IsValid");
                return;
            }

            Log.Write("[Job] Adding a job at position {0} for an npc of type {1}", job.KeyLocation, job.NeedsNPCType);

            AddInternal(job);
            Colony.SendLaborerCount(job.Owner);
        }

        private static void AddInternal(Job job)
        {
            NetworkID owner = job.Owner;
            JobFinder finder;
            if (!tracker.TryGetValue(owner, out finder))
            {
                finder = new JobFinder(owner);
                tracker.Add(owner, finder);
            }
            finder.AddJob(job);
        }

        /// <summary>
        /// A zero position or an invalid owner is ignored and no count is sent, so a job keyed at
        /// the origin cannot be removed here.
        /// </summary>
        public static void Remove(NetworkID owner, Vector3Int pos)
        {
            if (pos != Vector3Int.zero && owner != NetworkID.Invalid)
            {
                RemoveInternal(owner, pos);
                Colony.SendLaborerCount(owner);
            }
        }

        private static void RemoveInternal(NetworkID owner, Vector3Int pos)
        {
            JobFinder finder;
            if (tracker.TryGetValue(owner, out finder))
                finder.RemoveJobAt(pos);
        }

        /// <summary>
        /// Returning early while empty leaves lastCheckTime unchanged. Empty finders go into the
        /// reused trackerTempRemovals list and are removed after the loop, because a Dictionary
        /// cannot be changed while it is enumerated.
        /// </summary>
        public static void Update()
        {
            if (tracker.Count == 0)
                return;
            double t = Time.SecondsSinceStartDouble;
            if (t - lastCheckTime < JobFinder.TIMETOWAIT)
                return;
            lastCheckTime = t;
            foreach (KeyValuePair<NetworkID, JobFinder> keyValuePair in tracker)
            {
                keyValuePair.Value.Update();
                if (keyValuePair.Value.JobCount == 0)
                    trackerTempRemovals.Add(keyValuePair.Key);
            }
            if (trackerTempRemovals.Count <= 0)
                return;
            for (int i = 0; i < trackerTempRemovals.Count; ++i)
                tracker.Remove(trackerTempRemovals[i]);
            trackerTempRemovals.Clear();
        }

        private class JobFinder
        {
            public const float TIMETOWAIT = 3f;
            private List<Job> openJobs;
            /// <summary>
            /// Last missing-item count reported per NPC type; -1 after a job of that type is
            /// filled, so the next count is always reported.
            /// </summary>
            private Dictionary<NPCType, int> warnedJobs;
            /// <summary>
            /// Scratch counts of jobs still lacking their recruit item, rebuilt on each Update.
            /// </summary>
            private Dictionary<NPCType, int> warnedJobsNew;
            private Colony colony;
            /// <summary>
            /// Last deficit sent to chat; -1 means none, so any deficit gets reported.
            /// </summary>
            private int warnedJobDeficit = -1;

            public JobFinder(NetworkID owner)
            {
                this.colony = Colony.Get(owner);
                this.warnedJobs = new Dictionary<NPCType, int>();
                this.warnedJobsNew = new Dictionary<NPCType, int>();
            }

            public int JobCount
            {
                get
                {
                    return this.openJobs?.Count ?? 0;
                }
            }

            public void AddJob(Job job)
            {
                if (this.openJobs == null)
                    this.openJobs = new List<Job>(1);
                this.openJobs.Add(job);
            }

            /// <summary>
            /// Only the first job whose KeyLocation matches is removed, and the list goes back to
            /// null once empty.
            /// </summary>
            public void RemoveJobAt(Vector3Int position)
            {
                if (this.openJobs == null)
                    return;
                for (int index = 0; index < this.openJobs.Count; ++index)
                {
                    Job openJob = this.openJobs[index];
                    if (openJob.KeyLocation == position)
                    {
                        this.openJobs.RemoveAt(index);
                        if (this.openJobs.Count == 0)
                            this.openJobs = null;
                        return;
                    }
                }
            }

            public void Update()
            {
                int jobIndex = 0;
                if (this.openJobs == null || this.openJobs.Count == 0)
                    return;
                // With 5 open jobs and 2 laborers the deficit is 3, sent once; later passes with a
                // deficit of 3 stay silent.
                if (this.colony.LaborerCount < this.openJobs.Count)
                {
                    int deficit = this.openJobs.Count - this.colony.LaborerCount;
                    if (deficit != this.warnedJobDeficit && this.colony.Owner.IsConnected)
                    {
                        Log.Write("Deficit was {0}, now {1}", this.warnedJobDeficit, deficit);
                        this.warnedJobDeficit = deficit;
                        Chat.Send(this.colony.Owner.ID, string.Format("<color=red>No unemployed colonists left to take {0} remaining jobs</color>", deficit), ChatSenderType.Server);
                    }
                }
                if (this.colony.LaborerCount == 0)
                    return;
                NPCBase laborer = this.colony.FindLaborer();
                // jobIndex only advances past a job whose recruit item the stockpile cannot supply.
                // Taking or dropping a job shifts the rest down, so the same index is read again.
                // The loop ends when FindLaborer returns null.
                while (jobIndex < this.openJobs.Count && laborer != null)
                {
                    Job openJob = this.openJobs[jobIndex];
                    // A job that already has an NPC is dropped from the list, not reassigned.
                    if (openJob.UsedNPC == null)
                    {
                        InventoryItem npcRecruitItem = openJob.NPCRecruitItem;
                        // A job with no recruit item is free; otherwise the job is assigned only
                        // if the item can be removed from the stockpile.
                        if (npcRecruitItem == InventoryItem.Empty || this.colony.UsedStockpile.Remove(npcRecruitItem))
                        {
                            // Resetting both warnings makes the next shortage get reported even if
                            // its count matches an earlier one.
                            this.warnedJobDeficit = -1;
                            this.warnedJobs[openJob.NeedsNPCType] = -1;
                            laborer.TakeJob(this.openJobs[jobIndex]);
                            this.openJobs.RemoveAt(jobIndex);
                            laborer = this.colony.FindLaborer();
                            this.colony.SendUpdate();
                        }
                        else
                            ++jobIndex;
                    }
                    else
                        this.openJobs.RemoveAt(jobIndex);
                }
                if (this.colony.LaborerCount <= 0 || this.openJobs.Count <= 0)
                    return;
                // Counts, per NPC type, the jobs still needing a recruit item. Each such job shows
                // a question indicator with its item for 3 seconds on a laborer, and index
                // advances once per job so each one marks a different laborer.
                this.warnedJobsNew.Clear();
                int index = 0;
                for (int i = 0; i < this.openJobs.Count; ++i)
                {
                    Job openJob = this.openJobs[i];
                    if (openJob.NPCRecruitItem != InventoryItem.Empty)
                    {
                        int missingCount = 0;
                        this.warnedJobsNew.TryGetValue(openJob.NeedsNPCType, out missingCount);
                        this.warnedJobsNew[openJob.NeedsNPCType] = missingCount + 1;
                        NPCBase markedLaborer = this.colony.FindLaborer(index++);
                        if (markedLaborer != null)
                            markedLaborer.SetIndicatorState(NPCIndicatorType.Question, 3f, openJob.NPCRecruitItem.Type);
                    }
                }
                // Each type is reported at most once per pass: after sending, its entry leaves
                // warnedJobsNew, so later jobs of that type find no count. The named item comes
                // from the first job of that type in the list.
                for (int i = 0; i < this.openJobs.Count; ++i)
                {
                    NPCType needsNpcType = this.openJobs[i].NeedsNPCType;
                    InventoryItem npcRecruitItem = this.openJobs[i].NPCRecruitItem;
                    if (npcRecruitItem != InventoryItem.Empty)
                    {
                        int missingCount = 0;
                        int warnedCount = 0;
                        if (this.warnedJobsNew.TryGetValue(needsNpcType, out missingCount))
                        {
                            this.warnedJobs.TryGetValue(needsNpcType, out warnedCount);
                            // Two jobs of one type missing their item, against a stored -1, send
                            // the message with 2; the next pass with 2 again sends nothing, and a
                            // disconnected owner gets nothing and no stored change.
                            if (warnedCount != missingCount && this.colony.Owner.IsConnected)
                            {
                                this.warnedJobs[needsNpcType] = missingCount;
                                this.warnedJobsNew.Remove(needsNpcType);
                                if (missingCount > 0)
                                {
                                    if (missingCount == 1)
                                        Chat.Send(this.colony.Owner.ID, string.Format("<color=red>1 Job ({0}) is missing item {1}.</color>", needsNpcType, ItemTypes.GetNamePrintable(npcRecruitItem.Type)), ChatSenderType.Server);
                                    else
                                        Chat.Send(this.colony.Owner.ID, string.Format("<color=red>{0} Jobs ({1}) are missing item {2}.</color>", missingCount, needsNpcType, ItemTypes.GetNamePrintable(npcRecruitItem.Type)), ChatSenderType.Server);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
