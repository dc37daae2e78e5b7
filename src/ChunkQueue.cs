using System.Collections.Generic;
using System.Threading;
using General.Networking;
using Welremex;
using Welremex.Threading;

/// <summary>
/// A worker that answers chunk requests: it loads each requested chunk (World fills it from its
/// region or the terrain generator) and sends it to the player once its data is complete.
/// </summary>
public static class ChunkQueue
{
	static readonly object queueLock = new object();
	static readonly List<ChunkToSend> requests = new List<ChunkToSend>();
	static readonly List<Chunk> completed = new List<Chunk>();
	static readonly List<Chunk> unloaded = new List<Chunk>();
	static bool poked;

	// Used by the worker thread only.
	static readonly Dictionary<Chunk, List<ChunkToSend>> waiting = new Dictionary<Chunk, List<ChunkToSend>>();
	static readonly List<ChunkToSend> requestsTaken = new List<ChunkToSend>();
	static readonly List<Chunk> completedTaken = new List<Chunk>();
	static readonly List<Chunk> unloadedTaken = new List<Chunk>();

	static Thread thread;

	public static void Initialize()
	{
		thread = new Thread(Run);
		thread.Name = "ChunkQueue";
		thread.IsBackground = true;
		thread.Start();
	}

	/// <summary> Queues a request; it is handled after the next PokeThread. </summary>
	public static void AddChunk(ChunkToSend chunk)
	{
		lock (queueLock) {
			requests.Add(chunk);
		}
	}

	/// <summary> Wakes the worker to handle what was queued. </summary>
	public static void PokeThread()
	{
		lock (queueLock) {
			poked = true;
			Monitor.Pulse(queueLock);
		}
	}

	/// <summary> Called when a chunk's data is complete: players waiting for it get it. </summary>
	public static void OnChunkComplete(Chunk chunk)
	{
		lock (queueLock) {
			completed.Add(chunk);
			poked = true;
			Monitor.Pulse(queueLock);
		}
	}

	/// <summary> Called when a chunk is dropped: requests waiting for it are dropped too. </summary>
	public static void OnChunkUnloaded(Chunk chunk)
	{
		lock (queueLock) {
			unloaded.Add(chunk);
			poked = true;
			Monitor.Pulse(queueLock);
		}
	}

	static void Run()
	{
		while (true) {
			lock (queueLock) {
				while (!poked) {
					Monitor.Wait(queueLock);
				}
				poked = false;
				requestsTaken.AddRange(requests);
				requests.Clear();
				completedTaken.AddRange(completed);
				completed.Clear();
				unloadedTaken.AddRange(unloaded);
				unloaded.Clear();
			}
			try {
				// Requests are registered before completions are handled, so a chunk completing
				// between the check below and the registration is still sent.
				for (int i = 0; i < requestsTaken.Count; i++) {
					ChunkToSend request = requestsTaken[i];
					Chunk chunk = World.GetOrLoadChunk(request.Position);
					if (chunk.HasData) {
						Send(chunk, request.Player);
					} else {
						List<ChunkToSend> list;
						if (!waiting.TryGetValue(chunk, out list)) {
							list = new List<ChunkToSend>();
							waiting[chunk] = list;
						}
						list.Add(request);
					}
				}
				for (int i = 0; i < completedTaken.Count; i++) {
					List<ChunkToSend> list;
					if (waiting.TryGetValue(completedTaken[i], out list)) {
						waiting.Remove(completedTaken[i]);
						for (int j = 0; j < list.Count; j++) {
							Send(completedTaken[i], list[j].Player);
						}
					}
				}
				for (int i = 0; i < unloadedTaken.Count; i++) {
					waiting.Remove(unloadedTaken[i]);
				}
			} catch (System.Exception e) {
				Log.WriteException("Exception in ChunkQueue:", e);
			} finally {
				requestsTaken.Clear();
				completedTaken.Clear();
				unloadedTaken.Clear();
			}
		}
	}

	/// <summary> Sends the chunk message (position, then the compressed types) from the main thread. </summary>
	static void Send(Chunk chunk, Players.Player player)
	{
		byte[] message;
		chunk.LockReadData();
		try {
			using (ByteBuilder builder = ByteBuilder.Get()) {
				builder.Write((ushort)ClientMessageType.ReceiveChunk);
				builder.Write(chunk.Position);
				builder.Write(chunk.Data.GetCompressed());
				message = builder.ToArray();
			}
		} finally {
			chunk.UnlockReadData();
		}
		ThreadManager.InvokeOnMainThread(() => NetworkWrapper.Send(message, player));
	}
}
