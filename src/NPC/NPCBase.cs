using AI;
using Welremex;
using Welremex.JSON;
using Vector3 = UnityEngine.Vector3;

namespace NPC
{
	/// <summary>
	/// A colonist on the server. A laborer waits at its spot until the JobTracker hands it a job;
	/// then it walks along paths from the PathFinder to the job's JobLocation and calls Do there, or
	/// to the stockpile and calls TakeItems while the job NeedsItems. It eats from the colony's
	/// stockpile and dies when it has gone hungry for a day.
	/// </summary>
	public class NPCBase
	{
		/// <summary> Blocks walked per second. </summary>
		const float WalkSpeed = 4f;
		/// <summary> Weight the NPC carries before a job's default NeedsItems sends it to the stockpile. </summary>
		const float InventoryCapacity = 10f;
		/// <summary> In-game hours an NPC lives on without food. </summary>
		const float HoursWithoutFood = 24f;

		static int nextID = 1;

		readonly int id;
		readonly Colony colony;
		readonly NPCInventory inventory;
		readonly PathFinder pathFinder = new PathFinder();
		NPCType type;
		Vector3Double position;
		Vector3 direction = Vector3.forward;
		/// <summary> Food eaten and not yet used up; below zero the NPC is hungry. </summary>
		float food;
		bool isValid = true;
		Job job;
		NPCState state;
		/// <summary> Where the NPC walks to or works at, and whether that is the stockpile. </summary>
		Vector3Int goal = Vector3Int.invalidPos;
		bool goalIsStockpile;
		bool walking;
		bool pathIsFake;
		float pathIndex;

		/// <summary>
		/// What a job reads and changes of its NPC while it runs: JobIsDone ends the current run, so
		/// the NPC picks its next goal (stockpile or job) afterwards.
		/// </summary>
		public struct NPCState
		{
			public bool JobIsDone;
			public NPCInventory Inventory;
			internal double cooldownUntil;
			internal bool hasIndicator;
			internal NPCIndicatorType indicator;
			internal float indicatorTime;
			internal ushort indicatorItem;

			/// <summary> Shows the indicator for time seconds once the job's call returns. </summary>
			public void SetIndicator(NPCIndicatorType type, float time, ushort itemType = 0)
			{
				hasIndicator = true;
				indicator = type;
				indicatorTime = time;
				indicatorItem = itemType;
			}

			/// <summary> The NPC neither walks nor works for this many seconds. </summary>
			public void SetCooldown(double seconds)
			{
				cooldownUntil = Time.SecondsSinceStartDouble + seconds;
			}
		}

		/// <summary> A new NPC; the colony adds it to its followers itself. </summary>
		public NPCBase(NPCType type, Vector3Double position, Colony colony)
		{
			this.id = GetNextID();
			this.type = type;
			this.position = position;
			this.colony = colony;
			this.inventory = new NPCInventory(InventoryCapacity);
			Initialize();
		}

		/// <summary> An NPC from the save; it comes back as a laborer until its job takes it again. </summary>
		public NPCBase(NetworkID owner, JSONNode node)
		{
			this.id = node.GetAs<int>("id");
			this.type = NPCType.Laborer;
			JSONNode pos = node["position"];
			this.position = new Vector3Double(pos.GetAs<double>("x"), pos.GetAs<double>("y"), pos.GetAs<double>("z"));
			this.food = node.GetAs<float>("food");
			this.colony = Colony.Get(owner);
			this.inventory = new NPCInventory(node["inventory"]);
			Initialize();
			colony.RegisterNPC(this);
		}

		void Initialize()
		{
			state.Inventory = inventory;
			state.JobIsDone = true;
			NPCTracker.Add(this);
		}

		static int GetNextID()
		{
			while (NPCTracker.Contains(nextID)) {
				nextID++;
			}
			return nextID++;
		}

		public int ID { get { return id; } }

		public NPCType NPCType { get { return type; } }

		public Colony Colony { get { return colony; } }

		public NPCInventory Inventory { get { return inventory; } }

		public Vector3Double Position { get { return position; } }

		public bool IsValid { get { return isValid; } }

		public void TakeJob(Job newJob)
		{
			job = newJob;
			job.UsedNPC = this;
			type = job.NeedsNPCType;
			state.JobIsDone = true;
			walking = false;
		}

		/// <summary> The job is gone; the NPC is a laborer again and stays where it is. </summary>
		public void ClearJob()
		{
			if (job != null) {
				job.UsedNPC = null;
			}
			job = null;
			type = NPCType.Laborer;
			state.JobIsDone = true;
			walking = false;
			pathFinder.ClearPath();
		}

		public void LookAt(Vector3Double target)
		{
			Vector3 look = (target - position).ToVector3;
			look.y = 0f;
			if (look.magnitude > 0f) {
				direction = look.normalized;
			}
		}

