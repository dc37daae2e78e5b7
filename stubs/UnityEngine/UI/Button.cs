// Stand-in for UnityEngine.UI.Button (Unity's UI is not rebuilt): a click runs the listeners added to onClick.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI {
	public class Button : MonoBehaviour {
		public ButtonClickedEvent onClick = new ButtonClickedEvent();

		public class ButtonClickedEvent {
			readonly List<Action> listeners = new List<Action>();

			public void AddListener(Action call) {
				listeners.Add(call);
			}

			public void Invoke() {
				foreach (Action call in listeners.ToArray()) {
					call();
				}
			}
		}
	}
}
