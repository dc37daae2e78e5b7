// Stand-in for the Unity player running the server's scene (Unity is the host and is not rebuilt).
// It creates the GameObjects the scene holds, calls their Unity messages in Unity's order at
// Application.targetFrameRate with Unity's physics step for rigid bodies and their triggers, plainly,
// hands each line typed on standard input to InterfaceScript.EnterText as the window's console field
// does (a line "[Name] value" operates the window's control of that name instead), and stops on
// Application.Quit() or Ctrl+C (as closing the window: OnApplicationQuit).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace ServerHost {
	public static class Program {
		static volatile bool windowClosed;
		static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
		/// <summary> The colliders each rigid body was inside after the last physics step. </summary>
		static readonly Dictionary<Rigidbody, HashSet<Collider>> inside = new Dictionary<Rigidbody, HashSet<Collider>>();
		static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);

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
						Match control = Regex.Match(line, @"^\[([^\]]+)\](?: (.*))?$");
						if (control.Success) {
							Operate(window, control.Groups[1].Value, control.Groups[2].Value);
						} else {
							window.EnterText(line);
						}
					} catch (Exception e) {
						Console.Error.WriteLine("{0}: {1}", line, e is TargetInvocationException ? e.InnerException : e);
					}
				}
				return windowClosed;
			});
			return 0;
		}

		/// <summary>
		/// Operates the control named name as the scene wires its event: a public method of the window
		/// (or of UnityWrapper, the debug buttons) gets nothing for a button, the text for a field and
		/// true or false for a toggle; otherwise the active button with that label is clicked.
		/// </summary>
		static void Operate(InterfaceScript window, string name, string value) {
			foreach (MonoBehaviour target in new MonoBehaviour[] { window, UnityEngine.Object.FindObjectsOfType<UnityWrapper>()[0] }) {
				MethodInfo method = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
				if (method != null) {
					ParameterInfo[] parameters = method.GetParameters();
					method.Invoke(target, parameters.Length == 0 ? null : new[] { parameters[0].ParameterType == typeof(bool) ? (object)bool.Parse(value) : value });
					return;
				}
			}
			foreach (Button button in UnityEngine.Object.FindObjectsOfType<Button>()) {
				if (button.gameObject.activeInHierarchy && button.gameObject.GetComponentInChildren<Text>()?.text == name) {
					button.onClick.Invoke();
					return;
				}
			}
			Console.WriteLine("No control of the window is named [{0}].", name);
		}

		/// <summary> The scene's objects: the server with its prototypes, the window and its log. </summary>
		public static InterfaceScript CreateScene() {
			UnityWrapper server = new GameObject("UnityWrapper").AddComponent<UnityWrapper>();
			server.ArrowPrototype = new GameObject("Arrow", typeof(Arrow), typeof(Rigidbody), typeof(Collider));
			server.ArrowPrototype.SetActive(false);
			server.NPCPrototype = new GameObject("NPC", typeof(NPCBodyIdentifier), typeof(Collider));
			// An NPC's body: from its feet (the transform) two blocks up, one block wide.
			Collider body = server.NPCPrototype.GetComponent<Collider>();
			body.center = new Vector3(0f, 1f, 0f);
			body.size = new Vector3(1f, 2f, 1f);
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
		/// Unity's frame loop: each frame runs Frame, then betweenFrames on the main thread, which
		/// returns true when the window is closed; at the end OnApplicationQuit.
		/// </summary>
		public static void Run(Func<bool> betweenFrames) {
			Stopwatch clock = Stopwatch.StartNew();
			double nextFrame = 0;
			while (!UnityEngine.Application.QuitRequested) {
				Frame();
				if (betweenFrames()) {
					break;
				}
				nextFrame += 1000.0 / FrameRate;
				int wait = (int)(nextFrame - clock.Elapsed.TotalMilliseconds);
				if (wait > 0) {
					Thread.Sleep(wait);
				}
			}
			foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()) {
				Send(behaviour, "OnApplicationQuit");
			}
		}

		static int FrameRate { get { return System.Math.Max(1, UnityEngine.Application.targetFrameRate); } }

		/// <summary>
		/// One frame: OnEnable and Start once for each active behaviour, then FixedUpdate, Unity's
		/// physics step, Update and LateUpdate.
		/// </summary>
		public static void Frame() {
			foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()) {
				if (behaviour.gameObject.activeInHierarchy && started.Add(behaviour)) {
					Send(behaviour, "OnEnable");
					Send(behaviour, "Start");
				}
			}
			SendToStarted("FixedUpdate");
			PhysicsStep(1f / FrameRate);
			SendToStarted("Update");
			SendToStarted("LateUpdate");
		}

		static void SendToStarted(string message) {
			foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()) {
				if (behaviour.gameObject.activeInHierarchy && started.Contains(behaviour)) {
					Send(behaviour, message);
				}
			}
		}

		/// <summary>
		/// Unity's physics step, plainly: each active rigid body falls under gravity and moves by its
		/// velocity; when its position enters the box of an active collider without a rigid body, its
		/// behaviours get OnTriggerEnter with that collider, once per entry.
		/// </summary>
		static void PhysicsStep(float deltaTime) {
			Collider[] colliders = UnityEngine.Object.FindObjectsOfType<Collider>();
			foreach (Rigidbody body in UnityEngine.Object.FindObjectsOfType<Rigidbody>()) {
				if (!body.gameObject.activeInHierarchy) {
					inside.Remove(body);
					continue;
				}
				body.velocity = body.velocity + Gravity * deltaTime;
				body.transform.position = body.transform.position + body.velocity * deltaTime;
				inside.TryGetValue(body, out HashSet<Collider> before);
				HashSet<Collider> now = inside[body] = new HashSet<Collider>();
				foreach (Collider collider in colliders) {
					if (!collider.gameObject.activeInHierarchy || collider.GetComponent<Rigidbody>() != null || !collider.bounds.Contains(body.transform.position)) {
						continue;
					}
					now.Add(collider);
					if (before == null || !before.Contains(collider)) {
						foreach (MonoBehaviour behaviour in body.gameObject.GetComponents<MonoBehaviour>()) {
							Send(behaviour, "OnTriggerEnter", collider);
						}
						if (!body.gameObject.activeInHierarchy) {
							break; // the trigger put the body away (an arrow back in its pool)
						}
					}
				}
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

		static void Send(MonoBehaviour behaviour, string message, params object[] args) {
			MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Array.ConvertAll(args, (arg) => arg.GetType()), null);
			if (method != null) {
				try {
					method.Invoke(behaviour, args);
				} catch (TargetInvocationException e) {
					Console.Error.WriteLine("{0}.{1}: {2}", behaviour.GetType().Name, message, e.InnerException);
				}
			}
		}
	}
}
