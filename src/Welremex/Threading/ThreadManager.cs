using System;
using System.Collections.Generic;
using Welremex.Collections;

namespace Welremex.Threading
{
	/// <summary>
	/// Work any thread hands to the main thread: ExecuteMainThread, called by the main thread each
	/// frame, runs what is due.
	/// </summary>
	public static class ThreadManager
	{
		static readonly object queueLock = new object();
		static readonly List<Action> dueNow = new List<Action>();
		/// <summary> Delayed work keyed by the time (seconds since start) it becomes due. </summary>
		static readonly BinaryHeap<double, Action> delayed = new BinaryHeap<double, Action>(16, (a, b) => a <= b);
		static readonly List<Action> running = new List<Action>();

		/// <summary> Queues action to run on the main thread, not before delaySeconds have passed. </summary>
		public static void InvokeOnMainThread(Action action, double delaySeconds = 0.0) {
			lock (queueLock) {
				if (delaySeconds <= 0.0) {
					dueNow.Add(action);
				} else {
					delayed.Add(Time.SecondsSinceStartDouble + delaySeconds, action);
				}
			}
		}

		/// <summary>
		/// Runs the work that is due, in the order it was queued (delayed work by due time after it).
		/// Work queued while this runs waits for the next call. An exception is logged and the rest still runs.
		/// </summary>
		public static void ExecuteMainThread() {
			lock (queueLock) {
				running.AddRange(dueNow);
				dueNow.Clear();
				double now = Time.SecondsSinceStartDouble;
				while (delayed.Count > 0 && delayed.PeekMinKey() <= now) {
					running.Add(delayed.ExtractValueMin());
				}
			}
			try {
				for (int i = 0; i < running.Count; i++) {
					try {
						running[i]();
					} catch (Exception e) {
						Log.WriteException("Exception in main thread work:", e);
					}
				}
			} finally {
				running.Clear();
			}
		}
	}
}
