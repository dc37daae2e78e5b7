using Welremex;
using Welremex.JSON;

/// <summary>
/// A colony's banner block. It is saved as its position only, under its owner's key.
/// </summary>
public class Banner : TrackedBlock
{
	/// <summary>
	/// Chunks this close to a banner along every axis stay loaded: zombies spawn up to 200 blocks
	/// from a banner, plus one chunk of 16 for the chunk such a spot lies in.
	/// </summary>
	public const int LoadedRadius = 216;

	public Banner(Vector3Int position, NetworkID owner)
		: base(position, owner)
	{
	}

	public Banner(NetworkID owner, JSONNode node)
		: base((Vector3Int)node, owner)
	{
	}
}
