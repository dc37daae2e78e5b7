/*
 * Checks core pieces that mostly need no running world: the version check on the saved version
 * file, VariablesHelper sections with defaults, JSON file round trips, byte serialization,
 * BlockTracker saving and loading, and chunk rounding. Files go under gamedata/savegames, relative
 * to the working directory. Only the block tracker test starts the world. The Section class is
 * also used by ChatCommandTests for its reload command.
 */
using System.IO;
using General.Settings;
using UnityEngine;
using Welremex;
using Welremex.JSON;
using Xunit;
using Vector3Int = Welremex.Vector3Int;

namespace Server.Tests {
	public class CoreTests {
		const string VersionFile = "gamedata/savegames/serverversion.json";
		const string ServerSettings = "gamedata/savegames/server.json";

		/// <summary>
		/// Asserts that the version file parses, then returns its "version" entry.
		/// </summary>
		static string StoredVersion() {
			Assert.True(JSON.Deserialize(VersionFile, out JSONNode node, true));
			return node.GetAs<string>("version");
		}

		[Fact]
		public void VersionCheckFromOldestDeletesServerSettings() {
			Directory.CreateDirectory("gamedata/savegames");
			JSON.Serialize(VersionFile, new JSONNode(NodeType.Object).SetAs("version", "0.0.0"));
			File.WriteAllText(ServerSettings, "{}");
			VersionTrackerServer.CheckVersion();
			// Stored 0.0.0 makes CheckVersion delete server.json and store 0.1.15; from 0.1.5 the
			// file stays and the stored version still becomes 0.1.15.
			Assert.False(File.Exists(ServerSettings));
			Assert.Equal("0.1.15", StoredVersion());

			JSON.Serialize(VersionFile, new JSONNode(NodeType.Object).SetAs("version", "0.1.5"));
			File.WriteAllText(ServerSettings, "{}");
			VersionTrackerServer.CheckVersion();
			Assert.True(File.Exists(ServerSettings));
			Assert.Equal("0.1.15", StoredVersion());
		}

		[AutoVariable]
		internal class Section : VariablesHelper {
			[AutoVariable("7")]
			public int Count;
			[AutoVariable("1.5")]
			public float Speed;
			public Section(string file) : base(file, "Section") {
			}
		}

		[Fact]
		public void MissingSettingsTakeDefaultsAndAreWrittenBack() {
			string file = "gamedata/savegames/test-settings.json";
			JSON.Serialize(file, new JSONNode(NodeType.Object)
				.SetChild("Section", new JSONNode(NodeType.Object).SetAs("Count", 3))
				.SetChild("Other", new JSONNode(NodeType.Object).SetAs("Kept", true)));
			Section section = new Section(file);
			// The file has Count 3 but no Speed, so Count reads 3, not its default 7, and Speed
			// takes 1.5.
			Assert.Equal(3, section.Count);
			Assert.Equal(1.5f, section.Speed);

			Assert.True(JSON.Deserialize(file, out JSONNode written, true));
			Assert.Equal(3, written["Section"].GetAs<int>("Count"));
			Assert.Equal(1.5f, written["Section"].GetAs<float>("Speed"));
			// The write-back adds Speed while keeping the unrelated "Other" object.
			Assert.True(written["Other"].GetAs<bool>("Kept"));
		}

		[Fact]
		public void JsonFileRoundTripKeepsEveryKind() {
			string file = "gamedata/savegames/test-roundtrip.json";
			JSONNode array = new JSONNode(NodeType.Array);
			// A quote and a newline check escaping both ways.
			array.Add(new JSONNode(NodeType.Object).SetAs("name \"quoted\"\n"));
			array.Add((JSONNode)new Vector3Int(-1, 2, -300));
			JSONNode root = new JSONNode(NodeType.Object)
				.SetAs("text", "a/b\\c")
				.SetAs("flag", false)
				.SetAs("int", -42)
				.SetAs("long", 76561197960287930L)
				.SetAs<ushort>("ushort", 65535)
				.SetAs<byte>("byte", 200)
				.SetAs("float", 0.25f)
				.SetAs("double", -1.5e-7)
				.SetChild("nested", new JSONNode(NodeType.Object).SetChild("list", array));
			JSON.Serialize(file, root);

			Assert.True(JSON.Deserialize(file, out JSONNode read, true));
			Assert.Equal("a/b\\c", read.GetAs<string>("text"));
			Assert.False(read.GetAs<bool>("flag"));
			Assert.Equal(-42, read.GetAs<int>("int"));
			Assert.Equal(76561197960287930L, read.GetAs<long>("long"));
			Assert.Equal((ushort)65535, read.GetAs<ushort>("ushort"));
			Assert.Equal((byte)200, read.GetAs<byte>("byte"));
			Assert.Equal(0.25f, read.GetAs<float>("float"));
			Assert.Equal(-1.5e-7, read.GetAs<double>("double"));
			Assert.True(read["nested"].GetChild("list", out JSONNode list));
			Assert.Equal(2, list.ChildCount);
			Assert.Equal("name \"quoted\"\n", list[0].GetAs<string>());
			Assert.Equal(new Vector3Int(-1, 2, -300), (Vector3Int)list[1]);
		}

