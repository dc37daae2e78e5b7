// Stand-in for UnityEngine.Object (Unity is the host and is not rebuilt): only the members the server calls.
using System.Collections.Generic;

namespace UnityEngine {
	public class Object {
		public string name;

		/// <summary> Copies the object with copies of its components, as Unity does for a prototype. </summary>
		public static T Instantiate<T>(T original, Transform parent) where T : Object {
			if (original is GameObject go) {
				GameObject copy = new GameObject(go.name);
				foreach (Component c in go.Components) {
					if (c is Transform) {
						continue;
					}
					Component clone = (Component)c.MemberwiseClone();
					copy.Attach(clone);
				}
				copy.transform.SetParent(parent);
				copy.SetActive(go.activeSelf);
				return copy as T;
			}
			return (T)original.MemberwiseClone();
		}

		public static T Instantiate<T>(T original) where T : Object {
			return Instantiate(original, null);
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
