/*
 * Holds a route as a coarse chain of data lists and turns it into concrete block positions. The
 * chain is built with Insert, and the start and goal are set with SetLocation and SetGoal.
 * FindPrecise then walks each pair of consecutive lists, picks the border connection nearest the
 * current start, and has PathFinder fill pathPrecise within each list up to that exit before
 * continuing from its far side. Callers then read positions by index, or by fractional index to
 * interpolate, and IsMovable checks whether a path cell is still walkable.
 */
using System.Collections.Generic;
using Welremex;

namespace AI
{
	public class Path
	{
		private Vector3Int positionStart;
		private Vector3Int positionFinal;

		/// <summary>
		/// Walkable positions produced by FindPrecise, or by SetFakePath and the single-position
		/// constructor.
		/// </summary>
		private List<Vector3Int> pathPrecise;

		/// <summary>
		/// Weak references, so a path does not keep unloaded lists alive; each one is checked
		/// before use.
		/// </summary>
		private List<WeakReference<DataList>> pathRough;

		public Path()
		{

		}

		public Path(Vector3Int samePosition)
		{
			this.positionFinal = samePosition;
			this.positionStart = samePosition;
			// A path whose start and goal are the same cell holds that single position.
			this.pathPrecise = new List<Vector3Int> { samePosition };
		}

		public int Count
		{
			get
			{
				return (this.pathPrecise != null) ? pathPrecise.Count : 0;
			}
		}

		public void SetFakePath(Vector3Int start, Vector3Int end)
		{
			//good for pathing to randomly selected position, for when not having a goal position is more interesting than simply not finding anything
			if (this.pathPrecise == null)
			{
				this.pathPrecise = new List<Vector3Int> { start, end };
			}
			else
			{
				this.pathPrecise.Clear();
				this.pathPrecise.Add(start);
				this.pathPrecise.Add(end);
			}
		}

		/// <summary>
		/// Will clear all this path's data. Note that this does not return it to the pool, and will
		/// throw away the memory immediately
		/// </summary>
		public void Clear()
		{
			// The start and goal positions are kept; only the route lists are dropped.
			if(pathRough != null)
			{
				pathRough.Clear();
				this.pathRough = null;
			}
			this.pathPrecise = null;
		}

		/// <summary>
		/// Returns false when the chunk is not loaded or its AI state is below DynamicDone, meaning
		/// the answer is unknown. Otherwise it returns true, with result false only when the cell
		/// has no data list. A null path or an out-of-range index gives true with result true.
		/// </summary>
		public bool IsMovable(int index, out bool result)
		{
			result = true;
			if(this.pathPrecise != null && index >= 0 && index < pathPrecise.Count)
			{
				Vector3Int current = this.pathPrecise[index];
				Chunk c = World.GetChunk(current.ToChunk());
				if (c == null || c.AIState < ChunkState.DynamicDone) return false;

				if(c.GetAssociatedList(current) == null)
				{
					result = false;
				}
			}

			return true;
		}

		/// <summary>
		/// Interpolates between neighbouring positions, so 2.25 returns the point a quarter of the
		/// way from pathPrecise[2] to pathPrecise[3]; an index at or past the last entry returns
		/// the last position.
		/// </summary>
		public Vector3Double GetPosition(float index)
		{
			if(this.pathPrecise == null)
			{
				return Vector3Double.zero;
			}

			int intIndex = (int)index;
			intIndex = Math.Clamp(intIndex, 0, pathPrecise.Count - 1);
			
			if(intIndex == pathPrecise.Count - 1)
			{
				return this.pathPrecise[intIndex].VectorD;
			}


			return Vector3Double.Lerp(this.pathPrecise[(int)index].VectorD, this.pathPrecise[(int)index + 1].VectorD, index - (int)index);
		}

		public Vector3Int GetPosition(int index)
		{
			if(this.pathPrecise == null)
			{
				return Vector3Int.invalidPos;
			} else
			{
				return this.pathPrecise[index];
			}
		}

		public void SetGoal(Vector3Int goal)
		{
			this.positionFinal = goal;
		}
		/// <summary>
		/// Draws a marker at every precise position of the path
		/// </summary>

		public void DebugPrecise()
		{
			if (this.pathPrecise == null)
			{
				return;
			}

			UnityEngine.Color color = UnityEngine.Color.green;

			for (int k = 0; k < this.pathPrecise.Count; k++)
			{
				float duration = 2.5f;
				UnityEngine.Vector3 point = this.pathPrecise[k].Vector;
				UnityEngine.Debug.DrawLine(new UnityEngine.Vector3(point.x + 0.3f, point.y + 0.25f, point.z + 0.3f), new UnityEngine.Vector3(point.x - 0.3f, point.y + 0.25f, point.z - 0.3f), color, duration);
				UnityEngine.Debug.DrawLine(new UnityEngine.Vector3(point.x + 0.3f, point.y + 0.25f, point.z - 0.3f), new UnityEngine.Vector3(point.x - 0.3f, point.y + 0.25f, point.z + 0.3f), color, duration);
			}
		}

