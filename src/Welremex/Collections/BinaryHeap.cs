using System;

namespace Welremex.Collections
{
	/// <summary>
	/// A binary min-heap of key/value pairs; isBefore(a, b) tells whether key a belongs nearer the top than key b.
	/// </summary>
	public class BinaryHeap<TKey, TValue>
	{
		TKey[] keys;
		TValue[] values;
		int count;
		readonly Func<TKey, TKey, bool> isBefore;

		public int Count {
			get { return count; }
		}

		public BinaryHeap(int capacity, Func<TKey, TKey, bool> isBefore) {
			keys = new TKey[System.Math.Max(1, capacity)];
			values = new TValue[keys.Length];
			this.isBefore = isBefore;
		}

		public void Add(TKey key, TValue value) {
			if (count == keys.Length) {
				Array.Resize(ref keys, count * 2);
				Array.Resize(ref values, count * 2);
			}
			int index = count++;
			keys[index] = key;
			values[index] = value;
			while (index > 0) {
				int parent = (index - 1) / 2;
				if (isBefore(keys[parent], keys[index])) {
					break;
				}
				Swap(index, parent);
				index = parent;
			}
		}

		public TKey PeekMinKey() {
			if (count == 0) {
				throw new InvalidOperationException("The heap is empty");
			}
			return keys[0];
		}

		/// <summary> Gives the pair stored at index in heap order (index 0 is the minimum, the rest unsorted). </summary>
		public void PeekAtIndex(int index, out TKey key, out TValue value) {
			if (index < 0 || index >= count) {
				throw new ArgumentOutOfRangeException("index");
			}
			key = keys[index];
			value = values[index];
		}

		public TValue ExtractValueMin() {
			TKey key;
			TValue value;
			if (!TryExtractKeyValueMin(out key, out value)) {
				throw new InvalidOperationException("The heap is empty");
			}
			return value;
		}

		public bool TryExtractKeyValueMin(out TKey key, out TValue value) {
			if (count == 0) {
				key = default(TKey);
				value = default(TValue);
				return false;
			}
			key = keys[0];
			value = values[0];
			count--;
			keys[0] = keys[count];
			values[0] = values[count];
			keys[count] = default(TKey);
			values[count] = default(TValue);
			int index = 0;
			while (true) {
				int left = index * 2 + 1;
				if (left >= count) {
					break;
				}
				int right = left + 1;
				int child = (right < count && isBefore(keys[right], keys[left])) ? right : left;
				if (isBefore(keys[index], keys[child])) {
					break;
				}
				Swap(index, child);
				index = child;
			}
			return true;
		}

		public void Clear() {
			Array.Clear(keys, 0, count);
			Array.Clear(values, 0, count);
			count = 0;
		}

		void Swap(int a, int b) {
			TKey key = keys[a];
			keys[a] = keys[b];
			keys[b] = key;
			TValue value = values[a];
			values[a] = values[b];
			values[b] = value;
		}
	}
}
