/// <summary>
/// The kind of area a client selected or deleted, the ushort after ServerMessageType.SelectionMade.
/// </summary>
public enum SelectionType : ushort
{
	WheatFarmer,
	WheatFarmerDeletion,
	FlaxFarmer,
	FlaxFarmerDeletion,
	Forester,
	ForesterDeletion,
	Miner,
	MinerDeletion,
}
