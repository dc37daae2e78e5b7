/*
 * Starts the server the way a user would and checks what persists. The batchmode host runs in its
 * own process, twice, on one save folder. The first run changes a block and quits. The second run
 * must serve that block back. Client traffic uses a ushort message type followed by the payload.
 * Window scenarios run inside a separate AssemblyLoadContext, so their static server state starts
 * empty. GenerateWorld must run before LoadWorld, because LoadWorld reads the settings
 * GenerateWorld saves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Welremex;
using Welremex.JSON;
using Xunit;
using TcpClient = Welremex.Networking.TcpClient;
using UnityEngine.UI;

namespace Server.Tests {
	/// <summary>
	/// The whole server as a user starts it: the host program with -batchmode, and the window's buttons
	/// on a scene of its own. Both start from fresh static state: the host in a process of its own, the
	/// window in a load context of its own.
	/// </summary>
	public class ServerStartTests {
		/// <summary>
		/// This folder is deleted before the first host run, so that run generates a fresh world
		/// from seed 42.
		/// </summary>
		const string HostWorld = "hosttest";

		/// <summary> Runs the host program as `dotnet run --project stubs/ServerHost -- args` does, in the repository's root. </summary>
		static Process StartHost(params string[] args) {
			// Standard output is redirected so the quit log can be read after exit.
			ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ServerHost.dll"));
			foreach (string arg in args) {
				start.ArgumentList.Add(arg);
			}
			return Process.Start(start);
		}

		static TcpClient Connect() {
			// This makes 300 attempts, 100 ms apart, which is about 30 seconds while the new
			// process starts listening. Each failed client is disposed before the next try.
			for (int i = 0; i < 300; i++) {
				TcpClient client = new TcpClient(IPAddress.Loopback, 42060, null);
				if (client.IsConnected) {
					return client;
				}
				client.Dispose();
				Thread.Sleep(100);
			}
			throw new TimeoutException("the server did not listen");
		}

		/// <summary>
		/// write may be null for messages that carry only their type.
		/// </summary>
		static void Send(TcpClient client, ServerMessageType type, Action<ByteBuilder> write) {
			using (ByteBuilder builder = ByteBuilder.Get()) {
				builder.Write((ushort)type);
				write?.Invoke(builder);
				Assert.True(client.TrySendPacket(builder.ToArray()));
			}
		}

		/// <summary> Reads packets until one of the given type arrives; returns it. </summary>
		static byte[] Receive(TcpClient client, ClientMessageType type) {
			// Polling stops after 30 seconds. The loop sleeps only when nothing was read, so a
			// backlog of packets drains without delay.
			Stopwatch watch = Stopwatch.StartNew();
			while (watch.ElapsedMilliseconds < 30000) {
				if (client.PacketWaiting && client.TryReadPacket(out byte[] packet)) {
					if (BitConverter.ToUInt16(packet, 0) == (ushort)type) {
						return packet;
					}
				} else {
					Thread.Sleep(5);
				}
			}
			throw new TimeoutException("no " + type);
		}

		/// <summary> The type at position in a ReceiveChunk packet: the chunk's position, then runs of (count, type). </summary>
		static ushort TypeIn(byte[] chunk, Vector3Int position) {
			// The chunk's origin is stored as three ints at bytes 2, 6 and 10, right after the
			// 2-byte type.
			Vector3Int local = position - new Vector3Int(BitConverter.ToInt32(chunk, 2), BitConverter.ToInt32(chunk, 6), BitConverter.ToInt32(chunk, 10));
			// The linear index orders cells by x, then y, then z. For example, local (1,2,3) gives
			// 256+32+3 = 291.
			int index = local.x * 256 + local.y * 16 + local.z;
			// Runs start at byte 14 and take 4 bytes each: a ushort count, then a ushort type. The
			// counts are subtracted until the index goes negative. With runs (200,a) and (100,b),
			// 291 becomes 91 and then -9, so the answer is b. The position must lie inside the
			// chunk.
			for (int i = 14; ; i += 4) {
				index -= BitConverter.ToUInt16(chunk, i);
				if (index < 0) {
					return BitConverter.ToUInt16(chunk, i + 2);
				}
			}
		}

		static byte[] RequestChunkOf(TcpClient client, Vector3Int position) {
			Vector3Int chunk = position.ToChunk();
			// The box spans the one chunk that holds position, and only the first ReceiveChunk
			// reply is read.
			Send(client, ServerMessageType.RequestChunkBox, b => { b.Write(chunk); b.Write(chunk.Add(16, 16, 16)); });
			return Receive(client, ClientMessageType.ReceiveChunk);
		}

		[Fact]
		public void BatchmodeServesTheWorldAndQuitSavesItForTheNextStart() {
			if (Directory.Exists("gamedata/savegames/" + HostWorld)) {
				Directory.Delete("gamedata/savegames/" + HostWorld, true);
			}
			// The first run asserts this cell is air, so the later planks reading must come from
			// the save.
			Vector3Int spawn = new Vector3Int(0, 33, 0);
			ushort planks;
			using (Process host = StartHost("-batchmode", "-world=" + HostWorld, "-seed=42"))
			using (TcpClient client = Connect()) {
				Send(client, ServerMessageType.SetName, b => b.Write("Tester"));
				Send(client, ServerMessageType.RequestWorld, null);
				// After the type comes a ushort count, then that many names. A name's position in
				// this list is the type id the server expects back.
				using (ByteReader lookup = ByteReader.Get(Receive(client, ClientMessageType.SetIndexLookup), 2)) {
					var names = new List<string>();
					for (int count = lookup.ReadU16(); names.Count < count; ) {
						names.Add(lookup.ReadString());
					}
					planks = (ushort)names.IndexOf("planks");
				}
				// The world data must arrive before chunks are requested.
				Receive(client, ClientMessageType.ReceiveWorldData);
				Assert.Equal(0, TypeIn(RequestChunkOf(client, spawn), spawn));
				Send(client, ServerMessageType.ChangeBlock, b => { b.Write(spawn); b.Write(planks); });
				Send(client, ServerMessageType.QuitServer, null);
				Assert.True(host.WaitForExit(60000));
				// The log is read only after exit, when the output is complete. The three IndexOf
				// checks fix the quit order: players are disconnected, then their data is saved,
				// then the world is saved.
				string log = host.StandardOutput.ReadToEnd();
				Assert.True(log.IndexOf("[Closing] Disconnecting all players") < log.IndexOf("[Closing] Saving player data"));
				Assert.True(log.IndexOf("[Closing] Saving player data") < log.IndexOf("[Closing] Saving world to storage"));
			}
			Assert.True(File.Exists("gamedata/savegames/" + HostWorld + "/players/Player.json"));
			// The same world name and seed load the save rather than regenerating it.
			using (Process host = StartHost("-batchmode", "-world=" + HostWorld, "-seed=42"))
			using (TcpClient client = Connect()) {
				Assert.Equal(planks, TypeIn(RequestChunkOf(client, spawn), spawn));
				Send(client, ServerMessageType.QuitServer, null);
				Assert.True(host.WaitForExit(60000));
			}
		}

		/// <summary> Loads this test assembly and the server afresh, so a scenario runs on new static state. </summary>
		class FreshServer : AssemblyLoadContext {
			/// <summary>
			/// Only assemblies in the test output folder are loaded afresh. xunit assemblies return
			/// null, so they fall back to the default context, and assertions and their exceptions
			/// stay the runner's own types.
			/// </summary>
			protected override Assembly Load(AssemblyName name) {
				string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
				return name.Name.StartsWith("xunit") || !File.Exists(path) ? null : LoadFromAssemblyPath(path);
			}

			public static void Run(string scenario) {
				// Loading this test assembly again gives WindowScenarios, and the server it calls,
				// a new copy of every static.
				Type type = new FreshServer().LoadFromAssemblyPath(typeof(ServerStartTests).Assembly.Location).GetType(typeof(WindowScenarios).FullName);
				try {
					type.GetMethod(scenario).Invoke(null, null);
				} catch (TargetInvocationException e) {
					// This rethrows the scenario's own exception, such as a failed assertion, in
					// place of the reflection wrapper.
					throw e.InnerException;
				}
			}
		}

		[Fact]
		public void TheWindowGeneratesAndLoadsWorlds() {
			foreach (string world in new[] { WindowScenarios.NewWorld, WindowScenarios.ExistingWorld }) {
				if (Directory.Exists("gamedata/savegames/" + world)) {
					Directory.Delete("gamedata/savegames/" + world, true);
				}
			}
			// An existing, empty folder under this name makes GenerateWorld refuse the name.
			Directory.CreateDirectory("gamedata/savegames/" + WindowScenarios.ExistingWorld);
			FreshServer.Run(nameof(WindowScenarios.GenerateWorld));
			FreshServer.Run(nameof(WindowScenarios.LoadWorld));
		}
	}

	/// <summary> What a user does in the window; each runs in a FreshServer, through the host's scene and frame loop. </summary>
	public static class WindowScenarios {
		public const string NewWorld = "windowtest";
		public const string ExistingWorld = "windowtest-existing";

		/// <summary>
		/// Each call builds a new scene and runs the action inside the host's frame loop. The
		/// callback returns true right after the action.
		/// </summary>
		static void OneFrame(Action<InterfaceScript> action) {
			InterfaceScript window = ServerHost.Program.CreateScene();
			ServerHost.Program.Run(() => {
				action(window);
				return true;
			});
		}

		public static void GenerateWorld() {
			OneFrame(window => {
				// Generating with no name, and then with the existing folder's name, must both
				// leave WorldName unset.
				window.GenerateWorld();
				Assert.Null(ServerManager.WorldName);
				window.SetWorldName(ExistingWorld);
				window.GenerateWorld();
				Assert.Null(ServerManager.WorldName);

				string ip = ServerManager.ServerVariables.ServerIP;
				// An invalid address is refused, and the current IP stays as it was.
				window.SetServerIP("not an address");
				Assert.Equal(ip, ServerManager.ServerVariables.ServerIP);

				window.SetWorldName(NewWorld);
				window.GenerateWorld();
				Assert.Equal(NewWorld, ServerManager.WorldName);
				Assert.True(World.Initialized);
			});
			Assert.True(File.Exists("gamedata/savegames/" + NewWorld + "/settings.json"));
		}

		public static void LoadWorld() {
			Assert.True(JSON.Deserialize("gamedata/savegames/" + NewWorld + "/settings.json", out JSONNode saved, true));
			OneFrame(window => {
				window.PopulateWorldList();
				// The world list's entry is found by its label, and the Button sits on the label's
				// parent.
				Text label = Array.Find(UnityEngine.Object.FindObjectsOfType<Text>(), (t) => t.text == "Load " + NewWorld);
				label.transform.parent.gameObject.GetComponent<Button>().onClick.Invoke();
				Assert.Equal(NewWorld, ServerManager.WorldName);
				Assert.Equal(saved.GetAs<int>("SeedA"), ServerManager.WorldSettings.SeedA);
			});
		}
	}
}
