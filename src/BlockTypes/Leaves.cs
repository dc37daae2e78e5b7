using System.Collections.Generic;

using General.Settings;
using Welremex;

using BlockTypes.Builtin;

namespace BlockTypes
{
	public class Leaves
	{
		[AutoVariable]
		public class Variables : VariablesHelper
		{
			#pragma warning disable 0649
			public int MaxLogDistance;
			#pragma warning restore 0649

			public Variables()
				: base ("gamedata/settings/server.json", "Leaves")
			{

			}
		}

		/// <summary>
		/// Shared static buffers: this search cannot run on two threads at once or re-enter itself.
		/// </summary>
		static Dictionary<Vector3Byte, byte> closedPositions = new Dictionary<Vector3Byte, byte> ();
		static Queue<Vector3Byte> openPositions = new Queue<Vector3Byte> ();
		static Variables variables = new Variables ();

		/// <summary>
		/// A result of -1 means not found.
		/// </summary>
		public static int DistanceToClosestLog (Vector3Int startPosition, Vector3Int excludedLog)
		{
			// Both buffers are cleared first, so nothing from the last search leaks into this one.
			openPositions.Clear ();
			closedPositions.Clear ();

			openPositions.Enqueue (new Vector3Byte (0, 0, 0)); //offset position
			closedPositions [new Vector3Byte (0, 0, 0)] = 0; //we can assume start distance is 0

			// Breadth-first search through leaves, so the first log reached is the closest by step
			// count.
			while (openPositions.Count > 0) {
				Vector3Byte offset = openPositions.Dequeue ();
				byte distance = closedPositions [offset];
				Vector3Int position = startPosition + offset.Vector3Int;

				// The excluded log is neither counted nor expanded through.
				if (position == excludedLog) { //it will be destroyed so it doesnt count
					//do nothing
				} else {
					ushort type;
					// Positions whose type cannot be read are skipped.
					if (!World.TryGetTypeAt (startPosition + offset.Vector3Int, out type)) {
						continue;
					}

					if (ItemTypesServer.TypeHasParentOfType (type, BuiltinBlocks.Leaves)) { //it's leaves
						byte newDistance = (byte)(distance + 1);
						// Leaves beyond MaxLogDistance steps are not expanded, which also bounds
						// the search and keeps byte distances small.
						if (newDistance > variables.MaxLogDistance) {
							continue;
						}

						TryAddPosition (offset.Add (-1, 0, 0), newDistance);
						TryAddPosition (offset.Add (1, 0, 0), newDistance);
						TryAddPosition (offset.Add (0, -1, 0), newDistance);
						TryAddPosition (offset.Add (0, 1, 0), newDistance);
						TryAddPosition (offset.Add (0, 0, -1), newDistance);
						TryAddPosition (offset.Add (0, 0, 1), newDistance);
					} else if (ItemTypesServer.TypeHasParentOfType (type, BuiltinBlocks.Log)) { //it's a log
						return distance; //we found the log, let's just assume it has no leaf parrent cause why should it
					}
				}

			}

			return -1;
		}

		static void TryAddPosition (Vector3Byte offset, byte newDistance)
		{
			// A position gets its distance only the first time it is reached, which under
			// breadth-first order is the shortest one.
			if (closedPositions.ContainsKey (offset)) {
				//do nothing
			} else {
				closedPositions [offset] = newDistance;
				openPositions.Enqueue (offset);
			}
		}
	}
}
