using System.Collections.Generic;

namespace Welremex.Collections.Threadsafe
{
	/// <summary> A first-in first-out queue that several threads may use at once. </summary>
	public class ThreadedQueue<T>
	{
		readonly Queue<T> queue;

		public ThreadedQueue(int capacity) {
			queue = new Queue<T>(capacity);
		}

		public int Count {
			get {
				lock (queue) {
					return queue.Count;
				}
			}
		}

		public void Enqueue(T item) {
			lock (queue) {
				queue.Enqueue(item);
			}
		}

		public T Dequeue() {
			lock (queue) {
				return queue.Dequeue();
			}
		}
	}
}
