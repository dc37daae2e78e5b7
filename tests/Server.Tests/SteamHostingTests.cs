/*
 * Tests Steam hosting. Choosing SteamOnline must leave a NetworkSteam as NetworkWrapper's
 * instance. Connection requests must be accepted or refused by the whitelist, the blacklist and
 * the player limit. The second test captures sent packets and closed sessions through
 * SessionRecordingNetwork. Afterwards it restores the list files, the player limit and the
 * network.
 */
using System.Collections.Generic;
using System.IO;
using General.Networking;
using Steamworks;
using Xunit;

namespace Server.Tests {
	/// <summary> Records the sessions the server closes as well as what it sends. </summary>
	class SessionRecordingNetwork : RecordingNetwork {
		public readonly List<NetworkID> Closed = new List<NetworkID>();

		/// <summary>
		/// This only records the id, so a refusal can be checked without closing any real session.
		/// </summary>
		public override void OnDisconnect(NetworkID id) {
			Closed.Add(id);
		}
	}

	public class SteamHostingTests {
		[Fact]
		public void InitializeNetworkSteamOnlineEndsWithANetworkSteam() {
			try {
				ServerManager.InitializeNetwork(NetworkType.SteamOnline);
				// One Steam update runs before the instance is checked.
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
			int maxPlayers = ServerManager.ServerVariables.MaxPlayerCount;
			using (new SavedLists()) {
				try {
					TestWorld.EnsureStarted();
					// Files[0] is the whitelist and Files[1] the blacklist. blacklisted is on both
					// and must still be refused.
					File.WriteAllText(SavedLists.Files[0], $"{allowed}\n{blacklisted}\n{tooMany}\n");
					File.WriteAllText(SavedLists.Files[1], $"{blacklisted}\n");
					BlackAndWhitelisting.Reload();
					// This leaves room for exactly one more player. Because allowed asks before
					// tooMany, it takes the last slot, and tooMany is refused even though it is
					// whitelisted.
					ServerManager.ServerVariables.MaxPlayerCount = Players.CountConnected + 1;
					TestWorld.SetNetwork(network);

					foreach (NetworkID id in new[] { blacklisted, unlisted, allowed, tooMany }) {
						TestWorld.Process(id, ServerMessageType.ConnectionRequest, (b) => { });
					}

					Assert.True(Players.GetPlayer(allowed).IsConnected);
					Assert.Single(network.To(allowed, (ushort)ClientMessageType.ConnectionAccepted));
					foreach (NetworkID id in new[] { blacklisted, unlisted, tooMany }) {
						Assert.False(Players.GetPlayer(id).IsConnected);
						Assert.Single(network.To(id, (ushort)NetworkMessageType.Disconnected));
					}
					// Refused sessions are closed in request order.
					Assert.Equal(new[] { blacklisted, unlisted, tooMany }, network.Closed);
				} finally {
					TestWorld.SetNetwork(null);
					ServerManager.ServerVariables.MaxPlayerCount = maxPlayers;
				}
			}
		}
	}
}
