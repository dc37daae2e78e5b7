using System;
using System.Collections.Generic;
using Welremex;

namespace General
{
	/// <summary>
	/// The server's own quit handling: steps registered with OnQuit run once, in ascending order of
	/// their order argument (steps of equal order in the order they were added), when Kill runs.
	/// </summary>
	public static class Application
	{
		class QuitStep {
			public int order;
			public Action action;
			public string description;
		}

		static readonly List<QuitStep> quitSteps = new List<QuitStep>();
		static readonly object quitLock = new object();
		static volatile bool quitQueued;
		static volatile bool quiting;

		/// <summary> True once QueueKill was called; the main thread then kills on its next pass. </summary>
		public static bool IsQuitQueued {
			get { return quitQueued; }
		}

		/// <summary> True once Kill started; worker threads stop their loops on it. </summary>
		public static bool IsQuiting {
			get { return quiting; }
		}

		public static void OnQuit(int order, Action action, string description) {
			lock (quitLock) {
				// Inserted after every step of a lower or equal order, so equal orders keep their adding order.
				int index = quitSteps.Count;
				while (index > 0 && quitSteps[index - 1].order > order) {
					index--;
				}
				quitSteps.Insert(index, new QuitStep { order = order, action = action, description = description });
			}
		}

		/// <summary> Asks the main thread to quit on its next update. </summary>
		public static void QueueKill() {
			quitQueued = true;
		}

		/// <summary> Runs every quit step once; later calls do nothing. A failing step is logged and the rest still run. </summary>
		public static void Kill() {
			QuitStep[] steps;
			lock (quitLock) {
				if (quiting) {
					return;
				}
				quiting = true;
				steps = quitSteps.ToArray();
			}
			for (int i = 0; i < steps.Length; i++) {
				Log.Write("[Closing] {0}", steps[i].description);
				try {
					steps[i].action();
				} catch (Exception e) {
					Log.WriteException(string.Format("[Closing] {0} failed:", steps[i].description), e);
				}
			}
		}
	}
}
