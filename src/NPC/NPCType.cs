namespace NPC
{
	/// <summary>
	/// What an NPC works as; a laborer is one without a job. Sent to clients as a byte.
	/// </summary>
	public enum NPCType : byte
	{
		Laborer,
		WheatFarmer,
		FlaxFarmer,
		Miner,
		Baker,
		Forester,
		Smelter,
		Minter,
		Guard,
		Crafter,
		Shopkeeper,
		Zombie
	}
}
