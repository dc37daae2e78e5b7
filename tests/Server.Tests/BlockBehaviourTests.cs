using System.IO;
using System.Threading;
using BlockTypes.Builtin;
using Welremex;
using Xunit;
using static Server.Tests.TestWorld;

namespace Server.Tests {
	/// <summary>
	/// Block behaviour through ServerManager's block functions on a started world: crops, saplings,
	/// leaves, water, torches, and the item type lookup of a saved world. Each test builds on its own
	/// chunk in the sky above the spawn, where the generator leaves air; a connected player there
	/// keeps those chunks loaded.
	/// </summary>
	public class BlockBehaviourTests {
		static readonly NetworkID player = new NetworkID(new Steamworks.CSteamID(76561197960265729UL));

		public BlockBehaviourTests() {
			EnsureStarted();
			if (!Players.GetPlayer(player).IsConnected) {
				Players.Connect(player);
			}
		}

		/// <summary> Test area n: 4 blocks into its own chunk, about 150 blocks above the spawn. </summary>
		static Vector3Int Area(int n) {
			Vector3Int spawn = TerrainGenerator.GetSpawnLocation();
			return new Vector3Int(spawn.x + 32 * n, spawn.y + 150, spawn.z).ToChunk().Add(4, 4, 4);
		}

		static void MakeNight() {
			while (TimeCycle.IsDay) {
				TimeCycle.AddTime(1f);
			}
		}

		[Fact]
		public void WheatGrowsToStageTwoThroughTheBlockTracker() {
			Vector3Int soil = Area(0);
			Vector3Int crop = soil.Add(0, 1, 0);
			Load(soil);
			Set(soil, BuiltinBlocks.Dirt);
			// Growth counts only at night; the first update records the time.
			MakeNight();
			Set(crop, BuiltinBlocks.WheatStage1);
			Assert.NotNull(UpdatableBlocks.BlockTracker.Get<UpdatableBlocks.Wheat>(crop));

			Thread.Sleep(4100);
			UpdatableBlocks.BlockTracker.Update();
			Assert.Equal(BuiltinBlocks.WheatStage1, TypeAt(crop));
			// Half a night at the slowest growth speed is past GrowthTime1.
			TimeCycle.AddTime(5.5f);
			Assert.False(TimeCycle.IsDay);
			Thread.Sleep(4100);
			UpdatableBlocks.BlockTracker.Update();
			Assert.Equal(BuiltinBlocks.WheatStage2, TypeAt(crop));

			// Harvested and planted again: the new wheat stays tracked when the old one's update comes.
			Set(crop, 0);
			Set(crop, BuiltinBlocks.WheatStage1);
			Thread.Sleep(4100);
			UpdatableBlocks.BlockTracker.Update();
			Assert.NotNull(UpdatableBlocks.BlockTracker.Get<UpdatableBlocks.Wheat>(crop));
		}

		[Fact]
		public void SaplingGrowsIntoATree() {
			Vector3Int soil = Area(1);
			Vector3Int sapling = soil.Add(0, 1, 0);
			Load(soil);
			Set(soil, BuiltinBlocks.Dirt);
			Set(sapling, BuiltinBlocks.Sapling);
			Assert.NotNull(UpdatableBlocks.BlockTracker.Get<UpdatableBlocks.Sapling>(sapling));

			UpdatableBlocks.Sapling tree = new UpdatableBlocks.Sapling(sapling);
			Assert.True(tree.Update()); // reads the type
			Assert.True(tree.Update()); // records the time
			TimeCycle.AddTime(11f);
			Assert.False(tree.Update()); // grown, no longer tracked
			Assert.Equal(BuiltinBlocks.LogTemperate, TypeAt(sapling));
			Assert.Equal(BuiltinBlocks.LogTemperate, TypeAt(sapling.Add(0, 2, 0)));
			Assert.Equal(BuiltinBlocks.LeavesTemperate, TypeAt(sapling.Add(1, 2, 1)));
			Assert.Equal(BuiltinBlocks.LeavesTemperate, TypeAt(sapling.Add(0, 3, 0)));
		}

