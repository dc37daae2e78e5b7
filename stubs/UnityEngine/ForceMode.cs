// Stand-in for UnityEngine.ForceMode (Unity's physics is not rebuilt): only the member the server uses.
namespace UnityEngine {
	public enum ForceMode {
		VelocityChange
	}
}
