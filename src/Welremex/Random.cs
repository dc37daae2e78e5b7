namespace Welremex
{
	/// <summary> Shared random numbers, safe to use from any thread. </summary>
	public static class Random
	{
		/// <summary> From min (inclusive) to max (exclusive). </summary>
		public static int Next(int min, int max)
		{
			return System.Random.Shared.Next(min, max);
		}

		/// <summary> From min to max. </summary>
		public static float NextFloat(float min, float max)
		{
			return min + (float)System.Random.Shared.NextDouble() * (max - min);
		}

		/// <summary> From 0 (inclusive) to 1 (exclusive). </summary>
		public static double NextDouble()
		{
			return System.Random.Shared.NextDouble();
		}
	}
}
