/*
 * Keeps one baking job per placed oven and moves items and fuel between the colony stockpile, the
 * NPC and the oven. The tracker creates jobs on placement, drops them on removal, rebuilds them
 * from saved JSON and saves them at quit. Each job alternates between TakeItems at the stockpile
 * and Do at the oven, switched by ShouldTakeItems. TakeItems picks a recipe and loads ingredients
 * and fuel for up to three crafts. Do moves those into the oven and crafts one batch per call
 * while the selected recipe stays possible. Otherwise it returns leftovers to the NPC. storedFuel,
 * blockInventory and selectedRecipe carry state between calls and across saves.
 */
using System.Collections.Generic;

using Welremex;
using Welremex.JSON;
using BlockTypes.Builtin;
using NPC;

public class OvenJobTracker
{
	static BlockTracker<OvenJob> tracker = new BlockTracker<OvenJob> ("oven", (NetworkID owner, JSONNode node) => {
		// A null node yields no job; any other node is rebuilt through the JSON constructor.
		return (node == null) ? null : new OvenJob (owner, node);
	});

	//Called when a oven is placed.
	public static void Add (Vector3Int position, ushort type, NetworkID id)
	{
		// A newly placed oven starts with npcID 0, no stored fuel and an empty block inventory.
		tracker.Add(new OvenJob(position, type, id, 0));
	}

	public static void Load ()
	{
		tracker.Load ();
		Log.Write("[Initializing] Loaded {0} Ovens.", tracker.Count);

		// Saving is tied to application quit here, so loaded and later-added ovens are written out
		// together on exit.
		General.Application.OnQuit (0, tracker.Save, "Saving ovens");
	}

	//Called when a oven is removed.
	public static void Remove (Vector3Int position, ushort type)
	{
		tracker.Remove (position);
	}
}


public class OvenJob : Job
{
	NPCInventory blockInventory;
	ushort blockType;
	Vector3Int positionNPC;

	/// <summary>
	/// Returned by NeedsItems; while true the NPC runs TakeItems at the stockpile instead of Do at
	/// the oven.
	/// </summary>
	bool ShouldTakeItems = false;

	/// <summary>
	/// Fuel already paid in but not yet burnt; GetJSON saves it so partly used fuel survives a
	/// reload.
	/// </summary>
	float storedFuel;

	RecipeFueled selectedRecipe = null;

	public OvenJob(Vector3Int position, ushort type, NetworkID id, int npcID) {
		blockType = type;
		blockInventory = new NPCInventory (100000000);
		this.position = position;
		SetPositionNPC ();
		InitializeJob (id, position, npcID);
	}

	public OvenJob(NetworkID owner, JSONNode node) {
		int npcID = node.GetAs<int> ("npcID");

		float grabbedFuel;
		// A save without a storedFuel entry loads with zero fuel.
		storedFuel = node.TryGetAs<float>("storedFuel", out grabbedFuel) ? grabbedFuel : 0;

		blockType = ItemTypes.IndexLookup.GetIndex (node ["type"].GetAs<string> ());
		// position must be set before SetPositionNPC, which offsets from it.
		position = (Vector3Int)node ["position"];
		blockInventory = new NPCInventory (node ["inventory"]);
		SetPositionNPC ();
		InitializeJob (owner, position, npcID);
	}

