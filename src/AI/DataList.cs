/*
 * Splits the walkable cells of one 16×16×16 chunk into connected groups called data lists, then
 * links each group to groups in adjacent chunks. A caller fills a TraversabilityBuffer and passes
 * a start cell to the constructor, which flood-fills every cell reachable by straight moves or
 * one-block steps up or down, recording per-node direction flags. ResolveConnections then tests
 * nodes on the chunk faces against the live chunk and world blocks, storing border-crossing
 * connections in chunk-local form, and resolves them into weak references to the neighbouring
 * lists. MarkDead and CheckDirtyNeighbours let lists notice replaced neighbours and recompute that
 * set.
 */
using System.Collections.Generic;
using System.Threading;
using Welremex;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

namespace AI
{
	public class DataList
	{
		/// <summary>
		/// const value to access data through functions.
		/// </summary>
		public struct TraversabilityBuffer
		{
			public static TraversabilityBuffer New()
			{
				// Sized 16×18×16 so x and z cover 0..15 while y covers -1..16, letting the flood
				// fill read one layer below and above a cell without bounds checks.
				return new TraversabilityBuffer { data = new TraversabilityBufferSetting[16 * 18 * 16] };
			}

			/// <summary>
			/// Copies of this struct share the same array, so IsProcessed marks written deep in the
			/// recursion are seen by every caller holding the buffer.
			/// </summary>
			TraversabilityBufferSetting[] data;

			public TraversabilityBufferSetting this[int x, int y, int z]
			{
				get
				{
					// Y is shifted by one so y = -1 maps to the first layer; for example (2, 0, 3)
					// gives 2*288 + 16 + 3 = 595.
					return this.data[x * 18 * 16 + (y + 1) * 16 + z];
				}
				set
				{
					this.data[x * 18 * 16 + (y + 1) * 16 + z] = value;
				}
			}
		}

		/// <summary>
		/// Only IsTraversable, IsProcessed and FitsPlayer are read in this code; IsProcessed is set
		/// here to stop the flood fill revisiting a cell.
		/// </summary>
		[System.Flags]
		public enum TraversabilityBufferSetting : byte
		{
			None = 0,
			IsSolid = 1,
			IsTraversable = 2,
			IsProcessed = 4,

			FitsPlayer = 8
		}

		/// <summary>
		/// Compact storage for lists of at most four nodes, held in fields with Invalid marking
		/// empty slots; it never holds connections or neighbours.
		/// </summary>
		private class SimpleNodesAndConnections : INodesAndConnections
		{
			private DataListNode pos1, pos2, pos3, pos4;

			public SimpleNodesAndConnections(List<DataListNode> list)
			{
				this.pos1 = list.Count >= 1 ? list[0] : DataListNode.Invalid;
				this.pos2 = list.Count >= 2 ? list[1] : DataListNode.Invalid;
				this.pos3 = list.Count >= 3 ? list[2] : DataListNode.Invalid;
				this.pos4 = list.Count >= 4 ? list[3] : DataListNode.Invalid;
			}

			public int NodeCount
			{
				get
				{
					// A slot counts as filled when its node's position differs from Invalid's,
					// because DataListNode equality compares positions only.
					return (this.pos1 == DataListNode.Invalid ? 0 : 1) +
								  (this.pos2 == DataListNode.Invalid ? 0 : 1) +
								  (this.pos3 == DataListNode.Invalid ? 0 : 1) +
								  (this.pos4 == DataListNode.Invalid ? 0 : 1);
				}
			}

			public int ConnectionCount
			{
				get { return 0; }
			}

			public int NeighbourCount
			{
				get
				{
					return 0;
				}
			}

			public DataListNode GetNodeAt(int index)
			{
				switch (index)
				{
					case 0:
						return pos1;
					case 1:
						return pos2;
					case 2:
						return pos3;
					case 3:
						return pos4;
					default:
						throw new System.InvalidOperationException("Simple node list only has 4 nodes max, index was " + index);
				}
			}

