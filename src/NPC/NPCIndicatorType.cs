namespace NPC
{
	/// <summary>
	/// The sign shown above an NPC for a while, often with an item type. Sent to clients as a byte.
	/// </summary>
	public enum NPCIndicatorType : byte
	{
		/// <summary> A laborer waiting for a job that needs an item the stockpile lacks. </summary>
		Question,
		Crafted,
		MissingItem,
		MissingItems,
		MissingRequiredItem,
		NoTargetsNext
	}
}
