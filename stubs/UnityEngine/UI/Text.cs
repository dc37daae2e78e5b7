// Stand-in for UnityEngine.UI.Text (Unity's UI is not rebuilt): holds its text, draws nothing.
namespace UnityEngine.UI {
	public class Text : MonoBehaviour {
		public string text;
		public Font font;
		public Color color;
		public bool raycastTarget = true;
		public int fontSize = 14;
		readonly TextGenerator generator = new TextGenerator();

		public TextGenerator cachedTextGeneratorForLayout { get { return generator; } }

		public TextGenerationSettings GetGenerationSettings(Vector2 extents) {
			return new TextGenerationSettings { generationExtents = extents, fontSize = fontSize };
		}
	}
}
