using System;
using System.Collections.Generic;

namespace Welremex.Extensions
{
	/// <summary>
	/// Sums and searches over lists by a delegate, with no enumerator allocated.
	/// </summary>
	public static class ListExtensions
	{
		public static int Sum<T>(this IList<T> list, Func<T, int> getter) {
			int sum = 0;
			for (int i = 0; i < list.Count; i++) {
				sum += getter(list[i]);
			}
			return sum;
		}

		public static float Sum<T>(this IList<T> list, Func<T, float> getter) {
			float sum = 0f;
			for (int i = 0; i < list.Count; i++) {
				sum += getter(list[i]);
			}
			return sum;
		}

		public static int GetCountWhere<T>(this IList<T> list, Func<T, bool> match) {
			int count = 0;
			for (int i = 0; i < list.Count; i++) {
				if (match(list[i])) {
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Sums getter over the elements for which match(element, argument) holds.
		/// </summary>
		public static int SumWhere<T, TArg>(this IList<T> list, Func<T, TArg, bool> match, TArg argument, Func<T, int> getter) {
			int sum = 0;
			for (int i = 0; i < list.Count; i++) {
				if (match(list[i], argument)) {
					sum += getter(list[i]);
				}
			}
			return sum;
		}

		/// <summary>
		/// The index of the first element for which match(element, argument) holds, or -1.
		/// </summary>
		public static int FindIndexWhere<T, TArg>(this List<T> list, Func<T, TArg, bool> match, TArg argument) {
			for (int i = 0; i < list.Count; i++) {
				if (match(list[i], argument)) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// The index of the element rated highest (the first of equals), or -1 for an empty list.
		/// </summary>
		public static int FindIndexWhereMax<T>(this List<T> list, Func<T, float> rater) {
			int index = -1;
			float max = float.MinValue;
			for (int i = 0; i < list.Count; i++) {
				float rating = rater(list[i]);
				if (index < 0 || rating > max) {
					index = i;
					max = rating;
				}
			}
			return index;
		}
	}
}
