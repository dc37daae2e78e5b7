// Stand-in for UnityEngine.Transform (Unity is the host and is not rebuilt): a position in a hierarchy, no scene graph maths beyond adding the parent's position.
using System.Collections.Generic;

namespace UnityEngine {
	public class Transform : Component {
		internal readonly List<Transform> children = new List<Transform>();
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;

		public Transform parent { get; private set; }

		public Vector3 position {
			get { return parent == null ? localPosition : parent.position + localPosition; }
			set { localPosition = parent == null ? value : value - parent.position; }
		}

		public void SetParent(Transform newParent) {
			parent?.children.Remove(this);
			parent = newParent;
			newParent?.children.Add(this);
		}

		public void SetAsLastSibling() {
			if (parent != null) {
				parent.children.Remove(this);
				parent.children.Add(this);
			}
		}
	}
}
