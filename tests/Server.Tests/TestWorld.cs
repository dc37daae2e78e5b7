using System.Diagnostics;
using System.IO;
using System.Threading;
using Welremex;
using Xunit;

namespace Server.Tests {
	/// <summary> The one world the test run starts, as ServerManager.Initialize starts it, and waits on its chunks. </summary>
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
			Stopwatch watch = Stopwatch.StartNew();
			ushort type;
			while (!World.TryGetTypeAt(position, out type)) {
				Assert.True(watch.ElapsedMilliseconds < 30000, "chunk did not load");
				Thread.Sleep(20);
			}
		}
	}
}
