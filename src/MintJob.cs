using Welremex;
using Welremex.JSON;
using NPC;

/// <summary>
/// A placed mint: its NPC mints the minting recipes the stockpile still needs.
/// </summary>
public class MintJob : RecipeJob
{
	public MintJob(Vector3Int position, NetworkID id, int npcID) : base(position, id, npcID) {
	}

	public MintJob(NetworkID owner, JSONNode node) : base(owner, node) {
	}

	protected override Recipe[] Recipes { get { return RecipeMinting.AllRecipes; } }
	public override NPCType NeedsNPCType { get { return NPCType.Minter; } }
}
