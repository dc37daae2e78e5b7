/*
 * Tests line of sight between two points by stepping through the voxel cells that the segment
 * crosses, one axis boundary at a time. The two-point overload derives the direction and squared
 * length and hands them to the main overload. The main overload walks from the source cell toward
 * the goal cell and stops at the goal, at the first solid cell, or at the first cell
 * World.TryIsSolid cannot report.
 */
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

		/// <summary>
		/// Returns true on reaching the goal cell or once the walk has gone past sqLength. It
		/// returns false when a solid cell, or a cell whose solidity cannot be read, stops it
		/// first.
		/// </summary>
		public static bool CanSee(Vector3Double source, Vector3Double direction, Vector3Int goal, double sqLength)
		{
			Vector3Int cell = new Vector3Int(source);
			Vector3Double absDirection = direction.Abs;
			Vector3Int step = new Vector3Int((direction.x >= 0.0) ? 1 : (-1), (direction.y >= 0.0) ? 1 : (-1), (direction.z >= 0.0) ? 1 : (-1));
			Vector3Double tDelta = default(Vector3Double);
			// The parameter t runs from 0 at the source to 1 at the goal, and tDelta is the t
			// needed to cross one cell on an axis. A zero component gets 10000000 so that axis is
			// never chosen.
			tDelta.x = ((direction.x != 0.0) ? (1.0 / Math.Abs(direction.x)) : 10000000.0);
			tDelta.y = ((direction.y != 0.0) ? (1.0 / Math.Abs(direction.y)) : 10000000.0);
			tDelta.z = ((direction.z != 0.0) ? (1.0 / Math.Abs(direction.z)) : 10000000.0);
			Vector3Double tMax = default(Vector3Double);
			// t at the first boundary, with boundaries half a unit either side of the cell
			// coordinate: source.x 2.2, cell.x 2 and direction.x 4 give (0.5 - 0.2) * 0.25 =
			// 0.075.
			tMax.x = (0.5 - (source.x - cell.x) * step.x) * tDelta.x;
			tMax.y = (0.5 - (source.y - cell.y) * step.y) * tDelta.y;
			tMax.z = (0.5 - (source.z - cell.z) * step.z) * tDelta.z;
			Vector3Double sqTravelled = default(Vector3Double);
			while ((goal.x != cell.x || goal.y != cell.y || goal.z != cell.z) && World.TryIsSolid(cell, out var isSolid) && !isSolid)
			{
				// Steps along whichever axis reaches its next boundary first; on a tie, the y or z
				// branch is taken.
				if (tMax.x < tMax.y)
				{
					if (tMax.x < tMax.z)
					{
						double sqTravelledX = tMax.x * tMax.x * absDirection.x;
						// Running past the goal distance before being blocked counts as visible.
						if (sqTravelledX + sqTravelled.y + sqTravelled.z > sqLength)
						{
							return true;
						}
						sqTravelled.x = sqTravelledX;
						cell.x += step.x;
						tMax.x += tDelta.x;
						continue;
					}
					double sqTravelledZBeforeX = tMax.z * tMax.z * absDirection.z;
					if (sqTravelled.x + sqTravelled.y + sqTravelledZBeforeX > sqLength)
					{
						return true;
					}
					sqTravelled.z = sqTravelledZBeforeX;
					cell.z += step.z;
					tMax.z += tDelta.z;
					continue;
				}
				if (tMax.y < tMax.z)
				{
					double sqTravelledY = tMax.y * tMax.y * absDirection.y;
					if (sqTravelled.y + sqTravelledY + sqTravelled.z > sqLength)
					{
						return true;
					}
					sqTravelled.y = sqTravelledY;
					cell.y += step.y;
					tMax.y += tDelta.y;
					continue;
				}
				double sqTravelledZ = tMax.z * tMax.z * absDirection.z;
				if (sqTravelled.x + sqTravelled.y + sqTravelledZ > sqLength)
				{
					return true;
				}
				sqTravelled.z = sqTravelledZ;
				cell.z += step.z;
				tMax.z += tDelta.z;
			}
			return (goal.x == cell.x && goal.y == cell.y && goal.z == cell.z) || sqTravelled.x + sqTravelled.y + sqTravelled.z > sqLength;
		}
	}
}
