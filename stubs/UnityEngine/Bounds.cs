// Stand-in for UnityEngine.Bounds (Unity is the host, not rebuilt): only the members the server calls.
namespace UnityEngine {
	/// <summary> An axis-aligned box kept as centre and half size. </summary>
	public struct Bounds {
		Vector3 m_Center;
		Vector3 m_Extents;

		public Bounds(Vector3 center, Vector3 size) {
			m_Center = center;
			m_Extents = size * 0.5f;
		}

		public Vector3 center { get { return m_Center; } }

		public Vector3 size { get { return m_Extents * 2f; } }

		public Vector3 min { get { return m_Center - m_Extents; } }

		public Vector3 max { get { return m_Center + m_Extents; } }

		public bool Contains(Vector3 point) {
			return point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;
		}

		public void SetMinMax(Vector3 min, Vector3 max) {
			m_Extents = (max - min) * 0.5f;
			m_Center = min + m_Extents;
		}
	}
}
