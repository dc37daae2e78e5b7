// Stand-in for Steamworks.SteamNetworking (Steam is the host, not rebuilt): only the members the server calls.
namespace Steamworks
{
	/// <summary>
	/// Peer to peer packets. No peer ever appears here: nothing is sent and nothing arrives.
	/// </summary>
	public static class SteamNetworking
	{
		public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel)
		{
			return false;
		}

		public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel)
		{
			pcubMsgSize = 0;
			return false;
		}

		public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel)
		{
			pcubMsgSize = 0;
			psteamIDRemote = default(CSteamID);
			return false;
		}

		public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote)
		{
			return false;
		}
	}
}
