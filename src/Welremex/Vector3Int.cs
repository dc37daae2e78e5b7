using System;
using Welremex.JSON;

namespace Welremex
{
	/// <summary>
	/// A block position. Blocks are centred on whole coordinates, so a point is turned into a block
	/// position by rounding. Ordered by x, then y, then z.
	/// </summary>
	public struct Vector3Int : IEquatable<Vector3Int>, IComparable<Vector3Int>
	{
		public int x;
		public int y;
		public int z;

		public static readonly Vector3Int zero = new Vector3Int(0, 0, 0);
		public static readonly Vector3Int one = new Vector3Int(1, 1, 1);
		public static readonly Vector3Int minimum = new Vector3Int(int.MinValue, int.MinValue, int.MinValue);
		public static readonly Vector3Int maximum = new Vector3Int(int.MaxValue, int.MaxValue, int.MaxValue);
		/// <summary> Stands for "no position"; see IsValid. </summary>
		public static readonly Vector3Int invalidPos = new Vector3Int(int.MinValue, int.MinValue, int.MinValue);

		public Vector3Int(int x, int y, int z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		/// <summary> Rounds each coordinate to the nearest block. </summary>
		public Vector3Int(UnityEngine.Vector3 position)
		{
			x = Math.RoundToInt(position.x);
			y = Math.RoundToInt(position.y);
			z = Math.RoundToInt(position.z);
		}

		/// <summary> Rounds each coordinate to the nearest block. </summary>
		public Vector3Int(Vector3Double position)
		{
			x = Math.RoundToInt(position.x);
			y = Math.RoundToInt(position.y);
			z = Math.RoundToInt(position.z);
		}

		public bool IsValid {
			get { return this != invalidPos; }
		}

		/// <summary> The lowest corner of the chunk holding this block: each coordinate rounded down to a multiple of 16, e.g. -1 to -16. </summary>
		public Vector3Int ToChunk()
		{
			return new Vector3Int(x & ~15, y & ~15, z & ~15);
		}

		/// <summary> The position inside its chunk, each coordinate 0 to 15. </summary>
		public Vector3Byte ToChunkLocal()
		{
			return new Vector3Byte(x & 15, y & 15, z & 15);
		}

		/// <summary> The position relative to chunkPosition as a chunk-local position; see Vector3Byte for steps outside the chunk. </summary>
		public Vector3Byte ToChunkLocal(Vector3Int chunkPosition)
		{
			return new Vector3Byte(x - chunkPosition.x, y - chunkPosition.y, z - chunkPosition.z);
		}

		public Vector3Int Add(int dx, int dy, int dz)
		{
			return new Vector3Int(x + dx, y + dy, z + dz);
		}

		public Vector2Int xz {
			get { return new Vector2Int(x, z); }
		}

		public UnityEngine.Vector3 Vector {
			get { return new UnityEngine.Vector3(x, y, z); }
		}

		public Vector3Double VectorD {
			get { return new Vector3Double(x, y, z); }
		}

		/// <summary> The largest absolute coordinate. </summary>
		public int MaxPartAbs {
			get { return Math.Max(Math.Abs(x), Math.Max(Math.Abs(y), Math.Abs(z))); }
		}

		/// <summary> The length rounded to whole blocks. </summary>
		public int Magnitude {
			get { return Math.RoundToInt(System.Math.Sqrt(SqrMagnitude)); }
		}

		public long SqrMagnitude {
			get { return (long)x * x + (long)y * y + (long)z * z; }
		}

		public static Vector3Int Min(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
		}

		public static Vector3Int Max(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
		}

		public static Vector3Int operator +(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static Vector3Int operator -(Vector3Int a, Vector3Int b)
		{
			return new Vector3Int(a.x - b.x, a.y - b.y, a.z - b.z);
		}

		public static Vector3Int operator *(Vector3Int a, int f)
		{
			return new Vector3Int(a.x * f, a.y * f, a.z * f);
		}

		public static bool operator ==(Vector3Int a, Vector3Int b)
		{
			return a.x == b.x && a.y == b.y && a.z == b.z;
		}

		public static bool operator !=(Vector3Int a, Vector3Int b)
		{
			return a.x != b.x || a.y != b.y || a.z != b.z;
		}

		public bool Equals(Vector3Int other)
		{
			return this == other;
		}

		public override bool Equals(object obj)
		{
			return obj is Vector3Int other && this == other;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(x, y, z);
		}

		public int CompareTo(Vector3Int other)
		{
			if (x != other.x) {
				return x < other.x ? -1 : 1;
			}
			if (y != other.y) {
				return y < other.y ? -1 : 1;
			}
			if (z != other.z) {
				return z < other.z ? -1 : 1;
			}
			return 0;
		}

		public override string ToString()
		{
			return string.Format("({0}, {1}, {2})", x, y, z);
		}

		/// <summary> An object with the children "x", "y" and "z". </summary>
		public static implicit operator JSONNode(Vector3Int v)
		{
			return new JSONNode(NodeType.Object).SetAs("x", v.x).SetAs("y", v.y).SetAs("z", v.z);
		}

		public static explicit operator Vector3Int(JSONNode node)
		{
			return new Vector3Int(node.GetAs<int>("x"), node.GetAs<int>("y"), node.GetAs<int>("z"));
		}
	}
}
