// Stand-in for UnityEngine.PropertyAttribute (Unity is the host and is not rebuilt): a base for the inspector's attributes.
using System;

namespace UnityEngine {
	public abstract class PropertyAttribute : Attribute {
	}
}
