// Stand-in for Steamworks.GameServer (Steam is the host, not rebuilt): only the members the server calls.
namespace Steamworks
{
	/// <summary>
	/// Starts the game server API. The host is this machine, so starting succeeds; no callbacks
	/// ever arrive.
	/// </summary>
	public static class GameServer
	{
		public static bool Init(uint unIP, ushort usSteamPort, ushort usGamePort, ushort usQueryPort, EServerMode eServerMode, string pchVersionString)
		{
			return true;
		}

		public static void RunCallbacks()
		{
		}
	}
}
