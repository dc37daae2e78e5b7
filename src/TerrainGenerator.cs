using System;
using System.Collections.Generic;
using System.Threading;
using Welremex;
using Welremex.Chatting;
using Welremex.Threading;

/// <summary>
/// Makes the world's terrain from the world's seed (WorldSettings.SeedA) with value noise: ground
/// height, and temperature and rainfall that pick each column's biome and its trees, and patches of
/// gold ore in the layer at y 0, the layer miners dig from. Chunks handed
/// to QueueChunk are filled on the generator's own thread, trees included (Structures.AddToChunk).
/// </summary>
public static class TerrainGenerator
{
	/// <summary> The kind of forest of a biome; None grows no trees (the desert). </summary>
	public enum TreeType
	{
		None,
		Temperate,
		Taiga,
		Savanna,
		Jungle
	}

	/// <summary> The raw noise of one column, each value from 0 to 1. </summary>
	public struct GeneratorResultsBare
	{
		public double height;
		public double temperature;
		public double rainfall;
		public double treeRoll;
	}

	/// <summary> What a column holds: the height of its ground and its biome. </summary>
	public struct HeightResults
	{
		public int x;
		public int z;
		public GeneratorResultsBare bare;
		/// <summary> y of the highest ground block. </summary>
		public int groundHeight;
		public TreeType biome;

		public HeightResults(int x, int z, GeneratorResultsBare bare)
		{
			this.x = x;
			this.z = z;
			this.bare = bare;
			groundHeight = MinimumGround + (int)(bare.height * GroundRange);
			if (bare.temperature < 0.42) {
				biome = TreeType.Taiga;
			} else if (bare.temperature < 0.58) {
				biome = TreeType.Temperate;
			} else if (bare.rainfall < 0.42) {
				biome = TreeType.None;
			} else if (bare.rainfall < 0.54) {
				biome = TreeType.Savanna;
			} else {
				biome = TreeType.Jungle;
			}
		}

		/// <summary> A tree stands on this column when treeRoll is at most treeChance (Structures rolls which). </summary>
		public TreeResults GetTreeResults()
		{
			TreeResults results;
			results.treeType = biome;
			results.treeRoll = bare.treeRoll;
			results.groundHeight = groundHeight;
			switch (biome) {
				case TreeType.Temperate:
				case TreeType.Taiga:
					results.treeChance = 0.03;
					break;
				case TreeType.Savanna:
					results.treeChance = 0.006;
					break;
				case TreeType.Jungle:
					results.treeChance = 0.08;
					break;
				default:
					results.treeChance = 0.0;
					break;
			}
			return results;
		}
	}

	public struct TreeResults
	{
		public TreeType treeType;
		public double treeRoll;
		public double treeChance;
		public int groundHeight;
	}

	const int MinimumGround = 16;
	const int GroundRange = 48;
	const int DirtDepth = 3;
	const double OreThreshold = 0.85;
	const double BiomeDataIntervalSeconds = 10.0;

	static int seed;
	static Vector3Int spawnLocation;
	static ushort typeInfiniteStone;
	static ushort typeStone;
	static ushort typeDirt;
	static ushort typeGrass;
	static ushort typeSand;
	static ushort typeGoldOre;

	static readonly Queue<Vector3Int> chunksToGenerate = new Queue<Vector3Int>();
	static readonly HashSet<Players.Player> biomeTimers = new HashSet<Players.Player>();

	public static bool IsInitialized { get; private set; }

	/// <summary> Seeds the noise from the world settings, finds the spawn and starts the generator thread. </summary>
	public static void Initialize()
	{
		seed = ServerManager.WorldSettings.SeedA;
		typeInfiniteStone = ItemTypes.IndexLookup.GetIndex("infinitestone");
		typeStone = ItemTypes.IndexLookup.GetIndex("stone");
		typeDirt = ItemTypes.IndexLookup.GetIndex("dirt");
		typeGrass = ItemTypes.IndexLookup.GetIndex("grass");
		typeSand = ItemTypes.IndexLookup.GetIndex("sand");
		typeGoldOre = ItemTypes.IndexLookup.GetIndex("goldore");
		// Found before the thread starts, since Structures' tree cache serves one thread at a time.
		spawnLocation = Structures.Trees.MoveUpToFreeSpace(new Vector3Int(0, GetHeight(0, 0), 0));
		Thread thread = new Thread(Run);
		thread.Name = "TerrainGenerator";
		thread.IsBackground = true;
		thread.Start();
		IsInitialized = true;
		Log.Write("[Initializing] Terrain generator seeded with {0}, spawn at {1}", seed, spawnLocation);
	}

