namespace Welremex
{
	/// <summary> A box of blocks from min to max, both corners inclusive. </summary>
	public struct BoundsInt
	{
		public Vector3Int min;
		public Vector3Int max;

		public BoundsInt(Vector3Int min, Vector3Int max)
		{
			this.min = min;
			this.max = max;
		}

		/// <summary> The number of blocks along each axis, e.g. 1 for a box of one block. </summary>
		public Vector3Int Size {
			get { return max - min + Vector3Int.one; }
		}

		public bool Contains(Vector3Int position)
		{
			return position.x >= min.x && position.x <= max.x
				&& position.y >= min.y && position.y <= max.y
				&& position.z >= min.z && position.z <= max.z;
		}

		/// <summary> This box moved by offset. </summary>
		public BoundsInt Translate(Vector3Int offset)
		{
			return new BoundsInt(min + offset, max + offset);
		}

		/// <summary> The smallest box holding both. </summary>
		public static BoundsInt Union(BoundsInt a, BoundsInt b)
		{
			return new BoundsInt(Vector3Int.Min(a.min, b.min), Vector3Int.Max(a.max, b.max));
		}

		/// <summary> True when the boxes share at least one block. </summary>
		public static bool Intersects(BoundsInt a, BoundsInt b)
		{
			return a.min.x <= b.max.x && b.min.x <= a.max.x
				&& a.min.y <= b.max.y && b.min.y <= a.max.y
				&& a.min.z <= b.max.z && b.min.z <= a.max.z;
		}

		/// <summary> The blocks both boxes share; false (and an inverted box) when they share none. </summary>
		public static bool Intersection(BoundsInt a, BoundsInt b, out BoundsInt result)
		{
			result = new BoundsInt(Vector3Int.Max(a.min, b.min), Vector3Int.Min(a.max, b.max));
			return Intersects(a, b);
		}
	}
}
