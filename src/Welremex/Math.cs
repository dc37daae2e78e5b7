namespace Welremex
{
	/// <summary> Small maths helpers for the game's int, float and position types. </summary>
	public static class Math
	{
		public static int Min(int a, int b)
		{
			return a < b ? a : b;
		}

		public static float Min(float a, float b)
		{
			return a < b ? a : b;
		}

		public static int Max(int a, int b)
		{
			return a > b ? a : b;
		}

		public static float Max(float a, float b)
		{
			return a > b ? a : b;
		}

		public static int Abs(int a)
		{
			return a < 0 ? -a : a;
		}

		public static double Abs(double a)
		{
			return a < 0.0 ? -a : a;
		}

		public static int Clamp(int value, int min, int max)
		{
			return value < min ? min : (value > max ? max : value);
		}

		public static float Clamp(float value, float min, float max)
		{
			return value < min ? min : (value > max ? max : value);
		}

		/// <summary> Rounds to the nearest whole number, halves upward (so every point belongs to exactly one block). </summary>
		public static int RoundToInt(float f)
		{
			return (int)System.Math.Floor(f + 0.5f);
		}

		public static int RoundToInt(double d)
		{
			return (int)System.Math.Floor(d + 0.5);
		}

		public static int Pow2(int a)
		{
			return a * a;
		}

		/// <summary> The straight-line distance between two blocks, rounded to whole blocks. </summary>
		public static int EuclideanDistance(Vector3Int a, Vector3Int b)
		{
			return (a - b).Magnitude;
		}
	}
}
