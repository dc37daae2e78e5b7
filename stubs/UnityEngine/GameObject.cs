// Stand-in for UnityEngine.GameObject (Unity is the host and is not rebuilt): holds components, no rendering.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
	public class GameObject : Object {
		internal static readonly List<GameObject> Live = new List<GameObject>();
		internal readonly List<Component> Components = new List<Component>();
		bool active = true;

		public GameObject() : this("GameObject") {
		}

		/// <summary> A UI object passes typeof(RectTransform) to get a RectTransform as its transform. </summary>
		public GameObject(string name, params System.Type[] components) {
			this.name = name;
			Attach(System.Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
			foreach (System.Type type in components) {
				if (type != typeof(RectTransform)) {
					Attach((Component)System.Activator.CreateInstance(type));
				}
			}
			Live.Add(this);
		}

		public Transform transform { get { return (Transform)Components[0]; } }

		public bool activeSelf { get { return active; } }

		public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

		/// <summary>
		/// Only the flag changes in this stub; Unity also sends OnEnable or OnDisable to the
		/// object's behaviours.
		/// </summary>
		public void SetActive(bool value) {
			active = value;
		}

		internal void Attach(Component c) {
			c.gameObject = this;
			Components.Add(c);
		}

		public T AddComponent<T>() where T : Component, new() {
			T c = new T();
			Attach(c);
			return c;
		}

		public T GetComponent<T>() where T : class {
			foreach (Component c in Components) {
				if (c is T t) {
					return t;
				}
			}
			return null;
		}

		public T[] GetComponents<T>() where T : class {
			return Components.OfType<T>().ToArray();
		}

		/// <summary>
		/// This stub also searches inactive objects, while Unity's call without includeInactive
		/// skips them.
		/// </summary>
		public T GetComponentInChildren<T>() where T : class {
			T t = GetComponent<T>();
			if (t != null) {
				return t;
			}
			foreach (Transform child in transform.children) {
				t = child.gameObject.GetComponentInChildren<T>();
				if (t != null) {
					return t;
				}
			}
			return null;
		}
	}
}
