// Stand-in for UnityEngine.Collider (Unity's physics is not rebuilt): a box around its transform,
// center and size as the scene's prefab sets them; the host program's physics step reads its bounds.
namespace UnityEngine {
	public class Collider : Component {
		public Vector3 center;
		public Vector3 size = new Vector3(1f, 1f, 1f);

		public Bounds bounds { get { return new Bounds(transform.position + center, size); } }

		public Vector3 ClosestPointOnBounds(Vector3 point) {
			Bounds box = bounds;
			return new Vector3(
				System.Math.Clamp(point.x, box.min.x, box.max.x),
				System.Math.Clamp(point.y, box.min.y, box.max.y),
				System.Math.Clamp(point.z, box.min.z, box.max.z));
		}
	}
}
