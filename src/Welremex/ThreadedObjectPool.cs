using System;
using System.Collections.Generic;

namespace Welremex
{
	/// <summary>
	/// Thread safe pool: Get hands out a kept object or creates one; Return runs onReturn and keeps
	/// the object while fewer than maxKept are kept, otherwise runs onDrop on it.
	/// </summary>
	public class ThreadedObjectPool<T>
	{
		private readonly Stack<T> kept;
		private readonly Func<T> create;
		private readonly int maxKept;
		private readonly Action<T> onReturn;
		private readonly Action<T> onDrop;

		public ThreadedObjectPool(Func<T> create, int maxKept, Action<T> onReturn, Action<T> onDrop = null) {
			this.kept = new Stack<T>(maxKept);
			this.create = create;
			this.maxKept = maxKept;
			this.onReturn = onReturn;
			this.onDrop = onDrop;
		}

		public T Get() {
			lock (kept) {
				if (kept.Count > 0) {
					return kept.Pop();
				}
			}
			return create();
		}

		public void Return(T obj) {
			onReturn(obj);
			lock (kept) {
				if (kept.Count < maxKept) {
					kept.Push(obj);
					return;
				}
			}
			onDrop?.Invoke(obj);
		}
	}
}