			public INodesAndConnections SetConnections(List<DataConnectionChunk> list)
			{
				// Attaching connections upgrades the compact form to LargeNodesAndConnections, so
				// callers must keep the returned instance in place of this one.
				return new LargeNodesAndConnections(this, list);
			}

			public DataConnectionChunk GetConnectionAt(int index)
			{
				throw new System.InvalidOperationException("Won't ever have connections.");
			}

			public void CalculateNeighbours(Vector3Int parentChunkPosition)
			{
				
			}

			public WeakReference<DataList> GetNeighbourAt(int index)
			{
				throw new System.InvalidOperationException();
			}
		}

		private class LargeNodesAndConnections : INodesAndConnections
		{
			private readonly DataListNode[] nodes;
			private DataConnectionChunk[] connections;
			private WeakReference<DataList>[] neighbours;

			/// <summary>
			/// Connections stay null here until SetConnections, and ConnectionCount reports 0 in
			/// that state.
			/// </summary>
			public LargeNodesAndConnections(List<DataListNode> list)
			{
				this.nodes = list.ToArray();
			}
			public LargeNodesAndConnections(SimpleNodesAndConnections simpleNodeClass, List<DataConnectionChunk> newConnections)
			{
				// Copies only the filled slots, which the Simple constructor packs from index 0
				// with no gaps.
				this.nodes = new DataListNode[simpleNodeClass.NodeCount];
				for (int i = 0; i < simpleNodeClass.NodeCount; i++)
				{
					this.nodes[i] = simpleNodeClass.GetNodeAt(i);
				}
				this.connections = newConnections.ToArray();
			}

			public int NodeCount
			{
				get
				{
					return this.nodes.Length;
				}
			}

			public int ConnectionCount
			{
				get
				{
					return this.connections == null ? 0 : this.connections.Length;
				}
			}
			public int NeighbourCount
			{
				get
				{
					return this.neighbours == null ? 0 : this.neighbours.Length;
				}
			}


			public DataConnectionChunk GetConnectionAt(int index)
			{
				return this.connections[index];
			}

			public DataListNode GetNodeAt(int index)
			{
				return nodes[index];
			}

			public INodesAndConnections SetConnections(List<DataConnectionChunk> list)
			{
				this.connections = list.ToArray();
				return this;
			}

			public WeakReference<DataList> GetNeighbourAt(int index)
			{
				return this.neighbours[index];
			}

			/// <summary>
			/// Rebuilds the neighbour array from scratch: each connection's end is turned into a
			/// world position, the list owning that position is looked up, and that list is added
			/// once even when several connections lead into it.
			/// </summary>
			public void CalculateNeighbours(Vector3Int parentChunkPosition)
			{
				if(ConnectionCount == 0)
				{
					// With no connections, NeighbourCount reports 0 through the null array.
					this.neighbours = null;
					return;
				}

				List<WeakReference<DataList>> neighbs = new List<WeakReference<DataList>>();
				for(int i = 0; i < this.connections.Length; i++)
				{
					DataConnectionChunk currentConnection = this.connections[i];
					Vector3Int neighbourWorldGoal = currentConnection.end.ToWorld(parentChunkPosition);
					DataList neighbour;
					// A null lookup means the target cell has no list yet, so that connection
					// contributes no neighbour.
					if((neighbour = AI.GetAssociatedList(neighbourWorldGoal)) != null)
					{
						WeakReference<DataList> wr = new WeakReference<DataList>(neighbour);
						bool found = false;

						for(int j = 0; j < neighbs.Count; j++)
						{
							//IT CAN HAPPEN THAT WE GET THE SAME NEIGHBOUR DATALIST DUE TO THE RESOLVER GIVING UP ON UNRESOLVED NODES.
							//THIS IS INTENTIONAL. THIS ALSO FILTERS OUT DUPLICATES THIS WAY.
							if(neighbs[j].TryGetValue(out DataList known) && known == neighbour) //deal with overlapping lists
							{
								found = true;
								break;
							}
						}

						if(!found)
						{
							neighbs.Add(wr);
						}
					}
				}

				this.neighbours = neighbs.ToArray();
			}
		}

