using System.Threading;
using Welremex;

/// <summary>
/// A 16x16x16 block of the world on the server: its block types, the locks guarding them and how
/// far its data and its path-finding data are.
/// </summary>
public class Chunk
{
	/// <summary>
	/// The block types of a chunk, indexed by Vector3Byte.Index.
	/// </summary>
	public interface IChunkData
	{
		ushort this[int index] { get; }

		/// <summary> The types run-length encoded, as region files and chunk messages hold them. </summary>
		byte[] GetCompressed();
	}

	class ChunkData : IChunkData
	{
		public readonly ushort[] types = new ushort[4096];

		public ushort this[int index] {
			get { return types[index]; }
		}

		public byte[] GetCompressed() {
			return FileSaver.FileCompression.CompressRawToRLE(types);
		}
	}

	readonly ChunkData data = new ChunkData();
	// Recursive, so a thread filling the chunk under the write lock may still read through World.
	readonly ReaderWriterLockSlim dataLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
	readonly ReaderWriterLockSlim aiLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
	volatile bool hasData;
	volatile bool isDirty;

	/// <summary> Position of the chunk's lowest corner in blocks, a multiple of 16 on each axis. </summary>
	public Vector3Int Position { get; private set; }

	/// <summary> The blocks the chunk covers, corners inclusive. </summary>
	public BoundsInt Bounds {
		get { return new BoundsInt(Position, Position.Add(15, 15, 15)); }
	}

	public IChunkData Data {
		get { return data; }
	}

	/// <summary> True once the types were read from a region or generated. </summary>
	public bool HasData {
		get { return hasData; }
	}

	/// <summary> Changed since it was last put into its region. </summary>
	public bool IsDirty {
		get { return isDirty; }
		set { isDirty = value; }
	}

	public ChunkState AIState { get; set; }

	/// <summary> Per block (by Vector3Byte.Index) the path-finding region it belongs to; set by the AI. </summary>
	public AI.DataList[] AssociatedLists { get; set; }

	/// <summary> True when this thread holds the data lock, reading or writing. </summary>
	public bool IsLockedData {
		get { return dataLock.IsReadLockHeld || dataLock.IsWriteLockHeld; }
	}

	public bool IsLockedAIWriter {
		get { return aiLock.IsWriteLockHeld; }
	}

	public Chunk(Vector3Int position)
	{
		Position = position;
	}

	public void LockReadData() {
		dataLock.EnterReadLock();
	}

	public void UnlockReadData() {
		dataLock.ExitReadLock();
	}

	public void LockWriteData() {
		dataLock.EnterWriteLock();
	}

	public void UnlockWriteData() {
		dataLock.ExitWriteLock();
	}

	public void LockWriteAI() {
		aiLock.EnterWriteLock();
	}

	public void UnlockWriteAI() {
		aiLock.ExitWriteLock();
	}

	/// <summary> Fills the types from compressed data; the caller holds the write lock. </summary>
	public void SetData(byte[] compressed)
	{
		FileSaver.FileCompression.DecompressRLEToRaw(compressed, data.types);
	}

	/// <summary> Marks the data complete and hands the chunk to the players waiting for it. </summary>
	public void OnCompleteData()
	{
		hasData = true;
		ChunkQueue.OnChunkComplete(this);
	}

	/// <summary> Reads a type without taking the lock. </summary>
	public ushort GetTypeAtDirty(Vector3Byte position)
	{
		return data.types[position.Index];
	}

	public ushort GetTypeAt(Vector3Byte position)
	{
		dataLock.EnterReadLock();
		try {
			return data.types[position.Index];
		} finally {
			dataLock.ExitReadLock();
		}
	}

	/// <summary> Sets a type and marks the chunk for saving. </summary>
	public void SetTypeAt(Vector3Byte position, ushort type)
	{
		dataLock.EnterWriteLock();
		try {
			data.types[position.Index] = type;
			isDirty = true;
		} finally {
			dataLock.ExitWriteLock();
		}
	}

	/// <summary> Sets a type without locking or marking the chunk dirty, as generation does. </summary>
	public void SetTypeAtSilent(Vector3Byte position, ushort type)
	{
		data.types[position.Index] = type;
	}

	/// <summary> The path-finding region holding a world position in this chunk, or null. </summary>
	public AI.DataList GetAssociatedList(Vector3Int position)
	{
		AI.DataList[] lists = AssociatedLists;
		return lists == null ? null : lists[position.ToChunkLocal().Index];
	}
}
