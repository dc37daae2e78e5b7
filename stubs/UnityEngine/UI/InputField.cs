// Stand-in for UnityEngine.UI.InputField (Unity's UI is not rebuilt): holds the field's text.
namespace UnityEngine.UI {
	public class InputField : MonoBehaviour {
		public string text;
	}
}