		/// <summary>
		/// Holds the Simple form for four or fewer nodes and the Large form otherwise; replaced by
		/// the result of SetConnections when connections are resolved.
		/// </summary>
		private INodesAndConnections Data;

		public int PositionsCount { get { return this.Data.NodeCount; } }
		public int ConnectionsCount { get { return this.Data.ConnectionCount; } }

		public bool HasResolvedConnections { get; private set; }
		public bool IsAlive { get; private set; }

		public void MarkDead()
		{
			// Lists that hold a weak reference to this one see IsAlive false in
			// CheckDirtyNeighbours and rebuild their neighbour sets.
			this.IsAlive = false;
			this.HasResolvedConnections = false;
		}

		readonly Vector3Int chunkPosition;

		public DataList(Vector3Int position, TraversabilityBuffer buffer, Vector3Byte startPosition)
		{
			this.IsAlive = true;
			this.chunkPosition = position;

			List<DataListNode> points = new List<DataListNode>();
			// Flood-fills from startPosition, marking visited cells in the shared buffer so cells
			// already taken by this list are skipped.
			MakeNewListRecursive(buffer, startPosition, points);
			if(points.Count > 4)
			{
				this.Data = new LargeNodesAndConnections(points);
			}
			else
			{
				this.Data = new SimpleNodesAndConnections(points);
			}
		}

		/// <summary>
		/// Needs the parent chunk's data locked and its AI writer lock held; otherwise it throws
		/// before reading any blocks.
		/// </summary>
		public void ResolveConnections(Chunk c)
		{
			//to calculate connections, we simply iterate over all our points and see if they're on a border.
			//border meaning: at position 0 or w/e, or they're on the neighbouring chunk start/end (also check height!)

			//we should use chunk local coordinates, because the connections are what is going to be used for updates
			
			List<DataConnectionChunk> resolvedConnections = null;

			if(!c.IsLockedData || !c.IsLockedAIWriter)
			{
				throw new SynchronizationLockException("Expected locked data & write locked ai from parent chunk of this datalist to resolve connections");
			}

			// Only nodes on a chunk face are tested, so nodes in the interior never get
			// connections.
			for (int i = 0; i < Data.NodeCount; i++)
			{
				Vector3Byte currentNode = Data.GetNodeAt(i).position;

				// X and z faces use TryMoveJumpable, which also accepts stepping up onto or down
				// into the neighbouring column; a corner node at x = 0 and z = 0 tests both
				// directions.
				if (currentNode.x == 0) TryMoveJumpable(ref resolvedConnections, c, currentNode, currentNode.Add(-1, 0, 0));
				else if (currentNode.x == 15) TryMoveJumpable(ref resolvedConnections, c, currentNode, currentNode.Add(1, 0, 0));

				if (currentNode.z == 0) TryMoveJumpable(ref resolvedConnections, c, currentNode, currentNode.Add(0, 0, -1));
				else if (currentNode.z == 15) TryMoveJumpable(ref resolvedConnections, c, currentNode, currentNode.Add(0, 0, 1));

				// Bottom and top faces are only left by diagonal moves, one step sideways and one
				// block down or up, checked through TryMove.
				if (currentNode.y == 0)
				{
					//only check down
					TryMove(ref resolvedConnections, c, currentNode, currentNode.Add(-1, -1, 0));
					TryMove(ref resolvedConnections, c, currentNode, currentNode.Add(1, -1, 0));
					TryMove(ref resolvedConnections, c, currentNode, currentNode.Add(0, -1, -1));
					TryMove(ref resolvedConnections, c, currentNode, currentNode.Add( 0, -1, 1));
				}
				else if (currentNode.y == 15)
				{
					//only check up
					TryMove(ref resolvedConnections, c, currentNode, currentNode.Add(-1, 1, 0));
					TryMove(ref resolvedConnections, c, currentNode, currentNode.Add( 1, 1, 0));
					TryMove(ref resolvedConnections, c, currentNode, currentNode.Add( 0, 1, -1));
					TryMove(ref resolvedConnections, c, currentNode, currentNode.Add( 0, 1, 1));
				}
			}

			// With no connection found, the storage form and neighbour set are left unchanged, yet
			// the list is still marked resolved below.
			if (resolvedConnections != null)
			{
				this.Data = this.Data.SetConnections(resolvedConnections);
				ResolveNeighbours();
			}

			this.HasResolvedConnections = true;
		}

