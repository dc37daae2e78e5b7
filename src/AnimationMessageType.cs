/// <summary>
/// The kind of an animation message, one byte after NetworkMessageTypes.AnimationMessage.
/// </summary>
public enum AnimationMessageType : byte
{
	NPCProjectile,
}
