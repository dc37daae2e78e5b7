/*
 * Loads the crafting recipe list from gamedata/crafting.json into AllRecipes, sized to the node's
 * child count; if deserialization fails, AllRecipes keeps its previous value.
 */
using Welremex;
using Welremex.JSON;

public static class RecipeCraftingStatic{

	public static RecipeCrafting[] AllRecipes;

	public static void ReadRecipes()
	{
		if (Welremex.JSON.JSON.Deserialize ("gamedata/crafting.json", out JSONNode config, true)) {
			AllRecipes = new RecipeCrafting[config.ChildCount];
			int i = 0;
			foreach (JSONNode recipeNode in config.LoopArray()) {
				AllRecipes [i++] = new RecipeCrafting (recipeNode);
			}
			Log.Write ("[Initializing] Read {0} crafting recipes", AllRecipes.Length);
		}
	}
}
