using Welremex.JSON;

namespace Welremex
{
	/// <summary> A point in the world with double precision, so positions far from the origin keep their fraction. </summary>
	public struct Vector3Double
	{
		public double x;
		public double y;
		public double z;

		public static readonly Vector3Double zero = new Vector3Double(0.0, 0.0, 0.0);

		public Vector3Double(double x, double y, double z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public Vector3Double(UnityEngine.Vector3 v)
		{
			x = v.x;
			y = v.y;
			z = v.z;
		}

		public double magnitude {
			get { return System.Math.Sqrt(x * x + y * y + z * z); }
		}

		public double sqrMagnitude {
			get { return x * x + y * y + z * z; }
		}

		/// <summary> Each coordinate made positive. </summary>
		public Vector3Double Abs {
			get { return new Vector3Double(System.Math.Abs(x), System.Math.Abs(y), System.Math.Abs(z)); }
		}

		public UnityEngine.Vector3 ToVector3 {
			get { return new UnityEngine.Vector3((float)x, (float)y, (float)z); }
		}

		/// <summary> The point t of the way from a to b; t is not clamped. </summary>
		public static Vector3Double Lerp(Vector3Double a, Vector3Double b, double t)
		{
			return new Vector3Double(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
		}

		/// <summary> An object with the children "x", "y" and "z". </summary>
		public static implicit operator JSONNode(Vector3Double v)
		{
			return new JSONNode(NodeType.Object).SetAs("x", v.x).SetAs("y", v.y).SetAs("z", v.z);
		}

		public static Vector3Double operator +(Vector3Double a, UnityEngine.Vector3 b)
		{
			return new Vector3Double(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static Vector3Double operator -(Vector3Double a, Vector3Double b)
		{
			return new Vector3Double(a.x - b.x, a.y - b.y, a.z - b.z);
		}

		public static Vector3Double operator *(Vector3Double a, double f)
		{
			return new Vector3Double(a.x * f, a.y * f, a.z * f);
		}
	}
}
