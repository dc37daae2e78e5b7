using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using AI;
using BlockTypes.Builtin;
using NPC;
using Steamworks;
using Welremex;
using Xunit;
using Bounds = UnityEngine.Bounds;
using static Server.Tests.TestWorld;

namespace Server.Tests {
	/// <summary>
	/// Colonists and their jobs on the started world, driven as UnityWrapper.Update drives them. Each
	/// test has its own owner and spot: in the sky above the spawn, at the bottom of the world for the
	/// miner, on the ground for the path finder. Its NPCs die when it ends.
	/// </summary>
	public class NpcJobTests : IDisposable {
		readonly RecordingNetwork network = new RecordingNetwork();
		readonly List<NetworkID> owners = new List<NetworkID>();

		public NpcJobTests() {
			EnsureStarted();
			AI.AI.Initialize(); // as UnityWrapper.Start does
			SetNetwork(network);
		}

		public void Dispose() {
			foreach (NetworkID owner in owners) {
				NPCTracker.RemoveAll(owner);
				Players.Disconnect(owner);
			}
			SetNetwork(null);
		}

		/// <summary> A connected player standing at at, so the chunks there load. </summary>
		NetworkID Owner(int n, Vector3Int at) {
			NetworkID id = new NetworkID(new CSteamID(0x0110000100000700UL + (ulong)n));
			Players.Connect(id);
			Players.GetPlayer(id).Position = at.VectorD;
			owners.Add(id);
			return id;
		}

		/// <summary> Spot n in the sky above the spawn, 4 blocks into its own chunk. </summary>
		static Vector3Int Sky(int n) {
			Vector3Int spawn = TerrainGenerator.GetSpawnLocation();
			return new Vector3Int(spawn.x + 32 * n, spawn.y + 100, spawn.z - 64).ToChunk().Add(4, 4, 4);
		}

		/// <summary> Runs the frame's main-thread work, jobs and NPCs, as UnityWrapper.Update does, until done. </summary>
		static void Run(Func<bool> done) {
			TestWorld.Run(() => {
				JobTracker.Update();
				NPCTracker.Update();
				return done();
			});
		}

		/// <summary> The client's selection of the box min..max. </summary>
		static void Select(NetworkID owner, SelectionType type, Vector3Int min, Vector3Int max) {
			Bounds box = new Bounds();
			box.SetMinMax(min.Vector, max.Vector);
			Process(owner, ServerMessageType.SelectionMade, (b) => { b.Write((ushort)type); b.Write(box.center); b.Write(box.size); });
		}

		static void Delete(NetworkID owner, SelectionType type, Vector3Int min) {
			Process(owner, ServerMessageType.SelectionMade, (b) => { b.Write((ushort)type); b.Write(min); });
		}

		[Fact]
		public void RecruitingNeedsABannerAndAFreeBedAndCostsFood() {
			Vector3Int at = Sky(0);
			NetworkID owner = Owner(1, at);
			Load(at);
			Stockpile pile = Stockpile.GetStockPile(owner);
			float food = pile.TotalFood;
			Process(owner, ServerMessageType.AddLaborer, (b) => { });
			Set(at, Index("banner"), owner);
			Process(owner, ServerMessageType.AddLaborer, (b) => { });
			Assert.Equal(new[] {
				"<color=red>Could not recruit a new colonist; place a banner first.</color>",
				"<color=red>Could not recruit a new colonist; not enough free beds.</color>",
			}, network.ChatTo(owner));
			Assert.Equal(food, pile.TotalFood);

			NPCBase npc = Colonist(owner, at);
			Assert.Equal(1, Colony.Get(owner).FollowerCount);
			Assert.Equal(food - ServerManager.ServerVariables.LaborerCost, pile.TotalFood);
			Assert.Equal(at.VectorD, npc.Position);
			Assert.Equal(1, BitConverter.ToInt32(network.To(owner, 20)[0], 2));
		}