	/// <summary> The first free block above the ground of a column. </summary>
	public static int GetHeight(int x, int z)
	{
		return new HeightResults(x, z, GetResults(x, z)).groundHeight + 1;
	}

	/// <summary> The spawn: above the ground at x 0, z 0, past any tree there. </summary>
	public static Vector3Int GetSpawnLocation()
	{
		return spawnLocation;
	}

	/// <summary> The raw noise of the 16 x 16 columns from (x, z), x-major: local (x, z) at x * 16 + z. </summary>
	public static GeneratorResultsBare[] GetResultsArray(int x, int z)
	{
		GeneratorResultsBare[] results = new GeneratorResultsBare[256];
		for (int i = 0; i < 16; i++) {
			for (int j = 0; j < 16; j++) {
				results[i * 16 + j] = GetResults(x + i, z + j);
			}
		}
		return results;
	}

	/// <summary> Queues a loaded chunk to be generated; the chunk is completed on the generator thread. </summary>
	public static void QueueChunk(Vector3Int chunkPosition)
	{
		lock (chunksToGenerate) {
			chunksToGenerate.Enqueue(chunkPosition);
			Monitor.Pulse(chunksToGenerate);
		}
	}

	/// <summary> Sends the biome at a position to a player, and tells it in chat. </summary>
	public static void SendBiomeData(NetworkID id, Vector3Int position)
	{
		HeightResults results = new HeightResults(position.x, position.z, GetResults(position.x, position.z));
		NetworkWrapper.Send(GetBiomeMessage(results.biome), id);
		Chat.Send(id, string.Format("Biome at {0}, {1}: {2} (temperature {3:0.00}, rainfall {4:0.00})",
			position.x, position.z, GetBiomeName(results.biome), results.bare.temperature, results.bare.rainfall), ChatSenderType.Server);
	}

	/// <summary> Sends a connected player the biome where it stands now and again every few seconds. </summary>
	public static void SendBiomeDataTimed(Players.Player player)
	{
		if (biomeTimers.Add(player)) {
			SendBiomeDataRepeated(player);
		}
	}

	static void SendBiomeDataRepeated(Players.Player player)
	{
		if (!player.IsConnected) {
			biomeTimers.Remove(player);
			return;
		}
		Vector3Int position = player.VoxelPosition;
		NetworkWrapper.Send(GetBiomeMessage(new HeightResults(position.x, position.z, GetResults(position.x, position.z)).biome), player);
		ThreadManager.InvokeOnMainThread(() => SendBiomeDataRepeated(player), BiomeDataIntervalSeconds);
	}

	/// <summary> The biome message: the biome's name. </summary>
	static byte[] GetBiomeMessage(TreeType biome)
	{
		using (ByteBuilder builder = ByteBuilder.Get()) {
			builder.Write((ushort)ClientMessageType.ReceiveBiomeData);
			builder.Write(GetBiomeName(biome));
			return builder.ToArray();
		}
	}

	static string GetBiomeName(TreeType biome)
	{
		return biome == TreeType.None ? "desert" : biome.ToString().ToLowerInvariant();
	}

	static void Run()
	{
		while (true) {
			Vector3Int position;
			lock (chunksToGenerate) {
				while (chunksToGenerate.Count == 0) {
					Monitor.Wait(chunksToGenerate);
				}
				position = chunksToGenerate.Dequeue();
			}
			try {
				Chunk chunk = World.GetChunk(position);
				// A chunk unloaded meanwhile, or already filled, is skipped.
				if (chunk == null || chunk.HasData) {
					continue;
				}
				chunk.LockWriteData();
				try {
					Generate(chunk);
					Structures.AddToChunk(chunk);
				} finally {
					chunk.UnlockWriteData();
				}
				chunk.OnCompleteData();
			} catch (Exception e) {
				Log.WriteException("Exception generating terrain:", e);
			}
		}
	}

