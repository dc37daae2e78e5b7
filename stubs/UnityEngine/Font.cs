// Stand-in for UnityEngine.Font (Unity's rendering is not rebuilt): a font asset, nothing is drawn.
namespace UnityEngine {
	public class Font : Object {
	}
}
