/*
 * Static world creation options; GetWorldName falls back to a timestamp when Name is null or
 * empty, and GetSeed draws a fresh random seed on every call.
 */
using Welremex;

public static class WorldGenerationSettings {
	public static string Name;
	public static string InitialSettings;
	public static bool MonstersDayTime;
	public static bool MonstersDoubled;
	public static bool MonstersEnabled = true;

	public static int GetSeed() {
		return Random.Next(0, int.MaxValue);
	}

	public static string GetWorldName() {
		return string.IsNullOrEmpty(Name) ? Time.FullTimeStamp() : Name;
	}
}
