/// <summary>
/// Start-up settings for a server: seed, world name, mode and monster options.
/// </summary>
public struct ServerOptions
{
	public int seedA;

	public string worldName;

	public bool isSingleplayer;

	public bool monstersOn;

	public string initialSettingsType;

	public bool monstersDoubled;

	public bool monstersDayTime;
}
