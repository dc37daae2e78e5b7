// Stand-in for Steamworks.SteamFriends (Steam is the host, not rebuilt): only the members the server calls.
namespace Steamworks
{
	public static class SteamFriends
	{
		/// <summary>
		/// Without Steam there is no presence to set: false.
		/// </summary>
		public static bool SetRichPresence(string pchKey, string pchValue)
		{
			return false;
		}
	}
}
