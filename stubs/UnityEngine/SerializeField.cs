// Stand-in for UnityEngine.SerializeField (Unity is the host and is not rebuilt): a marker attribute.
using System;

namespace UnityEngine {
	[AttributeUsage(AttributeTargets.All)]
	public class SerializeField : Attribute {
	}
}
