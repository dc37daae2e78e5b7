using System;
using General.Settings;

/// <summary>
/// The world's clock, in in-game hours. It runs at SecondsPerHour real seconds per hour from the
/// date stored in the world's settings (WorldSettings.Time); it is day from SunriseHour until
/// SunsetHour.
/// </summary>
public static class TimeCycle
{
	[AutoVariable]
	public class Variables : VariablesHelper
	{
		/// <summary> The date a new world starts at; TotalTime counts the hours since. </summary>
		[AutoVariable("2000-01-01T08:00:00")]
		public DateTime StartDate;
		[AutoVariable("30")]
		public float SecondsPerHour;
		[AutoVariable("6")]
		public float SunriseHour;
		[AutoVariable("20")]
		public float SunsetHour;

		public Variables()
			: base("gamedata/settings/server.json", "TimeCycle")
		{
		}
	}

	public static Variables variables = new Variables();

	/// <summary> Hours in a day. </summary>
	public const float DayLength = 24f;

	static double hoursAtStart;
	static double realSecondsAtStart;

	public static float SecondsPerHour {
		get { return variables.SecondsPerHour; }
	}

	/// <summary> In-game hours since variables.StartDate. </summary>
	public static double TotalTime {
		get { return hoursAtStart + (Welremex.Time.SecondsSinceStartDouble - realSecondsAtStart) / variables.SecondsPerHour; }
	}

	public static bool IsDay {
		get {
			double hour = variables.StartDate.AddHours(TotalTime).TimeOfDay.TotalHours;
			return hour >= variables.SunriseHour && hour < variables.SunsetHour;
		}
	}

	/// <summary> Starts the clock at the world's stored date; the date is stored back when the server quits. </summary>
	public static void Initialize() {
		hoursAtStart = (ServerManager.WorldSettings.Time - variables.StartDate).TotalHours;
		realSecondsAtStart = Welremex.Time.SecondsSinceStartDouble;
		General.Application.OnQuit(0, Save, "Saving time");
	}

	/// <summary> Skips the clock forward by hours (the /time command). </summary>
	public static void AddTime(float hours) {
		hoursAtStart += hours;
	}

	static void Save() {
		ServerManager.WorldSettings.Time = variables.StartDate.AddHours(TotalTime);
	}
}
