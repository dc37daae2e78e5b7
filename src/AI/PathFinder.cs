/*
 * Finds paths in two passes: a best-first search over DataList regions links the start region to
 * the goal region, then Path.FindPrecise refines that chain of regions into positions, while
 * FindPathInDataList runs the position-level search inside a single DataList. Both searches keep
 * open and checked sets as binary heaps keyed by heuristic, recycle node objects through caches,
 * and borrow their scratch objects from static ThreadedObjectPool instances whose Dispose hands
 * them back. A PathFinder instance holds one path with its start and goal. TryFindPath or
 * SetFakePath fill it, and ValidMove, IsValid, IsFromTo and MovePath read it until ClearPath drops
 * it.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.Collections;
using UnityEngine;
using Math = Welremex.Math;
using Vector3Int = Welremex.Vector3Int;

namespace AI
{
    public class PathFinder
    {
        /// <summary>
        /// Shared by every PathFinder; when true, TryFindPath draws the explored regions, the
        /// chosen region chain, a start-to-goal line and the precise path.
        /// </summary>
        private static bool draw_debug = false;
        /// <summary>
        /// ClearPath resets these to Vector3Int.zero, which TryFindPath rejects as an unloaded
        /// position, so zero here means there is no current request.
        /// </summary>
        private Vector3Int goal;
        private Vector3Int start;
        /// <summary>
        /// Null until a search or SetFakePath builds it; the properties and movement methods treat
        /// null as having no path.
        /// </summary>
        private Path path;

        public int Count
        {
            get { return path == null ? 0 : path.Count; }
        }

        public bool IsEmpty
        {
            get { return path == null || path.Count == 0; }
        }

        public Vector3Int Goal
        {
            get { return goal; }
        }

        public Vector3Int Start
        {
            get { return start; }
        }

        /// <summary>
        /// Priority set of cells for the precise search: the heap orders nodes by heuristic for
        /// extraction, and the hash set mirrors their positions so Contains is a lookup rather than
        /// a heap scan. Add and PopHeuristic keep the two in step; popping a node removes its
        /// position from the set.
        /// </summary>
        private class NodeStorageSimple
        {
            private HashSet<Vector3Int> seenPositions = new HashSet<Vector3Int>();

            private BinaryHeap<float, NodeSimple> nodes =
                new BinaryHeap<float, NodeSimple>(32, (float x, float y) => x <= y);

            public int Count
            {
                get { return nodes.Count; }
            }

            public void Add(NodeSimple A)
            {
                nodes.Add(A.heuristic, A);
                seenPositions.Add(A.position);
            }

            public bool Contains(Vector3Int a)
            {
                return seenPositions.Contains(a);
            }

            public NodeSimple PopHeuristic()
            {
                NodeSimple result = nodes.ExtractValueMin();
                seenPositions.Remove(result.position);
                return result;
            }

            /// <summary>
            /// Hands every node still in the heap to the node cache of data before clearing, so a
            /// pooled scratch object starts its next search empty but reuses the node objects.
            /// </summary>
            public void ReturnNodes(PrecisePathingData data)
            {
                for (int i = 0; i < nodes.Count; i++)
                {
                    float heuristic;
                    NodeSimple node;
                    nodes.PeekAtIndex(i, out heuristic, out node);
                    data.ReturnCachedNode(node);
                }

                nodes.Clear();
                seenPositions.Clear();
            }
        }

        /// <summary>
        /// One cell in the precise search: lastNode links back toward the start so the route can be
        /// read off the final node, steps counts moves from the start, and heuristic is the
        /// priority used by NodeStorageSimple. Equality compares positions only.
        /// </summary>
        private class NodeSimple
        {
            public float heuristic;
            public Vector3Int position;

            public NodeSimple(Vector3Int position, NodeSimple nodePrevious, int steps, float heuristic)
            {
                this.position = position;
                this.lastNode = nodePrevious;
                this.heuristic = heuristic;
                this.steps = steps;
            }

            public NodeSimple lastNode;
            public int steps;

            public override bool Equals(object obj)
            {
                return obj is NodeSimple && Equals(obj as NodeSimple);
            }

            public bool Equals(NodeSimple n)
            {
                return n != null && n.position == position;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Sets the priority to steps plus Math.Pow2 of the straight-line distance to goal;
            /// TryAddNodeSimple instead sets the priority directly with a 1.5 weight on the plain
            /// distance.
            /// </summary>
            public void UpdateHeuristic(Vector3Int goal)
            {
                heuristic = steps + Math.Pow2(Math.EuclideanDistance(position, goal));
            }
        }

        /// <summary>
        /// Scratch state for one FindPathInDataList run, borrowed from precisePathingDataPool. The
        /// search loop sets nodeCurrent, stepsNew, end and connections before the twelve
        /// TryAddNodeSimple calls, so each call reads them from here instead of taking them as
        /// arguments.
        /// </summary>
        private class PrecisePathingData : IDisposable
        {
            public NodeSimple nodeCurrent;
            public int stepsNew;
            public Vector3Int end;
            public DataList.DataListNodeConnections connections;
            public NodeStorageSimple nodeListPossible;
            public NodeStorageSimple nodeListChecked;

            /// <summary>
            /// Holds nodes released by ReturnNodes; GetCachedNode pops from here before allocating,
            /// so node objects are reused across pooled runs.
            /// </summary>
            public Stack<NodeSimple> nodesCached;

            public PrecisePathingData()
            {
                nodeListChecked = new NodeStorageSimple();
                nodeListPossible = new NodeStorageSimple();
                nodesCached = new Stack<NodeSimple>();
            }

            /// <summary>
            /// Reuses a cached node when one is available, overwriting all four fields so nothing
            /// from its earlier search remains; otherwise it allocates a new one.
            /// </summary>
            public NodeSimple GetCachedNode(Vector3Int position, NodeSimple nodePrevious, int steps, float heuristic)
            {
                NodeSimple res;
                if (nodesCached.Count > 0)
                {
                    res = nodesCached.Pop();
                    res.position = position;
                    res.lastNode = nodePrevious;
                    res.steps = steps;
                    res.heuristic = heuristic;
                }
                else
                {
                    res = new NodeSimple(position, nodePrevious, steps, heuristic);
                }

                return res;
            }

            public void ReturnCachedNode(NodeSimple node)
            {
                // Dropping the back link keeps a cached node from holding the rest of an old chain
                // reachable.
                node.lastNode = null;
                nodesCached.Push(node);
            }

            /// <summary>
            /// Empties both node lists into the cache; the pool is given this method as its reset
            /// callback.
            /// </summary>
            public void Reset()
            {
                nodeCurrent = null;
                nodeListPossible.ReturnNodes(this);
                nodeListChecked.ReturnNodes(this);
            }

            /// <summary>
            /// Returns this object to the pool instead of releasing anything, so the using block in
            /// FindPathInDataList hands it back on every exit.
            /// </summary>
            public void Dispose()
            {
                precisePathingDataPool.Return(this);
            }
        }

        /// <summary>
        /// Shared scratch objects for TryFindPath, created by the lambda, with Reset supplied as
        /// the pool's reset callback.
        /// </summary>
        private static ThreadedObjectPool<RoughPathingData> roughPathingDataPool =
            new ThreadedObjectPool<RoughPathingData>(() => new RoughPathingData(), 3, obj => obj.Reset());
        /// <summary>
        /// Open and checked sets of the region search: each is a heap ordered by heuristic for
        /// picking the best node, plus a DataList hash set for membership, and every add or extract
        /// updates both halves. Node objects are recycled through nodesCached, and neighbourList is
        /// a reusable buffer that TryFindPath fills for each expansion and must clear afterwards.
        /// </summary>
        private class RoughPathingData : IDisposable
        {
            private BinaryHeap<float, Node> possibleByHeuristic = new BinaryHeap<float, Node>(32, (x, y) => x <= y);

            private BinaryHeap<float, Node> checkedByHeuristic = new BinaryHeap<float, Node>(32, (x, y) => x <= y);

            private HashSet<DataList> possibleSet = new HashSet<DataList>();

            private HashSet<DataList> checkedSet = new HashSet<DataList>();

            private Stack<Node> nodesCached = new Stack<Node>();
            public List<DataList> neighbourList = new List<DataList>();

            /// <summary>
            /// Tests the set rather than the heap; TryFindPath adds a region only when Contains is
            /// false, which keeps the set and the heap the same size.
            /// </summary>
            public bool HasPossibleNodes
            {
                get { return possibleSet.Count > 0; }
            }

            public Node GetBestPossibleNode()
            {
                Node result = possibleByHeuristic.ExtractValueMin();
                possibleSet.Remove(result.dataList);
                return result;
            }

            /// <summary>
            /// Used for partial paths: returns the checked region with the lowest heuristic. The
            /// start node carries float.MaxValue, so it is chosen only when no other region was
            /// checked.
            /// </summary>
            public Node GetBestCheckedNode()
            {
                Node result = checkedByHeuristic.ExtractValueMin();
                checkedSet.Remove(result.dataList);
                return result;
            }

            /// <summary>
            /// A region counts as known when it is open or already expanded, which keeps any region
            /// from being queued twice.
            /// </summary>
            public bool Contains(DataList list)
            {
                return possibleSet.Contains(list) || checkedSet.Contains(list);
            }

            public void AddPossible(Node node)
            {
                possibleByHeuristic.Add(node.heuristic, node);
                possibleSet.Add(node.dataList);
            }

            public void AddChecked(Node node)
            {
                checkedByHeuristic.Add(node.heuristic, node);
                checkedSet.Add(node.dataList);
            }

            /// <summary>
            /// Overload that takes a ready heuristic; TryFindPath uses it for the start node with
            /// float.MaxValue.
            /// </summary>
            public Node GetCachedNode(DataList list, Node nodePrevious, int steps, float heuristic)
            {
                Node res;
                if (nodesCached.Count > 0)
                {
                    res = nodesCached.Pop();
                    res.dataList = list;
                    res.heuristic = heuristic;
                    res.steps = steps;
                    res.previous = nodePrevious;
                }
                else
                {
                    res = new Node(list, nodePrevious, steps, heuristic);
                }

                return res;
            }

            /// <summary>
            /// Computes the heuristic as steps plus the straight-line distance from the region's
            /// average position to position, the same formula as the Node constructor, so cached
            /// and fresh nodes score alike: steps 4 and a distance of 10 give 14.
            /// </summary>
            public Node GetCachedNode(DataList list, Node nodePrevious, int steps, Vector3Int position)
            {
                Node res;
                if (nodesCached.Count > 0)
                {
                    res = nodesCached.Pop();
                    res.dataList = list;
                    res.heuristic = steps + Math.EuclideanDistance(list.GetAvg(), position);
                    res.steps = steps;
                    res.previous = nodePrevious;
                }
                else
                {
                    res = new Node(list, nodePrevious, steps, position);
                }

                return res;
            }

            /// <summary>
            /// Clears both references so cached nodes keep no regions or chains reachable.
            /// </summary>
            public void ReturnCachedNode(Node node)
            {
                node.dataList = null;
                node.previous = null;
                nodesCached.Push(node);
            }

            /// <summary>
            /// Returns every node still queued in either heap to the cache, then clears the heaps
            /// and the sets so the next search starts empty.
            /// </summary>
            public void Reset()
            {
                for (int i = 0; i < possibleByHeuristic.Count; i++)
                {
                    float value;
                    Node node;
                    possibleByHeuristic.PeekAtIndex(i, out value, out node);
                    ReturnCachedNode(node);
                }


                for (int i = 0; i < checkedByHeuristic.Count; i++)
                {
                    float value;
                    Node node;
                    checkedByHeuristic.PeekAtIndex(i, out value, out node);
                    ReturnCachedNode(node);
                }

                checkedByHeuristic.Clear();
                possibleByHeuristic.Clear();
                checkedSet.Clear();
                possibleSet.Clear();
            }

            public void Dispose()
            {
                roughPathingDataPool.Return(this);
            }

            /// <summary>
            /// Draws checked regions in yellow and open regions in red, with brightness taken from
            /// the heuristic: heuristic modulo 128, divided by 192, plus 0.33. A heuristic of 200
            /// gives 72 / 192 + 0.33 = 0.705, and the scale stays between 0.33 and just under 1.
            /// </summary>
            public void DrawDebug()
            {
                if (checkedByHeuristic != null)
                {
                    for (int i = 0; i < checkedByHeuristic.Count; i++)
                    {
                        float heur;
                        Node n;
                        checkedByHeuristic.PeekAtIndex(i, out heur, out n);
                        DataList l = n.dataList;
                        float scalar = n.heuristic % 128f / 192f + 0.33f;
                        l.DebugNodes(Color.yellow * scalar, 2.5f, 0f);
                    }
                }

                if (possibleByHeuristic != null)
                {
                    for (int i = 0; i < possibleByHeuristic.Count; i++)
                    {
                        float heur;
                        Node n;
                        possibleByHeuristic.PeekAtIndex(i, out heur, out n);
                        DataList l = n.dataList;
                        float scalar = n.heuristic % 128f / 192f + 0.33f;
                        l.DebugNodes(Color.red * scalar, 2.5f, 0f);
                    }
                }
            }
        }

        /// <summary>
        /// One region in the rough search. previous links back toward the start region, and
        /// equality and hashing both use only the DataList, so two nodes for the same region
        /// compare equal. A cached node with a null dataList hashes to 0.
        /// </summary>
        private class Node : IEquatable<Node>
        {
            public float heuristic;
            public Node previous;
            public DataList dataList;
            public int steps;

            public Node(DataList dataList, Node previous, int steps, Vector3Int goal)
            {
                this.dataList = dataList;
                this.previous = previous;
                this.steps = steps;
                this.heuristic = steps + Math.EuclideanDistance(dataList.GetAvg(), goal);
            }

            public Node(DataList dataList, Node previous, int steps, float heuristic)
            {
                this.dataList = dataList;
                this.previous = previous;
                this.heuristic = heuristic;
                this.steps = steps;
            }

            public override bool Equals(object obj)
            {
                return obj is Node && Equals(obj as Node);
            }

            public bool Equals(Node n)
            {
                if (n == null)
                {
                    return false;
                }

                return (n.dataList == dataList);
            }

            public override int GetHashCode()
            {
                if (dataList == null)
                {
                    return 0;
                }

                return dataList.GetHashCode();
            }
        }

        /// <summary>
        /// Checks the path entry at the truncated index and, unless the next entry is the last one,
        /// that next entry too; an entry whose movability cannot be read counts as blocked. With
        /// Count 5, index 2.7 checks entries 2 and 3, while index 3.4 checks only entry 3 because
        /// entry 4 is the final one.
        /// </summary>
        public bool ValidMove(float index)
        {
            if (path == null)
            {
                return false;
            }

            bool movable;
            int ind = (int) index;
            if (!path.IsMovable(ind, out movable) || !movable)
            {
                return false;
            }

            ind += 1;
            if (ind < path.Count - 1)
            {
                if (!path.IsMovable(ind, out movable) || !movable)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Unlike ValidMove, this skips entries whose movability cannot be read and fails only on
        /// an entry that reports itself not movable, so an empty path counts as valid.
        /// </summary>
        public bool IsValid()
        {
            if (path == null)
            {
                return false;
            }

            bool movable;
            for (int i = 0; i < path.Count; i++)
            {
                if (path.IsMovable(i, out movable) && !movable)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Leaves start and goal at Vector3Int.zero, the value TryFindPath rejects, so a cleared
        /// finder reads as having no request.
        /// </summary>
        public void ClearPath()
        {
            if (path != null)
            {
                path.Clear();
                path = null;
            }

            goal = Vector3Int.zero;
            start = Vector3Int.zero;
        }

        /// <summary>
        /// Replaces the current path with a route from newStart to newGoal and reports the outcome
        /// as flags. Zero or invalid endpoints fail before any search, and equal endpoints give a
        /// one-position path. Otherwise the region search runs for at most 1000 expansions before
        /// the region chain is handed to Path.FindPrecise. Every result that reaches the end
        /// carries Success, combined with partial-path or time flags when the route stops short.
        /// </summary>
        public PathFindingResult TryFindPath(Vector3Int newStart, Vector3Int newGoal, bool debug = false)
        {
            ClearPath();
            // This runs after ClearPath, so on these early returns start and goal stay zero.
            if (newStart == Vector3Int.zero || newStart == Vector3Int.invalidPos)
            {
                return new PathFindingResult(EPathFindingResult.StartNotLoaded, newStart);
            }

            if (newGoal == Vector3Int.zero || newGoal == Vector3Int.invalidPos)
            {
                return new PathFindingResult(EPathFindingResult.GoalNotLoaded, newGoal);
            }

            start = newStart;
            goal = newGoal;

            if (newStart == newGoal)
            {
                path = new Path(newStart);
                return new PathFindingResult(EPathFindingResult.Success);
            }

            // Maps each endpoint to the DataList holding it; null is reported as not loaded.
            DataList goalList = AI.GetAssociatedList(goal);
            DataList startList = AI.GetAssociatedList(start);

            Node bestNode = null;
            int evalCount = 0;
            if (startList == null)
            {
                return new PathFindingResult(EPathFindingResult.StartNotLoaded, start);
            }

            if (goalList == null)
            {
                return new PathFindingResult(EPathFindingResult.GoalNotLoaded, goal);
            }


            // Disposing the scratch returns it to the pool, also on the early returns inside the
            // loop.
            using (RoughPathingData data = roughPathingDataPool.Get())
            {
                // The start region gets float.MaxValue as its priority. As the only open node it
                // is expanded first anyway, and the high value keeps it last among checked nodes
                // when a partial path is picked.
                data.AddPossible(data.GetCachedNode(startList, null, 0, float.MaxValue));
                bool startReachedGoal = false;

                // Each pass takes the open region with the lowest heuristic. Reaching the goal
                // region stops with bestNode on it; running out of open regions or using up 1000
                // passes stops without it.
                for (; evalCount < 1000; evalCount++)
                {
                    if (!data.HasPossibleNodes)
                    {
                        break;
                    }

                    bestNode = data.GetBestPossibleNode();
                    if (bestNode.dataList == goalList)
                    {
                        startReachedGoal = true;
                        break;
                    }

                    data.AddChecked(bestNode);
                    bestNode.dataList.CheckDirtyNeighbours();
                    bestNode.dataList.GetNeighbours(data.neighbourList);
                    for (int i = 0; i < data.neighbourList.Count; i++)
                    {
                        DataList dl = data.neighbourList[i];
                        // A neighbour without resolved connections ends the search here. The
                        // shared buffer is cleared first because this early return skips the clear
                        // below.
                        if (!dl.HasResolvedConnections)
                        {
                            data.neighbourList.Clear();
                            // Distances are integer magnitudes of the vector differences. If the
                            // expanded region lies more than 32 further from the goal than the
                            // start does, the result is ExceededComputationTime rather than
                            // NotFullyLoaded. With the start 100 from the goal, a region 140 away
                            // gives 100 < 108 and ExceededComputationTime, while a region 120 away
                            // gives 100 < 88, false, and NotFullyLoaded.
                            int goalDistance = (start - goal).Magnitude;
                            int reachedDistance = (bestNode.dataList.GetAvg() - goal).Magnitude;
                            if (goalDistance < reachedDistance - 32)
                            {
                                return new PathFindingResult(EPathFindingResult.ExceededComputationTime,
                                    dl.GetAvg());
                            }

                            return new PathFindingResult(EPathFindingResult.NotFullyLoaded,
                                dl.GetAvg());
                        }

                        if (!data.Contains(dl))
                        {
                            // New regions link back to bestNode and carry its step count; regions
                            // already open or checked are skipped.
                            data.AddPossible(data.GetCachedNode(dl, bestNode, bestNode.steps, goal));
                        }
                    }

                    // The buffer lives in the pooled scratch, so it is emptied before the next
                    // expansion appends to it.
                    data.neighbourList.Clear();
                }

                if (draw_debug)
                {
                    data.DrawDebug();
                    for (Node n = bestNode; n != null; n = n.previous)
                    {
                        n.dataList.DebugNodes(Color.white, 2.5f, 0.2f);
                    }

                    Debug.DrawLine(start.Vector, goal.Vector, Color.cyan, 2.5f);
                }


                // Carries start and goal as the two positions shown by WriteToLog; later AddResult
                // calls keep them and OR in further flags.
                PathFindingResult resultRough = new PathFindingResult(EPathFindingResult.None, start, goal);
                if (!startReachedGoal)
                {
                    // Without reaching the goal, a spent budget adds ExceededComputationTime. An
                    // empty open set means everything reachable was explored, so NoPathPossible
                    // ends the call with no path. Otherwise the path is built toward the best
                    // checked region and marked PartialPathRough.
                    if (evalCount >= 1000)
                    {
                        resultRough = resultRough.AddResult(EPathFindingResult.ExceededComputationTime);
                    }

                    if (!data.HasPossibleNodes)
                    {
                        return resultRough.AddResult(EPathFindingResult.NoPathPossible);
                    }

                    resultRough = resultRough.AddResult(EPathFindingResult.PartialPathRough);
                    bestNode = data.GetBestCheckedNode();
                }

                if (bestNode == null)
                {
                    return resultRough.AddResult(EPathFindingResult.Disaster);
                }



                if (path != null)
                {
                    path.Clear();
                }
                else
                {
                    path = new Path();
                }

                path.SetGoal(goal);

                path.SetLocation(start);

                // Walks the previous links from the chosen region back to the start region,
                // inserting each region's DataList into the path.
                for (; bestNode != null; bestNode = bestNode.previous)
                {
                    path.Insert(bestNode.dataList);
                }

                // Refines the region chain into positions. A shortfall keeps the path but adds
                // PartialPathPrecise and replaces the reported positions with those of the precise
                // result.
                PrecisePathFindingResult preciseResult = path.FindPrecise(debug);
                if (debug && !preciseResult.IsFullSuccess)
                {
                    preciseResult.WriteToLog();
                }

                if (!preciseResult.IsFullSuccess)
                {
                    if (debug)
                    {
                        preciseResult.WriteToLog();
                    }

                    resultRough = resultRough.AddResult(EPathFindingResult.PartialPathPrecise);
                    resultRough.SetData(preciseResult.Data1, preciseResult.Data2);
                }

                if (draw_debug)
                {
                    path.DebugPrecise();
                }

                // Success is added even for partial paths, so callers must check IsFullSuccess
                // rather than IsPartialSuccess to know the goal was reached.
                return resultRough.AddResult(EPathFindingResult.Success);
            }
        }

        /// <summary>
        /// Compares the first and last positions of the current path, not the stored start and goal
        /// fields.
        /// </summary>
        public bool IsFromTo(Vector3Int start, Vector3Int end)
        {
            if (path == null)
            {
                return false;
            }

            return path.GetPosition(0) == start && path.GetPosition(path.Count - 1) == end;
        }

        /// <summary>
        /// Moves index by speed toward either end and clamps it to the path's index range. It
        /// writes the position at the new index only while that end has not been reached. False
        /// means there is no path or the walk is over, and position is then left unchanged. With
        /// Count 10, index 8.5 and speed 1 toward the goal, index becomes 9 after clamping and the
        /// method returns false without moving position.
        /// </summary>
        public bool MovePath(ref Vector3Double position, ref float index, bool towardsGoal, float speed)
        {
            if (path == null)
            {
                return false;
            }

            if (towardsGoal)
            {
                index += speed;
            }
            else
            {
                index -= speed;
            }

            index = Math.Clamp(index, 0, path.Count - 1);
            if (towardsGoal && index >= path.Count - 1)
            {
                return false;
            }

            if (!towardsGoal && index <= 0)
            {
                return false;
            }

            position = path.GetPosition(index);
            return true;
        }

        /// <summary>
        /// Sets start and goal directly and lets Path.SetFakePath fill the path, reusing an
        /// existing Path object when there is one; no search runs.
        /// </summary>
        public void SetFakePath(Vector3Int start, Vector3Int end)
        {
            this.start = start;
            this.goal = end;
            if (path == null)
            {
                path = new Path();
            }
            else
            {
                path.Clear();
            }

            path.SetFakePath(start, end);
        }

        /// <summary>
        /// Best-first search over positions inside one DataList from start to end, appending the
        /// positions found, in start-to-end order, after whatever path already holds. Each move
        /// goes one cell along x or z with a vertical step of -1, 0 or +1, allowed by the
        /// connection flags of the current position. If end is not reached, the checked node with
        /// the lowest heuristic is used instead and PartialSuccessGoalNotFound is set. Null inputs
        /// return PathThroughNull without touching path.
        /// </summary>
        public static PrecisePathFindingResult FindPathInDataList(
            Vector3Int start, Vector3Int end, List<Vector3Int> path, DataList datalist, bool debug = false)
        {
            if (path == null || datalist == null)
            {
                return new PrecisePathFindingResult(EPrecisePathFindingResult.PathThroughNull, start, end);
            }

            using (PrecisePathingData data = precisePathingDataPool.Get())
            {
                bool goalReached = false;
                // As in the region search, float.MaxValue makes the start the last choice among
                // checked nodes for a partial result.
                data.nodeListPossible.Add(data.GetCachedNode(start, null, 0, float.MaxValue));
                data.end = end;
                while (data.nodeListPossible.Count > 0 && !goalReached)
                {
                    data.nodeCurrent = data.nodeListPossible.PopHeuristic();
                    // Nodes are marked checked when popped, the end node included, so no position
                    // is expanded twice.
                    data.nodeListChecked.Add(data.nodeCurrent);

                    if (data.nodeCurrent.position == end)
                    {
                        goalReached = true;
                        break;
                    }

                    // Kept in data so each TryAddNodeSimple call below tests the same connection
                    // flags of the current position.
                    data.connections = datalist.GetNodeConnections(data.nodeCurrent.position);

                    data.stepsNew = data.nodeCurrent.steps + 1;

                    // The twelve candidates are four horizontal directions times three heights.
                    // Each call passes the value its height needs and the mask of its direction
                    // group.
                    TryAddNodeSimple(
                        data, new Vector3Int(0, -1, -1), DataList.DataListNodeConnections.BackDown,
                        DataList.DataListNodeConnections.BackUp);
                    TryAddNodeSimple(
                        data, new Vector3Int(0, 0, -1), DataList.DataListNodeConnections.BackForward,
                        DataList.DataListNodeConnections.BackUp);
                    TryAddNodeSimple(
                        data, new Vector3Int(0, 1, -1), DataList.DataListNodeConnections.BackUp,
                        DataList.DataListNodeConnections.BackUp);
                    TryAddNodeSimple(
                        data, new Vector3Int(0, -1, 1), DataList.DataListNodeConnections.ForwardDown,
                        DataList.DataListNodeConnections.ForwardUp);
                    TryAddNodeSimple(
                        data, new Vector3Int(0, 0, 1), DataList.DataListNodeConnections.ForwardForward,
                        DataList.DataListNodeConnections.ForwardUp);
                    TryAddNodeSimple(
                        data, new Vector3Int(0, 1, 1), DataList.DataListNodeConnections.ForwardUp,
                        DataList.DataListNodeConnections.ForwardUp);
                    TryAddNodeSimple(
                        data, new Vector3Int(-1, -1, 0), DataList.DataListNodeConnections.LeftDown,
                        DataList.DataListNodeConnections.LeftUpward);
                    TryAddNodeSimple(
                        data, new Vector3Int(-1, 0, 0), DataList.DataListNodeConnections.LeftForward,
                        DataList.DataListNodeConnections.LeftUpward);
                    TryAddNodeSimple(
                        data, new Vector3Int(-1, 1, 0), DataList.DataListNodeConnections.LeftUpward,
                        DataList.DataListNodeConnections.LeftUpward);
                    TryAddNodeSimple(
                        data, new Vector3Int(1, -1, 0), DataList.DataListNodeConnections.RightDown,
                        DataList.DataListNodeConnections.RightUpward);
                    TryAddNodeSimple(
                        data, new Vector3Int(1, 0, 0), DataList.DataListNodeConnections.RightForward,
                        DataList.DataListNodeConnections.RightUpward);
                    TryAddNodeSimple(
                        data, new Vector3Int(1, 1, 0), DataList.DataListNodeConnections.RightUpward,
                        DataList.DataListNodeConnections.RightUpward);
                }

                PrecisePathFindingResult returnResult = new PrecisePathFindingResult();
                if (!goalReached)
                {
                    if (debug)
                    {
                        Log.WriteWarning("Failed to find result in datalist; checked {0}/{1} nodes, start {2} (in list? {3}), end {4} (in list? {5}", data.nodeListChecked.Count, datalist.PositionsCount, start, datalist.Contains(start), end, datalist.Contains(end));
                    }

                    // The checked node with the lowest heuristic becomes the end of a partial
                    // route.
                    data.nodeCurrent = data.nodeListChecked.PopHeuristic();
                    returnResult = returnResult.AddResult(EPrecisePathFindingResult.PartialSuccessGoalNotFound
                        , start, end);
                }

                if (data.nodeCurrent == null)
                {
                    return returnResult.AddResult(EPrecisePathFindingResult.Disaster, start, end);
                }

                // Inserting every node at the same index reverses the end-to-start chain. Path [a,
                // b] with chain C to B to A becomes [a, b, C], then [a, b, B, C], then [a, b, A,
                // B, C].
                int insertHere = path.Count;
                while (data.nodeCurrent != null)
                {
                    path.Insert(insertHere, data.nodeCurrent.position);
                    data.nodeCurrent = data.nodeCurrent.lastNode;
                }

                return returnResult.AddResult(EPrecisePathFindingResult.Success);
            }
        }

        /// <summary>
        /// Queues the neighbour at the current position plus offset when the connection bits
        /// selected by connectionMask equal connectionToCheck exactly and the position is neither
        /// open nor checked. When the three values for one direction differ, at most one of its
        /// heights can pass, since the masked value equals only one of them. The priority adds 1.5
        /// times the straight-line distance to the step count, so with stepsNew 3 a neighbour 4
        /// away from end scores 3 + 6 = 9.
        /// </summary>
        private static void TryAddNodeSimple(
            PrecisePathingData data, Vector3Int offset, DataList.DataListNodeConnections connectionToCheck,
            DataList.DataListNodeConnections connectionMask)
        {
            offset += data.nodeCurrent.position;
            if ((data.connections & connectionMask) == connectionToCheck &&
                !data.nodeListPossible.Contains(offset) && !data.nodeListChecked.Contains(offset))
            {
                data.nodeListPossible.Add(data.GetCachedNode(offset, data.nodeCurrent, data.stepsNew,
                    data.stepsNew + 1.5f * Math.EuclideanDistance(offset, data.end)));
            }
        }

        /// <summary>
        /// Shared scratch objects for FindPathInDataList, created by the lambda, with Reset as the
        /// pool's reset callback.
        /// </summary>
        private static ThreadedObjectPool<PrecisePathingData> precisePathingDataPool =
            new ThreadedObjectPool<PrecisePathingData>(() => new PrecisePathingData(), 3, obj => obj.Reset());
    }
}
