using System;
using Welremex;
using Xunit;
using static Server.Tests.TestWorld;

namespace Server.Tests {
	/// <summary>
	/// The world on the started test world: chunks generated from the seed with their trees, chunks
	/// put into their region files and read back, and the settings of the new world. A connected
	/// player at the spawn keeps the chunks there loading.
	/// </summary>
	public class WorldTests : IDisposable {
		static readonly NetworkID player = new NetworkID(new Steamworks.CSteamID(0x0110000100000900UL));

		public WorldTests() {
			EnsureStarted();
			Players.Connect(player);
			Players.GetPlayer(player).Position = TerrainGenerator.GetSpawnLocation().VectorD;
		}

		public void Dispose() {
			Players.Disconnect(player);
		}

		/// <summary> The block types of a chunk, by Vector3Byte.Index. </summary>
		static ushort[] Types(Chunk chunk) {
			ushort[] types = new ushort[4096];
			for (int i = 0; i < types.Length; i++) {
				types[i] = chunk.Data[i];
			}
			return types;
		}

		/// <summary> The loaded chunk holding a position, once filled. </summary>
		static Chunk LoadedChunk(Vector3Int position) {
			Load(position);
			return World.GetChunk(position.ToChunk());
		}

		[Fact]
		public void TheSameSeedGivesTheSameChunk() {
			Vector3Int spawn = TerrainGenerator.GetSpawnLocation();
			Vector3Int ground = spawn.Add(0, -1, 0);
			Chunk first = LoadedChunk(ground);
			// Never changed, so nothing of it is in its region: loaded again, it is generated again.
			Assert.False(first.IsDirty);
			World.Unload(first.Position);
			Chunk second = LoadedChunk(ground);

			Assert.NotSame(first, second);
			Assert.Equal(Types(first), Types(second));
			Assert.NotEqual(0, TypeAt(ground));
		}

		[Fact]
		public void TreesStandOnGeneratedGround() {
			Vector3Int spawn = TerrainGenerator.GetSpawnLocation();
			ushort log = Index("logtemperate");
			ushort grass = Index("grass");
			int trees = 0;
			for (int x = -32; x <= 32; x++) {
				for (int z = -32; z <= 32; z++) {
					for (int y = -20; y <= 20; y++) {
						Vector3Int position = spawn.Add(x, y, z);
						if (TypeAt(position) != log) {
							continue;
						}
						// Each trunk's lowest log stands on the grass of its column.
						ushort below = TypeAt(position.Add(0, -1, 0));
						if (below != log) {
							Assert.Equal(grass, below);
							trees++;
						}
					}
				}
			}
			Assert.True(trees > 0, "no tree near the spawn");
		}

		[Fact]
		public void AChunkSavedIntoItsRegionFileReadsBackTheSame() {
			Vector3Int spawn = TerrainGenerator.GetSpawnLocation();
			int x = spawn.x - 100;
			int z = spawn.z;
			Vector3Int ground = new Vector3Int(x, TerrainGenerator.GetHeight(x, z) - 1, z);
			ushort stone = Index("stone");
			Chunk chunk = LoadedChunk(ground);
			Set(ground, stone);
			Assert.True(chunk.IsDirty);

			// As ServerManager.SaveWorld, without stopping the saver the running world still needs.
			World.SaveAll();
			ServerManager.fileSaver.QueueJob(FileSaver.JobType.SaveAllRegions, Vector3Int.zero);
			Run(() => ServerManager.fileSaver.QueuedJobCount == 0);
			Assert.False(chunk.IsDirty);

			// The region read anew from its file, as on the next start.
			Vector3Int p = chunk.Position;
			FileSaver.FileRegion region = new FileSaver.FileRegion(new Vector3Int(p.x >> 8, p.y >> 8, p.z >> 8), ServerManager.WorldName);
			Chunk reloaded = new Chunk(p);
			Assert.True(region.FillChunk(reloaded));
			Assert.Equal(Types(chunk), Types(reloaded));
			Assert.Equal(stone, reloaded.GetTypeAt(ground.ToChunkLocal()));
		}

		[Fact]
		public void TheSettingsOfANewWorldAreWrittenAndReadBack() {
			WorldSettings read = new WorldSettings(ServerManager.WorldName);

			Assert.Equal(42, read.SeedA);
			Assert.Equal(TimeCycle.variables.StartDate, read.Time);
			// The test world starts with monsters off: written false over the default true.
			Assert.False(read.ZombiesEnabled);
			Assert.NotEmpty(read.InitialStockpile);
			Assert.Equal(ServerManager.WorldSettings.InitialStockpile, read.InitialStockpile);
			Assert.Equal(ServerManager.WorldSettings.InitialInventory, read.InitialInventory);
		}
	}
}
