/*
 * Times repeated passes of work and keeps the latest reading of each counter. StartGraph stamps
 * the current Stopwatch ticks on a graph. StopGraph then adds the elapsed ticks to the last and
 * total times and counts one more sample. Both lock their dictionary, so any thread may call them.
 */
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// Records how long each graph (a thread's work per pass) took last and in total, and the last value of each number.
/// </summary>
public static class DebugStats
{
	public enum GraphType {
		UnityThread,
		Scripts,
		FileSaver
	}

	public enum NumberType {
		ActiveChunks
	}

	class Graph {
		public long LastTicks;
		public long TotalTicks;
		public long Samples;
		/// <summary>
		/// A value of -1 means the graph is not running. StopGraph records nothing then, so a stop
		/// without a matching start is ignored.
		/// </summary>
		public long startedAt = -1;
	}

	static readonly Stopwatch clock = Stopwatch.StartNew();
	static readonly Dictionary<GraphType, Graph> graphs = new Dictionary<GraphType, Graph>();
	static readonly Dictionary<NumberType, long> stats = new Dictionary<NumberType, long>();

	public static void StartGraph(GraphType type) {
		lock (graphs) {
			Graph graph;
			if (!graphs.TryGetValue(type, out graph)) {
				graph = new Graph();
				graphs[type] = graph;
			}
			// A second start before a stop restarts the timing, and the earlier start is lost.
			graph.startedAt = clock.ElapsedTicks;
		}
	}

	public static void StopGraph(GraphType type) {
		lock (graphs) {
			Graph graph;
			if (graphs.TryGetValue(type, out graph) && graph.startedAt >= 0) {
				graph.LastTicks = clock.ElapsedTicks - graph.startedAt;
				graph.TotalTicks += graph.LastTicks;
				graph.Samples++;
				graph.startedAt = -1;
			}
		}
	}

	public static void SetStat(NumberType type, long value) {
		lock (stats) {
			stats[type] = value;
		}
	}
}
