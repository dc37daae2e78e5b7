using System.Collections.Generic;
using BlockTypes.Builtin;
using Welremex;

namespace BlockTypes
{
	/// <summary>
	/// Removing a log decays the leaves that were held by it: starting at the leaves beside the
	/// log, each leaf with no other log near (Leaves.DistanceToClosestLog) is removed, and the
	/// leaves beside it are checked in turn.
	/// </summary>
	public static class Log
	{
		static readonly Vector3Int[] sides = {
			new Vector3Int(1, 0, 0),
			new Vector3Int(-1, 0, 0),
			new Vector3Int(0, 1, 0),
			new Vector3Int(0, -1, 0),
			new Vector3Int(0, 0, 1),
			new Vector3Int(0, 0, -1)
		};

		/// <summary> Runs before the log is taken out of the world, so the search leaves it out by position. </summary>
		public static void OnRemove(Vector3Int position, ushort type) {
			Queue<Vector3Int> open = new Queue<Vector3Int>();
			HashSet<Vector3Int> seen = new HashSet<Vector3Int>();
			AddSides(position, open, seen);
			while (open.Count > 0) {
				Vector3Int leaf = open.Dequeue();
				ushort leafType;
				if (!World.TryGetTypeAt(leaf, out leafType) || !ItemTypesServer.TypeHasParentOfType(leafType, BuiltinBlocks.Leaves)) {
					continue;
				}
				if (Leaves.DistanceToClosestLog(leaf, position) >= 0) {
					continue;
				}
				ServerManager.TrySetBlock(leaf, 0, NetworkID.Invalid, true);
				AddSides(leaf, open, seen);
			}
		}

		static void AddSides(Vector3Int position, Queue<Vector3Int> open, HashSet<Vector3Int> seen) {
			for (int i = 0; i < sides.Length; i++) {
				Vector3Int side = position + sides[i];
				if (seen.Add(side)) {
					open.Enqueue(side);
				}
			}
		}
	}
}
