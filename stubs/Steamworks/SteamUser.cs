// Stand-in for Steamworks.SteamUser (Steam is the host, not rebuilt): only the members the server calls.
namespace Steamworks
{
	public static class SteamUser
	{
		/// <summary>
		/// Without Steam no ticket is written: length 0.
		/// </summary>
		public static int InitiateGameConnection(byte[] pAuthBlob, int cbMaxAuthBlob, CSteamID steamIDGameServer, uint unIPServer, ushort usPortServer, bool bSecure)
		{
			return 0;
		}
	}
}
