// Stand-in for UnityEngine.Screen (Unity is the host and is not rebuilt): the size of the server's window.
namespace UnityEngine {
	public static class Screen {
		public static int width = 1280;
		public static int height = 720;
	}
}