		/// <summary> Eats, then walks or works; false once the NPC has starved. </summary>
		public bool Update()
		{
			if (!isValid) {
				return false;
			}
			food -= colony.FoodUsePerHour * NPCTracker.UpdateTimeIngameHours;
			if (food < 0f) {
				// Eats item by item until fed; what it could eat stays eaten if the food runs out.
				colony.UsedStockpile.TryRemoveFood(ref food, 0f);
				if (food < -HoursWithoutFood * colony.FoodUsePerHour) {
					return false;
				}
			}
			if (job == null || Time.SecondsSinceStartDouble < state.cooldownUntil) {
				return true;
			}
			if (state.JobIsDone) {
				state.JobIsDone = false;
				goalIsStockpile = job.NeedsItems;
				goal = goalIsStockpile ? GetStockpileSpot() : job.JobLocation;
				if (!goal.IsValid) {
					// Nowhere to go yet (e.g. the field is not loaded): try again in a second.
					state.JobIsDone = true;
					state.SetCooldown(1.0);
					return true;
				}
				StartPath();
			}
			if (walking) {
				Walk();
				return true;
			}
			if (goalIsStockpile) {
				job.TakeItems(ref state);
			} else {
				job.Do(ref state);
			}
			if (state.hasIndicator) {
				state.hasIndicator = false;
				SetIndicatorState(state.indicator, state.indicatorTime, state.indicatorItem);
			}
			return true;
		}

		/// <summary> A spot to stand at the closest crate, or at the banner without crates. </summary>
		Vector3Int GetStockpileSpot()
		{
			Vector3Int crate = colony.GetClosestStockpileCrate(new Vector3Int(position));
			if (!crate.IsValid || global::AI.AI.CanStandAt(crate)) {
				return crate;
			}
			return global::AI.AI.SpotBeside(crate, crate.Add(0, 1, 0));
		}

		/// <summary> Finds a path to goal; without one (not loaded, blocked) the NPC walks straight there. </summary>
		void StartPath()
		{
			Vector3Int start = new Vector3Int(position);
			pathIndex = 0f;
			walking = start != goal;
			if (!walking) {
				return;
			}
			pathIsFake = !pathFinder.TryFindPath(start, goal).IsFullSuccess;
			if (pathIsFake) {
				pathFinder.SetFakePath(start, goal);
			}
		}

		void Walk()
		{
			float speed = WalkSpeed * NPCTracker.UpdateTimeReal;
			if (pathIsFake) {
				// A fake path has only its two ends, so the step is a share of the whole distance.
				speed /= Math.Max(1, (pathFinder.Goal - pathFinder.Start).Magnitude);
			} else if (!pathFinder.ValidMove(pathIndex)) {
				// A block changed on the way.
				StartPath();
				return;
			}
			Vector3Double next = position;
			if (!pathFinder.MovePath(ref next, ref pathIndex, true, speed)) {
				next = goal.VectorD;
				walking = false;
				pathFinder.ClearPath();
			}
			LookAt(next);
			SetPosition(next);
		}

		void SetPosition(Vector3Double newPosition)
		{
			Vector3Int chunkOld = new Vector3Int(position).ToChunk();
			Vector3Int chunkNew = new Vector3Int(newPosition).ToChunk();
			position = newPosition;
			if (chunkOld != chunkNew) {
				NPCTracker.UpdateNPCChunk(id, chunkOld, chunkNew);
			}
		}

		/// <summary> Shows an indicator above the NPC for time seconds, with an item type or 0. </summary>
		public void SetIndicatorState(NPCIndicatorType indicatorType, float time, ushort itemType)
		{
			using (ByteBuilder builder = ByteBuilder.Get()) {
				builder.Write((ushort)ClientMessageType.NPCIndicator);
				builder.Write(id);
				builder.Write((byte)indicatorType);
				builder.Write(time);
				builder.Write(itemType);
				NetworkWrapper.SendToAll(builder.ToArray());
			}
		}

		public void SendUpdate()
		{
			SendPosition(id, type, position, direction);
		}

		/// <summary> Sends id, type, position and facing to every player; zombies use it too. </summary>
		public static void SendPosition(int id, NPCType type, Vector3Double position, Vector3 direction)
		{
			using (ByteBuilder builder = ByteBuilder.Get()) {
				builder.Write((ushort)ClientMessageType.NPCPosition);
				builder.Write(id);
				builder.Write((byte)type);
				builder.Write(position.ToVector3);
				builder.Write(direction);
				NetworkWrapper.SendToAll(builder.ToArray());
			}
		}

		/// <summary>
		/// Leaves the colony; its job waits for another laborer. The tracker drops the NPC itself.
		/// </summary>
		public void OnDeath()
		{
			isValid = false;
			Job oldJob = job;
			ClearJob();
			if (oldJob != null && oldJob.IsValid) {
				JobTracker.Add(oldJob);
			}
			colony.RemoveNPC(this);
			using (ByteBuilder builder = ByteBuilder.Get()) {
				builder.Write((ushort)ClientMessageType.NPCRemoval);
				builder.Write(id);
				NetworkWrapper.SendToAll(builder.ToArray());
			}
		}

		/// <summary> The type is not saved: the NPC's job hands it back by id when jobs load. </summary>
		public JSONNode GetJSON()
		{
			return new JSONNode(NodeType.Object)
				.SetAs("id", id)
				.SetChild("position", position)
				.SetAs("food", food)
				.SetChild("inventory", inventory.GetJSON());
		}
	}
}
