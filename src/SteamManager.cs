using System.Net;
using General.Networking;
using Steamworks;
using Welremex;

/// <summary>
/// Runs the Steam game server for the network types SteamOnline (listed) and SteamLAN (unlisted),
/// and tells OnComplete once it has logged on.
/// </summary>
public static class SteamManager
{
	public delegate void CompleteHandler();

	/// <summary> Fired once the game server has logged on; the handlers are then dropped. </summary>
	public static event CompleteHandler OnComplete;

	static bool started;
	static bool loggingOn;

	public static void Initialize(NetworkType type)
	{
		// Steam takes the IPv4 address as a number, highest byte first.
		byte[] ip = IPAddress.Parse(ServerManager.ServerVariables.ServerIP).MapToIPv4().GetAddressBytes();
		uint address = (uint)(ip[0] << 24 | ip[1] << 16 | ip[2] << 8 | ip[3]);
		if (!GameServer.Init(address, NetworkSteam.SteamPort, NetworkSteam.GamePort, NetworkSteam.QueryPort, EServerMode.eServerModeNoAuthentication, VersionTrackerServer.CurrentVersion.ToString())) {
			Log.WriteError("Failed to start the Steam game server");
			return;
		}
		started = true;
		SteamGameServer.SetServerName(ServerManager.ServerVariables.ServerName);
		SteamGameServer.SetMaxPlayerCount(ServerManager.ServerVariables.MaxPlayerCount);
		SteamGameServer.EnableHeartbeats(type == NetworkType.SteamOnline);
		SteamGameServer.LogOnAnonymous();
		loggingOn = true;
	}

	/// <summary> Runs Steam's callbacks each frame; fires OnComplete when the log-on is through. </summary>
	public static void Update()
	{
		if (!started) {
			return;
		}
		GameServer.RunCallbacks();
		if (loggingOn && SteamGameServer.BLoggedOn()) {
			loggingOn = false;
			Log.Write("Steam game server [{0}] is running", ServerManager.ServerVariables.ServerName);
			CompleteHandler handlers = OnComplete;
			OnComplete = null;
			if (handlers != null) {
				handlers();
			}
		}
	}

	/// <summary> Pushes out the Steam transport's buffered sends, once per frame. </summary>
	public static void FlushBuffers()
	{
		NetworkSteam network = NetworkWrapper.Instance as NetworkSteam;
		if (network != null) {
			network.FlushBuffers();
		}
	}
}