	public override float TimeBetweenJobs { get { return 7f; } }
	public override NPCType NeedsNPCType { get { return NPCType.Baker; } }
	/// <summary> The recipes this block's NPC makes. </summary>
	protected virtual RecipeFueled[] Recipes { get { return RecipeBaking.AllRecipes; } }
	/// <summary> The block's types facing x+, x-, z+ and z-, unlit then lit. </summary>
	protected virtual ushort[] Types { get { return new ushort[] { BuiltinBlocks.OvenUnlitXP, BuiltinBlocks.OvenUnlitXN, BuiltinBlocks.OvenUnlitZP, BuiltinBlocks.OvenUnlitZN, BuiltinBlocks.OvenLitXP, BuiltinBlocks.OvenLitXN, BuiltinBlocks.OvenLitZP, BuiltinBlocks.OvenLitZN }; } }
	/// <summary>
	/// The NPC works from the tile in front of the oven, not from the oven itself.
	/// </summary>
	public override Vector3Int JobLocation { get { return positionNPC; } }
	public override bool NeedsItems { get { return ShouldTakeItems; } }
	public override JSONNode GetJSON() {
		return base.GetJSON()
			.SetChild("position", position)
			.SetAs<string>("type", ItemTypes.IndexLookup.GetName(blockType))
			.SetChild("inventory", blockInventory.GetJSON())
			.SetAs<float>("storedFuel", storedFuel);
	}

	public override void Do(ref NPCBase.NPCState stateNPC) {
		if (CheckTime ()) {
			stateNPC.JobIsDone = true;
			usedNPC.LookAt (position.VectorD);

			if (stateNPC.Inventory.UsedCapacity > 0) {
				// Fuel is counted into storedFuel and cleared from the NPC before the remaining
				// items are dumped into the oven.
				storedFuel += stateNPC.Inventory.TotalFuel;
				stateNPC.Inventory.ClearFuel();
				stateNPC.Inventory.Dump (blockInventory);
			}

			if (selectedRecipe != null) { //are we baking a thing, lets make sure we can
				// One craft per call: fuel and ingredients are consumed, and JobIsDone stays false
				// so the NPC stays and crafts again after the next 7 seconds.
				if (selectedRecipe.IsPossible (usedNPC.Colony.UsedStockpile, blockInventory, storedFuel)) {
					storedFuel -= selectedRecipe.FuelPerCraft;
					blockInventory.Take (selectedRecipe.Requirements);
					blockInventory.Add (selectedRecipe.Results); //Do the actual crafting
					SetToLit ();
					stateNPC.SetIndicator (NPCIndicatorType.Crafted, TimeBetweenJobs, selectedRecipe.Results[0].Type);
					stateNPC.JobIsDone = false; //dont end the run yes
					return;
				} else { // if not, just forget it plz
					// Once the batch runs out, the oven's contents, including results, go to the
					// NPC so TakeItems can put them in the stockpile.
					selectedRecipe = null;
					blockInventory.Dump (usedNPC.Inventory);
					if (stateNPC.Inventory.UsedCapacity > 0) {
						ShouldTakeItems = true;
					}
					OverrideCooldown (0.1);
				}
			} else { //havent baked a thing, lets try
				Recipe.RecipeMatch<RecipeFueled> match = Recipe.MatchRecipe<RecipeFueled>(Recipes, usedNPC.Colony.UsedStockpile);
				switch (match.MatchType) {
				case Recipe.RecipeMatchType.AllDone: //we cant do shit
				case Recipe.RecipeMatchType.FoundMissingRequirements: //we cant do shit but theres some other shit we can do what the shit dude
					// If anything is held, it is handed back for the stockpile; otherwise the NPC
					// stays and shows why for 6 seconds.
					if (stateNPC.Inventory.UsedCapacity > 0 || blockInventory.Count > 0) { //sort our shitty inventory

						blockInventory.Dump (usedNPC.Inventory);
						ShouldTakeItems = true;
					} else {
						stateNPC.JobIsDone = false;
						if (match.MatchType == Recipe.RecipeMatchType.AllDone) {
							stateNPC.SetIndicator(NPCIndicatorType.NoTargetsNext, 6);
						} else {
							stateNPC.SetIndicator (NPCIndicatorType.MissingRequiredItem, 6, match.FoundRecipe.Requirements [0].Type);
						}
						OverrideCooldown (6);
					}
					break;
				case Recipe.RecipeMatchType.FoundCraftable:
					blockInventory.Dump (usedNPC.Inventory);
					// TakeItems runs its own match and replaces this choice with its result.
					selectedRecipe = match.FoundRecipe;
					ShouldTakeItems = true;
					OverrideCooldown (0.5);
					break;
				}
			}
			// Reached on every path that did not craft, so the oven shows unlit between batches.
			SetToUnlit ();
		}
	}

