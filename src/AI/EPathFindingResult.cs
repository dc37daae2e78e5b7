/*
 * Flag outcomes of a path search; LoadingErrorsMask is 134 = StartNotLoaded | GoalNotLoaded |
 * NotFullyLoaded.
 */
using System;

namespace AI
{
	[Flags]
	public enum EPathFindingResult
	{
		None = 0,
		Success = 1,
		StartNotLoaded = 2,
		GoalNotLoaded = 4,
		ExceededComputationTime = 8,
		PartialPathRough = 16,
		Disaster = 32,
		PartialPathPrecise = 64,
		NotFullyLoaded = 128,
		NoPathPossible = 256,
		LoadingErrorsMask = 134
	}
}