		[Fact]
		public void BytesReadBackAsWritten() {
			byte[] data;
			// Nothing is tagged, so the reads below must follow the writes' order and types
			// exactly.
			using (ByteBuilder builder = ByteBuilder.Get()) {
				builder.Write(true);
				builder.Write((ushort)60000);
				builder.Write(-123456);
				builder.Write(76561197960287930UL);
				builder.Write(-2.5f);
				builder.Write("héllo");
				builder.Write(new Vector3Int(-17, 0, 40000));
				builder.Write(new Vector3(1.5f, -2f, 3.25f));
				data = builder.ToArray();
			}
			using (ByteReader reader = ByteReader.Get(data, 0)) {
				Assert.True(reader.ReadBool());
				Assert.Equal((ushort)60000, reader.ReadU16());
				Assert.Equal(-123456, reader.ReadS32());
				Assert.Equal(76561197960287930UL, reader.ReadU64());
				Assert.Equal(-2.5f, reader.ReadF32());
				Assert.Equal("héllo", reader.ReadString());
				Assert.Equal(new Vector3Int(-17, 0, 40000), reader.ReadVector3Int());
				// Assert.Equal goes through Equals, which compares exactly, not through the
				// tolerant ==.
				Assert.Equal(new Vector3(1.5f, -2f, 3.25f), reader.ReadVector3Single());
			}
		}

		[Fact]
		public void BlockTrackerSaveThenLoadKeepsBlocksByPositionAndOwner() {
			TestWorld.EnsureStarted();
			NetworkID a = new NetworkID(new Steamworks.CSteamID(0x0110000100000F01UL));
			NetworkID b = new NetworkID(new Steamworks.CSteamID(0x0110000100000F02UL));
			// The saving tracker needs no loader; the loading one rebuilds each block from its
			// owner and its node cast to a Vector3Int.
			var saved = new BlockTracker<TrackedBlock>("coretest", null);
			saved.Add(new TrackedBlock(new Vector3Int(5, -3, 2), a));
			saved.Add(new TrackedBlock(new Vector3Int(1, 2, 3), a));
			saved.Add(new TrackedBlock(new Vector3Int(-7, 0, 0), b));
			saved.Save();

			var loaded = new BlockTracker<TrackedBlock>("coretest", (owner, node) => new TrackedBlock((Vector3Int)node, owner));
			loaded.Load();
			Assert.Equal(3, loaded.Count);
			// Owner a had two of the three blocks.
			Assert.Equal(2, loaded.GetCount(a));
			Assert.True(loaded.TryGetAt(new Vector3Int(-7, 0, 0), out TrackedBlock block));
			Assert.Equal(b, block.Owner);
			Assert.Equal(new Vector3Int(1, 2, 3), loaded.GetByOwner(a).KeyLocation);
		}

		[Fact]
		public void ToChunkRoundsDownBelowZero() {
			// Rounds down to a multiple of 16: -1 becomes -16, 15 becomes 0, 31 becomes 16; -17
			// becomes -32, while -16, already a multiple, stays.
			Assert.Equal(new Vector3Int(-16, 0, 16), new Vector3Int(-1, 15, 31).ToChunk());
			Assert.Equal(new Vector3Int(-32, -16, 0), new Vector3Int(-17, -16, 0).ToChunk());
		}
	}
}
