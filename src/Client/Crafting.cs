/*
 * Loads crafting recipes from gamedata/crafting.json. Each recipe can check, take and describe the
 * inventory items it requires. Recipes stay null until ReadRecipes has run. Items are stored by
 * type name and amount, and are resolved to item indices through ItemTypes.IndexLookup on each
 * use.
 */
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;
using Welremex.UI.Localization;

public static class Crafting
{
	private static Recipe[] All;
	private const string resultLine = "result";
	private const string requirementLine = "requires";

	public static void ReadRecipes()
	{
		JSONNode node;
		if (JSON.Deserialize("gamedata/crafting.json", out node, true))
		{
			// One list is reused for every recipe; the Recipe constructor copies it, so clearing
			// it for the next recipe does not affect earlier ones.
			List<InventoryItemString> requirements = new List<InventoryItemString>(3);
			All = new Recipe[node.ChildCount];

			int i = 0;
			foreach (JSONNode recipeLine in node.LoopArray())
			{
				requirements.Clear();

				JSONNode results = recipeLine["results"];
				JSONNode requires = recipeLine[requirementLine];

				foreach (JSONNode requirement in requires.LoopArray())
				{
					requirements.Add((InventoryItemString)requirement);
				}

				// Only the first entry of "results" is kept as the recipe's output.
				All[i++] = new Recipe((InventoryItemString)results[0], requirements);
			}

			Log.Write("[Initializing] Read {0} recipes", All.Length);
		}
	}

	public static IEnumerable<Recipe> Recipes
	{
		get { return All; }
	}

	public class Recipe
	{
		private readonly List<InventoryItemString> requirements;
		private readonly InventoryItemString output;

		public Recipe(InventoryItemString output, List<InventoryItemString> requirementsSource)
		{
			this.output = output;
			// The copy is required because the caller clears and refills the source list.
			requirements = new List<InventoryItemString>(requirementsSource);
		}

		public InventoryItem Output
		{
			get { return new InventoryItem(ItemTypes.IndexLookup.GetIndex(output.Type), output.Amount); }
		}

		public bool HasRequirements
		{
			get
			{
				for (int i = 0; i < requirements.Count; i++)
				{
					// Inventory.Contains returns the held count, which must reach the required
					// amount for every requirement.
					if (Inventory.Contains(ItemTypes.IndexLookup.GetIndex(requirements[i].Type)) < requirements[i].Amount)
					{
						return false;
					}
				}

				return true;
			}
		}

		public bool TakeRequirementsFromInventory()
		{
			for (int i = 0; i < requirements.Count; i++)
			{
				// Stops at the first requirement for which Subtract reports false.
				if (!Inventory.Subtract(ItemTypes.IndexLookup.GetIndex(requirements[i].Type), requirements[i].Amount))
				{
					return false;
				}
			}

			return true;
		}

		public int TakeRequirementsFromInventoryStacked()
		{
			// Takes the smallest number of crafts that each requirement covers. With 7 planks
			// needing 2 and 5 nails needing 1, that is min(3,5)=3. It stays int.MaxValue only when
			// there are no requirements.
			int result = int.MaxValue;
			for (int i = 0; i < requirements.Count; i++)
			{
				int has = Inventory.Contains(ItemTypes.IndexLookup.GetIndex(requirements[i].Type));
				int required = requirements[i].Amount;
				result = Math.Min(has/required, result);
			}

			if (result == int.MaxValue || result < 1)
			{
				return 0;
			}

			// Limits crafts so the total output fits in one stack. With output 4, 3 crafts and a
			// max stack of 10, min(12,10)/4 gives 2.
			result = Math.Min(output.Amount*result, ItemTypes.MaxStack(ItemTypes.IndexLookup.GetIndex(output.Type)))/output.Amount;

			for (int i = 0; i < requirements.Count; i++)
			{
				// Each requirement is scaled by the number of crafts before it is subtracted.
				InventoryItemString requirement = requirements[i]*result;
				Inventory.Subtract(ItemTypes.IndexLookup.GetIndex(requirement.Type), requirement.Amount);
			}

			return result;
		}

		public string GetRequirementsString()
		{
			string toReturn = string.Empty;

			var and = Locale.GetTranslation("popup.inventory.tooltip.and");
			// Two requirements are joined with the translated "and", and three with a comma and
			// then "and". Other counts reach the last return, where toReturn is still empty.
			if (requirements.Count == 0)
			{
				return Locale.GetTranslation("popup.inventory.tooltip.needs");
			}
			else if (requirements.Count == 1)
			{
				return Locale.GetTranslation("popup.inventory.tooltip.needs") + GetRequirementString(requirements[0]);
			}
			else if (requirements.Count == 2)
			{
				return string.Format("{0}{1} {2} {3}",
					Locale.GetTranslation("popup.inventory.tooltip.needs"),
					GetRequirementString(requirements[0]),
					and,
					GetRequirementString(requirements[1]));
			}
			else if (requirements.Count == 3)
			{
				return string.Format("{0}{1}, {2} {3} {4}",
					Locale.GetTranslation("popup.inventory.tooltip.needs"),
					GetRequirementString(requirements[0]),
					GetRequirementString(requirements[1]),
					and,
					GetRequirementString(requirements[2]));
			}
			return Locale.GetTranslation("popup.inventory.tooltip.needs") + toReturn;
		}

		private string GetRequirementString(InventoryItemString item)
		{
			var itemIndex = ItemTypes.IndexLookup.GetIndex(item.Type);
			bool hasEnough = Inventory.Contains(itemIndex) >= item.Amount;
			// The amount is shown only when it is above 1, and the name is wrapped in red color
			// markup when the inventory holds too few.
			if (item.Amount > 1)
			{
				if (hasEnough)
				{
					return string.Format("{0} ({1})", Locale.GetTypeTranslation(itemIndex), item.Amount);
				}
				return string.Format("<color=red>{0} ({1})</color>", Locale.GetTypeTranslation(itemIndex), item.Amount);
			}

			if (hasEnough)
			{
				return Locale.GetTypeTranslation(itemIndex);
			}
			return string.Format("<color=red>{0}</color>", Locale.GetTypeTranslation(itemIndex));
		}

		private string GetTranslation(string type)
		{
			return Locale.GetTypeTranslation(ItemTypes.IndexLookup.GetIndex(type));
		}
	}
}
