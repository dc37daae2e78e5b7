// Stand-in for UnityEngine.UI.Button (Unity's UI is not rebuilt): a click (onClick.Invoke) runs the
// listeners added to onClick; the host program clicks it for a typed line that names its label.
using System;

namespace UnityEngine.UI {
	public class Button : MonoBehaviour {
		public ButtonClickedEvent onClick;

		/// <summary> A value, so that a copy of a button (Object.Instantiate) gets listeners of its own. </summary>
		public struct ButtonClickedEvent {
			Action listeners;

			public void AddListener(Action call) {
				listeners += call;
			}

			public void Invoke() {
				listeners?.Invoke();
			}
		}
	}
}
