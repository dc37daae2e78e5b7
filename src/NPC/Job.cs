using Welremex;
using Welremex.JSON;

namespace NPC
{
	/// <summary>
	/// A tracked block an NPC works at. A job without an NPC waits in the JobTracker until a laborer
	/// takes it; the NPC walks to JobLocation and calls Do there, or TakeItems at the stockpile while
	/// NeedsItems is true.
	/// </summary>
	public class Job : TrackedBlock
	{
		protected NPCBase usedNPC;

		/// <summary> Seconds since start before which CheckTime says no. </summary>
		double timeNext;

		/// <summary>
		/// Sets owner and position. A saved npcID gives the job back to that NPC (NPCs load before
		/// jobs); otherwise the job waits for a laborer.
		/// </summary>
		public void InitializeJob(NetworkID owner, Vector3Int position, int npcID)
		{
			this.owner = owner;
			this.position = position;
			NPCBase npc;
			if (npcID != 0 && NPCTracker.TryGetNPC(npcID, out npc) && npc.NPCType == NPCType.Laborer) {
				npc.TakeJob(this);
			} else {
				JobTracker.Add(this);
			}
		}

		public NPCBase UsedNPC
		{
			get { return usedNPC; }
			set { usedNPC = value; }
		}

		public virtual float TimeBetweenJobs { get { return 5f; } }

		public virtual NPCType NeedsNPCType { get { return NPCType.Laborer; } }

		/// <summary> True when the NPC should go to the stockpile; by default once it carries its capacity. </summary>
		public virtual bool NeedsItems
		{
			get { return usedNPC != null && usedNPC.Inventory.Full; }
		}

		/// <summary> Taken from the stockpile when a laborer takes the job; Empty needs nothing. </summary>
		public virtual InventoryItem NPCRecruitItem { get { return InventoryItem.Empty; } }

		/// <summary> Where the NPC stands to work. </summary>
		public virtual Vector3Int JobLocation { get { return position; } }

		public virtual void Do(ref NPCBase.NPCState state)
		{
		}

		/// <summary> At the stockpile: hands in what the NPC carries. </summary>
		public virtual void TakeItems(ref NPCBase.NPCState state)
		{
			state.Inventory.TryDump(usedNPC.Colony.UsedStockpile);
			state.JobIsDone = true;
		}

		/// <summary> True at most once every TimeBetweenJobs seconds (or after an overridden cooldown). </summary>
		protected bool CheckTime()
		{
			double now = Time.SecondsSinceStartDouble;
			if (now < timeNext) {
				return false;
			}
			timeNext = now + TimeBetweenJobs;
			return true;
		}

		/// <summary> The next CheckTime says yes only after this many seconds. </summary>
		protected void OverrideCooldown(double seconds)
		{
			timeNext = Time.SecondsSinceStartDouble + seconds;
		}

		/// <summary> Holds the id of the NPC working it (0 for none); subclasses add their data. </summary>
		public override JSONNode GetJSON()
		{
			return new JSONNode(NodeType.Object).SetAs("npcID", usedNPC == null ? 0 : usedNPC.ID);
		}

		/// <summary> The block is gone: its NPC becomes a laborer again and the job leaves the open list. </summary>
		public override void SetInvalid()
		{
			base.SetInvalid();
			if (usedNPC != null) {
				usedNPC.ClearJob();
			}
			JobTracker.Remove(owner, KeyLocation);
		}
	}
}