	public override void TakeItems(ref NPCBase.NPCState stateNPC)
	{
		if (CheckTime ()) {
			// Everything the NPC carries, such as finished goods, goes to the stockpile before new
			// ingredients are taken.
			stateNPC.Inventory.TryDump(usedNPC.Colony.UsedStockpile);
			ShouldTakeItems = false;
			stateNPC.JobIsDone = true;

			Recipe.RecipeMatch<RecipeFueled> match = Recipe.MatchRecipe<RecipeFueled>(Recipes, usedNPC.Colony.UsedStockpile);
			switch (match.MatchType) {
			case Recipe.RecipeMatchType.AllDone: //we cant do shit
				OverrideCooldown (0.5);
				break;
			case Recipe.RecipeMatchType.FoundMissingRequirements: //we cant do shit but theres some other shit we can do what the shit dude
				OverrideCooldown (0.5);
				break;
			case Recipe.RecipeMatchType.FoundCraftable:
				selectedRecipe = match.FoundRecipe;
				// Example: FoundRecipeCount 5, FuelPerCraft 0.2 and storedFuel 0.1 give
				// totalVoxels 3 and neededFuel 0.5.
				int totalVoxels = Math.Min(match.FoundRecipeCount, 3);
				float neededFuel = totalVoxels * selectedRecipe.FuelPerCraft - storedFuel;

				if(neededFuel > 0)
				{
					// On a failed fuel transfer no ingredients are taken and ShouldTakeItems stays
					// true, so the NPC tries again here after 5 seconds.
					if(!usedNPC.Colony.UsedStockpile.TryTransferFuel(neededFuel, stateNPC.Inventory))
					{
						stateNPC.SetIndicator(NPCIndicatorType.MissingItems, 5f);
						ShouldTakeItems = true;
						OverrideCooldown(5f);
						return;
					}
				}

				for(int i = 0; i < selectedRecipe.Requirements.Count; i++)
				{
					// Ingredients for all totalVoxels crafts move from the stockpile to the NPC;
					// Do later dumps them into the oven.
					stateNPC.Inventory.Add(selectedRecipe.Requirements [i] * totalVoxels);
					usedNPC.Colony.UsedStockpile.Remove(selectedRecipe.Requirements[i] * totalVoxels);
				}
				OverrideCooldown (0.5);
				break;
			}
		}
	}

	void SetToLit() {
		ushort newBlockType;
		ushort[] types = Types;
		
		// Unlit facings at indices 0 to 2 map to lit types at 4 to 6; every other blockType falls
		// to index 7.
		if (this.blockType == types[0])
			newBlockType = types[4];
		else if (this.blockType == types[1])
			newBlockType = types[5];
		else if (this.blockType == types[2])
			newBlockType = types[6];
		else  
			newBlockType = types[7];

		ServerManager.TrySetBlock (position, newBlockType, NetworkID.Invalid, true);
	}

	void SetToUnlit() {
		// blockType keeps the type the job was created with, since SetToLit never changes it.
		ServerManager.TrySetBlock (position, blockType, NetworkID.Invalid, true);
	}

	void SetPositionNPC()
	{
		ushort[] types = Types;
		// Both the unlit and the lit type of a facing give the same offset; an unknown type leaves
		// the NPC on the oven.
		if (blockType == types[0] || blockType == types[4])
			positionNPC = position.Add (1, 0, 0);
		else if (blockType == types[1] || blockType == types[5])
			positionNPC = position.Add (-1, 0, 0);
		else if (blockType == types[2] || blockType == types[6])
			positionNPC = position.Add (0, 0, 1);
		else if (blockType == types[3] || blockType == types[7])
			positionNPC = position.Add (0, 0, -1);
		else
			positionNPC = position;
	}
}
