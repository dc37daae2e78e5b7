/*
 * Carries the outcome of a region-level path search as combinable EPathFindingResult flags, plus
 * two positions used as context in log messages. AddResult returns a new value with another flag
 * ORed in and keeps the positions, so callers must reassign the result at each step. SetData
 * overwrites the positions in place, and WriteToLog emits one warning for each flag that has a
 * message.
 */
using System.Diagnostics;
using Welremex;

namespace AI
{
    public struct PathFindingResult
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EPathFindingResult _result;
        private Vector3Int data1;
        private Vector3Int data2;

        /// <summary>
        /// Positions default to the zero vector when omitted; what they mean depends on the flag,
        /// as the messages in WriteToLog show.
        /// </summary>
        public PathFindingResult(EPathFindingResult result, Vector3Int data1 = new Vector3Int(), Vector3Int data2 = new Vector3Int())
        {
            _result = result;
            this.data1 = data1;
            this.data2 = data2;
        }

        public EPathFindingResult Result
        {
            get { return _result; }
            private set { _result = value; }
        }

        /// <summary>
        /// True only when Success is the sole flag; any partial or error flag alongside it makes
        /// this false.
        /// </summary>
        public bool IsFullSuccess
        {
            get
            {
                return Result == EPathFindingResult.Success;
            }
        }

        /// <summary>
        /// True when no bit of LoadingErrorsMask is set.
        /// </summary>
        public bool IsLoaded
        {
            get
            {
                return (Result & EPathFindingResult.LoadingErrorsMask) == 0;
            }
        }

        /// <summary>
        /// True whenever the Success bit is set, a full success included.
        /// </summary>
        public bool IsPartialSuccess
        {
            get
            {
                return (Result & EPathFindingResult.Success) != 0;
            }
        }

        public PathFindingResult AddResult(EPathFindingResult result)
        {
            return new PathFindingResult(Result | result, data1, data2);
        }

        /// <summary>
        /// Changes this value in place; called on a copy, it changes only that copy.
        /// </summary>
        public void SetData(Vector3Int data1, Vector3Int data2)
        {
            this.data1 = data1;
            this.data2 = data2;
        }

        public void WriteToLog()
        {
            if ((Result & EPathFindingResult.StartNotLoaded) != 0)
            {
                Log.WriteWarning("PathFinding: Could not find path as start is not loaded at {0}", data1);
            }

            if ((Result & EPathFindingResult.GoalNotLoaded) != 0)
            {
                // For GoalNotLoaded the goal position is in data1, which is where TryFindPath puts
                // it.
                Log.WriteWarning("PathFinding: Could not find path as goal is not loaded at {0}", data1);
            }

            if ((Result & EPathFindingResult.ExceededComputationTime) != 0)
            {
                Log.WriteWarning("PathFinding: Exceeded computation time finding path from {0} to {1}", data1, data2);
            }

            if ((Result & EPathFindingResult.PartialPathRough) != 0)
            {
                Log.WriteWarning("PathFinding: Did not find rough path from {0} to {1}, got partial path.", data1, data2);
            }

            if ((Result & EPathFindingResult.PartialPathPrecise) != 0)
            {
                Log.WriteWarning("PathFinding: Did not find precise path from {0} to {1}, got partial path.", data1, data2);
            }

            if ((Result & EPathFindingResult.Disaster) != 0)
            {
                Log.WriteWarning("PathFinding: Did not find any nodes from {0} to {1}", data1, data2);
            }

            if ((Result & EPathFindingResult.NotFullyLoaded) != 0)
            {
                Log.WriteWarning("PathFinding: Ran into unloaded chunks while finding path at {0}", data1);
            }

            if ((Result & EPathFindingResult.NoPathPossible) != 0)
            {
                Log.WriteWarning("PathFinding: Checked all nodes, but no path seems possible (start disconnected from rest by gaps?)");
            }
        }
    }
}
