using System;
using System.Diagnostics;

namespace Welremex
{
	/// <summary> Real time, thread safe; the clock starts when Time is first used. </summary>
	public static class Time
	{
		private static readonly Stopwatch clock = Stopwatch.StartNew();

		public static long MillisecondsSinceStart {
			get { return clock.ElapsedMilliseconds; }
		}

		public static double SecondsSinceStartDouble {
			get { return clock.Elapsed.TotalSeconds; }
		}

		/// <summary> Local date and time usable in a file name, e.g. 2024-05-01_13-45-09. </summary>
		public static string FullTimeStamp() {
			return DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
		}

		/// <summary> Fires at most once per interval (in seconds), first one interval after creation. </summary>
		public class Timer
		{
			private readonly double interval;
			private double nextTrigger;

			public Timer(double interval) {
				this.interval = interval;
				this.nextTrigger = SecondsSinceStartDouble + interval;
			}

			/// <summary> True when the interval has passed since the last trigger; the next one is then an interval from now. </summary>
			public bool ToTrigger() {
				double now = SecondsSinceStartDouble;
				if (now < nextTrigger) {
					return false;
				}
				nextTrigger = now + interval;
				return true;
			}
		}
	}
}