		[Fact]
		public void AWheatFarmerPlantsFromTheStockpileAndHarvestsIntoIt() {
			Vector3Int at = Sky(1);
			NetworkID owner = Owner(2, at);
			Ready(at);
			NPCBase npc = Colonist(owner, at);
			Stockpile pile = Stockpile.GetStockPile(owner);
			ushort seed = BuiltinBlocks.WheatStage1;
			// One seed for two cells: the second waits for the seed of the harvest, then the wheat is carried home.
			pile.Remove(new InventoryItem(seed, pile.AmountContained(seed) - 1));
			Vector3Int a = at.Add(2, 0, 0);
			Select(owner, SelectionType.WheatFarmer, a, a.Add(0, 0, 1));
			Assert.Equal(BuiltinBlocks.Dirt, TypeAt(a.Add(0, -1, 0)));

			Run(() => TypeAt(a) == seed);
			Assert.Equal(NPCType.WheatFarmer, npc.NPCType);
			Assert.Equal(0, pile.AmountContained(seed));
			Set(a, BuiltinBlocks.WheatStage3); // ripe, as growth leaves it
			Run(() => pile.AmountContained(Index("wheat")) == 1);
			Assert.Equal(seed, TypeAt(a));

			// Deleting the field makes the farmer a laborer again.
			Delete(owner, SelectionType.WheatFarmerDeletion, a);
			Assert.Equal(NPCType.Laborer, npc.NPCType);
		}

		[Fact]
		public void AMinerTakesItsPickaxeAndBringsInTheDropsOfTheTypeBelow() {
			Vector3Int spawn = TerrainGenerator.GetSpawnLocation();
			Vector3Int at = new Vector3Int(spawn.x, 0, spawn.z + 64).ToChunk().Add(4, 2, 4);
			NetworkID owner = Owner(3, at);
			Load(at);
			Vector3Int mine = at.Add(2, 0, 0);
			Set(mine.Add(0, -1, 0), BuiltinBlocks.InfiniteStone);
			Set(mine.Add(0, -2, 0), BuiltinBlocks.Dirt); // the world's floor below it is another type
			foreach (Vector3Int cell in new[] { at, at.Add(0, 0, 2), at.Add(1, 0, 2) }) {
				Set(cell, 0); // room in the stone for the banner and the bed
			}
			NPCBase npc = Colonist(owner, at);
			npc.Inventory.SetCapacity(1); // full after one drop, so it carries each one home
			Stockpile pile = Stockpile.GetStockPile(owner);
			pile.Add(BuiltinBlocks.PickAxe, 1);
			Select(owner, SelectionType.Miner, mine, mine);

			Run(() => pile.AmountContained(Index("stone")) > 0);
			Assert.Equal(NPCType.Miner, npc.NPCType);
			Assert.Equal(0, pile.AmountContained(BuiltinBlocks.PickAxe));

			// Over air (a type without drops) a cycle gives nothing and ends as any other.
			Load(Sky(9));
			Bounds overAir = new Bounds();
			overAir.SetMinMax(Sky(9).Vector, Sky(9).Vector);
			NPCBase.NPCState state = new NPCBase.NPCState { Inventory = new NPCInventory(1f) };
			new MinerAreaJob(overAir, owner, 0).Do(ref state);
			Assert.True(state.JobIsDone);
		}

		[Fact]
		public void AnOvenBakesFromTheStockpileUpToTheLimit() {
			Vector3Int at = Sky(2);
			NetworkID owner = Owner(4, at);
			Load(at);
			NPCBase npc = Colonist(owner, at);
			Stockpile pile = Stockpile.GetStockPile(owner);
			ushort bread = Index("bread");
			ushort wheat = Index("wheat");
			int fed = pile.AmountContained(bread) - 1;
			Run(() => pile.AmountContained(bread) == fed); // the laborer eats first
			RecipeLimits.SetLimit(owner, bread, fed + 1);
			pile.Add(wheat, 9);
			Set(at.Add(3, 0, 0), BuiltinBlocks.OvenUnlitXP, owner);

			Run(() => pile.AmountContained(bread) == fed + 1);
			Assert.Equal(NPCType.Baker, npc.NPCType);
			Assert.Equal(6, pile.AmountContained(wheat)); // one bread is one craft of three wheat
		}

