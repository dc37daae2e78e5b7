namespace Welremex
{
	/// <summary> One formatted line handed to the external logs. </summary>
	public struct LogMessage
	{
		public LogType type;
		public string payload;

		public LogMessage(LogType type, string payload) {
			this.type = type;
			this.payload = payload;
		}
	}
}
