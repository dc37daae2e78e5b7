using Welremex;
using Welremex.JSON;
using BlockTypes.Builtin;
using NPC;

/// <summary>
/// The oven's twin for a placed furnace: its NPC brings ingredients and fuel from the stockpile
/// and smelts the smelting recipes the stockpile still needs, one craft per tick.
/// </summary>
public class FurnaceJob : Job
{
	NPCInventory blockInventory;
	ushort blockType;
	Vector3Int positionNPC;

	bool ShouldTakeItems = false;

	/// <summary>
	/// Fuel delivered but not burnt yet; saved so a reload keeps it.
	/// </summary>
	float storedFuel;

	RecipeFueled selectedRecipe = null;

	public FurnaceJob(Vector3Int position, ushort type, NetworkID id, int npcID) {
		blockType = type;
		blockInventory = new NPCInventory(100000000);
		this.position = position;
		SetPositionNPC();
		InitializeJob(id, position, npcID);
	}

	public FurnaceJob(NetworkID owner, JSONNode node) {
		int npcID = node.GetAs<int>("npcID");
		float grabbedFuel;
		storedFuel = node.TryGetAs<float>("storedFuel", out grabbedFuel) ? grabbedFuel : 0;
		// Stored by name, since indices can differ between runs.
		blockType = ItemTypes.IndexLookup.GetIndex(node["type"].GetAs<string>());
		position = (Vector3Int)node["position"];
		blockInventory = new NPCInventory(node["inventory"]);
		SetPositionNPC();
		InitializeJob(owner, position, npcID);
	}

	public override float TimeBetweenJobs { get { return 7f; } }
	public override NPCType NeedsNPCType { get { return NPCType.Smelter; } }
	public override Vector3Int JobLocation { get { return positionNPC; } }
	public override bool NeedsItems { get { return ShouldTakeItems; } }
	public override JSONNode GetJSON() {
		return base.GetJSON()
			.SetChild("position", position)
			.SetAs<string>("type", ItemTypes.IndexLookup.GetName(blockType))
			.SetChild("inventory", blockInventory.GetJSON())
			.SetAs<float>("storedFuel", storedFuel);
	}

	/// <summary>
	/// Crafts at most one item per tick and keeps the NPC here while the batch lasts; when nothing
	/// more can be made, the leftovers go back to the NPC for the stockpile.
	/// </summary>
	public override void Do(ref NPCBase.NPCState stateNPC) {
		if (CheckTime()) {
			stateNPC.JobIsDone = true;
			usedNPC.LookAt(position.VectorD);

			// Fuel goes into storedFuel, the rest into the furnace.
			if (stateNPC.Inventory.UsedCapacity > 0) {
				storedFuel += stateNPC.Inventory.TotalFuel;
				stateNPC.Inventory.ClearFuel();
				stateNPC.Inventory.Dump(blockInventory);
			}

			if (selectedRecipe != null) {
				if (selectedRecipe.IsPossible(usedNPC.Colony.UsedStockpile, blockInventory, storedFuel)) {
					storedFuel -= selectedRecipe.FuelPerCraft;
					blockInventory.Take(selectedRecipe.Requirements);
					blockInventory.Add(selectedRecipe.Results);
					SetToLit();
					stateNPC.SetIndicator(NPCIndicatorType.Crafted, TimeBetweenJobs, selectedRecipe.Results[0].Type);
					stateNPC.JobIsDone = false;
					return;
				} else {
					selectedRecipe = null;
					blockInventory.Dump(usedNPC.Inventory);
					if (stateNPC.Inventory.UsedCapacity > 0) {
						ShouldTakeItems = true;
					}
					OverrideCooldown(0.1);
				}
			} else {
				Recipe.RecipeMatch<RecipeFueled> match = Recipe.MatchRecipe<RecipeFueled>(RecipeSmelting.AllRecipes, usedNPC.Colony.UsedStockpile);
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
			SetToUnlit();
		}
	}

	/// <summary>
	/// At the stockpile: returns what the NPC carries, then takes fuel and the ingredients of up to
	/// three crafts of a needed recipe.
	/// </summary>
	public override void TakeItems(ref NPCBase.NPCState stateNPC) {
		if (CheckTime()) {
			stateNPC.Inventory.TryDump(usedNPC.Colony.UsedStockpile);
			ShouldTakeItems = false;
			stateNPC.JobIsDone = true;

			Recipe.RecipeMatch<RecipeFueled> match = Recipe.MatchRecipe<RecipeFueled>(RecipeSmelting.AllRecipes, usedNPC.Colony.UsedStockpile);
			switch (match.MatchType) {
			case Recipe.RecipeMatchType.AllDone:
			case Recipe.RecipeMatchType.FoundMissingRequirements:
				OverrideCooldown(0.5);
				break;
			case Recipe.RecipeMatchType.FoundCraftable:
				selectedRecipe = match.FoundRecipe;
				int totalVoxels = Math.Min(match.FoundRecipeCount, 3);
				float neededFuel = totalVoxels * selectedRecipe.FuelPerCraft - storedFuel;

				if (neededFuel > 0) {
					if (!usedNPC.Colony.UsedStockpile.TryTransferFuel(neededFuel, stateNPC.Inventory)) {
						stateNPC.SetIndicator(NPCIndicatorType.MissingItems, 5f);
						ShouldTakeItems = true;
						OverrideCooldown(5f);
						return;
					}
				}

				for (int i = 0; i < selectedRecipe.Requirements.Count; i++) {
					stateNPC.Inventory.Add(selectedRecipe.Requirements[i] * totalVoxels);
					usedNPC.Colony.UsedStockpile.Remove(selectedRecipe.Requirements[i] * totalVoxels);
				}
				OverrideCooldown(0.5);
				break;
			}
		}
	}

	void SetToLit() {
		ushort newBlockType;
		if (blockType == BuiltinBlocks.FurnaceUnlitXP)
			newBlockType = BuiltinBlocks.FurnaceLitXP;
		else if (blockType == BuiltinBlocks.FurnaceUnlitXN)
			newBlockType = BuiltinBlocks.FurnaceLitXN;
		else if (blockType == BuiltinBlocks.FurnaceUnlitZP)
			newBlockType = BuiltinBlocks.FurnaceLitZP;
		else
			newBlockType = BuiltinBlocks.FurnaceLitZN;

		ServerManager.TrySetBlock(position, newBlockType, NetworkID.Invalid, true);
	}

	void SetToUnlit() {
		ServerManager.TrySetBlock(position, blockType, NetworkID.Invalid, true);
	}

	/// <summary>
	/// The NPC stands one block in front of the furnace's facing.
	/// </summary>
	void SetPositionNPC() {
		if (blockType == BuiltinBlocks.FurnaceUnlitXP || blockType == BuiltinBlocks.FurnaceLitXP)
			positionNPC = position.Add(1, 0, 0);
		else if (blockType == BuiltinBlocks.FurnaceUnlitXN || blockType == BuiltinBlocks.FurnaceLitXN)
			positionNPC = position.Add(-1, 0, 0);
		else if (blockType == BuiltinBlocks.FurnaceUnlitZP || blockType == BuiltinBlocks.FurnaceLitZP)
			positionNPC = position.Add(0, 0, 1);
		else if (blockType == BuiltinBlocks.FurnaceUnlitZN || blockType == BuiltinBlocks.FurnaceLitZN)
			positionNPC = position.Add(0, 0, -1);
		else
			positionNPC = position;
	}
}
