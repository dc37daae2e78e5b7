// Stand-in for UnityEngine.Vector2 (Unity is the host, not rebuilt): only the members the server calls.
namespace UnityEngine {
	public struct Vector2 {
		public float x;
		public float y;

		public Vector2(float x, float y) {
			this.x = x;
			this.y = y;
		}
	}
}
