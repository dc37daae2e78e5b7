using System;

namespace Welremex
{
	/// <summary>
	/// A block position inside a chunk (0 to 15 on each axis) or a small offset. Steps just outside
	/// the chunk wrap around the byte (-1 is 255) and read back as signed, so -1 and 16 both work.
	/// </summary>
	public struct Vector3Byte : IEquatable<Vector3Byte>
	{
		public byte x;
		public byte y;
		public byte z;

		public static readonly Vector3Byte minimum = new Vector3Byte(0, 0, 0);

		public Vector3Byte(int x, int y, int z)
		{
			this.x = (byte)x;
			this.y = (byte)y;
			this.z = (byte)z;
		}

		/// <summary> The index of this block in a chunk's 16x16x16 array: x-major, then y, then z. </summary>
		public int Index {
			get { return (x << 8) | (y << 4) | z; }
		}

		/// <summary> True when inside the chunk: 0 to 15 on each axis. </summary>
		public bool IsInBounds {
			get { return x < 16 && y < 16 && z < 16; }
		}

		/// <summary> The coordinates read as signed, e.g. (255, 0, 1) gives (-1, 0, 1). </summary>
		public Vector3Int Vector3Int {
			get { return new Vector3Int((sbyte)x, (sbyte)y, (sbyte)z); }
		}

		public Vector3Byte Add(int dx, int dy, int dz)
		{
			return new Vector3Byte(x + dx, y + dy, z + dz);
		}

		/// <summary> The world position of this block in the chunk whose lowest corner is chunkPosition. </summary>
		public Vector3Int ToWorld(Vector3Int chunkPosition)
		{
			return new Vector3Int(chunkPosition.x + (sbyte)x, chunkPosition.y + (sbyte)y, chunkPosition.z + (sbyte)z);
		}

		public static bool operator ==(Vector3Byte a, Vector3Byte b)
		{
			return a.x == b.x && a.y == b.y && a.z == b.z;
		}

		public static bool operator !=(Vector3Byte a, Vector3Byte b)
		{
			return !(a == b);
		}

		public bool Equals(Vector3Byte other)
		{
			return this == other;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector3Byte other && this == other;
		}

		public override int GetHashCode()
		{
			return (x << 16) | (y << 8) | z;
		}
	}
}
