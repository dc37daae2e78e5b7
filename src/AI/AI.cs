using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Welremex;
using Welremex.Threading;

namespace AI
{
	/// <summary>
	/// Builds the path-finding data of the loaded chunks on its own thread: each chunk's walkable
	/// cells are split into DataLists (StaticDone), and once the chunks around it are loaded too, the
	/// links across its borders are resolved (DynamicDone). A chunk whose solid blocks change is
	/// built again, with the chunks around it. Finished lists are handed to the chunk on the main
	/// thread, which is the only one that changes lists others can see.
	/// </summary>
	public static class AI
	{
		const int MillisecondsBetweenScans = 500;

		/// <summary> What the AI thread knows of one loaded chunk. </summary>
		class ChunkRecord
		{
			public Chunk chunk;
			/// <summary> One bit per block (by Vector3Byte.Index), set where the block is solid. </summary>
			public ulong[] solids;
			public bool dirty;
			public bool builtDynamic;
		}

		static Thread thread;
		/// <summary> Used by the AI thread only. </summary>
		static readonly Dictionary<Vector3Int, ChunkRecord> records = new Dictionary<Vector3Int, ChunkRecord>();
		/// <summary> Each chunk's distinct lists; used on the main thread only. </summary>
		static readonly ConditionalWeakTable<Chunk, DataList[]> listsByChunk = new ConditionalWeakTable<Chunk, DataList[]>();
		/// <summary> The solids of the chunk being read, before they are compared. </summary>
		static readonly ulong[] scratch = new ulong[64];
		static volatile bool scanFoundWork;
		static int pendingPublishes;

