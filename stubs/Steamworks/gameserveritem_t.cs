// Stand-in for Steamworks.gameserveritem_t (Steam is the host, not rebuilt): only the members the server calls.
namespace Steamworks
{
	/// <summary>
	/// A game server found through Steam.
	/// </summary>
	public class gameserveritem_t
	{
		public CSteamID m_steamID;
		string m_szServerName = string.Empty;

		public string GetServerName()
		{
			return m_szServerName;
		}
	}
}
