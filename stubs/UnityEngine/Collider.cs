// Stand-in for UnityEngine.Collider (Unity's physics is not rebuilt): a box of one block around its transform.
namespace UnityEngine {
	public class Collider : Component {
		public Vector3 ClosestPointOnBounds(Vector3 point) {
			Vector3 centre = transform.position;
			return new Vector3(
				System.Math.Clamp(point.x, centre.x - 0.5f, centre.x + 0.5f),
				System.Math.Clamp(point.y, centre.y - 0.5f, centre.y + 0.5f),
				System.Math.Clamp(point.z, centre.z - 0.5f, centre.z + 0.5f));
		}
	}
}
