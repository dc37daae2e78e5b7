using System;
using System.Globalization;

namespace Welremex
{
	public static class StringExtensions
	{
		/// <summary> Reads the text as T in the invariant culture; throws when it is not a T. </summary>
		public static T ChangeType<T>(this string text) {
			return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
		}
	}
}
