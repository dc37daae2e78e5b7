using Welremex;

namespace General.Physics
{
	public static class Physics
	{
		public static bool CanSee(Vector3Double source, Vector3Double goal)
		{
			Vector3Double direction = goal - source;
			double sqLength = direction.x * direction.x + direction.y * direction.y + direction.z * direction.z;
			return CanSee(source, direction, new Vector3Int(goal), sqLength);
		}

		public static bool CanSee(Vector3Double source, Vector3Double direction, Vector3Int goal, double sqLength)
		{
			Vector3Int vector3Int = new Vector3Int(source);
			Vector3Double vector3Double = direction.Abs;
			Vector3Int vector3Int2 = new Vector3Int((direction.x >= 0.0) ? 1 : (-1), (direction.y >= 0.0) ? 1 : (-1), (direction.z >= 0.0) ? 1 : (-1));
			Vector3Double vector3Double2 = default(Vector3Double);
			// A zero component gets a huge step so that axis is never chosen for stepping.
			vector3Double2.x = ((direction.x != 0.0) ? (1.0 / Math.Abs(direction.x)) : 10000000.0);
			vector3Double2.y = ((direction.y != 0.0) ? (1.0 / Math.Abs(direction.y)) : 10000000.0);
			vector3Double2.z = ((direction.z != 0.0) ? (1.0 / Math.Abs(direction.z)) : 10000000.0);
			Vector3Double vector3Double3 = default(Vector3Double);
			// Distance along the ray to the first boundary on each axis, measured from the cell
			// centre offset by half a block.
			vector3Double3.x = (0.5 - (source.x - vector3Int.x) * vector3Int2.x) * vector3Double2.x;
			vector3Double3.y = (0.5 - (source.y - vector3Int.y) * vector3Int2.y) * vector3Double2.y;
			vector3Double3.z = (0.5 - (source.z - vector3Int.z) * vector3Int2.z) * vector3Double2.z;
			Vector3Double left = default(Vector3Double);
			// Walks cell by cell until the goal cell, a solid block, or an unknown block where
			// TryIsSolid fails.
			while ((goal.x != vector3Int.x || goal.y != vector3Int.y || goal.z != vector3Int.z) && World.TryIsSolid(vector3Int, out var isSolid) && !isSolid)
			{
				if (vector3Double3.x < vector3Double3.y)
				{
					if (vector3Double3.x < vector3Double3.z)
					{
						// Squared travelled distance on this axis; once the sum of all axes
						// exceeds the squared ray length the goal has been passed with nothing
						// solid in between, so it counts as seen.
						double num = vector3Double3.x * vector3Double3.x * vector3Double.x;
						if (num + left.y + left.z > sqLength)
						{
							return true;
						}
						left.x = num;
						vector3Int.x += vector3Int2.x;
						vector3Double3.x += vector3Double2.x;
						continue;
					}
					double num2 = vector3Double3.z * vector3Double3.z * vector3Double.z;
					if (left.x + left.y + num2 > sqLength)
					{
						return true;
					}
					left.z = num2;
					vector3Int.z += vector3Int2.z;
					vector3Double3.z += vector3Double2.z;
					continue;
				}
				if (vector3Double3.y < vector3Double3.z)
				{
					double num3 = vector3Double3.y * vector3Double3.y * vector3Double.y;
					if (left.y + num3 + left.z > sqLength)
					{
						return true;
					}
					left.y = num3;
					vector3Int.y += vector3Int2.y;
					vector3Double3.y += vector3Double2.y;
					continue;
				}
				double num4 = vector3Double3.z * vector3Double3.z * vector3Double.z;
				if (left.x + left.y + num4 > sqLength)
				{
					return true;
				}
				left.z = num4;
				vector3Int.z += vector3Int2.z;
				vector3Double3.z += vector3Double2.z;
			}
			// Reaching the goal cell counts as visible even if the goal block itself is solid.
			return (goal.x == vector3Int.x && goal.y == vector3Int.y && goal.z == vector3Int.z) || left.x + left.y + left.z > sqLength;
		}
	}
}
