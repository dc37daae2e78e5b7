// Stand-in for UnityEngine.TextGenerator and TextGenerationSettings (Unity's text rendering is not rebuilt):
// a text's height is its number of wrapped lines times a fixed line height.
namespace UnityEngine {
	public struct TextGenerationSettings {
		public Vector2 generationExtents;
		public int fontSize;
	}

	public class TextGenerator {
		public float GetPreferredHeight(string str, TextGenerationSettings settings) {
			if (string.IsNullOrEmpty(str)) {
				return 0f;
			}
			int charsPerLine = System.Math.Max(1, (int)(settings.generationExtents.x / (settings.fontSize * 0.5f)));
			int lines = 0;
			foreach (string line in str.Split('\n')) {
				lines += 1 + line.Length / charsPerLine;
			}
			return lines * settings.fontSize * 1.2f;
		}
	}
}
