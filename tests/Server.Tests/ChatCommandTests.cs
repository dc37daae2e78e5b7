/*
 * Checks chat commands and plain chat on the shared started world, with outgoing messages captured
 * by a RecordingNetwork. The constructor installs the recorder and connects three players:
 * LocalHost and NetworkID.Server pass permission checks, while Normal is refused. Most tests run
 * one command as Normal and again as an allowed sender, then compare what reached the recorder,
 * the permission manager or the saved files. Packet payloads are read from byte 2 on.
 */
using System;
using System.IO;
using Steamworks;
using Xunit;

namespace Server.Tests {
	public class ChatCommandTests : IDisposable {
		static readonly NetworkID Normal = new NetworkID(new CSteamID(0x0110000100000001UL));
		static readonly NetworkID Other = new NetworkID(new CSteamID(0x0110000100000002UL));
		/// <summary>
		/// xUnit builds a new instance for each test, so every test starts with an empty recorder;
		/// Dispose takes it off the network again.
		/// </summary>
		readonly RecordingNetwork network = new RecordingNetwork();
		/// <summary>
		/// Disposed after each test; the whitelist test writes its Files, index 0 for the whitelist
		/// and 1 for the blacklist.
		/// </summary>
		readonly SavedLists lists = new SavedLists();

		public ChatCommandTests() {
			TestWorld.EnsureStarted();
			Permissions.PermissionsManager.Reload();
			ChatCommands.CommandManager.Initialize();
			TestWorld.SetNetwork(network);
			// Players stay connected across tests in the shared world, so Connect is called only
			// for those not already connected.
			foreach (NetworkID id in new[] { NetworkID.LocalHost, Normal, Other }) {
				if (!Players.GetPlayer(id).IsConnected) {
					Players.Connect(id);
				}
			}
			// Chat lines are prefixed with these names, as in "Normal: hello there".
			Players.GetPlayer(Normal).Name = "Normal";
			Players.GetPlayer(Other).Name = "Other";
		}

		public void Dispose() {
			TestWorld.SetNetwork(null);
			lists.Dispose();
		}

		/// <summary>
		/// Gives true when the line was taken as a command, even when the sender lacked the
		/// permission, as the setflight test shows.
		/// </summary>
		bool Run(NetworkID id, string line) {
			return ChatCommands.CommandManager.TryDoCommand(id, line);
		}

		[Fact]
		public void SplitCommandWithALimitKeepsTheRestOfTheLine() {
			// With a limit of 3, the third part keeps the rest of the line, space included;
			// without a limit, the double space before "2" yields no empty part.
			Assert.Equal(new[] { "/addpermission", "time.add", "Some Name" }, ChatCommands.CommandManager.SplitCommand("/addpermission time.add Some Name", 3));
			Assert.Equal(new[] { "/teleport", "1", "2", "3" }, ChatCommands.CommandManager.SplitCommand("/teleport 1  2 3"));
		}

		[Fact]
		public void TimeAddMovesTheClockOnTwoHours() {
			double before = TimeCycle.TotalTime;
			Assert.True(Run(NetworkID.LocalHost, "/time add 2"));
			// The clock must move at least 2 and at most 2.1 hours.
			Assert.InRange(TimeCycle.TotalTime - before, 2.0, 2.1);
		}

		[Fact]
		public void TeleportSendsThePositionOrTheParseError() {
			Assert.True(Run(NetworkID.LocalHost, "/teleport 1 2 3"));
			// The type 2 payload holds three doubles of 8 bytes each, at offsets 2, 10 and 18.
			byte[] packet = Assert.Single(network.To(NetworkID.LocalHost, 2));
			Assert.Equal(new[] { 1.0, 2.0, 3.0 }, new[] { BitConverter.ToDouble(packet, 2), BitConverter.ToDouble(packet, 10), BitConverter.ToDouble(packet, 18) });

			Assert.True(Run(NetworkID.LocalHost, "/teleport 1 x 3"));
			// The recorder keeps earlier messages, so still exactly one type 2 packet means the
			// failed parse sent none.
			Assert.Single(network.To(NetworkID.LocalHost, 2));
			Assert.Contains("Failed to parse arguments as position", network.ChatTo(NetworkID.LocalHost));
		}

		[Fact]
		public void SetFlightAndQuittingTheServerNeedThePermission() {
			Assert.True(Run(Normal, "/setflight true"));
			// Normal lacks setflight, so no type 30 packet is sent, only the red refusal.
			Assert.Empty(network.To(Normal, 30));
			Assert.Contains("<color=red>You do not have the permission [setflight] to do that.</color>", network.ChatTo(Normal));

			Assert.True(Run(NetworkID.LocalHost, "/setflight true"));
			byte[] packet = Assert.Single(network.To(NetworkID.LocalHost, 30));
			// Byte 2 carries the flag: 1 for true.
			Assert.Equal(1, packet[2]);

			TestWorld.Process(Normal, ServerMessageType.QuitServer, (b) => { });
			// The same refusal applies to QuitServer messages: no quit is queued.
			Assert.False(General.Application.IsQuitQueued);
			Assert.Contains("<color=red>You do not have the permission [quitserver] to do that.</color>", network.ChatTo(Normal));
		}

