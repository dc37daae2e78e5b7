using Welremex;
using Welremex.JSON;
using NPC;

/// <summary>
/// A placed quiver makes a guard: its NPC stands by the quiver and shoots an arrow at the closest
/// zombie it can see within Range, once every TimeBetweenJobs.
/// </summary>
public class QuiverJob : Job
{
	const int Range = 20;

	/// <summary> Where the arrow leaves the guard and hits the zombie, as ZombieTracker.Find sees. </summary>
	static readonly UnityEngine.Vector3 ChestHeight = new UnityEngine.Vector3(0f, 1f, 0f);

	public QuiverJob(Vector3Int position, NetworkID id, int npcID) {
		InitializeJob(id, position, npcID);
	}

	public QuiverJob(NetworkID owner, JSONNode node) {
		InitializeJob(owner, (Vector3Int)node["position"], node.GetAs<int>("npcID"));
	}

	public override float TimeBetweenJobs { get { return 2f; } }
	public override NPCType NeedsNPCType { get { return NPCType.Guard; } }

	/// <summary>
	/// The quiver has no facing: the guard stands at the first spot beside it (level or one up)
	/// where it can stand, else on the block itself.
	/// </summary>
	public override Vector3Int JobLocation { get { return AI.AI.SpotBeside(position, position); } }

	public override JSONNode GetJSON() {
		return base.GetJSON().SetChild("position", position);
	}

	/// <summary>
	/// The guard stays at its spot (JobIsDone stays false); the arrow is aimed at where the zombie
	/// is now.
	/// </summary>
	public override void Do(ref NPCBase.NPCState stateNPC) {
		if (CheckTime()) {
			stateNPC.JobIsDone = false;
			Vector3Double from = usedNPC.Position + ChestHeight;
			Zombie zombie = ZombieTracker.Find(new Vector3Int(from), Range);
			if (zombie != null) {
				Vector3Double target = zombie.Position + ChestHeight;
				usedNPC.LookAt(target);
				Arrow.New(from, target, UnityEngine.Vector3.zero);
			}
		}
	}
}