		[Fact]
		public void PathsGoAroundAWallAndNotOutOfAClosedBox() {
			// All in one chunk of generated ground, so its path data needs only the chunks around it.
			Vector3Int spawn = TerrainGenerator.GetSpawnLocation();
			Vector3Int chunk = new Vector3Int(spawn.x + 40, 0, spawn.z).ToChunk();
			Vector3Int start = Ground(chunk.x + 2, chunk.z + 8);
			Vector3Int goal = Ground(chunk.x + 12, chunk.z + 8);
			Vector3Int inside = Ground(chunk.x + 4, chunk.z + 2);
			Owner(5, start);
			ushort stone = Index("stone");
			Ready(start);
			// A wall across the straight way, seven wide and higher than a step.
			for (int z = -3; z <= 3; z++) {
				for (int y = -1; y <= 3; y++) {
					Set(Ground(start.x + 5, start.z + z).Add(0, y, 0), stone);
				}
			}
			// Room to stand at both ends, were a tree there.
			foreach (Vector3Int end in new[] { start, start.Add(0, 1, 0), goal, goal.Add(0, 1, 0) }) {
				Set(end, 0);
			}
			// A box of stone around the two free cells of inside.
			for (int i = 0; i < 36; i++) {
				Vector3Int cell = inside.Add(i % 3 - 1, i / 9 - 1, i / 3 % 3 - 1);
				bool free = i % 3 == 1 && i / 3 % 3 == 1 && (i / 9 == 1 || i / 9 == 2);
				Set(cell, free ? (ushort)0 : stone);
			}

			PathFinder finder = new PathFinder();
			Run(() => finder.TryFindPath(start, goal).IsFullSuccess && AroundTheWall(finder, start));
			Run(() => finder.TryFindPath(inside, goal).Result == EPathFindingResult.NoPathPossible);
		}

		/// <summary> True when the path crosses the wall's row only past its ends. </summary>
		static bool AroundTheWall(PathFinder finder, Vector3Int start) {
			Vector3Double position = start.VectorD;
			float index = 0f;
			while (finder.MovePath(ref position, ref index, true, 1f)) {
				Vector3Int at = new Vector3Int(position);
				if (at.x == start.x + 5 && System.Math.Abs(at.z - start.z) <= 3) {
					return false;
				}
			}
			return true;
		}

		[Fact]
		public void PathsCrossAChunkBorderWhereBothChunksGotANewFloor() {
			// Air on both sides of the border, so neither chunk had a region there before. The near
			// chunk loads last, so it is built and handed over after all the chunks around it.
			Vector3Int at = Sky(6), near = at.Add(8, 0, 1), far = at.Add(15, 0, 1);
			Vector3Int last = near.ToChunk();
			Owner(9, at);
			List<Chunk> others = new List<Chunk>();
			for (int i = 0; i < 36; i++) {
				Vector3Int position = last.Add(i % 4 * 16 - 16, i / 4 % 3 * 16 - 16, i / 12 * 16 - 16);
				if (position != last) {
					others.Add(World.GetOrLoadChunk(position));
				}
			}
			Run(() => others.TrueForAll((chunk) => chunk.AIState != ChunkState.None));
			LoadBox(last.Add(-16, -16, -16), last.Add(32, 16, 16));
			Run(() => !AI.AI.IsBusy());
			ushort stone = Index("stone");
			for (int x = 8; x < 16; x++) {
				for (int z = 0; z < 3; z++) {
					Set(at.Add(x, -1, z), stone);
				}
			}
			// A long frame: the AI thread builds both chunks before the main thread hands over either.
			System.Threading.Thread.Sleep(1500);
			Run(() => AI.AI.CanStandAt(near) && AI.AI.CanStandAt(far) && !AI.AI.IsBusy());
			PathFinder finder = new PathFinder();
			Assert.True(finder.TryFindPath(near, far).IsFullSuccess);
			Assert.True(finder.TryFindPath(far, near).IsFullSuccess);
		}

