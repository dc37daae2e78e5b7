/*
 * Shows server log output as a stack of UI Text children under this object's transform. The static
 * methods enqueue plain and exception messages; Update drains both queues on the component, wraps
 * errors and warnings in colour tags, and appends one Text per message, reusing disabled ones from
 * SpareLogs. TotalPreferredHeight tracks the summed height of the shown messages, and Update trims
 * from the oldest end until they fit the screen. Heights are recomputed whenever the screen width
 * changes.
 */
using Welremex.JSON;
using Welremex.Collections.Threadsafe;
using System.Collections.Generic;
using Welremex;
using System;
using UnityEngine.UI;
using UnityEngine;

public class ServerLog : MonoBehaviour
{
	[SerializeField]
	Font font;
	private readonly List<LoggedMessage> LogChildren = new List<LoggedMessage>();
	private readonly List<LoggedMessage> SpareLogs = new List<LoggedMessage>();
	private float TotalPreferredHeight;

	/// <summary>
	/// A struct, so any change made through a copy must be written back into LogChildren, as Update
	/// does after each mutation.
	/// </summary>
	private struct LoggedMessage
	{
		private string str;
		private float prefHeight;
		private Text textObj;

		public float PreferredHeight
		{
			get
			{
				return prefHeight;
			}
		}

		public void Set(string newStr, ref float totalPreferredHeight)
		{
			this.str = newStr;
			this.RecalculatePreferredHeight (ref totalPreferredHeight);
			// Moving the Text to the last sibling puts a recycled entry below the newer ones
			// already shown.
			this.textObj.transform.SetAsLastSibling ();
			this.textObj.text = newStr;
			this.textObj.gameObject.SetActive (true);
		}

		/// <summary>
		/// Subtracts the old height before adding the new one, keeping the total equal to the sum
		/// of the live heights.
		/// </summary>
		public void RecalculatePreferredHeight(ref float totalPreferredHeight)
		{
			totalPreferredHeight -= prefHeight;
			prefHeight = NewPreferredHeight ();
			totalPreferredHeight += prefHeight;
		}

		public void Disable(ref float totalPreferredHeight)
		{
			this.textObj.gameObject.SetActive (false);
			// prefHeight is zeroed so a later Set on this recycled entry subtracts nothing from
			// the total.
			totalPreferredHeight -= this.prefHeight;
			this.str = null;
			this.prefHeight = 0;
		}

		public bool Shorten(ref float totalPreferredHeight)
		{
			int newLinePos = this.str.IndexOf ('\n');
			// Only a newline after the first character counts; with none, the caller removes the
			// whole message instead.
			if (newLinePos > 0) {
				this.str = this.str.Remove (0, newLinePos + 1);
				this.RecalculatePreferredHeight (ref totalPreferredHeight);
				this.textObj.text = this.str;
				return true;
			}
			return false;
		}

		public static LoggedMessage New(Transform tf, Font font)
		{
			LoggedMessage ret = new LoggedMessage();

			GameObject go = new GameObject();
			go.transform.SetParent (tf);
			Text text = go.AddComponent<Text> ();
			text.raycastTarget = false;
			text.color = Color.white;
			text.font = font;

			ret.textObj = text;
			return ret;
		}

		private float NewPreferredHeight()
		{
			// Width is the screen width minus 300 and the height bound is very large, so only the
			// wrapping width limits the result.
			return this.textObj.cachedTextGeneratorForLayout.GetPreferredHeight (this.str, this.textObj.GetGenerationSettings (new Vector2 (Screen.width - 300, 100000)));
		}
	}

	private static readonly ThreadedQueue<LogMessage> StringsToLog = new ThreadedQueue<LogMessage>(32);
	public static void LogAsyncMessage(LogMessage message)
	{
		ServerLog.StringsToLog.Enqueue (message);
	}
	private static readonly ThreadedQueue<LogExceptionMessage> StringsToLogExceptions = new ThreadedQueue<LogExceptionMessage>(32);
	public static void LogAsyncExceptionMessage(LogExceptionMessage message)
	{
		ServerLog.StringsToLogExceptions.Enqueue (message);
	}

	int lastScreenWidth;
	public void Update()
	{
		// A width change alters wrapping, so the height of every shown message is recomputed.
		if (this.lastScreenWidth != Screen.width) {
			this.lastScreenWidth = Screen.width;

			for (int i = 0; i < this.LogChildren.Count; i++) {
				LoggedMessage message = this.LogChildren [i];
				message.RecalculatePreferredHeight (ref this.TotalPreferredHeight);
				this.LogChildren [i] = message;
			}
		}

		while (StringsToLog.Count > 0) {
			LogMessage message = StringsToLog.Dequeue ();

			string messageText = null;
			// Only Error, Warning and Log are mapped; any other type leaves messageText null.
			switch (message.type) {
			case LogType.Error:
				messageText = string.Format ("<color=#ff0000ff>{0}</color>", message.payload);
				break;
			case LogType.Warning:
				messageText = string.Format ("<color=#ff6347ff>{0}</color>", message.payload);
				break;
			case LogType.Log:
				messageText = message.payload;
				break;
			}
			LoggedMessage loggedMessage;
			// Takes the most recently disabled entry from the end of SpareLogs, creating a new
			// Text object only when the pool is empty.
			if (this.SpareLogs.Count > 0) {
				loggedMessage = this.SpareLogs [this.SpareLogs.Count - 1];
				this.SpareLogs.RemoveAt (this.SpareLogs.Count - 1);
			} else {
				loggedMessage = LoggedMessage.New (this.transform, this.font);
			}
			loggedMessage.Set (messageText, ref this.TotalPreferredHeight);
			this.LogChildren.Add (loggedMessage);
		}

		while (StringsToLogExceptions.Count > 0) {
			LogExceptionMessage message = StringsToLogExceptions.Dequeue ();

			// Exception messages are hard-coded to the error colour, with the exception text on
			// the lines after the payload.
			string messageText = string.Format ("<color=#ff0000ff>{0}</color>\n{1}", message.payload, message.exception);
			LoggedMessage loggedMessage;
			if (this.SpareLogs.Count > 0) {
				loggedMessage = this.SpareLogs [this.SpareLogs.Count - 1];
				this.SpareLogs.RemoveAt (this.SpareLogs.Count - 1);
			} else {
				loggedMessage = LoggedMessage.New (this.transform, this.font);
			}
			loggedMessage.Set (messageText, ref this.TotalPreferredHeight);
			this.LogChildren.Add (loggedMessage);
		}

		// On a 1080-pixel screen the limit is 1040, and trimming continues while the total is at
		// or above it.
		float maxHeight = Screen.height - 40;
		while (this.TotalPreferredHeight >= maxHeight) {
			LoggedMessage message = this.LogChildren [0];
			// A message taller than 20 loses one leading line per pass and stays; a shorter one,
			// or one that cannot be shortened, is removed and pooled.
			if (message.PreferredHeight > 20) {
				if (message.Shorten (ref this.TotalPreferredHeight)) {
					this.LogChildren [0] = message;
					continue;
				}
			}
			this.LogChildren.RemoveAt (0);

			message.Disable (ref this.TotalPreferredHeight);
			this.SpareLogs.Add (message);
		}
	}
}
