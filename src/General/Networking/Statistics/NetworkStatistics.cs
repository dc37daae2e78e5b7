using System.Threading;

namespace General.Networking.Statistics
{
	/// <summary>
	/// Totals of the bytes the transports send and receive; called from their threads.
	/// </summary>
	public static class NetworkStatistics
	{
		static long bytesSent;
		static long bytesReceived;

		public static void SendBytes(int count)
		{
			Interlocked.Add(ref bytesSent, count);
		}

		public static void ReceiveBytes(int count)
		{
			Interlocked.Add(ref bytesReceived, count);
		}
	}
}
