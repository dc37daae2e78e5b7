// Stand-in for Steamworks.EServerMode (Steam is the host, not rebuilt): only the members the server calls.
namespace Steamworks
{
	/// <summary> How a game server checks its players with Steam. </summary>
	public enum EServerMode
	{
		eServerModeNoAuthentication = 1,
	}
}
