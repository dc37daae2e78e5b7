using System;

namespace Welremex
{
	/// <summary> A message with the exception it describes, handed to the external exception logs. </summary>
	public struct LogExceptionMessage
	{
		public string payload;
		public Exception exception;

		public LogExceptionMessage(string payload, Exception exception) {
			this.payload = payload;
			this.exception = exception;
		}
	}
}
