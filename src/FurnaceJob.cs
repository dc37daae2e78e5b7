using Welremex;
using Welremex.JSON;
using BlockTypes.Builtin;
using NPC;

/// <summary>
/// The oven's twin for a placed furnace: its NPC brings ingredients and fuel from the stockpile
/// and smelts the smelting recipes the stockpile still needs, one craft per tick.
/// </summary>
public class FurnaceJob : OvenJob
{
	public FurnaceJob(Vector3Int position, ushort type, NetworkID id, int npcID) : base(position, type, id, npcID) {
	}

	public FurnaceJob(NetworkID owner, JSONNode node) : base(owner, node) {
	}

	public override NPCType NeedsNPCType { get { return NPCType.Smelter; } }
	protected override RecipeFueled[] Recipes { get { return RecipeSmelting.AllRecipes; } }
	protected override ushort[] Types { get { return new ushort[] { BuiltinBlocks.FurnaceUnlitXP, BuiltinBlocks.FurnaceUnlitXN, BuiltinBlocks.FurnaceUnlitZP, BuiltinBlocks.FurnaceUnlitZN, BuiltinBlocks.FurnaceLitXP, BuiltinBlocks.FurnaceLitXN, BuiltinBlocks.FurnaceLitZP, BuiltinBlocks.FurnaceLitZN }; } }
}
