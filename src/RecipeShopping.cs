using Welremex;
using Welremex.JSON;

public static class RecipeShopping
{
  public static Recipe[] AllRecipes;

  public static void ReadRecipes()
  {
    // A missing or unreadable file leaves AllRecipes unchanged; shopping recipes are plain Recipe
    // with no fuel cost.
    if (Welremex.JSON.JSON.Deserialize ("gamedata/craftingshopping.json", out JSONNode config, true)) {
      AllRecipes = new Recipe[config.ChildCount];
      int i = 0;
      foreach (JSONNode recipeNode in config.LoopArray()) {
	AllRecipes [i++] = new Recipe (recipeNode);
      }
      Log.Write ("[Initializing] Read {0} shopping recipes", AllRecipes.Length);
    }
  }
}
