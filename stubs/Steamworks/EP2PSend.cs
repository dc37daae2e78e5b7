// Stand-in for Steamworks.EP2PSend (Steam is the host, not rebuilt): only the members the server calls.
namespace Steamworks
{
	public enum EP2PSend
	{
		k_EP2PSendUnreliableNoDelay = 1,
		k_EP2PSendReliable = 2,
		k_EP2PSendReliableWithBuffering = 3,
	}
}
