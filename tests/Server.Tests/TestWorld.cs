using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using General.Networking;
using Welremex;
using Welremex.Threading;
using Xunit;

namespace Server.Tests {
	/// <summary> Records what the server sends instead of sending it. </summary>
	class RecordingNetwork : NetworkAbstracter {
		readonly List<KeyValuePair<NetworkID, byte[]>> sent = new List<KeyValuePair<NetworkID, byte[]>>();

		public override void Send(byte[] data) {
			sent.Add(new KeyValuePair<NetworkID, byte[]>(NetworkID.Invalid, data));
		}

		public override void Send(byte[] data, NetworkID id) {
			sent.Add(new KeyValuePair<NetworkID, byte[]>(id, data));
		}

		public List<byte[]> To(NetworkID id, ushort type) {
			var result = new List<byte[]>();
			foreach (var item in sent) {
				if (item.Key == id && BitConverter.ToUInt16(item.Value, 0) == type) {
					result.Add(item.Value);
				}
			}
			return result;
		}

		/// <summary> The last message of this type sent to id. </summary>
		public byte[] Last(NetworkID id, ushort type) {
			List<byte[]> packets = To(id, type);
			Assert.NotEmpty(packets);
			return packets[packets.Count - 1];
		}

		/// <summary> The chat lines sent to id: type, sender type byte, then the string. </summary>
		public List<string> ChatTo(NetworkID id) {
			var lines = new List<string>();
			foreach (byte[] packet in To(id, (ushort)ClientMessageType.Chat)) {
				using (ByteReader reader = ByteReader.Get(packet, 3)) {
					lines.Add(reader.ReadString());
				}
			}
			return lines;
		}
	}

	/// <summary> The white and black list files as they are now; Dispose puts them back and reloads them. </summary>
	sealed class SavedLists : IDisposable {
		public static readonly string[] Files = { "gamedata/savegames/whitelist.txt", "gamedata/savegames/blacklist.txt" };
		readonly string[] texts = Array.ConvertAll(Files, (file) => File.Exists(file) ? File.ReadAllText(file) : null);

		public void Dispose() {
			for (int i = 0; i < Files.Length; i++) {
				if (texts[i] == null) {
					File.Delete(Files[i]);
				} else {
					File.WriteAllText(Files[i], texts[i]);
				}
			}
			BlackAndWhitelisting.Reload();
		}
	}

	/// <summary> The one world the test run starts, as ServerManager.Initialize starts it, and the steps the tests share to drive it. </summary>
	static class TestWorld {
		const string Name = "testworld";

		/// <summary> Starts the world once for the test run: a new world from seed 42 with the normal initial settings. </summary>
		public static void EnsureStarted() {
			lock (typeof(TestWorld)) {
				if (World.Initialized) {
					return;
				}
				string folder = "gamedata/savegames/" + Name;
				if (Directory.Exists(folder)) {
					Directory.Delete(folder, true);
				}
				ServerOptions options = new ServerOptions();
				options.worldName = Name;
				options.seedA = 42;
				options.initialSettingsType = "normal";
				ServerManager.Initialize(options);
			}
		}

		/// <summary> Waits until the chunk of position is loaded and readable; chunks load near a connected player or a banner. </summary>
		public static void Load(Vector3Int position) {
			TypeAt(position);
		}

		/// <summary> The type at position, once its chunk is loaded. </summary>
		public static ushort TypeAt(Vector3Int position) {
			Stopwatch watch = Stopwatch.StartNew();
			ushort type;
			while (!World.TryGetTypeAt(position, out type)) {
				Assert.True(watch.ElapsedMilliseconds < 30000, "chunk did not load");
				Thread.Sleep(20);
			}
			return type;
		}

		public static ushort Index(string name) {
			return ItemTypes.IndexLookup.GetIndex(name);
		}

		/// <summary> The first free block above the generated ground. </summary>
		public static Vector3Int Ground(int x, int z) {
			return new Vector3Int(x, TerrainGenerator.GetHeight(x, z), z);
		}

		public static void Set(Vector3Int position, ushort type, NetworkID owner = default) {
			Assert.True(ServerManager.TrySetBlock(position, type, owner, true));
		}

		/// <summary> Handles the message a client sends: type, then what write writes. </summary>
		public static void Process(NetworkID sender, ServerMessageType type, Action<ByteBuilder> write) {
			using (ByteBuilder builder = ByteBuilder.Get()) {
				builder.Write((ushort)type);
				write(builder);
				NetworkWrapper.ProcessMessage(new Message(builder.ToArray(), sender));
			}
		}

		/// <summary> A banner at at, a bed beside it and a laborer recruited there. </summary>
		public static NPC.NPCBase Colonist(NetworkID owner, Vector3Int at) {
			Set(at, Index("banner"), owner);
			Set(at.Add(0, 0, 2), BlockTypes.Builtin.BuiltinBlocks.BedHeadXP, owner);
			Process(owner, ServerMessageType.AddLaborer, (b) => { });
			return Colony.Get(owner).FindLaborer();
		}

		/// <summary> Loads the chunks from min to max (chunk corners; asking for all first) and waits until the path data of those inside the box's border is built. </summary>
		public static void LoadBox(Vector3Int min, Vector3Int max) {
			List<Vector3Int> inner = new List<Vector3Int>();
			for (int x = min.x; x <= max.x; x += 16) {
				for (int y = min.y; y <= max.y; y += 16) {
					for (int z = min.z; z <= max.z; z += 16) {
						World.GetOrLoadChunk(new Vector3Int(x, y, z));
						if (x > min.x && x < max.x && y > min.y && y < max.y && z > min.z && z < max.z) {
							inner.Add(new Vector3Int(x, y, z));
						}
					}
				}
			}
			Run(() => inner.TrueForAll(AI.AI.Loaded));
		}

		/// <summary> Loads the 27 chunks around at and waits until the path data at at is built. </summary>
		public static void Ready(Vector3Int at) {
			LoadBox(at.ToChunk().Add(-16, -16, -16), at.ToChunk().Add(16, 16, 16));
		}

		/// <summary> Runs the work queued for the main thread, as each frame does, until done. </summary>
		public static void Run(Func<bool> done) {
			Stopwatch watch = Stopwatch.StartNew();
			while (!done()) {
				Assert.True(watch.ElapsedMilliseconds < 60000, "timed out");
				ThreadManager.ExecuteMainThread();
				Thread.Sleep(20);
			}
		}

		/// <summary> Sets what NetworkWrapper sends through (its private static instance); null for nothing. </summary>
		public static void SetNetwork(NetworkAbstracter network) {
			typeof(NetworkWrapper).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, network);
		}
	}
}
