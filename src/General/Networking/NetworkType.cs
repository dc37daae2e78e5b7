namespace General.Networking
{
	/// <summary>
	/// The transport the server is opened with.
	/// </summary>
	public enum NetworkType
	{
		Invalid,
		Singleplayer,
		LAN,
		SteamOnline,
		SteamLAN,
	}
}