		public static void Initialize()
		{
			if (thread != null) {
				return;
			}
			// A region is built recursively, one call per cell, so the thread gets a large stack.
			thread = new Thread(Run, 16 * 1024 * 1024);
			thread.Name = "AI";
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary> True when the chunk of position has its paths resolved to its neighbours. </summary>
		public static bool Loaded(Vector3Int position)
		{
			Chunk chunk = World.GetChunk(position.ToChunk());
			return chunk != null && chunk.AIState == ChunkState.DynamicDone;
		}

		/// <summary> The region an NPC standing at position belongs to, or null. </summary>
		public static DataList GetAssociatedList(Vector3Int position)
		{
			Chunk chunk = World.GetChunk(position.ToChunk());
			return chunk == null ? null : chunk.GetAssociatedList(position);
		}

		/// <summary> True while chunks wait to be built or handed over. </summary>
		public static bool IsBusy()
		{
			return scanFoundWork || Volatile.Read(ref pendingPublishes) > 0;
		}

		/// <summary> Solid below, room for two blocks: the position is in a region. </summary>
		public static bool CanStandAt(Vector3Int position)
		{
			return GetAssociatedList(position) != null;
		}

		/// <summary> The first spot beside position (level or one up) where an NPC can stand, else fallback. </summary>
		public static Vector3Int SpotBeside(Vector3Int position, Vector3Int fallback)
		{
			for (int dy = 0; dy <= 1; dy++) {
				for (int side = 0; side < 4; side++) {
					Vector3Int spot = position.Add(side == 0 ? 1 : (side == 1 ? -1 : 0), dy, side == 2 ? 1 : (side == 3 ? -1 : 0));
					if (CanStandAt(spot)) {
						return spot;
					}
				}
			}
			return fallback;
		}

		static void Run()
		{
			while (true) {
				try {
					Scan();
				} catch (Exception e) {
					Log.WriteException("Exception in AI thread:", e);
				}
				Thread.Sleep(MillisecondsBetweenScans);
			}
		}

		static void Scan()
		{
			// Forget chunks that were unloaded; paths through their lists end.
			List<Vector3Int> gone = null;
			foreach (KeyValuePair<Vector3Int, ChunkRecord> pair in records) {
				if (World.GetChunk(pair.Key) != pair.Value.chunk) {
					(gone ?? (gone = new List<Vector3Int>())).Add(pair.Key);
					Chunk unloaded = pair.Value.chunk;
					ThreadManager.InvokeOnMainThread(() => MarkDead(unloaded.AssociatedLists));
				}
			}
			if (gone != null) {
				for (int i = 0; i < gone.Count; i++) {
					records.Remove(gone[i]);
				}
			}

			foreach (Chunk chunk in World.GetChunks()) {
				if (!chunk.HasData) {
					continue;
				}
				ChunkRecord record;
				if (!records.TryGetValue(chunk.Position, out record) || record.chunk != chunk) {
					record = new ChunkRecord { chunk = chunk };
					records[chunk.Position] = record;
				}
				ReadSolids(chunk, scratch);
				if (record.solids == null || !SameSolids(record.solids, scratch)) {
					if (record.solids != null) {
						// Links of the chunks around read blocks of this one.
						ForEachNeighbour(chunk.Position, (position) => {
							ChunkRecord neighbour;
							if (records.TryGetValue(position, out neighbour)) {
								neighbour.dirty = true;
							}
						});
					}
					record.solids = (ulong[])scratch.Clone();
					record.dirty = true;
				}
			}

			bool foundWork = false;
			foreach (ChunkRecord record in records.Values) {
				if (record.solids == null) {
					continue;
				}
				bool neighboursLoaded = NeighboursLoaded(record.chunk.Position);
				if (record.dirty || (!record.builtDynamic && neighboursLoaded)) {
					Build(record, neighboursLoaded);
					foundWork = true;
				}
			}
			scanFoundWork = foundWork;
		}

		static void ReadSolids(Chunk chunk, ulong[] solids)
		{
			Array.Clear(solids, 0, solids.Length);
			bool[] solidTypes = ItemTypes.Solids;
			Chunk.IChunkData data = chunk.Data;
			chunk.LockReadData();
			try {
				for (int i = 0; i < 4096; i++) {
					if (solidTypes[data[i]]) {
						solids[i >> 6] |= 1UL << (i & 63);
					}
				}
			} finally {
				chunk.UnlockReadData();
			}
		}

		static bool SameSolids(ulong[] a, ulong[] b)
		{
			for (int i = 0; i < 64; i++) {
				if (a[i] != b[i]) {
					return false;
				}
			}
			return true;
		}

		static void ForEachNeighbour(Vector3Int chunkPosition, Action<Vector3Int> action)
		{
			for (int x = -16; x <= 16; x += 16) {
				for (int y = -16; y <= 16; y += 16) {
					for (int z = -16; z <= 16; z += 16) {
						if (x != 0 || y != 0 || z != 0) {
							action(chunkPosition.Add(x, y, z));
						}
					}
				}
			}
		}

		/// <summary>
		/// Links may reach into any chunk around; all of them must have their blocks read, so
		/// resolving loads nothing. Below y 0 the world is solid and nothing needs loading.
		/// </summary>
		static bool NeighboursLoaded(Vector3Int chunkPosition)
		{
			bool loaded = true;
			ForEachNeighbour(chunkPosition, (position) => {
				ChunkRecord neighbour;
				if (position.y >= 0 && !(records.TryGetValue(position, out neighbour) && neighbour.solids != null)) {
					loaded = false;
				}
			});
			return loaded;
		}

		/// <summary> Solidity of a block of the chunk or the chunk above or below; unknown counts as solid. </summary>
		static bool IsSolid(ChunkRecord record, ChunkRecord below, ChunkRecord above, int x, int y, int z)
		{
			if (y < 0) {
				record = below;
				y += 16;
			} else if (y > 15) {
				record = above;
				y -= 16;
			}
			if (record == null || record.solids == null) {
				return true;
			}
			int index = (x << 8) | (y << 4) | z;
			return (record.solids[index >> 6] & (1UL << (index & 63))) != 0;
		}

		static void Build(ChunkRecord record, bool resolve)
		{
			Chunk chunk = record.chunk;
			Vector3Int chunkPosition = chunk.Position;
			ChunkRecord below, above;
			records.TryGetValue(chunkPosition.Add(0, -16, 0), out below);
			records.TryGetValue(chunkPosition.Add(0, 16, 0), out above);

			// Cells where an NPC fits (room for two blocks) and can stand (solid below too); only
			// cells of this chunk can be stood on, the layers above and below are for the moves.
			DataList.TraversabilityBuffer buffer = DataList.TraversabilityBuffer.New();
			for (int x = 0; x < 16; x++) {
				for (int z = 0; z < 16; z++) {
					for (int y = -1; y <= 16; y++) {
						bool solid = IsSolid(record, below, above, x, y, z);
						DataList.TraversabilityBufferSetting setting = DataList.TraversabilityBufferSetting.None;
						if (solid) {
							setting |= DataList.TraversabilityBufferSetting.IsSolid;
						} else if (!IsSolid(record, below, above, x, y + 1, z)) {
							setting |= DataList.TraversabilityBufferSetting.FitsPlayer;
							if (y >= 0 && y <= 15 && IsSolid(record, below, above, x, y - 1, z)) {
								setting |= DataList.TraversabilityBufferSetting.IsTraversable;
							}
						}
						buffer[x, y, z] = setting;
					}
				}
			}

			// Every walkable cell not yet in a region starts one; a region only holds cells after
			// its start in this order, so those are the ones the new list just marked processed.
			DataList[] lists = new DataList[4096];
			List<DataList> distinct = new List<DataList>();
			const DataList.TraversabilityBufferSetting inRegion = DataList.TraversabilityBufferSetting.IsTraversable | DataList.TraversabilityBufferSetting.IsProcessed;
			for (int i = 0; i < 4096; i++) {
				int x = i >> 8, y = (i >> 4) & 15, z = i & 15;
				if ((buffer[x, y, z] & inRegion) != DataList.TraversabilityBufferSetting.IsTraversable) {
					continue;
				}
				DataList list = new DataList(chunkPosition, buffer, new Vector3Byte(x, y, z));
				distinct.Add(list);
				for (int j = i; j < 4096; j++) {
					if (lists[j] == null && (buffer[j >> 8, (j >> 4) & 15, j & 15] & inRegion) == inRegion) {
						lists[j] = list;
					}
				}
			}

			if (resolve) {
				chunk.LockReadData();
				chunk.LockWriteAI();
				try {
					for (int i = 0; i < distinct.Count; i++) {
						distinct[i].ResolveConnections(chunk);
					}
				} finally {
					chunk.UnlockWriteAI();
					chunk.UnlockReadData();
				}
			}
			record.dirty = false;
			record.builtDynamic = resolve;

			DataList[] distinctLists = distinct.ToArray();
			Interlocked.Increment(ref pendingPublishes);
			ThreadManager.InvokeOnMainThread(() => Publish(chunk, lists, distinctLists, resolve));
		}

		/// <summary>
		/// On the main thread: the chunk takes its new lists, the old ones die, and the new lists and
		/// the lists around them link to each other.
		/// </summary>
		static void Publish(Chunk chunk, DataList[] lists, DataList[] distinctLists, bool resolved)
		{
			Interlocked.Decrement(ref pendingPublishes);
			if (World.GetChunk(chunk.Position) != chunk) {
				MarkDead(distinctLists);
				return;
			}
			DataList[] old;
			if (listsByChunk.TryGetValue(chunk, out old)) {
				MarkDead(old);
			}
			listsByChunk.AddOrUpdate(chunk, distinctLists);
			chunk.AssociatedLists = lists;
			chunk.AIState = resolved ? ChunkState.DynamicDone : ChunkState.StaticDone;
			// They were resolved against what the chunks around had published; a neighbour built in the
			// same scan may have published its lists since.
			for (int i = 0; i < distinctLists.Length; i++) {
				distinctLists[i].ResolveNeighbours();
			}
			ForEachNeighbour(chunk.Position, (position) => {
				Chunk neighbour = World.GetChunk(position);
				DataList[] neighbourLists;
				if (neighbour != null && listsByChunk.TryGetValue(neighbour, out neighbourLists)) {
					for (int i = 0; i < neighbourLists.Length; i++) {
						neighbourLists[i].ResolveNeighbours();
					}
				}
			});
		}

		static void MarkDead(DataList[] lists)
		{
			if (lists == null) {
				return;
			}
			for (int i = 0; i < lists.Length; i++) {
				if (lists[i] != null) {
					lists[i].MarkDead();
				}
			}
		}
	}
}
