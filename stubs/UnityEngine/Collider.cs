// Stand-in for UnityEngine.Collider (Unity's physics is not rebuilt): a box of the given size around its transform.
namespace UnityEngine {
	public class Collider : Component {
		public Vector3 size = new Vector3(1f, 1f, 1f);

		public Vector3 ClosestPointOnBounds(Vector3 point) {
			Vector3 centre = transform.position;
			return new Vector3(
				System.Math.Clamp(point.x, centre.x - size.x / 2f, centre.x + size.x / 2f),
				System.Math.Clamp(point.y, centre.y - size.y / 2f, centre.y + size.y / 2f),
				System.Math.Clamp(point.z, centre.z - size.z / 2f, centre.z + size.z / 2f));
		}
	}
}
