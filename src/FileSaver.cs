/*
 * Persists world chunks and player data for one save folder. Chunk loads and saves are queued as
 * Job values on a thread wrapper whose callback is ProcessJob. ProcessJob maps each chunk position
 * to a FileRegion through GetAppropriateRegion and keeps those regions in LoadedRegions. A
 * FileRegion holds compressed chunk bytes keyed by position, reads its gzip file lazily on first
 * use and writes it back when dirty. A CheckRegions job, queued from the main thread on a
 * repeating timer, autosaves regions that have stayed dirty long enough and drops regions left
 * unused. Player JSON files are written by SaveData and read back during construction, before the
 * trackers load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using General;
using General.Networking;
using General.Settings;
using ICSharpCode.SharpZipLib.GZip;
using Welremex;
using Welremex.JSON;
using Welremex.Threading;
using Steamworks;

public class FileSaver
{
	[AutoVariable]
	public class Variables : VariablesHelper
	{
		/// <summary>
		/// Delay passed to ThreadManager.InvokeOnMainThread each time MainThreadQueueJob
		/// reschedules itself, so it sets how often CheckRegions runs.
		/// </summary>
		public long SecondsBetweenRegionAutosaveChecks;

		public Variables()
			: base("gamedata/settings/server.json", "Saving")
		{
		}
	}

	/// <summary>
	/// One region's chunk store: compressed chunk bytes keyed by chunk position, plus timestamps
	/// that decide when to autosave and when to evict. Its data dictionary stays null until
	/// FillChunk or SaveChunk calls Initialize.
	/// </summary>
	public class FileRegion
	{
		[AutoVariable]
		public class Variables : VariablesHelper
		{
			public long MillisecondsBeforeAutosaveRegion;

			public long MillisecondsBeforeRegionExpired;

			public Variables()
				: base("gamedata/settings/server.json", "Saving")
			{
			}
		}

		private Dictionary<Vector3Int, byte[]> data;

		private bool _IsDirty;

		private string saveRegionFilePath;

		/// <summary>
		/// Time the region last went from clean to dirty, or -1 while clean. Only the IsDirty
		/// setter changes it, so marking an already dirty region dirty again does not push its
		/// autosave back.
		/// </summary>
		private long isDirtySince = -1L;

		/// <summary>
		/// Refreshed by the constructor, Initialize, a FillChunk that finds data, and SaveChunk; a
		/// FillChunk miss leaves it unchanged.
		/// </summary>
		private long lastUsedAt = -1L;

		private string worldName;

		private static Variables variables = new Variables();

		public Vector3Int RegionPosition { get; private set; }

		public bool ShouldAutoSave
		{
			get
			{
				if (IsDirty)
				{
					// With MillisecondsBeforeAutosaveRegion at 30000 and the region dirtied at
					// 10000 ms, this turns true at 40000 ms, however many chunks were saved in
					// between.
					return Time.MillisecondsSinceStart - isDirtySince >= variables.MillisecondsBeforeAutosaveRegion;
				}
				return false;
			}
		}

		public bool IsExpired => Time.MillisecondsSinceStart - lastUsedAt >= variables.MillisecondsBeforeRegionExpired;

		public bool IsDirty
		{
			get
			{
				return _IsDirty;
			}
			set
			{
				// Only real transitions touch the timestamp: true to false clears it, and false to
				// true stamps the current time.
				if (_IsDirty && !value)
				{
					isDirtySince = -1L;
				}
				else if (!_IsDirty && value)
				{
					isDirtySince = Time.MillisecondsSinceStart;
				}
				_IsDirty = value;
			}
		}

		public FileRegion(Vector3Int position, string worldName)
		{
			this.worldName = worldName;
			RegionPosition = position;
			lastUsedAt = Time.MillisecondsSinceStart;
		}

		/// <summary>
		/// Returns false when the region holds no bytes for this chunk and leaves the chunk
		/// untouched, so the caller can send it to terrain generation instead.
		/// </summary>
		public bool FillChunk(Chunk chunk)
		{
			if (data == null)
			{
				Initialize();
			}
			if (data.TryGetValue(chunk.Position, out var value))
			{
				chunk.SetData(value);
				lastUsedAt = Time.MillisecondsSinceStart;
				return true;
			}
			return false;
		}

		public void SaveChunk(Chunk chunk)
		{
			if (data == null)
			{
				Initialize();
			}
			IsDirty = true;
			// Overwrites any earlier bytes stored for the same chunk position.
			data[chunk.Position] = chunk.Data.GetCompressed();
			lastUsedAt = Time.MillisecondsSinceStart;
		}

		/// <summary>
		/// Gzip-writes one record per stored chunk (a true flag, the x, y and z ints, the byte
		/// count, then the bytes) and ends with a single false flag, which is the layout Initialize
		/// reads back. It returns early if Initialize never ran, because saveRegionFilePath is set
		/// only there.
		/// </summary>
		public void SaveToDisk()
		{
			if (data == null)
			{
				return;
			}
			using (FileStream baseOutputStream = File.Open(saveRegionFilePath, FileMode.OpenOrCreate, FileAccess.Write))
			{
				using GZipOutputStream input = new GZipOutputStream(baseOutputStream);
				using BinaryWriter binaryWriter = new BinaryWriter(input);
				foreach (KeyValuePair<Vector3Int, byte[]> datum in data)
				{
					binaryWriter.Write(value: true);
					binaryWriter.Write(datum.Key.x);
					binaryWriter.Write(datum.Key.y);
					binaryWriter.Write(datum.Key.z);
					binaryWriter.Write(datum.Value.Length);
					binaryWriter.Write(datum.Value);
				}
				binaryWriter.Write(value: false);
			}
			// Cleared only after all three streams have been disposed.
			IsDirty = false;
		}

		/// <summary>
		/// Must run before SaveToDisk can write, because it sets saveRegionFilePath. It loads every
		/// record up to the false terminator, so later SaveChunk calls add to what is already on
		/// disk.
		/// </summary>
		protected void Initialize()
		{
			data = new Dictionary<Vector3Int, byte[]>();
			saveRegionFilePath = $"gamedata/savegames/{worldName}/regions/Region_{RegionPosition.x}_{RegionPosition.y}_{RegionPosition.z}.csregion";
			lastUsedAt = Time.MillisecondsSinceStart;
			if (File.Exists(saveRegionFilePath))
			{
				using FileStream baseInputStream = File.OpenRead(saveRegionFilePath);
				using GZipInputStream input = new GZipInputStream(baseInputStream);
				using BinaryReader binaryReader = new BinaryReader(input);
				while (binaryReader.ReadBoolean())
				{
					Vector3Int key = new Vector3Int(binaryReader.ReadInt32(), binaryReader.ReadInt32(), binaryReader.ReadInt32());
					int count = binaryReader.ReadInt32();
					data[key] = binaryReader.ReadBytes(count);
				}
			}
		}
	}

	public enum JobType
	{
		FillChunk,
		SaveChunk,
		SaveAllRegions,
		CheckRegions
	}

	/// <summary>
	/// FillChunk uses chunkPosition; SaveChunk prefers chunk and falls back to chunkPosition; the
	/// region jobs use neither.
	/// </summary>
	public struct Job
	{
		public Vector3Int chunkPosition;

		public Chunk chunk;

		public JobType type;

		public Job(JobType type, Vector3Int chunkPosition)
		{
			this.type = type;
			this.chunkPosition = chunkPosition;
			chunk = null;
		}

		public Job(JobType type, Chunk chunk)
		{
			this.type = type;
			this.chunk = chunk;
			chunkPosition = Vector3Int.zero;
		}
	}

	public static class FileCompression
	{
		/// <summary>
		/// Writes each run as a ushort length followed by the ushort value; for example, [5, 5, 5,
		/// 7] becomes (3, 5), (1, 7). raw needs at least one element, because raw[0] is read
		/// unconditionally.
		/// </summary>
		public static byte[] CompressRawToRLE(ushort[] raw)
		{
			using ByteBuilder byteBuilder = ByteBuilder.Get();
			ushort runLength = 1;
			ushort runValue = raw[0];
			for (int i = 1; i < raw.Length; i++)
			{
				if (raw[i] != runValue)
				{
					byteBuilder.Write(runLength);
					byteBuilder.Write(runValue);
					runValue = raw[i];
					runLength = 1;
				}
				else
				{
					runLength++;
				}
			}
			byteBuilder.Write(runLength);
			byteBuilder.Write(runValue);
			return byteBuilder.ToArray();
		}

		/// <summary>
		/// Always fills exactly 4096 entries, so raw must be at least that long. When a run count
		/// reaches zero, the next pair is read; decoding (3, 5), (1, 7) sets entries 0 to 2 to 5
		/// and entry 3 to 7.
		/// </summary>
		public static void DecompressRLEToRaw(byte[] encoded, ushort[] raw)
		{
			using ByteReader byteReader = ByteReader.Get(encoded, 0);
			ushort runLength = byteReader.ReadU16();
			ushort runValue = byteReader.ReadU16();
			for (int i = 0; i < 4096; i++)
			{
				if (runLength <= 0)
				{
					runLength = byteReader.ReadU16();
					runValue = byteReader.ReadU16();
				}
				raw[i] = runValue;
				runLength--;
			}
		}
	}

	private readonly Welremex.Threading.ThreadWrapper<Job> threadedJobs;

	private JSONNode generatorData;

	private string worldName;

	private readonly Variables variables = new Variables();

	/// <summary>
	/// Keyed by region coordinate, the chunk position shifted right by 8; it is read and changed
	/// only inside ProcessJob and GetAppropriateRegion.
	/// </summary>
	private readonly Dictionary<Vector3Int, FileRegion> LoadedRegions = new Dictionary<Vector3Int, FileRegion>();

	/// <summary>
	/// Holds keys collected during CheckRegions so they are removed after the foreach, since
	/// changing a Dictionary while enumerating it throws.
	/// </summary>
	private readonly Queue<Vector3Int> ExpiredRegions = new Queue<Vector3Int>();

	public int QueuedJobCount => threadedJobs.QueuedItems;

	/// <summary>
	/// Creates the save folders only when a world name is given. InitializeGeneratorData sets
	/// worldName, which InitializePlayerData and every region path depend on, so it must run first.
	/// The last call starts the repeating region check.
	/// </summary>
	public FileSaver(ref ServerOptions options)
	{
		threadedJobs = new Welremex.Threading.ThreadWrapper<Job>(ProcessJob, "Filesaver", DebugStats.GraphType.FileSaver);
		if (options.worldName != null)
		{
			string text = $"gamedata/savegames/{options.worldName}";
			CheckDirectory(text);
			CheckDirectory(text + "/players/");
			CheckDirectory(text + "/blocktypes/");
			CheckDirectory(text + "/regions/");
		}
		InitializeGeneratorData(ref options);
		InitializePlayerData();
		BannerTracker.Load();
		StockpileBlockTracker.Load();
		UpdatableBlocks.BlockTracker.Load();
		BedBlockTracker.Load();
		NPC.NPCTracker.Load();
		QuiverJobTracker.Load();
		FurnaceJobTracker.Load();
		OvenJobTracker.Load();
		WorkBenchJobTracker.Load();
		WheatFarmerJobTracker.Load();
		FlaxFarmerJobTracker.Load();
		MinerAreaJobTracker.Load();
		ForesterAreaJobTracker.Load();
		MintJobTracker.Load();
		ShopJobTracker.Load();
		Water.Load();
		MainThreadQueueJob();
	}

	public void QueueJob(JobType type, Vector3Int chunkPosition)
	{
		threadedJobs.AddItem(new Job(type, chunkPosition));
	}

	public void QueueJob(JobType type, Chunk chunk)
	{
		threadedJobs.AddItem(new Job(type, chunk));
	}

	public void WaitTillDone()
	{
		// Logging works off the value before the decrement: the first log comes on the second
		// poll, and after that one log every 25 polls of about 2 ms each.
		int pollsUntilLog = 0;
		while (threadedJobs.QueuedItems > 0)
		{
			if (pollsUntilLog-- < 0)
			{
				Welremex.Log.Write("[Closing] Waiting for {0} file saving jobs...", threadedJobs.QueuedItems);
				pollsUntilLog += 25;
			}
			System.Threading.Thread.Sleep(2);
		}
		// Quit is called only after the queue has drained, so jobs queued before shutdown still
		// run.
		threadedJobs.Quit();
	}

	public void SaveData(Players.Player player)
	{
		Welremex.Log.Write("Saving data for ID: {0}", player.ID.ToStringReadable());
		// The host is saved as Player.json and every other player under their Steam ID, which
		// InitializePlayerData reverses by trying to parse the file name as a ulong.
		string fileName = ((player.ID.type == NetworkID.IDType.LocalHost) ? "Player" : player.ID.steamID.m_SteamID.ToString());
		JSONNode node = new JSONNode(NodeType.Object);
		node["position"] = player.Position;
		if (Inventory.TryGetInventory(player.ID, out var inventory))
		{
			JSONNode inventoryNode = new JSONNode(NodeType.Array);
			inventory.SaveJSON(inventoryNode);
			node["inventory"] = inventoryNode;
		}
		if (Stockpile.TryGetStockpile(player.ID, out var stockpile))
		{
			JSONNode stockpileNode = new JSONNode(NodeType.Array);
			stockpile.SerializeToJSON(stockpileNode);
			node["stockpile"] = stockpileNode;
		}
		node.SetAs("health", player.Health);
		if (RecipeLimits.ShouldSaveFor(player.ID))
		{
			node["recipeLimits"] = RecipeLimits.GetJSONArray(player.ID);
		}
		if (player.Name != null)
		{
			node.SetAs("name", player.Name);
		}
		JSON.Serialize($"gamedata/savegames/{worldName}/players/{fileName}.json", node);
	}

	private void MainThreadQueueJob()
	{
		// Only type is set, because CheckRegions reads neither chunkPosition nor chunk.
		Job item = new Job
		{
			type = JobType.CheckRegions
		};
		threadedJobs.AddItem(item);
		// Reschedules itself forever, SecondsBetweenRegionAutosaveChecks later.
		ThreadManager.InvokeOnMainThread(MainThreadQueueJob, variables.SecondsBetweenRegionAutosaveChecks);
	}

	private void ProcessJob(Job job)
	{
		switch (job.type)
		{
		case JobType.FillChunk:
		{
			Chunk chunk = World.GetChunk(job.chunkPosition);
			if (chunk == null)
			{
				break;
			}
			// Distance is the largest absolute axis difference: a chunk at (400, 0, 0) with the
			// closest player at (50, 0, 0) gives 350, which is over 320, so the chunk is unloaded
			// unless BannerTracker keeps it.
			if (BannerTracker.ShouldKeepChunk(chunk.Position) || (Players.TryFindClosest(chunk.Position.VectorD, out var closest) && (chunk.Position - closest.VoxelPosition).MaxPartAbs <= 320))
			{
				chunk.LockWriteData();
				try
				{
					if (GetAppropriateRegion(chunk.Position).FillChunk(chunk))
					{
						chunk.OnCompleteData();
					}
					else
					{
						TerrainGenerator.QueueChunk(chunk.Position);
					}
				}
				finally
				{
					// Released in finally so that an exception from the fill or from queuing
					// generation still leaves the chunk unlocked.
					chunk.UnlockWriteData();
				}
			}
			else
			{
				World.Unload(chunk.Position);
			}
			break;
		}
		case JobType.SaveChunk:
		{
			// A chunk passed in directly is saved even if World no longer returns it by position.
			Chunk chunk = ((job.chunk != null) ? job.chunk : World.GetChunk(job.chunkPosition));
			if (chunk != null)
			{
				chunk.LockReadData();
				try
				{
					GetAppropriateRegion(chunk.Position).SaveChunk(chunk);
				}
				finally
				{
					chunk.UnlockReadData();
				}
				// Clearing the flag only moves the bytes into the region in memory; they reach
				// disk later through CheckRegions or SaveAllRegions.
				chunk.IsDirty = false;
			}
			break;
		}
		case JobType.CheckRegions:
		{
			// An expired region is written first if dirty and then evicted; a live region is
			// written only once ShouldAutoSave holds, and it stays loaded.
			foreach (KeyValuePair<Vector3Int, FileRegion> loadedRegion in LoadedRegions)
			{
				if (loadedRegion.Value.IsExpired)
				{
					ExpiredRegions.Enqueue(loadedRegion.Key);
					if (loadedRegion.Value.IsDirty)
					{
						loadedRegion.Value.SaveToDisk();
					}
				}
				else if (loadedRegion.Value.ShouldAutoSave)
				{
					loadedRegion.Value.SaveToDisk();
				}
			}
			while (ExpiredRegions.Count > 0)
			{
				LoadedRegions.Remove(ExpiredRegions.Dequeue());
			}
			break;
		}
		case JobType.SaveAllRegions:
		{
			// Unlike CheckRegions, this writes every dirty region without evicting any.
			foreach (KeyValuePair<Vector3Int, FileRegion> loadedRegion in LoadedRegions)
			{
				if (loadedRegion.Value.IsDirty)
				{
					loadedRegion.Value.SaveToDisk();
				}
			}
			break;
		}
		}
	}

	private FileRegion GetAppropriateRegion(Vector3Int position)
	{
		// The arithmetic shift floors, so position (300, -5, 10) maps to region (1, -1, 0), and
		// each region spans 256 units per axis.
		Vector3Int key = new Vector3Int(position.x >> 8, position.y >> 8, position.z >> 8);
		if (!LoadedRegions.TryGetValue(key, out var value))
		{
			value = new FileRegion(key, worldName);
			LoadedRegions[key] = value;
		}
		return value;
	}

	private void InitializeGeneratorData(ref ServerOptions options)
	{
		worldName = options.worldName;
	}

	private void InitializePlayerData()
	{
		string directory = $"gamedata/savegames/{worldName}/players/";
		Directory.CreateDirectory(directory);
		string[] files = Directory.GetFiles(directory, "*.json");
		foreach (string file in files)
		{
			if (!JSON.Deserialize(file, out var node, true))
			{
				Welremex.Log.Write("Couldn't parse {0} as json.", file);
				// An unparsable file is skipped; the other player files still load.
				continue;
			}
			NetworkID id = NetworkID.LocalHost;
			// A name that is not a number, such as Player, keeps the LocalHost ID.
			if (ulong.TryParse(Path.GetFileNameWithoutExtension(file), out var steamID))
			{
				id = new NetworkID(new CSteamID(steamID));
			}
			// NaN stands in for a missing health entry when it is passed to Players.LoadPlayer.
			float health = float.NaN;
			JSONNode child = null;
			JSONNode value;
			if (node.GetChild("health", out var healthNode))
			{
				health = healthNode.GetAs<float>();
			}
			string name = null;
			if (node.GetChild("name", out value))
			{
				name = value.GetAs<string>();
			}
			Players.LoadPlayer(id, node["position"].ToVector3(), health, name);
			if (node.GetChild("inventory", out child))
			{
				Inventory.Load(id, child);
			}
			if (node.GetChild("stockpile", out child))
			{
				Stockpile.Load(id, child);
			}
			if (node.GetChild("recipeLimits", out child))
			{
				RecipeLimits.LoadJSONArray(id, child);
			}
		}
	}

	private static void CheckDirectory(string dir)
	{
		// Creation is logged only when the folder did not already exist.
		if (!Directory.Exists(dir))
		{
			Welremex.Log.Write("[Initializing] Created {0}", dir);
			Directory.CreateDirectory(dir);
		}
	}
}