		[Fact]
		public void RemovingALogDecaysTheLeavesWithNoOtherLogNear() {
			Vector3Int logA = Area(2);
			Vector3Int logB = logA.Add(10, 0, 0);
			Load(logA);
			Load(logB);
			Set(logA, BuiltinBlocks.LogTemperate);
			Set(logB, BuiltinBlocks.LogTemperate);
			// A row of leaves from A towards B; the two nearest B stay held by it.
			for (int i = 1; i <= 3; i++) {
				Set(logA.Add(i, 0, 0), BuiltinBlocks.LeavesTemperate);
			}
			for (int i = 7; i <= 9; i++) {
				Set(logA.Add(i, 0, 0), BuiltinBlocks.LeavesTemperate);
			}
			Set(logA.Add(0, 1, 0), BuiltinBlocks.LeavesTemperate);

			Set(logA, 0);

			Assert.Equal(0, TypeAt(logA));
			Assert.Equal(0, TypeAt(logA.Add(1, 0, 0)));
			Assert.Equal(0, TypeAt(logA.Add(3, 0, 0)));
			Assert.Equal(0, TypeAt(logA.Add(0, 1, 0)));
			Assert.Equal(BuiltinBlocks.LeavesTemperate, TypeAt(logA.Add(7, 0, 0)));
			Assert.Equal(BuiltinBlocks.LeavesTemperate, TypeAt(logA.Add(9, 0, 0)));
		}

		[Fact]
		public void WaterSpreadsIntoAir() {
			ushort stone = Index("stone");
			ushort water = Index("water");
			Vector3Int floor = Area(3);
			Load(floor);
			for (int x = -1; x <= 1; x++) {
				Set(floor.Add(x, 0, 0), stone);
			}
			Vector3Int source = floor.Add(0, 1, 0);
			Set(source, water);

			Thread.Sleep(600);
			Water.Tick();
			// Standing on stone it flows to the sides, not up.
			Assert.Equal(water, TypeAt(source.Add(1, 0, 0)));
			Assert.Equal(water, TypeAt(source.Add(0, 0, 1)));
			Assert.Equal(0, TypeAt(source.Add(0, 1, 0)));

			// Over the edge of the floor it falls.
			Thread.Sleep(600);
			Water.Tick();
			Assert.Equal(water, TypeAt(source.Add(0, -1, 1)));
		}

		[Fact]
		public void ATorchFallsWithItsLastSupport() {
			ushort stone = Index("stone");
			ushort torch = Index("torch");
			Vector3Int below = Area(4);
			Load(below);
			Vector3Int torchA = below.Add(0, 1, 0);
			Set(below, stone);
			Set(torchA, torch);
			// A second torch also has a wall beside it.
			Vector3Int belowB = below.Add(4, 0, 0);
			Vector3Int torchB = belowB.Add(0, 1, 0);
			Set(belowB, stone);
			Set(torchB.Add(1, 0, 0), stone);
			Set(torchB, torch);

			Set(below, 0);
			Set(belowB, 0);

			Assert.Equal(0, TypeAt(torchA));
			Assert.Equal(torch, TypeAt(torchB));
		}

		[Fact]
		public void ASavedWorldKeepsItsIndices() {
			ushort dirt = BuiltinBlocks.Dirt;
			string other = "blockbehaviourlookup";
			string lookupFile = "gamedata/savegames/" + other + "/indexlookup.json";
			Directory.CreateDirectory(Path.GetDirectoryName(lookupFile));
			File.WriteAllText(lookupFile, "[\"water\", \"stone\", \"gone\"]");
			// The server's handlers take each type once; they keep what they have from the started world.
			var handlers = ItemTypes.OnProcessType.ToArray();
			ItemTypes.OnProcessType.Clear();
			try {
				ItemTypes.ReadTypes(other, false);
				Assert.Equal(1, Index("water"));
				Assert.Equal(2, Index("stone"));
				Assert.Equal("gone", ItemTypes.IndexLookup.GetName(3));
				// Types the lookup lacks come after, in file order.
				Assert.True(Index("grass") > 3);
				Assert.Contains("\"grass\"", File.ReadAllText(lookupFile));
			} finally {
				// Back to the started world's own lookup.
				ItemTypes.ReadTypes(ServerManager.WorldName, false);
				ItemTypes.OnProcessType.AddRange(handlers);
				Directory.Delete("gamedata/savegames/" + other, true);
			}
			Assert.Equal(dirt, Index("dirt"));
		}
	}
}
