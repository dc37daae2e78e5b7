using System.Collections.Generic;

namespace Welremex.Collections
{
	/// <summary>
	/// Keeps at most capacity entries; adding past that drops the entry used longest ago.
	/// </summary>
	public class CacheLastUsed<TKey, TValue>
	{
		readonly int capacity;
		readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> entries;
		/// <summary> Most recently used first. </summary>
		readonly LinkedList<KeyValuePair<TKey, TValue>> usage = new LinkedList<KeyValuePair<TKey, TValue>>();

		public CacheLastUsed(int capacity) {
			this.capacity = System.Math.Max(1, capacity);
			entries = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>(this.capacity);
		}

		public bool TryGet(TKey key, out TValue value) {
			LinkedListNode<KeyValuePair<TKey, TValue>> node;
			if (entries.TryGetValue(key, out node)) {
				usage.Remove(node);
				usage.AddFirst(node);
				value = node.Value.Value;
				return true;
			}
			value = default(TValue);
			return false;
		}

		public void Add(TKey key, TValue value) {
			LinkedListNode<KeyValuePair<TKey, TValue>> node;
			if (entries.TryGetValue(key, out node)) {
				usage.Remove(node);
			} else if (entries.Count >= capacity) {
				LinkedListNode<KeyValuePair<TKey, TValue>> oldest = usage.Last;
				usage.RemoveLast();
				entries.Remove(oldest.Value.Key);
			}
			node = usage.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
			entries[key] = node;
		}
	}
}
