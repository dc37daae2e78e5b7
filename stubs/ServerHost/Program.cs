// Stand-in for the Unity player running the server's scene (Unity is the host and is not rebuilt).
// It creates the GameObjects the scene holds, calls their Unity messages in Unity's order at
// Application.targetFrameRate, hands each line typed on standard input to InterfaceScript.EnterText
// as the window's console field does, and stops on Application.Quit() or Ctrl+C (as closing the
// window: OnApplicationQuit).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace ServerHost {
	public static class Program {
		static volatile bool windowClosed;

		public static int Main(string[] args) {
			Console.CancelKeyPress += (sender, e) => {
				e.Cancel = true;
				windowClosed = true;
			};
			ConcurrentQueue<string> typedLines = new ConcurrentQueue<string>();
			Thread reader = new Thread(() => {
				string line;
				while ((line = Console.In.ReadLine()) != null) {
					typedLines.Enqueue(line);
				}
			}) { IsBackground = true, Name = "Console input" };

			InterfaceScript window = CreateScene();
			reader.Start();
			Run(() => {
				while (typedLines.TryDequeue(out string line)) {
					// As in Unity, an exception in a UI callback is logged and the frame loop goes on.
					try {
						window.EnterText(line);
					} catch (Exception e) {
						Console.Error.WriteLine("InterfaceScript.EnterText: {0}", e);
					}
				}
				return windowClosed;
			});
			return 0;
		}

		/// <summary> The scene's objects: the server with its prototypes, the window and its log. </summary>
		public static InterfaceScript CreateScene() {
			UnityWrapper server = new GameObject("UnityWrapper").AddComponent<UnityWrapper>();
			server.ArrowPrototype = new GameObject("Arrow", typeof(Arrow), typeof(Rigidbody), typeof(Collider));
			server.ArrowPrototype.SetActive(false);
			server.NPCPrototype = new GameObject("NPC", typeof(NPCBodyIdentifier), typeof(Collider));
			server.NPCPrototype.SetActive(false);
			server.Spear = new GameObject("Spear");
			server.Spear.SetActive(false);

			GameObject canvas = new GameObject("Canvas", typeof(RectTransform));
			InterfaceScript window = canvas.AddComponent<InterfaceScript>();
			window.LoadWorldParent = Child(canvas, "LoadWorldParent");
			window.LoadWorldPrototype = Child(window.LoadWorldParent, "LoadWorldPrototype", typeof(Button));
			Child(window.LoadWorldPrototype, "Text", typeof(Text));
			window.WorldGen = Child(canvas, "WorldGen");
			window.InGameMenu = Child(canvas, "InGameMenu");
			window.InGameMenu.SetActive(false);
			SetField(window, "ServerTypeMenu", Child(canvas, "ServerTypeMenu"));
			SetField(window, "ServerNameField", Child(canvas, "ServerName", typeof(InputField)).GetComponent<InputField>());
			SetField(window, "ServerIPField", Child(canvas, "ServerIP", typeof(InputField)).GetComponent<InputField>());
			SetField(window, "MaxPlayerCount", Child(canvas, "MaxPlayerCount", typeof(InputField)).GetComponent<InputField>());

			ServerLog log = Child(canvas, "ServerLog").AddComponent<ServerLog>();
			SetField(log, "font", new Font());
			return window;
		}

		/// <summary>
		/// Unity's frame loop: OnEnable and Start once for each behaviour, then FixedUpdate, Update and
		/// LateUpdate each frame; at the end OnApplicationQuit. betweenFrames runs on the main thread
		/// after each frame and returns true when the window is closed.
		/// </summary>
		public static void Run(Func<bool> betweenFrames) {
			var started = new System.Collections.Generic.HashSet<MonoBehaviour>();
			Stopwatch clock = Stopwatch.StartNew();
			double nextFrame = 0;
			while (!UnityEngine.Application.QuitRequested) {
				foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()) {
					if (behaviour.gameObject.activeInHierarchy && started.Add(behaviour)) {
						Send(behaviour, "OnEnable");
						Send(behaviour, "Start");
					}
				}
				foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" }) {
					foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()) {
						if (behaviour.gameObject.activeInHierarchy && started.Contains(behaviour)) {
							Send(behaviour, message);
						}
					}
				}
				if (betweenFrames()) {
					break;
				}
				nextFrame += 1000.0 / System.Math.Max(1, UnityEngine.Application.targetFrameRate);
				int wait = (int)(nextFrame - clock.Elapsed.TotalMilliseconds);
				if (wait > 0) {
					Thread.Sleep(wait);
				}
			}
			foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()) {
				Send(behaviour, "OnApplicationQuit");
			}
		}

		static GameObject Child(GameObject parent, string name, params Type[] components) {
			Type[] withRect = new Type[components.Length + 1];
			withRect[0] = typeof(RectTransform);
			components.CopyTo(withRect, 1);
			GameObject child = new GameObject(name, withRect);
			child.transform.SetParent(parent.transform);
			return child;
		}

		static void SetField(object target, string field, object value) {
			target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
		}

		static void Send(MonoBehaviour behaviour, string message) {
			MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (method != null) {
				try {
					method.Invoke(behaviour, null);
				} catch (TargetInvocationException e) {
					Console.Error.WriteLine("{0}.{1}: {2}", behaviour.GetType().Name, message, e.InnerException);
				}
			}
		}
	}
}
