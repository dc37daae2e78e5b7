using System;
using System.Collections.Generic;
using System.Reflection;
using AI;
using NPC;
using Steamworks;
using Welremex;
using Welremex.Threading;
using Xunit;
using Vector3 = UnityEngine.Vector3;
using static Server.Tests.TestWorld;

namespace Server.Tests {
	/// <summary>
	/// Zombies and arrows on the started world, in the scene the host program makes, driven as
	/// UnityWrapper.Update and Unity's physics drive them. All on the ground west of the spawn; each
	/// test's zombies, colonists, blocks, clock and monster settings are undone when it ends.
	/// </summary>
	public class ZombieTests : IDisposable {
		static Vector3Int BannerSpot { get { return Ground(-26, 8); } }
		/// <summary> Six blocks east of the banner, in the same chunk. </summary>
		static Vector3Int ZombieSpot { get { return Ground(-20, 8); } }

		readonly RecordingNetwork network = new RecordingNetwork();
		readonly List<NetworkID> owners = new List<NetworkID>();
		readonly List<Vector3Int> placed = new List<Vector3Int>();
		readonly bool zombiesEnabled;
		readonly bool monstersDayTime;
		float skippedHours;

		public ZombieTests() {
			EnsureStarted();
			AI.AI.Initialize(); // as UnityWrapper.Start does
			zombiesEnabled = ServerManager.WorldSettings.ZombiesEnabled;
			monstersDayTime = ServerManager.WorldSettings.MonstersDayTime;
			if (UnityWrapper.Instance == null) {
				// The scene's server with its prototypes; Start would set it first (and read the command line).
				// The world is started and updated by the tests, so the server and the window get no Unity
				// messages: their objects are inactive. The host's frames move the arrows and bodies.
				ServerHost.Program.CreateScene().gameObject.SetActive(false);
				UnityWrapper server = UnityEngine.Object.FindObjectsOfType<UnityWrapper>()[0];
				server.gameObject.SetActive(false);
				typeof(UnityWrapper).GetField("_Instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, server);
			}
			SetNetwork(network);
		}

		public void Dispose() {
			foreach (NetworkID owner in owners) {
				ZombieTracker.KillAllZombies(owner);
				NPCTracker.RemoveAll(owner);
				Players.Disconnect(owner);
			}
			ZombieTracker.Update(); // drops the ragdolled zombies
			foreach (Vector3Int position in placed) {
				ServerManager.TrySetBlock(position, 0, NetworkID.Invalid, true);
			}
			ServerManager.WorldSettings.ZombiesEnabled = zombiesEnabled;
			ServerManager.WorldSettings.MonstersDayTime = monstersDayTime;
			TimeCycle.AddTime(-skippedHours);
			SetNetwork(null);
		}

		/// <summary> A connected player standing at at. </summary>
		NetworkID Owner(int n, Vector3Int at) {
			NetworkID id = new NetworkID(new CSteamID(0x0110000100000A00UL + (ulong)n));
			Players.Connect(id);
			Players.GetPlayer(id).Position = at.VectorD;
			owners.Add(id);
			return id;
		}

		/// <summary> TestWorld's colonist, whose banner and bed go when the test ends. </summary>
		NPCBase Colonist(NetworkID owner, Vector3Int at) {
			placed.Add(at);
			placed.Add(at.Add(0, 0, 2));
			return TestWorld.Colonist(owner, at);
		}

		/// <summary> A zombie at the zombie spot, walking to the banner spot. </summary>
		static Zombie NewZombie(NetworkID owner) {
			PathFinder finder = new PathFinder();
			Assert.True(finder.TryFindPath(ZombieSpot, BannerSpot).IsFullSuccess);
			return Zombie.New(finder, owner);
		}

		/// <summary> Runs the host's frames (FixedUpdate, Unity's physics step, Update) until done, for at most five seconds of frames. </summary>
		static void Frames(Func<bool> done) {
			for (int i = 0; i < 5 * UnityEngine.Application.targetFrameRate && !done(); i++) {
				ServerHost.Program.Frame();
			}
			Assert.True(done());
		}

		/// <summary> The projectile messages (New, Hit or Discard) sent to id. </summary>
		List<byte[]> Projectile(NetworkID id, WeaponProjectileMessageType type) {
			return network.To(id, NetworkMessageTypes.AnimationMessage).FindAll((p) => p[2] == (byte)AnimationMessageType.NPCProjectile && p[3] == (byte)type);
		}

		void SkipTo(bool day) {
			while (TimeCycle.IsDay != day) {
				TimeCycle.AddTime(1f);
				skippedHours += 1f;
			}
		}

		/// <summary> Runs the spawner until it spawned a zombie for owner; returns it. </summary>
		static Zombie Spawn(NetworkID owner) {
			Zombie zombie = null;
			Run(() => {
				ZombieSpawner.Update();
				foreach (NPCBodyIdentifier body in UnityEngine.Object.FindObjectsOfType<NPCBodyIdentifier>()) {
					if (ZombieTracker.TryGetID(new Vector3Int(body.transform.position).ToChunk(), body.ID, out zombie) && zombie.OriginalGoal == owner) {
						return true;
					}
				}
				return false;
			});
			Assert.Equal(1, ZombieTracker.ZombiesPerPlayer(owner));
			return zombie;
		}

		/// <summary> Runs the spawner for 50 frames; returns how many zombies walk to owner's banner then. </summary>
		static int SpawnerFrames(NetworkID owner) {
			for (int i = 0; i < 50; i++) {
				ZombieSpawner.Update();
				ThreadManager.ExecuteMainThread();
			}
			return ZombieTracker.ZombiesPerPlayer(owner);
		}

		[Fact]
		public void AtNightWithMonstersOnAZombieSpawnsWithAPathToTheBannerAndByDayOnlyWithMonstersDay() {
			NetworkID owner = Owner(1, BannerSpot);
			// Path data from the banner to 75 blocks and more west of it, where zombies spawn; a path search
			// stops at the first area beside its way without path data, so with a margin of two chunks.
			LoadBox(new Vector3Int(-160, 0, -48), new Vector3Int(16, 64, 64));
			Colonist(owner, BannerSpot);
			ServerManager.WorldSettings.ZombiesEnabled = true;
			ServerManager.WorldSettings.MonstersDayTime = true;
			SkipTo(true);
			Spawn(owner).Ragdoll();
			ZombieTracker.Update();
			ServerManager.WorldSettings.MonstersDayTime = false;
			Assert.Equal(0, SpawnerFrames(owner));

			SkipTo(false);
			Zombie zombie = Spawn(owner);
			PathFinder path = (PathFinder)typeof(Zombie).GetField("pathFinder", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(zombie);
			Assert.True(path.IsFromTo(new Vector3Int(zombie.Position), BannerSpot));
			Assert.True((new Vector3Int(zombie.Position) - BannerSpot).MaxPartAbs >= 75);
			Assert.Equal(1, SpawnerFrames(owner)); // one zombie per colonist
		}

		[Fact]
		public void AZombieWalksToTheColonistItReachesAndKillsItThenHitsThePlayer() {
			NetworkID owner = Owner(2, BannerSpot);
			Ready(BannerSpot);
			NPCBase npc = Colonist(owner, BannerSpot);
			Players.Player player = Players.GetPlayer(owner);
			float health = player.Health;
			ZombieTracker.Update(); // the frame before the zombie's first
			Zombie zombie = NewZombie(owner);
			Run(() => {
				ZombieTracker.Update();
				return !npc.IsValid;
			});
			Assert.True((zombie.Position - BannerSpot.VectorD).magnitude < 2);
			Assert.False(NPCTracker.Contains(npc.ID));
			Assert.Equal(0, Colony.Get(owner).FollowerCount);
			Assert.Equal(health, player.Health);

			Run(() => {
				ZombieTracker.Update();
				return player.Health < health;
			});
			Assert.Equal(health - 10f, player.Health);
		}

		[Fact]
		public void AShotArrowFliesAlongTheShotAndRagdollsTheZombieWhoseBodyItEnters() {
			NetworkID owner = Owner(3, BannerSpot);
			NetworkID other = Owner(4, BannerSpot);
			Ready(ZombieSpot);
			Zombie zombie = NewZombie(owner);
			Vector3 from = ZombieSpot.Add(0, 1, -3).Vector;
			Process(owner, ServerMessageType.NewProjectile, (b) => { b.Write(from); b.Write(Vector3.forward); });
			Assert.Single(Projectile(owner, WeaponProjectileMessageType.New));
			Assert.Single(Projectile(other, WeaponProjectileMessageType.New));
			Arrow arrow = Array.Find(UnityEngine.Object.FindObjectsOfType<Arrow>(), (a) => a.gameObject.activeSelf && a.transform.position == from);

			ServerHost.Program.Frame();
			Assert.True(arrow.transform.position.z > from.z && System.Math.Abs(arrow.transform.position.x - from.x) < 1E-3f);
			Frames(() => !zombie.IsValid);
			foreach (NetworkID id in new[] { owner, other }) {
				Assert.Equal(zombie.ID, BitConverter.ToInt32(network.To(id, (ushort)ClientMessageType.NPCRagdoll)[0], 2));
				byte[] hit = Projectile(id, WeaponProjectileMessageType.Hit)[0];
				Assert.Equal(BitConverter.ToInt32(Projectile(id, WeaponProjectileMessageType.New)[0], 4), BitConverter.ToInt32(hit, 4));
				Assert.Equal(zombie.ID, BitConverter.ToInt32(hit, 8));
			}
			Assert.False(arrow.gameObject.activeSelf);

			NPCBodyIdentifier body = Array.Find(UnityEngine.Object.FindObjectsOfType<NPCBodyIdentifier>(), (b) => b.ID == zombie.ID);
			ZombieTracker.Update();
			Assert.False(ZombieTracker.Contains(zombie.ID));
			Assert.DoesNotContain(body, UnityEngine.Object.FindObjectsOfType<NPCBodyIdentifier>());
		}

		[Fact]
		public void AnArrowShotDownIsDiscardedInTheGroundOrInABodyThatIsNoZombie() {
			NetworkID owner = Owner(5, BannerSpot);
			Load(BannerSpot.Add(0, -3, 0));
			Load(BannerSpot.Add(0, 3, 0));
			Vector3 from = BannerSpot.Add(0, 3, 0).Vector;
			Action<ByteBuilder> shotDown = (b) => { b.Write(from); b.Write(new Vector3(0f, -1f, 0f)); };
			Process(owner, ServerMessageType.NewProjectile, shotDown);
			ServerHost.Program.Frame();
			Assert.Empty(Projectile(owner, WeaponProjectileMessageType.Discard));
			Frames(() => Projectile(owner, WeaponProjectileMessageType.Discard).Count > 0);
			Assert.Single(Projectile(owner, WeaponProjectileMessageType.Discard));

			UnityEngine.GameObject post = new UnityEngine.GameObject("post", typeof(UnityEngine.Collider));
			post.transform.position = BannerSpot.Add(0, 1, 0).Vector;
			try {
				Process(owner, ServerMessageType.NewProjectile, shotDown);
				Arrow arrow = Array.Find(UnityEngine.Object.FindObjectsOfType<Arrow>(), (a) => a.gameObject.activeSelf && a.transform.position == from);
				Frames(() => Projectile(owner, WeaponProjectileMessageType.Discard).Count > 1);
				Assert.True(arrow.transform.position.y > BannerSpot.y + 0.5f); // in the post, above the ground
			} finally {
				UnityEngine.Object.Destroy(post);
			}
		}
	}
}
