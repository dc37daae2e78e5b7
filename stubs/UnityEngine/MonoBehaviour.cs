// Stand-in for UnityEngine.MonoBehaviour (Unity is the host and is not rebuilt): the host program in
// stubs/ calls its Unity messages; it adds no members of its own.
namespace UnityEngine {
	public class MonoBehaviour : Component {
	}
}
