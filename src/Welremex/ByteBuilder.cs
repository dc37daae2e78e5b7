using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace Welremex
{
	/// <summary>
	/// Pooled packet writer: get one with Get, dispose it to return it. Numbers are little-endian,
	/// bool is one byte, a string is its UTF-8 byte count (int) and bytes, vectors are x, y, z.
	/// ByteReader reads the same layout.
	/// </summary>
	public class ByteBuilder : IDisposable
	{
		private static readonly ThreadedObjectPool<ByteBuilder> pool = new ThreadedObjectPool<ByteBuilder>(
			() => new ByteBuilder(), 16, builder => builder.Reset());

		private byte[] buffer = new byte[64];
		private int length;

		private ByteBuilder() {
		}

		public static ByteBuilder Get() {
			return pool.Get();
		}

		public void Dispose() {
			pool.Return(this);
		}

		/// <summary> Empties the builder so it can write a new packet. </summary>
		public void Reset() {
			length = 0;
		}

		public byte[] ToArray() {
			byte[] result = new byte[length];
			Buffer.BlockCopy(buffer, 0, result, 0, length);
			return result;
		}

		private Span<byte> Next(int count) {
			if (length + count > buffer.Length) {
				Array.Resize(ref buffer, System.Math.Max(buffer.Length * 2, length + count));
			}
			Span<byte> span = new Span<byte>(buffer, length, count);
			length += count;
			return span;
		}

		public void Write(bool value) {
			Next(1)[0] = value ? (byte)1 : (byte)0;
		}

		public void Write(byte value) {
			Next(1)[0] = value;
		}

		public void Write(ushort value) {
			BinaryPrimitives.WriteUInt16LittleEndian(Next(2), value);
		}

		public void Write(int value) {
			BinaryPrimitives.WriteInt32LittleEndian(Next(4), value);
		}

		public void Write(ulong value) {
			BinaryPrimitives.WriteUInt64LittleEndian(Next(8), value);
		}

		public void Write(float value) {
			BinaryPrimitives.WriteSingleLittleEndian(Next(4), value);
		}

		private void Write(double value) {
			BinaryPrimitives.WriteDoubleLittleEndian(Next(8), value);
		}

		public void Write(string value) {
			int count = Encoding.UTF8.GetByteCount(value);
			Write(count);
			Encoding.UTF8.GetBytes(value, Next(count));
		}

		/// <summary> Appends the bytes as they are, without a length. </summary>
		public void Write(byte[] value) {
			value.CopyTo(Next(value.Length));
		}

		public void Write(Vector3Int value) {
			Write(value.x);
			Write(value.y);
			Write(value.z);
		}

		public void Write(Vector3Double value) {
			Write(value.x);
			Write(value.y);
			Write(value.z);
		}

		public void Write(Vector3 value) {
			Write(value.x);
			Write(value.y);
			Write(value.z);
		}
	}
}
