/*
 * Holds a sphere as a Vector3Double center and a float radius, both set through the constructor.
 */
using UnityEngine;

namespace Welremex
{
	public struct BoundingSphereDouble
	{
		public Vector3Double center;
		/// <summary>
		/// The radius stays a float while the center uses Vector3Double.
		/// </summary>
		public float radius;

		public BoundingSphereDouble(Vector3Double center, float radius)
		{
			this.center = center;
			this.radius = radius;
		}
	}
}
