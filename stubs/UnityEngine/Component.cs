// Stand-in for UnityEngine.Component (Unity is the host and is not rebuilt): only the members the server calls.
namespace UnityEngine {
	public class Component : Object {
		public GameObject gameObject { get; internal set; }

		public Transform transform { get { return gameObject?.transform; } }

		public T GetComponent<T>() where T : class {
			return gameObject?.GetComponent<T>();
		}
	}
}
