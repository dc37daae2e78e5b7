using Welremex;
using Welremex.JSON;
using NPC;

/// <summary>
/// The oven's flow without fuel, for a placed block that crafts from one recipe list (mint, shop,
/// workbench): its NPC fetches the ingredients of a recipe the stockpile still needs, crafts one
/// per tick at the block, and carries the results back.
/// </summary>
public abstract class RecipeJob : Job
{
	NPCInventory blockInventory;

	bool ShouldTakeItems = false;

	Recipe selectedRecipe = null;

	protected RecipeJob(Vector3Int position, NetworkID id, int npcID) {
		blockInventory = new NPCInventory(100000000);
		InitializeJob(id, position, npcID);
	}

	protected RecipeJob(NetworkID owner, JSONNode node) {
		blockInventory = new NPCInventory(node["inventory"]);
		InitializeJob(owner, (Vector3Int)node["position"], node.GetAs<int>("npcID"));
	}

	/// <summary>
	/// The recipes this block crafts.
	/// </summary>
	protected abstract Recipe[] Recipes { get; }

	public override float TimeBetweenJobs { get { return 7f; } }

	/// <summary>
	/// The block has no facing: the NPC stands at the first spot beside it (level or one up) where
	/// it can stand, else on the block itself.
	/// </summary>
	public override Vector3Int JobLocation { get { return AI.AI.SpotBeside(position, position); } }

	public override bool NeedsItems { get { return ShouldTakeItems; } }
	public override JSONNode GetJSON() {
		return base.GetJSON()
			.SetChild("position", position)
			.SetChild("inventory", blockInventory.GetJSON());
	}

	/// <summary>
	/// Crafts at most one item per tick and keeps the NPC here while the batch lasts; when nothing
	/// more can be made, the leftovers go back to the NPC for the stockpile.
	/// </summary>
	public override void Do(ref NPCBase.NPCState stateNPC) {
		if (CheckTime()) {
			stateNPC.JobIsDone = true;
			usedNPC.LookAt(position.VectorD);

			if (stateNPC.Inventory.UsedCapacity > 0) {
				stateNPC.Inventory.Dump(blockInventory);
			}

			if (selectedRecipe != null) {
				if (selectedRecipe.IsPossible(usedNPC.Colony.UsedStockpile, blockInventory)) {
					blockInventory.Take(selectedRecipe.Requirements);
					blockInventory.Add(selectedRecipe.Results);
					stateNPC.SetIndicator(NPCIndicatorType.Crafted, TimeBetweenJobs, selectedRecipe.Results[0].Type);
					stateNPC.JobIsDone = false;
				} else {
					selectedRecipe = null;
					blockInventory.Dump(usedNPC.Inventory);
					if (stateNPC.Inventory.UsedCapacity > 0) {
						ShouldTakeItems = true;
					}
					OverrideCooldown(0.1);
				}
				return;
			}
			Recipe.RecipeMatch<Recipe> match = Recipe.MatchRecipe<Recipe>(Recipes, usedNPC.Colony.UsedStockpile);
			switch (match.MatchType) {
			case Recipe.RecipeMatchType.AllDone:
			case Recipe.RecipeMatchType.FoundMissingRequirements:
				if (stateNPC.Inventory.UsedCapacity > 0 || blockInventory.Count > 0) {
					blockInventory.Dump(usedNPC.Inventory);
					ShouldTakeItems = true;
				} else {
					stateNPC.JobIsDone = false;
					if (match.MatchType == Recipe.RecipeMatchType.AllDone) {
						stateNPC.SetIndicator(NPCIndicatorType.NoTargetsNext, 6);
					} else {
						stateNPC.SetIndicator(NPCIndicatorType.MissingRequiredItem, 6, match.FoundRecipe.Requirements[0].Type);
					}
					OverrideCooldown(6);
				}
				break;
			case Recipe.RecipeMatchType.FoundCraftable:
				blockInventory.Dump(usedNPC.Inventory);
				selectedRecipe = match.FoundRecipe;
				ShouldTakeItems = true;
				OverrideCooldown(0.5);
				break;
			}
		}
	}

	/// <summary>
	/// At the stockpile: returns what the NPC carries, then takes the ingredients of up to three
	/// crafts of a needed recipe.
	/// </summary>
	public override void TakeItems(ref NPCBase.NPCState stateNPC) {
		if (CheckTime()) {
			stateNPC.Inventory.TryDump(usedNPC.Colony.UsedStockpile);
			ShouldTakeItems = false;
			stateNPC.JobIsDone = true;

			Recipe.RecipeMatch<Recipe> match = Recipe.MatchRecipe<Recipe>(Recipes, usedNPC.Colony.UsedStockpile);
			if (match.MatchType == Recipe.RecipeMatchType.FoundCraftable) {
				selectedRecipe = match.FoundRecipe;
				int count = Math.Min(match.FoundRecipeCount, 3);
				for (int i = 0; i < selectedRecipe.Requirements.Count; i++) {
					stateNPC.Inventory.Add(selectedRecipe.Requirements[i] * count);
					usedNPC.Colony.UsedStockpile.Remove(selectedRecipe.Requirements[i] * count);
				}
			}
			OverrideCooldown(0.5);
		}
	}
}
