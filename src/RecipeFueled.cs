/*
 * Extends Recipe with a per-craft fuel cost read from the optional fuelPerCraft field, left at
 * zero when absent, and adds a feasibility check that first demands enough fuel.
 */
using BlockTypes.Builtin;
using Welremex;
using Welremex.JSON;


// Class designed to support smelting and crafting

public class RecipeFueled : Recipe
{
  public float FuelPerCraft;

	public RecipeFueled(JSONNode recipeNode): base(recipeNode)
	{
		if(recipeNode.GetChild("fuelPerCraft", out JSONNode fuelNode))
		{
		  FuelPerCraft = fuelNode.GetAs<float>();
		}
	}

	public bool IsPossible(Stockpile pile, NPC.NPCInventory inventory, float fuel)
	{
	  if (FuelPerCraft > fuel)
	    {
	      return false;
	    }
	  return IsPossible(pile, inventory);
	}
}
