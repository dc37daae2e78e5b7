namespace Welremex
{
	/// <summary> Severity of a LogMessage. </summary>
	public enum LogType
	{
		Log,
		Warning,
		Error
	}
}