	/// <summary> Fills a chunk: infinite stone at and below y 0 (gold ore at y 0 where HasOre), stone, three layers of dirt and grass on top; sand in the desert. </summary>
	static void Generate(Chunk chunk)
	{
		Vector3Int position = chunk.Position;
		GeneratorResultsBare[] results = GetResultsArray(position.x, position.z);
		for (int x = 0; x < 16; x++) {
			for (int z = 0; z < 16; z++) {
				HeightResults column = new HeightResults(position.x + x, position.z + z, results[x * 16 + z]);
				bool desert = column.biome == TreeType.None;
				for (int y = 0; y < 16; y++) {
					int worldY = position.y + y;
					ushort type;
					if (worldY > column.groundHeight) {
						break;
					} else if (worldY == 0 && HasOre(column.x, column.z)) {
						type = typeGoldOre;
					} else if (worldY <= 0) {
						type = typeInfiniteStone;
					} else if (worldY == column.groundHeight) {
						type = desert ? typeSand : typeGrass;
					} else if (worldY > column.groundHeight - DirtDepth - 1) {
						type = desert ? typeSand : typeDirt;
					} else {
						type = typeStone;
					}
					chunk.SetTypeAtSilent(new Vector3Byte(x, y, z), type);
				}
			}
		}
	}

	static GeneratorResultsBare GetResults(int x, int z)
	{
		GeneratorResultsBare results;
		results.height = Fractal(seed, x / 96.0, z / 96.0, 4);
		results.temperature = Fractal(seed + 1, x / 512.0, z / 512.0, 2);
		results.rainfall = Fractal(seed + 2, x / 512.0, z / 512.0, 2);
		results.treeRoll = Hash01(seed + 3, x, z);
		return results;
	}

	/// <summary> Whether the column has gold ore at y 0: patches a few blocks wide, about one column in twenty. </summary>
	static bool HasOre(int x, int z)
	{
		return Fractal(seed + 4, x / 8.0, z / 8.0, 1) > OreThreshold;
	}

	/// <summary> Octaves of value noise, each twice the frequency and half the weight of the last; from 0 to 1. </summary>
	static double Fractal(int noiseSeed, double x, double z, int octaves)
	{
		double sum = 0.0;
		double weight = 1.0;
		double weights = 0.0;
		for (int i = 0; i < octaves; i++) {
			sum += ValueNoise(noiseSeed * 31 + i, x, z) * weight;
			weights += weight;
			weight *= 0.5;
			x *= 2.0;
			z *= 2.0;
		}
		return sum / weights;
	}

	/// <summary> Random values at whole coordinates, blended smoothly between them; from 0 to 1. </summary>
	static double ValueNoise(int noiseSeed, double x, double z)
	{
		double floorX = System.Math.Floor(x);
		double floorZ = System.Math.Floor(z);
		int x0 = (int)floorX;
		int z0 = (int)floorZ;
		double fx = x - floorX;
		double fz = z - floorZ;
		fx = fx * fx * (3.0 - 2.0 * fx);
		fz = fz * fz * (3.0 - 2.0 * fz);
		double a = Hash01(noiseSeed, x0, z0);
		double b = Hash01(noiseSeed, x0 + 1, z0);
		double c = Hash01(noiseSeed, x0, z0 + 1);
		double d = Hash01(noiseSeed, x0 + 1, z0 + 1);
		double ab = a + (b - a) * fx;
		double cd = c + (d - c) * fx;
		return ab + (cd - ab) * fz;
	}

	/// <summary> A value from 0 to 1 fixed by the seed and the coordinates. </summary>
	static double Hash01(int noiseSeed, int x, int z)
	{
		unchecked {
			uint h = Mix((uint)noiseSeed ^ 0x9E3779B9u);
			h = Mix(h ^ (uint)x * 0x85EBCA77u);
			h = Mix(h ^ (uint)z * 0xC2B2AE3Du);
			return h / 4294967296.0;
		}
	}

	static uint Mix(uint h)
	{
		unchecked {
			h ^= h >> 16;
			h *= 0x7FEB352Du;
			h ^= h >> 15;
			h *= 0x846CA68Bu;
			h ^= h >> 16;
			return h;
		}
	}
}
