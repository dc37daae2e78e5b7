// Stand-in for UnityEngine.ForceMode (Unity's physics is not rebuilt).
namespace UnityEngine {
	public enum ForceMode {
		Force,
		Acceleration,
		Impulse,
		VelocityChange
	}
}
