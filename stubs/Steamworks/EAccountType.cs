// Stand-in for Steamworks.NET's EAccountType (Steam is the host, not rebuilt): only the members the server calls.
namespace Steamworks
{
	/// <summary> Account type stored in bits 52-55 of a CSteamID; Max bounds the valid range. </summary>
	public enum EAccountType
	{
		k_EAccountTypeInvalid = 0,
		k_EAccountTypeIndividual = 1,
		k_EAccountTypeMax = 11
	}
}