		/// <summary>
		/// Shared across threads; each list is cleared when returned to the pool.
		/// </summary>
		private static ThreadedObjectPool<List<DataConnectionWorld>> connectionsListPool = new ThreadedObjectPool<List<DataConnectionWorld>>(
			() => new List<DataConnectionWorld>(), 3, (obj) => { obj.Clear(); });

		/// <summary>
		/// Requires pathRough to be filled through Insert and the start set. Precise positions for
		/// every list are appended to pathPrecise in route order.
		/// </summary>
		public PrecisePathFindingResult FindPrecise(bool debug = false)
		{
			if(this.pathPrecise == null) this.pathPrecise = new List<Vector3Int>(pathRough.Count);
			else this.pathPrecise.Clear();

			PrecisePathFindingResult overallResult = new PrecisePathFindingResult();
			Vector3Int start = positionStart;
			var possibleConnections = connectionsListPool.Get();
			try
			{
				// Each step paths inside list i from the current start to the chosen exit, then
				// continues in list i + 1 from the exit's far end.
				for (int i = 0; i < pathRough.Count - 1; i++)
				{
					possibleConnections.Clear();
					
					DataList currentList, targetList;
					// A collected or dead list means the route no longer exists, and the result is
					// reported as a disaster at the current start.
					if (!pathRough[i].TryGetValue(out currentList) || !currentList.IsAlive)
					{
						return overallResult.AddResult(EPrecisePathFindingResult.Disaster, start, default(Vector3Int));
					}
					if(!pathRough[i + 1].TryGetValue(out targetList) || !targetList.IsAlive)
					{
						return overallResult.AddResult(EPrecisePathFindingResult.Disaster, start, default(Vector3Int));
					}

					currentList.GetNeighbourConnections(targetList, possibleConnections);

					// No connection between consecutive lists means they are not adjacent, so no
					// exit exists.
					if (possibleConnections.Count == 0)
					{
						if (debug)
						{
							Log.WriteWarning("Trying to path between two non-neighbouring datalists; {0} to {1} (distance = {2})", currentList.GetAvg(), targetList.GetAvg(), (currentList.GetAvg() - targetList.GetAvg()).Magnitude);
						}
						return overallResult.AddResult(EPrecisePathFindingResult.Disaster, currentList.GetAvg(), targetList.GetAvg()); //couldn't find an exit door. Get lost!
					}

					DataConnectionWorld jump = FindClosestConnection(start, possibleConnections);
					
					overallResult = overallResult.AddResult(PathFinder.FindPathInDataList(start, jump.start, this.pathPrecise, currentList, debug));

					start = jump.end;

				}
			}
			finally
			{
				// Returning in finally keeps the pooled list from leaking on early returns.
				connectionsListPool.Return(possibleConnections);
			}

			//we're done, last datalist check our goal
			if(!pathRough[pathRough.Count - 1].TryGetValue(out DataList l) || !l.IsAlive)
			{
				// Only a missing or dead final list is reported as unloaded rather than as a
				// disaster.
				return overallResult.AddResult(EPrecisePathFindingResult.PathUnloaded, start, default(Vector3Int));
			}
			return overallResult.AddResult(PathFinder.FindPathInDataList(start, positionFinal, this.pathPrecise, l, debug));
		}

		private static DataConnectionWorld FindClosestConnection(Vector3Int start, IList<DataConnectionWorld> possibles)
		{
			// The zero/zero default is returned only for an empty list, and it fails IsValid.
			DataConnectionWorld closest = new DataConnectionWorld(Vector3Int.zero, Vector3Int.zero);
			int shortestDistance = int.MaxValue;

			for(int i=0;i<possibles.Count;i++)
			{
				DataConnectionWorld current = possibles[i];
				int newDist = Math.EuclideanDistance(start, current.start);
				// The strict comparison keeps the first connection found among equally distant
				// ones.
				if(newDist < shortestDistance)
				{
					closest = current;
					shortestDistance = newDist;
				}
			}

			return closest;
		}

		/// <summary>
		/// Will insert the specified datalist at the beginning of our path's datalist list. Only to be used for relocating lost pathers.
		/// </summary>
		/// <param name="roughList"></param>
		public void Insert(DataList roughList)
		{
			if(this.pathRough == null) this.pathRough = new List<WeakReference<DataList>>(3);
			// Inserting at the front lets a lost pather prepend the list it now stands in.
			this.pathRough.Insert(0, new WeakReference<DataList>(roughList));
		}

		public void SetLocation(Vector3Int loc)
		{
			this.positionStart = loc;
		}
	}
}
