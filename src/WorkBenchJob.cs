using Welremex;
using Welremex.JSON;
using NPC;

/// <summary>
/// A placed workbench: its NPC crafts the crafting recipes marked npcCraftable that the
/// stockpile still needs.
/// </summary>
public class WorkBenchJob : RecipeJob
{
	public WorkBenchJob(Vector3Int position, NetworkID id, int npcID) : base(position, id, npcID) {
	}

	public WorkBenchJob(NetworkID owner, JSONNode node) : base(owner, node) {
	}

	protected override Recipe[] Recipes { get { return RecipeCraftingStatic.AllRecipes; } }
	public override NPCType NeedsNPCType { get { return NPCType.Crafter; } }
}
