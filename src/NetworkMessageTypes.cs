/// <summary>
/// Server to client message ids written as plain ushorts; beside ClientMessageType's.
/// </summary>
public static class NetworkMessageTypes
{
	/// <summary>
	/// Followed by an AnimationMessageType byte.
	/// </summary>
	public const ushort AnimationMessage = 12;
}
