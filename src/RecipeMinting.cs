using Welremex;
using Welremex.JSON;


public static class RecipeMinting
{
  public static Recipe[] AllRecipes;

  public static void ReadRecipes()
  {
    // A missing or unreadable file leaves AllRecipes unchanged; minting recipes are plain Recipe
    // with no fuel cost.
    if (Welremex.JSON.JSON.Deserialize ("gamedata/craftingminting.json", out JSONNode config, true)) {
      AllRecipes = new Recipe[config.ChildCount];
      int i = 0;
      foreach (JSONNode recipeNode in config.LoopArray()) {
	AllRecipes [i++] = new Recipe (recipeNode);
      }
      Log.Write ("[Initializing] Read {0} minting recipes", AllRecipes.Length);
    }
  }
}
