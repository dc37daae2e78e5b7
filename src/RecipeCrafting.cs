/*
 * Marks a crafting recipe as NPC-craftable only when its JSON sets npcCraftable. Otherwise
 * ShouldBeMade returns -1, which MatchRecipe treats as not needed.
 */
using Welremex.JSON;
using Permissions;

public class RecipeCrafting : Recipe
{
	public bool CanNPCCraft = false;

	public RecipeCrafting (JSONNode recipeNode) : base(recipeNode)
	{
		JSONNode canNPCCraftResult;
		if (recipeNode.GetChild ("npcCraftable", out canNPCCraftResult)) {
			CanNPCCraft = canNPCCraftResult.GetAs<bool> ();
		}
	}

    public override int ShouldBeMade(Stockpile pile)
    {
		if (!CanNPCCraft)
			return -1;
		return base.ShouldBeMade(pile);
    }
}
