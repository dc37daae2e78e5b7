// Stand-in for UnityEngine.Rigidbody (Unity's physics is not rebuilt): it keeps a velocity; the host
// program's physics step moves it under gravity.
namespace UnityEngine {
	public class Rigidbody : Component {
		public Vector3 velocity;

		/// <summary> The server only changes the velocity (ForceMode.VelocityChange). </summary>
		public void AddForce(Vector3 force, ForceMode mode) {
			velocity = velocity + force;
		}
	}
}
