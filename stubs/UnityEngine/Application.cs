// Stand-in for UnityEngine.Application (Unity is the host and is not rebuilt): the host program in stubs/
// runs frames at targetFrameRate and stops once Quit has been called.
namespace UnityEngine {
	public static class Application {
		public static int targetFrameRate = 60;

		public static bool QuitRequested { get; private set; }

		public static void Quit() {
			QuitRequested = true;
		}
	}
}
