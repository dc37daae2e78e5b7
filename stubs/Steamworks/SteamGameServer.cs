// Stand-in for Steamworks.SteamGameServer (Steam is the host, not rebuilt): only the members the server calls.
namespace Steamworks
{
	/// <summary>
	/// The game server's settings and log-on. Settings are taken and kept nowhere; an anonymous
	/// log-on of the local host succeeds.
	/// </summary>
	public static class SteamGameServer
	{
		static bool loggedOn;

		public static void SetServerName(string pszServerName)
		{
		}

		public static void SetMaxPlayerCount(int cPlayersMax)
		{
		}

		/// <summary> On: the server is listed on the master server; off: unlisted. </summary>
		public static void EnableHeartbeats(bool bActive)
		{
		}

		public static void LogOnAnonymous()
		{
			loggedOn = true;
		}

		public static bool BLoggedOn()
		{
			return loggedOn;
		}
	}
}
