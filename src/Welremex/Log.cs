using System;

namespace Welremex
{
	/// <summary>
	/// Thread safe log: every message goes to the console and to each added external log.
	/// A message without arguments is taken as is, so braces in it need no escaping.
	/// </summary>
	public static class Log
	{
		private static readonly object addLock = new object();
		// Replaced whole on add, so writers on other threads loop over a stable array.
		private static Action<LogMessage>[] externalLogs = new Action<LogMessage>[0];
		private static Action<LogExceptionMessage>[] externalExceptionLogs = new Action<LogExceptionMessage>[0];

		public static void AddExternalLog(Action<LogMessage> log) {
			lock (addLock) {
				externalLogs = Append(externalLogs, log);
			}
		}

		public static void AddExternalExceptionLog(Action<LogExceptionMessage> log) {
			lock (addLock) {
				externalExceptionLogs = Append(externalExceptionLogs, log);
			}
		}

		static T[] Append<T>(T[] logs, T log) {
			T[] result = new T[logs.Length + 1];
			logs.CopyTo(result, 0);
			result[logs.Length] = log;
			return result;
		}

		public static void Write(string message, params object[] args) {
			Send(LogType.Log, message, args);
		}

		public static void WriteWarning(string message, params object[] args) {
			Send(LogType.Warning, message, args);
		}

		public static void WriteError(string message, params object[] args) {
			Send(LogType.Error, message, args);
		}

		public static void WriteException(string message, Exception exception) {
			Console.WriteLine("{0}\n{1}", message, exception);
			Action<LogExceptionMessage>[] logs = externalExceptionLogs;
			LogExceptionMessage logMessage = new LogExceptionMessage(message, exception);
			for (int i = 0; i < logs.Length; i++) {
				logs[i](logMessage);
			}
		}

		private static void Send(LogType type, string message, object[] args) {
			string text = args.Length == 0 ? message : string.Format(message, args);
			switch (type) {
				case LogType.Warning:
					Console.WriteLine("Warning: " + text);
					break;
				case LogType.Error:
					Console.WriteLine("Error: " + text);
					break;
				default:
					Console.WriteLine(text);
					break;
			}
			Action<LogMessage>[] logs = externalLogs;
			LogMessage logMessage = new LogMessage(type, text);
			for (int i = 0; i < logs.Length; i++) {
				logs[i](logMessage);
			}
		}
	}
}
