/*
 * Outcome of a position-level search as combinable EPrecisePathFindingResult flags, plus two
 * positions used for log context and copied by TryFindPath into its own result. The AddResult
 * overloads OR flags together and treat a default-valued position as not supplied, so merging
 * never replaces a known position with an empty one.
 */
using Welremex;
using System.Diagnostics;

namespace AI
{
    public struct PrecisePathFindingResult
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private EPrecisePathFindingResult _result;
        private Vector3Int data1;
        private Vector3Int data2;

        public PrecisePathFindingResult(EPrecisePathFindingResult result, Vector3Int data1 = new Vector3Int(), Vector3Int data2 = new Vector3Int())
        {
            _result = result;
            this.data1 = data1;
            this.data2 = data2;
        }

        public EPrecisePathFindingResult Result
        {
            get { return _result; }
            private set { _result = value; }
        }

        public Vector3Int Data1
        {
            get { return data1; }
        }

        public Vector3Int Data2
        {
            get { return data2; }
        }

        public bool IsFullSuccess
        {
            get
            {
                return Result == EPrecisePathFindingResult.Success;
            }
        }

        /// <summary>
        /// True only when Success is set together with some other flag, unlike
        /// PathFindingResult.IsPartialSuccess, which also counts a full success.
        /// </summary>
        public bool IsPartialSuccess
        {
            get
            {
                return Result != EPrecisePathFindingResult.Success && (Result & EPrecisePathFindingResult.Success) != 0;
            }
        }

        public PrecisePathFindingResult AddResult(EPrecisePathFindingResult result)
        {
            return new PrecisePathFindingResult(Result | result, data1, data2);
        }

        /// <summary>
        /// Positions equal to the default Vector3Int keep this result's existing values; adding a
        /// flag with data1 (5, 0, 2) and no data2 replaces data1 only.
        /// </summary>
        public PrecisePathFindingResult AddResult(EPrecisePathFindingResult result, Vector3Int data1, Vector3Int data2 = new Vector3Int())
        {
            if (data1 == new Vector3Int())
            {
                data1 = this.data1;
            }

            if (data2 == new Vector3Int())
            {
                data2 = this.data2;
            }

            return new PrecisePathFindingResult(Result | result, data1, data2);
        }

        /// <summary>
        /// Merges this result into the given one: its flags are ORed with these, and its positions
        /// are filled from these only where it holds default values.
        /// </summary>
        public PrecisePathFindingResult AddResult(PrecisePathFindingResult result)
        {
            if (result.data1 == new Vector3Int())
            {
                result.data1 = data1;
            }

            if (result.data2 == new Vector3Int())
            {
                result.data2 = data2;
            }

            result.Result |= Result;
            return result;
        }

        /// <summary>
        /// Emits one warning for each flag that has a message here; Success has none.
        /// </summary>
        public void WriteToLog()
        {
            if ((Result & EPrecisePathFindingResult.PathThroughNull) != 0)
            {
                Log.WriteWarning("PathFindingPrecise: Could not path from {0} to {1}, datalist/path == null", data1, data2);
            }

            if ((Result & EPrecisePathFindingResult.PartialSuccessGoalNotFound) != 0)
            {
                Log.WriteWarning("PathFindingPrecise: Could not path from {0} to {1}, found closey one though.", data1, data2);
            }

            if ((Result & EPrecisePathFindingResult.Disaster) != 0)
            {
                Log.WriteWarning("PathFindingPrecise: No viable nodes at al to path from {0} to {1}", data1, data2);
            }

            if ((Result & EPrecisePathFindingResult.PathUnloaded) != 0)
            {
                Log.WriteWarning("PathFindingPrecise: Path starting at {0} is partially unloaded", data1);
            }
        }
    }
}
