/*
 * Feeds chunk block data that arrives from the network, and requests to rebuild chunk meshes, to
 * one background thread. AddNetworkChunk queues raw buffers. AddToMakingBuffered collects chunk
 * positions, and FlushMakingBuffer marks those chunks MakingMesh and hands them to the thread's
 * make queue. Each pass of the thread applies up to 100 data buffers, then builds meshes while
 * mesh buffers are available, and blocks on an AutoResetEvent when a pass did no work. Initialize
 * starts the thread and registers OnQuit, which wakes the thread and joins it.
 */
using System;
using System.Threading;
using Welremex;
using Welremex.Collections.Threadsafe;
using General;
using General.Settings;
using Math = Welremex.Math;

public static class ChunkManager
{
	private static readonly ThreadedQueue<byte[]> chunksToFill = new ThreadedQueue<byte[]>(32768);
	private static readonly ThreadedQueue<Vector3Int> chunksToMake = new ThreadedQueue<Vector3Int>(16);
	private static readonly ThreadedQueue<Vector3Int> chunksToMakeBuffer = new ThreadedQueue<Vector3Int>(16);
	private static readonly ChunkMesh.BufferDataCollection makeBufferData = new ChunkMesh.BufferDataCollection();
	private static readonly AutoResetEvent resetEvent = new AutoResetEvent(false);

	private static Thread ProcessingThread;

	private static Variables variables;

	public static void AddNetworkChunk(ByteReader data)
	{
		// The buffer is only stored here and is parsed later on the processing thread; Set wakes
		// that thread if it is blocked in WaitOne.
		chunksToFill.Enqueue(data.GetBuffer());

		resetEvent.Set();
	}

	public static void AddToMakingBuffered(Chunk c)
	{
		// Skipping positions that are already queued keeps each chunk in the buffer once, no
		// matter how often it is marked dirty before a flush.
		if (!chunksToMakeBuffer.Contains(c.chunkPosition))
		{
			chunksToMakeBuffer.Enqueue(c.chunkPosition);
		}
	}

	public static void FlushMakingBuffer()
	{
		// The count is read once so that positions re-enqueued on the MakingMesh branch wait for a
		// later flush instead of looping forever in this one.
		int count = chunksToMakeBuffer.Count;
		if (count > 0)
		{
			if (Data.World == null)
			{
				chunksToMakeBuffer.Clear();
				return;
			}
			for (int i = 0; i < count; i++)
			{
				Vector3Int v;
				if (chunksToMakeBuffer.TryDequeue(out v))
				{
					Chunk chunk = Data.World.GetChunk(v);
					if (chunk != null)
					{
						// The state is set before the position is queued so the thread can drop
						// any entry whose chunk changed state in the meantime.
						if (chunk.chunkType == ChunkType.Data || chunk.chunkType == ChunkType.Full)
						{
							chunk.chunkType = ChunkType.MakingMesh;
							chunksToMake.Enqueue(v);
						}
						else if (chunk.chunkType == ChunkType.MakingMesh)
						{
							// A chunk whose mesh is still being built is deferred to a later flush
							// rather than queued twice.
							chunksToMakeBuffer.Enqueue(v);
						}
					}
				}
			}
			resetEvent.Set();
		}
	}

	public static void Initialize()
	{
		variables = new Variables();

		ProcessingThread = new Thread(ThreadFunction);
		ProcessingThread.Start();

		Application.OnQuit(0, OnQuit, "Closing ChunkManager thread");
	}

	public static void Release()
	{
		chunksToFill.Clear();
		chunksToMake.Clear();
		chunksToMakeBuffer.Clear();
	}

	private static void ThreadFunction()
	{
		while (true)
		{
			try
			{
				while (!Application.IsQuiting)
				{
					//Process chunks with received block data
					bool didProcess = false;
					// Caps fill work at 100 buffers per pass so mesh making still gets a turn
					// while data keeps arriving.
					int under = 100;

					byte[] data;
					while (!Application.IsQuiting && under-- > 0 && chunksToFill.TryDequeue(out data))
					{
						didProcess = true;
						// The chunk position is read first, and SetData reads the rest of the
						// block data from the same reader.
						using (ByteReader read = ByteReader.Get(data, 2))
						{
							Vector3Int position = read.ReadVector3Int();

							Chunk chunk = Data.World.GetChunk(position);
							if (chunk != null)
							{
								chunk.SetData(read);
							}
						}
					}

					bool didMake = false;
					//Process chunks needing a mesh
					while (!Application.IsQuiting && chunksToMake.Count > 0)
					{
						didMake = true;

						// Mesh making needs a free buffer. If data was filled this pass, control
						// goes back to the fill loop; otherwise it polls every millisecond until a
						// buffer frees up, the world is gone or the app quits.
						if (MeshBuffers.AliveBufferCount >= variables.MaxAliveMeshBufferCount && MeshBuffers.SpareBuffers < 2)
						{
							if (didProcess)
							{
								//We need more buffers, but chunks to fill, so stop making until done.
								break;
							}

							while (true)
							{
								if (Application.IsQuiting)
								{
									break;
								}
								if (MeshBuffers.AliveBufferCount < variables.MaxAliveMeshBufferCount)
								{
									break;
								}
								if (MeshBuffers.SpareBuffers > 1)
								{
									break;
								}
								if (Data.World == null)
								{
									break;
								}
								Thread.Sleep(1);
							}
						}
						// Checked again after the wait, because the world may have been unloaded
						// while polling.
						if (Application.IsQuiting || Data.World == null)
						{
							break;
						}

						DebugStats.StartGraph(DebugStats.GraphType.ChunkManager);
						Vector3Int position = chunksToMake.Dequeue();

						Chunk chunk = Data.World.GetChunk(position);
						if (chunk == null)
						{
							continue;
						}

						// Skips entries whose chunk left the MakingMesh state after
						// FlushMakingBuffer queued it.
						if (chunk.chunkType != ChunkType.MakingMesh)
						{
							continue;
						}

						chunk.MakeBlocks(makeBufferData);

						DebugStats.StopGraph(DebugStats.GraphType.ChunkManager);
					}

					DebugStats.SetStat(DebugStats.NumberType.ChunkUpdatesQueued, chunksToMake.Count + chunksToFill.Count);

					//Wait for more work if we didn't do anything
					if (!didProcess && !didMake && !Application.IsQuiting)
					{
						// Blocks until AddNetworkChunk, FlushMakingBuffer or OnQuit calls Set.
						resetEvent.WaitOne();
					}
				}

				Log.Write("Chunk filling thread stopped");
				break;
			}
			catch (Exception e)
			{
				// After logging, the outer loop restarts processing, so an exception does not end
				// the thread.
				Log.WriteException("ChunkFilling exception:", e);
			}
		}
	}

	private static void OnQuit()
	{
		// Without this Set, Join could wait forever on a thread blocked in WaitOne.
		resetEvent.Set();
		ProcessingThread.Join();
	}

	[AutoVariable]
	public class Variables : VariablesHelper
	{
		public int MaxAliveMeshBufferCount;

		public Variables()
			: base("gamedata/settings/client.json", "AdvancedVideo")
		{
		}
	}
}
