// Stand-in for UnityEngine.Object (Unity is the host and is not rebuilt): only the members the server calls.
using System.Collections.Generic;

namespace UnityEngine {
	public class Object {
		public string name;

		/// <summary>
		/// Copies the object with copies of its components and of its children, as Unity does for a
		/// prototype; a UI object's copy keeps a RectTransform.
		/// </summary>
		public static GameObject Instantiate(GameObject original, Transform parent = null) {
			GameObject copy = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : System.Type.EmptyTypes);
			foreach (Component c in original.Components) {
				if (!(c is Transform)) {
					copy.Attach((Component)c.MemberwiseClone());
				}
			}
			foreach (Transform child in original.transform.children) {
				Instantiate(child.gameObject, copy.transform);
			}
			copy.transform.SetParent(parent);
			copy.SetActive(original.activeSelf);
			return copy;
		}

		public static void Destroy(Object obj) {
			if (obj is GameObject go) {
				GameObject.Live.Remove(go);
				go.transform.SetParent(null);
			}
		}

		/// <summary> Components of type T on the objects that are not destroyed, in the order the objects were made. </summary>
		public static T[] FindObjectsOfType<T>() where T : class {
			List<T> found = new List<T>();
			foreach (GameObject go in GameObject.Live.ToArray()) {
				foreach (Component c in go.Components) {
					if (c is T t) {
						found.Add(t);
					}
				}
			}
			return found.ToArray();
		}
	}
}
