// Stand-in for UnityEngine.Debug (Unity is the host and is not rebuilt): lines are drawn in the editor only, so nothing is drawn.
namespace UnityEngine {
	public static class Debug {
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) {
		}
	}
}
