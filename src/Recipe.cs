/*
 * Reads the baking recipes from JSON and provides the base Recipe. Recipe works out, from a
 * stockpile, how many batches are still wanted under each result's limit and how many the stock
 * can pay for. MatchRecipe puts the two together over a recipe array: it counts needed and
 * craftable recipes, then picks one at random, preferring craftable ones, and reports AllDone when
 * nothing is needed. ShouldBeMade and CanBeMade are virtual and are run again during the pick, so
 * an override changes which recipes count.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Welremex.JSON;
using Permissions;

public static class RecipeBaking
{
	public static RecipeFueled[] AllRecipes;

	public static void ReadRecipes()
	{
		JSONNode recipes;
		// When the file can't be read, AllRecipes is left as it was.
		if (JSON.Deserialize ("gamedata/craftingbaking.json", out recipes, true)) {
			AllRecipes = new RecipeFueled[recipes.ChildCount];
			int i = 0;
			foreach (var json in recipes.LoopArray ()) {
				AllRecipes [i++] = new RecipeFueled (json);
			}
			Welremex.Log.Write ("[Initializing] Read {0} baking recipes", AllRecipes.Length);
		}
	}
}

public class Recipe
{
	private readonly List<InventoryItem> requirements;
	private readonly List<InventoryItem> results;

	public Recipe (JSONNode node)
	{
		var input = node ["requires"];
		var output = node ["results"];
		this.requirements = new List<InventoryItem> (input.ChildCount);
		this.results = new List<InventoryItem> (input.ChildCount);
		foreach (var child in input.LoopArray ()) {
			requirements.Add ((InventoryItem)child);
		}
		foreach (var child in output.LoopArray ()) {
			results.Add ((InventoryItem)child);
		}
	}

	public List<InventoryItem> Requirements { get { return requirements; } }
	public List<InventoryItem> Results { get { return results; } }

    /// <summary>
    /// Requirements are checked against the NPC's inventory, but limits are checked against the
    /// stockpile. The recipe fails as soon as any result is already at or above its limit.
    /// </summary>
    public virtual bool IsPossible(Stockpile pile, NPC.NPCInventory inventory)
    {
        for (int i = 0; i < Requirements.Count; i++)
        {
            InventoryItem item = Requirements[i];
            int amount = inventory.GetAmount(item.Type);
            if (amount < item.Amount)
                return false;
        }
        for (int i = 0; i < Results.Count; i++)
        {
            var item = Results[i];
            int has = pile.AmountContained(item.Type);
            int limit = RecipeLimits.GetLimit(pile.Owner, item.Type);
            if (limit <= has)
                return false;
        }
        return true;
    }

	/// <summary>
	/// Gets the amount of this recipe needed to be made by the stockpile.
	/// </summary>
	public virtual int ShouldBeMade(Stockpile pile)
	{
		int toBeMade = int.MaxValue;
		for (int i = 0; i < Results.Count; i++) {
			int has = pile.AmountContained (Results [i].Type);
			int limit = RecipeLimits.GetLimit(pile.Owner, Results[i].Type);
			if (limit <= has) {
				return 0; // we can not make so many because there is too much already		
			}
			// With a limit of 10, 3 in stock and 4 per batch, the difference is 7, and (7 + 3) / 4
			// gives 2 batches. The method returns the smallest such count over all results, or
			// int.MaxValue for a recipe with no results.
			int difference = limit - has;
			difference = (difference + Results [i].Amount - 1) / Results [i].Amount;//division such that non-perfect divisors round up
			toBeMade = Math.Min (difference, toBeMade);
		}
		return toBeMade;
	}

	/// <summary>
	/// Returns the smallest value of stock divided by the required amount across all requirements.
	/// For example, 10 planks against a need of 3 gives 3. Any shortfall gives 0, and a recipe with
	/// no requirements gives int.MaxValue.
	/// </summary>
	public virtual int CanBeMade(Stockpile pile)
	{
		int toBeMade = int.MaxValue;
		for (int i = 0; i < Requirements.Count; i++) {
			InventoryItem item = Requirements [i];
			int have = pile.AmountContained (item.Type);
			if (have >= item.Amount) {
				toBeMade = Math.Min (have / item.Amount, toBeMade);
			} else {
				return 0;
			}
		}
		return toBeMade;
	}

	public enum RecipeMatchType : byte
	{
		Invalid = 0,
		FoundCraftable,
		FoundMissingRequirements,
		AllDone
	}

	public struct RecipeMatch<T> where T : Recipe
	{
		public T FoundRecipe;
		public int FoundRecipeCount;
		public RecipeMatchType MatchType;

		public int NeededRecipesCount;
		public int CraftableNeededRecipesCount;
	}

	/// <summary>
	/// A first pass counts the recipes that are needed and those that are also affordable. A second
	/// pass then counts randomSpin down over the recipes that pass the same test, in array order.
	/// </summary>
	public static RecipeMatch<T> MatchRecipe<T>(T[] recipes, Stockpile pile) where T : Recipe
	{
		var recipeMatch = new RecipeMatch<T> ();

		for (int i = 0; i < recipes.Length; i++) {
			var cur = recipes [i];
			if (cur.ShouldBeMade (pile) > 0) {
				recipeMatch.NeededRecipesCount++;
				if (cur.CanBeMade (pile) > 0) {
					recipeMatch.CraftableNeededRecipesCount++;
				}
			}
		}

		//no recipe needs to be made anymore
		if (recipeMatch.NeededRecipesCount == 0) {
			recipeMatch.MatchType = RecipeMatchType.AllDone;
			return recipeMatch;
		}

		//picks a random recipe that is needed and currently craftable,
		//or else a random recipe that is needed but lacks requirements
		int randomSpin;

		if (recipeMatch.CraftableNeededRecipesCount > 0) {
			randomSpin = Welremex.Random.Next (0, recipeMatch.CraftableNeededRecipesCount);
			recipeMatch.MatchType = RecipeMatchType.FoundCraftable;
			for (int i = 0; i < recipes.Length; i++) {
				recipeMatch.FoundRecipe = recipes [i];
				recipeMatch.FoundRecipeCount = recipeMatch.FoundRecipe.ShouldBeMade (pile);

				if (recipeMatch.FoundRecipeCount > 0) {
					// The count reported is the smaller of the batches wanted and the batches
					// affordable.
					recipeMatch.FoundRecipeCount = Math.Min (recipeMatch.FoundRecipeCount, recipeMatch.FoundRecipe.CanBeMade (pile));
				}

				if (recipeMatch.FoundRecipeCount > 0) {
					if (randomSpin == 0) {
						return recipeMatch;
					} else {
						randomSpin--;
					}
				}
			}
		} else {
			randomSpin = Welremex.Random.Next (0, recipeMatch.NeededRecipesCount);
			recipeMatch.MatchType = RecipeMatchType.FoundMissingRequirements;
			for (int i = 0; i < recipes.Length; i++) {
				recipeMatch.FoundRecipe = recipes [i];
				recipeMatch.FoundRecipeCount = recipeMatch.FoundRecipe.ShouldBeMade (pile);
				if (recipeMatch.FoundRecipeCount > 0) {
					if (randomSpin == 0) {
						return recipeMatch;
					} else {
						randomSpin--;
					}
				}
			}
		}
		return recipeMatch;
	}
}
