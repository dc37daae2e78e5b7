// Stand-in for UnityEngine.RectTransform (Unity's UI is not rebuilt): a transform with a place on the screen.
namespace UnityEngine {
	public class RectTransform : Transform {
		public Vector2 anchoredPosition;
	}
}
