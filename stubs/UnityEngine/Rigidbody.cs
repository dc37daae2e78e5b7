// Stand-in for UnityEngine.Rigidbody (Unity's physics is not rebuilt): it keeps a velocity and moves nothing by itself.
namespace UnityEngine {
	public class Rigidbody : Component {
		public Vector3 velocity;

		public void AddForce(Vector3 force, ForceMode mode) {
			if (mode == ForceMode.VelocityChange) {
				velocity = velocity + force;
			}
		}
	}
}
