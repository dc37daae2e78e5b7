using System;
using System.Collections.Generic;

namespace Welremex.Collections.Threadsafe
{
	/// <summary> A dictionary that several threads may use at once; each call holds its lock throughout. </summary>
	public class ThreadedDictionary<TKey, TValue>
	{
		readonly Dictionary<TKey, TValue> dictionary;

		public ThreadedDictionary(int capacity) {
			dictionary = new Dictionary<TKey, TValue>(capacity);
		}

		public void Add(TKey key, TValue value) {
			lock (dictionary) {
				dictionary.Add(key, value);
			}
		}

		public bool TryGetValue(TKey key, out TValue value) {
			lock (dictionary) {
				return dictionary.TryGetValue(key, out value);
			}
		}

		public void ForeachValue(Action<TValue> action) {
			lock (dictionary) {
				foreach (TValue value in dictionary.Values) {
					action(value);
				}
			}
		}

		/// <summary> Finds the first value, in the dictionary's order, that match accepts. </summary>
		public bool TryFindFirstWhere(Func<TValue, bool> match, out TValue value) {
			lock (dictionary) {
				foreach (TValue candidate in dictionary.Values) {
					if (match(candidate)) {
						value = candidate;
						return true;
					}
				}
			}
			value = default(TValue);
			return false;
		}
	}
}
