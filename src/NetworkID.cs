using System;
using Steamworks;
using Welremex;

/// <summary>
/// Who sent or owns something: nobody (Invalid, the default value), the server console, the
/// local host player or a Steam user. ToString gives "Invalid", "Server", "LocalHost" or the
/// decimal Steam ID, and TryParse reads each of these back.
/// </summary>
public struct NetworkID : IEquatable<NetworkID>, IComparable<NetworkID>
{
	public enum IDType : byte
	{
		Invalid,
		Server,
		LocalHost,
		Steam
	}

	public static readonly NetworkID Invalid = new NetworkID(IDType.Invalid);
	public static readonly NetworkID Server = new NetworkID(IDType.Server);
	public static readonly NetworkID LocalHost = new NetworkID(IDType.LocalHost);

	public readonly IDType type;
	/// <summary> Only set when type is Steam. </summary>
	public readonly CSteamID steamID;

	private NetworkID(IDType type) {
		this.type = type;
		this.steamID = default(CSteamID);
	}

	public NetworkID(CSteamID steamID) {
		this.type = IDType.Steam;
		this.steamID = steamID;
	}

	public static bool TryParse(string text, out NetworkID id) {
		switch (text) {
			case "Invalid":
				id = Invalid;
				return true;
			case "Server":
				id = Server;
				return true;
			case "LocalHost":
				id = LocalHost;
				return true;
		}
		if (ulong.TryParse(text, out ulong steam)) {
			id = new NetworkID(new CSteamID(steam));
			return true;
		}
		id = Invalid;
		return false;
	}

	public override string ToString() {
		return type == IDType.Steam ? steamID.m_SteamID.ToString() : type.ToString();
	}

	public string ToStringReadable() {
		switch (type) {
			case IDType.Server:
				return "server console";
			case IDType.LocalHost:
				return "local host";
			case IDType.Steam:
				return "steam user " + steamID.m_SteamID;
			default:
				return "invalid ID";
		}
	}

	/// <summary> Writes the type as a byte, followed by the Steam ID as a ulong for Steam users. </summary>
	public void GetBytes(ByteBuilder builder) {
		builder.Write((byte)type);
		if (type == IDType.Steam) {
			builder.Write(steamID.m_SteamID);
		}
	}

	public bool Equals(NetworkID other) {
		return type == other.type && steamID.m_SteamID == other.steamID.m_SteamID;
	}

	public override bool Equals(object obj) {
		return obj is NetworkID other && Equals(other);
	}

	public override int GetHashCode() {
		return ((int)type * 397) ^ steamID.m_SteamID.GetHashCode();
	}

	/// <summary> Orders by type, then by Steam ID. </summary>
	public int CompareTo(NetworkID other) {
		if (type != other.type) {
			return type.CompareTo(other.type);
		}
		return steamID.m_SteamID.CompareTo(other.steamID.m_SteamID);
	}

	public static bool operator ==(NetworkID a, NetworkID b) {
		return a.Equals(b);
	}

	public static bool operator !=(NetworkID a, NetworkID b) {
		return !a.Equals(b);
	}
}
