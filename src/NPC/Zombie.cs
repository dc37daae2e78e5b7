using System.Collections.Generic;
using AI;
using Welremex;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

namespace NPC
{
	/// <summary>
	/// A monster walking its path to a colony's banner, where it stays. On the way and there it kills
	/// the colonists it reaches and hits the players it reaches. Its body on the Unity side carries an
	/// NPCBodyIdentifier so arrows find it; a ragdolled zombie is dropped on the tracker's next update.
	/// Also the equality comparer (by ID) of the tracker's set.
	/// </summary>
	public class Zombie : IEqualityComparer<Zombie>
	{
		/// <summary> Path entries (blocks) walked per second. </summary>
		const float WalkSpeed = 3f;
		/// <summary> Colonists and players closer than this many blocks are reached. </summary>
		const int AttackRange = 2;
		const float PlayerDamage = 10f;
		const double SecondsBetweenAttacks = 1.0;

		int id;
		NetworkID originalGoal;
		PathFinder pathFinder;
		float pathIndex;
		Vector3Double position;
		UnityEngine.Vector3 direction = UnityEngine.Vector3.forward;
		bool isValid;
		GameObject body;
		double nextAttack;

		/// <summary> An empty zombie: the comparer, or a key to look up by ID. </summary>
		public Zombie() {
		}

		/// <summary> A zombie at the start of finder's path, which leads to owner's banner. </summary>
		public static Zombie New(PathFinder finder, NetworkID owner) {
			Zombie zombie = new Zombie();
			zombie.id = ZombieID.GetNext();
			zombie.originalGoal = owner;
			zombie.pathFinder = finder;
			zombie.position = finder.Start.VectorD;
			zombie.isValid = true;
			zombie.body = UnityEngine.Object.Instantiate(UnityWrapper.Instance.NPCPrototype);
			zombie.body.GetComponent<NPCBodyIdentifier>().SetIdentifier(NPCBodyIdentifier.BodyType.Zombie, zombie.id);
			zombie.body.transform.position = zombie.position.ToVector3;
			zombie.body.SetActive(true);
			ZombieTracker.Add(zombie);
			return zombie;
		}

		public int ID { get { return id; } }

		/// <summary> The owner of the banner the zombie walks to. </summary>
		public NetworkID OriginalGoal { get { return originalGoal; } }

		public Vector3Double Position { get { return position; } }

		/// <summary> False once ragdolled or discarded. </summary>
		public bool IsValid { get { return isValid; } }

		public void InternalSetID(int id) {
			this.id = id;
		}

		/// <summary> Walks and attacks; false when the zombie is to be discarded (ragdolled, or its path broke). </summary>
		public bool Update() {
			if (!isValid || !pathFinder.ValidMove(pathIndex)) {
				return false;
			}
			Vector3Double next = position;
			// At the end of the path (the banner) MovePath moves no more: the zombie waits there.
			if (pathFinder.MovePath(ref next, ref pathIndex, true, WalkSpeed * ZombieTracker.deltaUpdate)) {
				UnityEngine.Vector3 look = (next - position).ToVector3;
				look.y = 0f;
				if (look.magnitude > 0f) {
					direction = look.normalized;
				}
				SetPosition(next);
			}
			if (Welremex.Time.SecondsSinceStartDouble >= nextAttack) {
				Attack();
			}
			return true;
		}

		void SetPosition(Vector3Double newPosition) {
			Vector3Int chunkOld = new Vector3Int(position).ToChunk();
			Vector3Int chunkNew = new Vector3Int(newPosition).ToChunk();
			position = newPosition;
			body.transform.position = position.ToVector3;
			if (chunkOld != chunkNew) {
				ZombieTracker.UpdateZombieChunk(chunkOld, chunkNew, id);
			}
		}

		/// <summary> Colonists have no health: a reached one dies. A reached player loses PlayerDamage. </summary>
		void Attack() {
			NPCBase npc;
			if (NPCTracker.TryGetNear(position, AttackRange, out npc)) {
				npc.OnDeath();
				NPCTracker.Remove(npc);
				nextAttack = Welremex.Time.SecondsSinceStartDouble + SecondsBetweenAttacks;
				return;
			}
			Players.Player player;
			double distanceSqr;
			if (Players.FindClosestAlive(position, out player, out distanceSqr) && distanceSqr < AttackRange * AttackRange) {
				Players.TakeHit(player.ID, PlayerDamage, true);
				nextAttack = Welremex.Time.SecondsSinceStartDouble + SecondsBetweenAttacks;
			}
		}

		/// <summary> Killed: clients ragdoll its body, and the tracker drops it on its next update. </summary>
		public void Ragdoll() {
			SetInvalid(ClientMessageType.NPCRagdoll);
		}

		/// <summary> Destroys the body; clients remove a zombie that was not ragdolled. </summary>
		public void OnDiscard() {
			UnityEngine.Object.Destroy(body);
			SetInvalid(ClientMessageType.NPCRemoval);
		}

		/// <summary> Only the first call tells the clients (message, id). </summary>
		void SetInvalid(ClientMessageType message) {
			if (!isValid) {
				return;
			}
			isValid = false;
			using (ByteBuilder builder = ByteBuilder.Get()) {
				builder.Write((ushort)message);
				builder.Write(id);
				NetworkWrapper.SendToAll(builder.ToArray());
			}
		}

		public void SendUpdate() {
			NPCBase.SendPosition(id, NPCType.Zombie, position, direction);
		}

		public bool Equals(Zombie a, Zombie b) {
			return a.id == b.id;
		}

		public int GetHashCode(Zombie zombie) {
			return zombie.id;
		}
	}
}