		[Fact]
		public void PrintBiomeSendsBiomeData() {
			Assert.True(Run(Normal, "/printbiome"));
			Assert.Single(network.To(Normal, (ushort)ClientMessageType.ReceiveBiomeData));
		}

		[Fact]
		public void ReloadVariablesServerReloadsAChangedSection() {
			string file = "gamedata/savegames/" + ServerManager.WorldName + "/test.json";
			File.WriteAllText(file, "{ \"Section\": { \"Count\": 1 } }");
			var variables = new CoreTests.Section(file);
			Assert.Equal(1, variables.Count);
			File.WriteAllText(file, "{ \"Section\": { \"Count\": 5 } }");

			Assert.True(Run(Normal, "/reloadvariablesserver"));
			// Normal's reload changes nothing; only the reload by NetworkID.Server makes the
			// existing Section read 5.
			Assert.Equal(1, variables.Count);
			Assert.True(Run(NetworkID.Server, "/reloadvariablesserver"));
			Assert.Equal(5, variables.Count);
		}

		[Fact]
		public void PermissionCommandsChangeAndSaveTheUsers() {
			string users = "gamedata/savegames/" + ServerManager.WorldName + "/permissionusers.json";
			Assert.False(Permissions.PermissionsManager.HasPermission(Normal, "time.add"));

			Assert.True(Run(Normal, "/addpermission time.add Normal"));
			// The refused command does not even create the users file.
			Assert.False(File.Exists(users));

			Assert.True(Run(NetworkID.Server, "/addpermission time.add Normal"));
			Assert.True(Permissions.PermissionsManager.HasPermission(Normal, "time.add"));
			Assert.Contains("You gained permission [time.add]", network.ChatTo(Normal));
			Assert.Contains("time.add", File.ReadAllText(users));

			Assert.True(Run(NetworkID.Server, "/setgroup admin Normal"));
			Assert.True(Permissions.PermissionsManager.HasPermission(Normal, "whitelist.add"));
			Permissions.PermissionsManager.Reload();
			// The group survives Reload, so setgroup wrote it to the file and did not only set it
			// in memory.
			Assert.True(Permissions.PermissionsManager.HasPermission(Normal, "whitelist.add"));

			Assert.True(Run(NetworkID.Server, "/removepermission time.add Normal"));
			Assert.True(Run(NetworkID.Server, "/removegroup admin Normal"));
			Permissions.PermissionsManager.Reload();
			Assert.False(Permissions.PermissionsManager.HasPermission(Normal, "time.add"));
			Assert.False(Permissions.PermissionsManager.HasPermission(Normal, "whitelist.add"));
		}

		[Fact]
		public void WhitelistAddAndBlacklistRemoveChangeTheListFiles() {
			File.Delete(SavedLists.Files[0]);
			File.WriteAllText(SavedLists.Files[1], "76561197960265730\n");
			BlackAndWhitelisting.Reload();
			// With no whitelist file, any ID passes the whitelist; the blacklisted one is refused.
			Assert.True(BlackAndWhitelisting.IsAllowedWhiteList(76561197960265731));
			Assert.False(BlackAndWhitelisting.IsAllowedBlackList(76561197960265730));

			Assert.True(Run(Normal, "/whitelist add 76561197960265729"));
			Assert.True(BlackAndWhitelisting.IsAllowedWhiteList(76561197960265731));

			Assert.True(Run(NetworkID.Server, "/whitelist add 76561197960265729"));
			Assert.True(Run(NetworkID.Server, "/blacklist remove 76561197960265730"));
			Assert.Contains("76561197960265729", File.ReadAllLines(SavedLists.Files[0]));
			Assert.DoesNotContain("76561197960265730", File.ReadAllLines(SavedLists.Files[1]));
			BlackAndWhitelisting.Reload();
			// Once the server's whitelist add is reloaded, IDs not on the list are refused.
			Assert.False(BlackAndWhitelisting.IsAllowedWhiteList(76561197960265731));
			Assert.True(BlackAndWhitelisting.IsAllowedBlackList(76561197960265730));
		}

		[Fact]
		public void APlainChatLineReachesTheOtherPlayers() {
			TestWorld.Process(Normal, ServerMessageType.Chat, (b) => b.Write("hello there"));
			Assert.Contains("Normal: hello there", network.ChatTo(Other));
			Assert.Contains("Normal: hello there", network.ChatTo(NetworkID.LocalHost));
		}
	}
}
