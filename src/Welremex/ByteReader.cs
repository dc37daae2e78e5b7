using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace Welremex
{
	/// <summary>
	/// Pooled packet reader over a byte array, reading the layout ByteBuilder writes; get one with
	/// Get, dispose it to return it. Reading past the end throws.
	/// </summary>
	public class ByteReader : IDisposable
	{
		private static readonly ThreadedObjectPool<ByteReader> pool = new ThreadedObjectPool<ByteReader>(
			() => new ByteReader(), 16, reader => reader.buffer = null);

		private byte[] buffer;
		private int position;

		private ByteReader() {
		}

		/// <summary> Reads data starting at offset. </summary>
		public static ByteReader Get(byte[] data, int offset) {
			ByteReader reader = pool.Get();
			reader.buffer = data;
			reader.position = offset;
			return reader;
		}

		public void Dispose() {
			pool.Return(this);
		}

		private ReadOnlySpan<byte> Next(int count) {
			ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(buffer, position, count);
			position += count;
			return span;
		}

		public bool ReadBool() {
			return Next(1)[0] != 0;
		}

		public ushort ReadU16() {
			return BinaryPrimitives.ReadUInt16LittleEndian(Next(2));
		}

		public int ReadS32() {
			return BinaryPrimitives.ReadInt32LittleEndian(Next(4));
		}

		public uint ReadU32() {
			return BinaryPrimitives.ReadUInt32LittleEndian(Next(4));
		}

		public ulong ReadU64() {
			return BinaryPrimitives.ReadUInt64LittleEndian(Next(8));
		}

		public float ReadF32() {
			return BinaryPrimitives.ReadSingleLittleEndian(Next(4));
		}

		public string ReadString() {
			int count = ReadS32();
			return Encoding.UTF8.GetString(Next(count));
		}

		public Vector3Int ReadVector3Int() {
			return new Vector3Int { x = ReadS32(), y = ReadS32(), z = ReadS32() };
		}

		public Vector3 ReadVector3Single() {
			return new Vector3(ReadF32(), ReadF32(), ReadF32());
		}

		/// <summary> Center then size, as the client sends a selection. </summary>
		public Bounds ReadBounds() {
			return new Bounds(ReadVector3Single(), ReadVector3Single());
		}
	}
}