		public void ResolveNeighbours()
		{
			this.Data.CalculateNeighbours(this.chunkPosition);
		}

		/// <summary>
		/// Appends, without clearing, each connection whose end falls in the neighbour's chunk and
		/// is one of its nodes, converted to world coordinates.
		/// </summary>
		public void GetNeighbourConnections(DataList neighbour, List<DataConnectionWorld> foundConnections)
		{
			Vector3Int neighbourPos = neighbour.chunkPosition;
			for (int i = 0; i < this.Data.ConnectionCount; i++)
			{
				DataConnectionChunk currentConnection = this.Data.GetConnectionAt(i);
				Vector3Int end = currentConnection.end.ToWorld(chunkPosition);
				if (neighbourPos == end.ToChunk() && neighbour.Contains(end))
				{
					foundConnections.Add(new DataConnectionWorld(currentConnection.start.ToWorld(chunkPosition), end));
				}
			}
		}

		public bool Contains(Vector3Int v)
		{
			// The world position is converted relative to this list's chunk before matching node
			// positions.
			return Contains(v.ToChunkLocal(this.chunkPosition));
		}

		bool Contains(Vector3Byte v)
		{
			for (int i = 0; i < this.Data.NodeCount; i++)
			{
				if (this.Data.GetNodeAt(i).position == v)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns DataListNodeConnections.None when no node sits at the position.
		/// </summary>
		public DataListNodeConnections GetNodeConnections(Vector3Int v)
		{
			return GetNodeConnections(v.ToChunkLocal(this.chunkPosition));
		}

		DataListNodeConnections GetNodeConnections(Vector3Byte v)
		{
			for (int i = 0; i < this.Data.NodeCount; i++)
			{
				DataListNode currentNode = this.Data.GetNodeAt(i);
				if (currentNode.position == v)
				{
					return currentNode.connections;
				}
			}
			return DataListNodeConnections.None;
		}

		public Vector3Int GetAvg()
		{
			// Returns the world position of the node at index 0; because nodes are appended after
			// their recursive calls, that is the first node whose recursion finished rather than
			// the start cell.
			return Data.GetNodeAt(0).position.ToWorld(this.chunkPosition);
		}

		/// <summary>
		/// On the first neighbour that is gone or marked dead, the whole neighbour set is
		/// recomputed once and the scan stops.
		/// </summary>
		public void CheckDirtyNeighbours()
		{
			for(int i=0;i<this.Data.NeighbourCount;i++)
			{
				DataList retrieved;
				if(this.Data.GetNeighbourAt(i).TryGetValue(out retrieved))
				{
					if(!retrieved.IsAlive)
					{
						ResolveNeighbours();
						return;
					}
				}
				else //if null then dead
				{
					ResolveNeighbours();
					return;
				}
			}
		}

		/// <summary>
		/// Clears the output list, then adds each neighbour whose reference still yields a list,
		/// including lists already marked dead.
		/// </summary>
		public void GetNeighbours(List<DataList> neighbours)
		{
			if(neighbours.Count > 0)
				neighbours.Clear();

			for(int i=0;i<this.Data.NeighbourCount;i++)
			{
				DataList retrieved;
				if(this.Data.GetNeighbourAt(i).TryGetValue(out retrieved))
				{
					neighbours.Add(retrieved);
				}
			}
		}

		/// <summary>
		/// The shared set stops the walk revisiting lists, since neighbour links can form cycles.
		/// </summary>
		public void DebugNested(int levelsLeft, float time, HashSet<DataList> printedLists = null)
		{
			//prevent printing things more than once
			if (printedLists == null)
			{
				printedLists = new HashSet<DataList> { this };
			}
			else if(!printedLists.Add(this))
			{
				return;
			}
			
			CheckDirtyNeighbours();
			// Red marks a dead list, yellow a live list without resolved connections, green a
			// resolved one.
			DebugNodes(this.IsAlive ? (this.HasResolvedConnections ? Color.green : Color.yellow) : Color.red, time, 0f);
			DebugConnections(Color.blue, time, 0f);
			if (levelsLeft > 0)
			{
				DataList n;
				for (int i = 0; i < this.Data.NeighbourCount; i++)
				{
					if (this.Data.GetNeighbourAt(i).TryGetValue(out n))
					{
						n.DebugNested(levelsLeft - 1, time, printedLists);
					}
				}
			}
		}

		/// <summary>
		/// Draws an X at each node's world position, lifted by yOffset.
		/// </summary>
		public void DebugNodes(Color color, float time, float yOffset)
		{
			for(int i=0;i<this.Data.NodeCount;i++)
			{
				Vector3 pos = this.Data.GetNodeAt(i).position.ToWorld(this.chunkPosition).Vector;
				UnityEngine.Debug.DrawLine(new Vector3(pos.x + 0.3f, pos.y + yOffset, pos.z + 0.3f), new Vector3(pos.x - 0.3f, pos.y + yOffset, pos.z - 0.3f), color, time);
				UnityEngine.Debug.DrawLine(new Vector3(pos.x + 0.3f, pos.y + yOffset, pos.z - 0.3f), new Vector3(pos.x - 0.3f, pos.y + yOffset, pos.z + 0.3f), color, time);
			}
		}


		/// <summary>
		/// Each connection is drawn as a line between its world-space ends.
		/// </summary>
		public void DebugConnections(Color color, float time, float yOffset)
		{
			for(int i=0;i<this.Data.ConnectionCount;i++)
			{
				DataConnectionWorld currentConnection = this.Data.GetConnectionAt(i).ToWorld(this.chunkPosition);
				Vector3 start = currentConnection.start.Vector;
				Vector3 end = currentConnection.end.Vector;
				Vector3 diff = end - start;

				// Lines are nudged 0.1 sideways by travel direction, so two opposite connections
				// between the same pair of cells draw as separate lines: +x shifts z up, -x shifts
				// z down.
				if(diff.x > 0.9f)
				{
					start.z = start.z + 0.1f;
					end.z = end.z + 0.1f;
				}
				else if(diff.x < -0.9f)
				{
					start.z = start.z - 0.1f;
					end.z = end.z - 0.1f;
				}
				if(diff.z > 0.9f)
				{
					start.x = start.x - 0.1f;
					end.x = end.x - 0.1f;
				}
				else if(diff.z < -0.9f)
				{
					start.x = start.x + 0.1f;
					end.x = end.x + 0.1f;
				}

				start.y = start.y + yOffset;
				end.y = end.y + yOffset;

				UnityEngine.Debug.DrawLine(start, end, color, time);
			}
		}

		/// <summary>
		/// Two bits per direction: 1 step down, 2 straight, 3 step up. Left uses bits 0-1, Right
		/// 2-3, Forward 4-5, Back 6-7. For example, stepping up toward +x yields LeftUpward (3)
		/// shifted by 2, which is 12, RightUpward.
		/// </summary>
		[System.Flags]
		public enum DataListNodeConnections : byte
		{
			None = 0,
			LeftDown = 1,
			LeftForward = 2,
			LeftUpward = 3,
			LeftMask = 3,
			RightDown = 4,
			RightForward = 8,
			RightUpward = 12, //12
			RightMask = 12,
			ForwardDown = 16,
			ForwardForward = 32, //32
			ForwardUp = 48,
			ForwardMask = 48,
			BackDown = 64,
			BackForward = 128,
			BackUp = 192, // 192
			BackMask = 192,
		}

		/// <summary>
		/// Movement needed to enter a cell in the adjacent column when resolving border
		/// connections.
		/// </summary>
		private enum Traversability
		{
			None,
			Up,
			Straight,
			Down
		}

		/// <summary>
		/// Makes lists recursively. Marks the position as processed, then tries left, right, forward and backward,
		/// each of them straight, one up or one down. Only continues into positions that are not yet processed.
		/// </summary>
		private static void MakeNewListRecursive(TraversabilityBuffer buffer, Vector3Byte pos, List<DataListNode> positions)
		{
			
			buffer[pos.x, pos.y, pos.z] |= TraversabilityBufferSetting.IsProcessed;
			// Each node is appended after all cells reached from it, so the list is in post-order.
			DataListNode newNode = new DataListNode(pos);

			//only try going up if the player fits above us
			bool canGoUp = (buffer[pos.x, pos.y + 1, pos.z] & TraversabilityBufferSetting.FitsPlayer) != 0;

			// TryAddDirections always answers in the Left bit pair; the shift moves it into the
			// pair for that direction, with -z going to Back at bit 6 and +z to Forward at bit 4.
			if(pos.x > 0) newNode.AddConnection((DataListNodeConnections)((byte)TryAddDirections(buffer, canGoUp, pos, -1, 0, positions) << 0));
			if(pos.x < 15) newNode.AddConnection((DataListNodeConnections)((byte)TryAddDirections(buffer, canGoUp, pos, 1, 0, positions) << 2));
			if(pos.z > 0) newNode.AddConnection((DataListNodeConnections)((byte)TryAddDirections(buffer, canGoUp, pos, 0, -1, positions) << 6));
			if(pos.z < 15) newNode.AddConnection((DataListNodeConnections)((byte)TryAddDirections(buffer, canGoUp, pos, 0, 1, positions) << 4));

			positions.Add(newNode);
			
		}

		/// <summary>
		/// Checks one horizontal direction in priority order: straight, then one up when headroom
		/// allows, then one down. It recurses into the chosen cell only if it is not yet processed,
		/// and returns the move as a Left-encoded flag.
		/// </summary>
		private static DataListNodeConnections TryAddDirections(TraversabilityBuffer buffer, bool canGoUp, Vector3Byte pos, int offsetX, int offsetZ, List<DataListNode> positions)
		{
			DataListNodeConnections result = DataListNodeConnections.None;

			TraversabilityBufferSetting newSetting;

			// A straight move wins even when stepping up or down would also be possible.
			if ((buffer[pos.x + offsetX, pos.y, pos.z + offsetZ] & TraversabilityBufferSetting.IsTraversable) != 0)
			{
				result |= DataListNodeConnections.LeftForward;
				if ((buffer[pos.x + offsetX, pos.y, pos.z + offsetZ] & TraversabilityBufferSetting.IsProcessed) == 0)
				{
					MakeNewListRecursive(buffer, pos.Add(offsetX, 0, offsetZ), positions);
				}
			}
			else if(canGoUp && ((newSetting = buffer[pos.x + offsetX, pos.y + 1, pos.z + offsetZ]) & TraversabilityBufferSetting.IsTraversable) != 0)
			{
				result |= DataListNodeConnections.LeftUpward;

				if ((newSetting & TraversabilityBufferSetting.IsProcessed) == 0)
				{
					MakeNewListRecursive(buffer, pos.Add(offsetX, 1, offsetZ), positions);
				}
			}
			else if ((buffer[pos.x + offsetX, pos.y, pos.z + offsetZ] & TraversabilityBufferSetting.FitsPlayer) != 0 && 
					((newSetting = buffer[pos.x + offsetX, pos.y - 1, pos.z + offsetZ]) & TraversabilityBufferSetting.IsTraversable) != 0)
			{
				// Stepping down needs the player to fit in the cell straight ahead and the cell
				// below it to be traversable.
				result |= DataListNodeConnections.LeftDown;
				
				if ((newSetting & TraversabilityBufferSetting.IsProcessed) == 0)
				{
					MakeNewListRecursive(buffer, pos.Add(offsetX, -1, offsetZ), positions);
				}
			}
			
			return result;
		}

		/// <summary>
		/// Checks one diagonal move across the top or bottom face using real block data, and
		/// appends a connection only when every check succeeds; any block that cannot be read
		/// rejects the move.
		/// </summary>
		private void TryMove(ref List<DataConnectionChunk> resolvedConnections, Chunk c, Vector3Byte localNode, Vector3Byte goalNode)
		{
			bool isSolid;
			//check difference in height, if we go lower/higher we need an air pocket on that side
			if (goalNode.y > localNode.y)
			{
				//y + 2
				if (TryIsSolid(c, localNode.Add(0, 2, 0), out isSolid))
				{
					if (isSolid) return;
				}
				else
				{
					return;
				}
			}
			else if (goalNode.y < localNode.y)
			{
				if (TryIsSolid(c, goalNode.Add(0, 2, 0), out isSolid))
				{
					if (isSolid) return;
				}
				else
				{
					return;
				}
			}

			//now y - 1, it must be solid to walk on

			if (TryIsSolid(c, goalNode.Add(0, -1, 0), out isSolid))
			{
				if (!isSolid) return;
			}
			else
			{
				return;
			}

			//the goal itself and the block above it must not be solid

			if(TryIsSolid(c, goalNode, out isSolid))
			{
				if (isSolid) return;
			}
			else
			{
				return;
			}
			if(TryIsSolid(c, goalNode.Add(0, 1, 0), out isSolid))
			{
				if (isSolid) return;
			} else
			{
				return;
			}

			// The list is created on the first accepted connection, so ResolveConnections can tell
			// that nothing was found from its still-null reference.
			if(resolvedConnections == null)
			{
				resolvedConnections = new List<DataConnectionChunk>();
			}

			resolvedConnections.Add(new DataConnectionChunk(localNode, goalNode));
		}

		/// <summary>
		/// Checks a sideways move across an x or z face. The stored end is moved to the cell the
		/// player stands in: one up for Up, one down for Down.
		/// </summary>
		private void TryMoveJumpable(ref List<DataConnectionChunk> resolvedConnections, Chunk c, Vector3Byte currentNode, Vector3Byte newNode)
		{
			Traversability traversability = GetTraversability(c, newNode);
			switch(traversability)
			{
				case Traversability.Up:
					// Climbing onto the neighbouring block also needs an air block two above the
					// current node.
					if (TryIsSolid(c, currentNode.Add(0, 2, 0), out bool isSolid))
					{
						if (isSolid) return;
					}
					else
					{
						return;
					}
					break;
				case Traversability.Straight:
					break;
				case Traversability.Down:
					break;
				default:
					return;
			}

			if (resolvedConnections == null)
			{
				resolvedConnections = new List<DataConnectionChunk>();
			}

			if (traversability == Traversability.Up)
			{
				newNode = newNode.Add(0, 1, 0);
			}
			else if (traversability == Traversability.Down)
			{
				newNode = newNode.Add(0, -1, 0);
			}

			resolvedConnections.Add(new DataConnectionChunk(currentNode, newNode));
		}

		/// <summary>
		/// Returns false only when the block cannot be read: in-bounds positions come straight from
		/// the chunk, others go through World using their world position.
		/// </summary>
		bool TryIsSolid(Chunk c, Vector3Byte position, out bool result)
		{
			if (position.IsInBounds)
			{
				result = ItemTypes.Solids[c.GetTypeAtDirty(position)];
				return true;
			}
			else
			{
				return World.TryIsSolid(position.ToWorld(c.Position), out result);
			}

		}

		/// <summary>
		/// Classifies the neighbouring cell. Up: the cell is solid with two air blocks above it.
		/// Straight: solid below, with the cell and the block above it clear. Down: solid two
		/// below, with the block below, the cell and the block above it clear.
		/// </summary>
		private Traversability GetTraversability(Chunk c, Vector3Byte node)
		{
			bool isSolidBelowBelow; bool isSolidBelow; bool isSolid; bool isSolidAbove; bool isSolidAboveAbove;
			//for traversable, all of the following things apply:
			//self is not solid, is solid below, is not solid above

			//first verify that the node and the two blocks above it can be read
			if (!TryIsSolid(c, node, out isSolid) || !TryIsSolid(c, node.Add(0, 1, 0), out isSolidAbove) || !TryIsSolid(c, node.Add(0, 2, 0), out isSolidAboveAbove))
			{
				// Any unreadable block among the cell and the two above it rules out every
				// movement.
				return Traversability.None;
			}
			else if(isSolid && !isSolidAbove && !isSolidAboveAbove)
			{
				return Traversability.Up;
			}
			else if(chunkPosition.y == 0 && node.y == 0 || !TryIsSolid(c, node.Add(0, -1, 0), out isSolidBelow)) //means we're on a dimension border
			{

				// At the bottom of a chunk in the lowest chunk row there is no block below, so no
				// floor can exist.
				return Traversability.None;
			}
			else if(isSolidBelow && !isSolid && !isSolidAbove)
			{
				return Traversability.Straight;
			}
			//.down checks: below below is solid, below, self and above are not solid
			else if(chunkPosition.y == 0 && node.y <= 1 || !TryIsSolid(c, node.Add(0, -2, 0), out isSolidBelowBelow)) //means we're on a dimension border, with no surface possible
			{
				// Down needs a floor two blocks lower, which does not exist for y <= 1 in the
				// lowest chunk row.
				return Traversability.None;
			}
			else if(isSolidBelowBelow && !isSolidBelow && !isSolid && !isSolidAbove)
			{
				return Traversability.Down;
			}
			else
			{
				return Traversability.None;
			}
		}

		/// <summary>
		/// Common surface for both storage forms. SetConnections returns the instance to keep,
		/// which may be a new object.
		/// </summary>
		interface INodesAndConnections
		{
			int NodeCount { get; }
			DataListNode GetNodeAt(int index);
			INodesAndConnections SetConnections(List<DataConnectionChunk> list);
			int ConnectionCount { get; }
			DataConnectionChunk GetConnectionAt(int index);
			void CalculateNeighbours(Vector3Int parentChunkPosition);
			int NeighbourCount { get; }
			WeakReference<DataList> GetNeighbourAt(int index);
		}

		public struct DataListNode
		{
			/// <summary>
			/// Sentinel that marks empty slots in the compact node storage.
			/// </summary>
			public static DataListNode Invalid = new DataListNode(Vector3Byte.minimum);

			public Vector3Byte position;
			/// <summary>
			/// Direction flags set during the flood fill; the border connections are stored
			/// separately.
			/// </summary>
			public DataListNodeConnections connections;

			public DataListNode(Vector3Byte pos)
			{
				this.position = pos;
				this.connections = DataListNodeConnections.None;
			}

			public void AddConnection(DataListNodeConnections connection)
			{
				this.connections |= connection;
			}

			public override bool Equals(object obj)
			{
				return (obj is DataListNode) ? Equals((DataListNode)obj) : false;
			}

			public bool Equals(DataListNode other)
			{
				return this == other;
			}

			public override int GetHashCode()
			{
				return base.GetHashCode();
			}

			/// <summary>
			/// Equality compares positions only and ignores the connection flags.
			/// </summary>
			public static bool operator == (DataListNode a, DataListNode b)
			{
				return a.position == b.position;
			}
			public static bool operator != (DataListNode a, DataListNode b)
			{
				return a.position != b.position;
			}
		}
	}
}
