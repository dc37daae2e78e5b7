using Welremex;
using Welremex.JSON;


public static class RecipeSmelting
{

  public static RecipeFueled[] AllRecipes;

  public static void ReadRecipes()
  {
    // Smelting uses RecipeFueled so each recipe can carry a fuelPerCraft cost; a failed read
    // leaves AllRecipes unchanged.
    if (Welremex.JSON.JSON.Deserialize ("gamedata/craftingsmelting.json", out JSONNode config, true)) {
      AllRecipes = new RecipeFueled[config.ChildCount];
      int i = 0;
      foreach (JSONNode recipeNode in config.LoopArray()) {
	AllRecipes [i++] = new RecipeFueled (recipeNode);
      }
      Log.Write ("[Initializing] Read {0} smelting recipes", AllRecipes.Length);
    }
  }
}
