// Stand-in for Steamworks.NET's CSteamID (Steam is the host, not rebuilt): only the members the server calls.
using System;

namespace Steamworks
{
	/// <summary>
	/// A 64-bit Steam ID: bits 0-31 account number, 32-51 instance, 52-55 account type,
	/// 56-63 universe.
	/// </summary>
	public struct CSteamID : IEquatable<CSteamID>
	{
		public ulong m_SteamID;

		public CSteamID(ulong id) {
			m_SteamID = id;
		}

		public EAccountType GetEAccountType() {
			return (EAccountType)((m_SteamID >> 52) & 0xF);
		}

		/// <summary> Type and universe in range; a user ID also needs an account number and a
		/// desktop, console or web instance (0 to 4). </summary>
		public bool IsValid() {
			EAccountType accountType = GetEAccountType();
			uint universe = (uint)(m_SteamID >> 56);
			uint accountID = (uint)m_SteamID;
			uint instance = (uint)(m_SteamID >> 32) & 0xFFFFF;
			if (accountType <= EAccountType.k_EAccountTypeInvalid || accountType >= EAccountType.k_EAccountTypeMax) {
				return false;
			}
			if (universe == 0 || universe > 4) {
				return false;
			}
			if (accountType == EAccountType.k_EAccountTypeIndividual && (accountID == 0 || instance > 4)) {
				return false;
			}
			return true;
		}

		public bool Equals(CSteamID other) {
			return m_SteamID == other.m_SteamID;
		}

		public override bool Equals(object obj) {
			return obj is CSteamID other && Equals(other);
		}

		public override int GetHashCode() {
			return m_SteamID.GetHashCode();
		}
	}
}