		[Fact]
		public void AreaDataListsEachKindOfAreaOfItsOwnerUntilDeleted() {
			Vector3Int at = Sky(3);
			NetworkID owner = Owner(6, at);
			NetworkID other = Owner(7, at);
			Load(at);
			// In the order of the data: wheat, forestry, mine, flax; the deletion is the next member.
			SelectionType[] kinds = { SelectionType.WheatFarmer, SelectionType.Forester, SelectionType.Miner, SelectionType.FlaxFarmer };
			byte[] areaTypes = { 2, 1, 4, 3 };
			for (int i = 0; i < 4; i++) {
				Select(owner, kinds[i], at.Add(3 * i, 0, 0), at.Add(3 * i + 1, 0, 2));
			}
			// The wheat field's centre and size come first.
			using (ByteReader reader = ByteReader.Get(AssertAreas(owner, areaTypes, 1), 7)) {
				Assert.Equal(new UnityEngine.Vector3(at.x + 0.5f, at.y, at.z + 1f), reader.ReadVector3Single());
				Assert.Equal(new UnityEngine.Vector3(1f, 0f, 2f), reader.ReadVector3Single());
			}
			AssertAreas(other, areaTypes, 0);

			for (int i = 0; i < 4; i++) {
				Delete(owner, kinds[i] + 1, at.Add(3 * i, 0, 0));
			}
			AssertAreas(owner, areaTypes, 0);
		}

		/// <summary> Asks for the area data of owner: each kind in turn, a type byte, count areas of 24 bytes. </summary>
		byte[] AssertAreas(NetworkID owner, byte[] areaTypes, int count) {
			Process(owner, ServerMessageType.RequestAreaData, (b) => { });
			byte[] packet = network.Last(owner, 14);
			int offset = 2;
			foreach (byte type in areaTypes) {
				Assert.Equal(type, packet[offset]);
				Assert.Equal(count, BitConverter.ToInt32(packet, offset + 1));
				offset += 5 + 24 * count;
			}
			Assert.Equal(packet.Length, offset);
			return packet;
		}

		[Fact]
		public void ColonistsAndTheirJobsSurviveSaveAndLoad() {
			Vector3Int at = Sky(4);
			NetworkID owner = Owner(8, at);
			Load(at);
			NPCBase npc = Colonist(owner, at);
			Vector3Int field = at.Add(2, 0, 0);
			Select(owner, SelectionType.WheatFarmer, field, field);
			Run(() => npc.NPCType == NPCType.WheatFarmer);
			ushort wheat = Index("wheat");
			npc.Inventory.Add(wheat, 2);

			// Every test's NPCs die when it ends, so the saved NPCs are this one alone.
			RunQuitSteps("Saving npcs", "Saving farmerAreaJobs");
			// Gone as after quitting, then loaded as at the next start.
			WheatFarmerJobTracker.Remove(field);
			NPCTracker.RemoveAll(owner);
			NPCTracker.Load();
			WheatFarmerJobTracker.Load();

			NPCBase loaded;
			Assert.True(NPCTracker.TryGetNPC(npc.ID, out loaded));
			Assert.NotSame(npc, loaded);
			Assert.Equal(NPCType.WheatFarmer, loaded.NPCType);
			Assert.Equal(npc.Position, loaded.Position);
			Assert.Equal(2, loaded.Inventory.GetAmount(wheat));
			Assert.Equal(1, Colony.Get(owner).FollowerCount);
			Assert.Equal(1, WheatFarmerJobTracker.GetCount(owner));
			Assert.Equal(0, JobTracker.GetCount(owner));
		}

		/// <summary> Runs the steps registered to run at quit that have these descriptions. </summary>
		static void RunQuitSteps(params string[] descriptions) {
			foreach (object step in (IList)typeof(General.Application).GetField("quitSteps", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)) {
				if (Array.IndexOf(descriptions, step.GetType().GetField("description").GetValue(step)) >= 0) {
					((Action)step.GetType().GetField("action").GetValue(step))();
				}
			}
		}
	}
}
