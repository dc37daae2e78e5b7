using System;
using System.Collections.Generic;
using System.Threading;

namespace Welremex.Threading
{
	/// <summary>
	/// A worker thread that hands each added item, in order, to its process callback; the time spent
	/// is recorded under its DebugStats graph.
	/// </summary>
	public class ThreadWrapper<T>
	{
		readonly Action<T> process;
		readonly DebugStats.GraphType graph;
		readonly Queue<T> items = new Queue<T>();
		readonly Thread thread;
		/// <summary> Items added and not yet fully processed, the one in progress included. </summary>
		int queuedItems;
		bool quit;

		public int QueuedItems {
			get { return Volatile.Read(ref queuedItems); }
		}

		public ThreadWrapper(Action<T> process, string name, DebugStats.GraphType graph) {
			this.process = process;
			this.graph = graph;
			thread = new Thread(Run);
			thread.Name = name;
			thread.IsBackground = true;
			thread.Start();
		}

		public void AddItem(T item) {
			lock (items) {
				items.Enqueue(item);
				queuedItems++;
				Monitor.Pulse(items);
			}
		}

		/// <summary> Stops the thread once the item in progress is done; items still queued are dropped. </summary>
		public void Quit() {
			lock (items) {
				quit = true;
				Monitor.Pulse(items);
			}
			if (Thread.CurrentThread != thread) {
				thread.Join();
			}
		}

		void Run() {
			while (true) {
				T item;
				lock (items) {
					while (items.Count == 0 && !quit) {
						Monitor.Wait(items);
					}
					if (quit) {
						return;
					}
					item = items.Dequeue();
				}
				DebugStats.StartGraph(graph);
				try {
					process(item);
				} catch (Exception e) {
					Log.WriteException(string.Format("Exception in thread {0}:", thread.Name), e);
				} finally {
					DebugStats.StopGraph(graph);
					lock (items) {
						queuedItems--;
					}
				}
			}
		}
	}
}
