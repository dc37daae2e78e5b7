using Welremex;
using Welremex.JSON;
using NPC;

/// <summary>
/// A placed shop: its NPC trades by the shopping recipes the stockpile still needs.
/// </summary>
public class ShopJob : RecipeJob
{
	public ShopJob(Vector3Int position, NetworkID id, int npcID) : base(position, id, npcID) {
	}

	public ShopJob(NetworkID owner, JSONNode node) : base(owner, node) {
	}

	protected override Recipe[] Recipes { get { return RecipeShopping.AllRecipes; } }
	public override NPCType NeedsNPCType { get { return NPCType.Shopkeeper; } }
}
