/*
 * Flag outcomes of a precise path search, combinable with bitwise OR.
 */
using System;

namespace AI
{
	[Flags]
	public enum EPrecisePathFindingResult
	{
		None = 0,
		Success = 1,
		PathThroughNull = 2,
		PartialSuccessGoalNotFound = 4,
		Disaster = 8,
		PathUnloaded = 16
	}
}
