// Stand-in for UnityEngine.UI.Button (Unity's UI is not rebuilt): the host has no pointer, so nothing
// ever clicks a button and the listeners added to onClick are not kept.
using System;

namespace UnityEngine.UI {
	public class Button : MonoBehaviour {
		public ButtonClickedEvent onClick = new ButtonClickedEvent();

		public class ButtonClickedEvent {
			public void AddListener(Action call) {
			}
		}
	}
}
