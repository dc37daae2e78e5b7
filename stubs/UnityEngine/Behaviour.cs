// Stand-in for UnityEngine.Behaviour and MonoBehaviour (Unity is the host and is not rebuilt): the host
// program in stubs/ calls their Unity messages; only the members the server calls are here.
namespace UnityEngine {
	public class Behaviour : Component {
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour {
	}
}
