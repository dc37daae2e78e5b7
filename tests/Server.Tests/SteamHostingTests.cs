using System;
using System.Collections.Generic;
using System.IO;
using General.Networking;
using Steamworks;
using Xunit;

namespace Server.Tests {
	/// <summary> Records the sessions the server closes as well as what it sends. </summary>
	class SessionRecordingNetwork : RecordingNetwork {
		public readonly List<NetworkID> Closed = new List<NetworkID>();

		public override void OnDisconnect(NetworkID id) {
			Closed.Add(id);
		}
	}

	public class SteamHostingTests {
		static readonly string[] Lists = { "gamedata/savegames/whitelist.txt", "gamedata/savegames/blacklist.txt" };

		[Fact]
		public void InitializeNetworkSteamOnlineEndsWithANetworkSteam() {
			try {
				ServerManager.InitializeNetwork(NetworkType.SteamOnline);
				SteamManager.Update();
				Assert.IsType<NetworkSteam>(NetworkWrapper.Instance);
			} finally {
				NetworkWrapper.Close();
			}
		}

		[Fact]
		public void ConnectionRequestsAreDecidedByTheListsAndThePlayerLimit() {
			var allowed = new NetworkID(new CSteamID(0x0110000100000011UL));
			var blacklisted = new NetworkID(new CSteamID(0x0110000100000012UL));
			var unlisted = new NetworkID(new CSteamID(0x0110000100000013UL));
			var tooMany = new NetworkID(new CSteamID(0x0110000100000014UL));
			var network = new SessionRecordingNetwork();
			string[] saved = Array.ConvertAll(Lists, list => File.Exists(list) ? File.ReadAllText(list) : null);
			int maxPlayers = ServerManager.ServerVariables.MaxPlayerCount;
			try {
				TestWorld.EnsureStarted();
				File.WriteAllText(Lists[0], $"{allowed}\n{blacklisted}\n{tooMany}\n");
				File.WriteAllText(Lists[1], $"{blacklisted}\n");
				BlackAndWhitelisting.Reload();
				ServerManager.ServerVariables.MaxPlayerCount = Players.CountConnected + 1;
				TestWorld.SetNetwork(network);

				foreach (NetworkID id in new[] { blacklisted, unlisted, allowed, tooMany }) {
					NetworkWrapper.ProcessMessage(new Message(BitConverter.GetBytes((ushort)ServerMessageType.ConnectionRequest), id));
				}

				Assert.True(Players.GetPlayer(allowed).IsConnected);
				Assert.Single(network.To(allowed, (ushort)ClientMessageType.ConnectionAccepted));
				foreach (NetworkID id in new[] { blacklisted, unlisted, tooMany }) {
					Assert.False(Players.GetPlayer(id).IsConnected);
					Assert.Single(network.To(id, (ushort)NetworkMessageType.Disconnected));
				}
				Assert.Equal(new[] { blacklisted, unlisted, tooMany }, network.Closed);
			} finally {
				TestWorld.SetNetwork(null);
				ServerManager.ServerVariables.MaxPlayerCount = maxPlayers;
				for (int i = 0; i < Lists.Length; i++) {
					if (saved[i] == null) {
						File.Delete(Lists[i]);
					} else {
						File.WriteAllText(Lists[i], saved[i]);
					}
				}
				BlackAndWhitelisting.Reload();
			}
		}
	}
}
