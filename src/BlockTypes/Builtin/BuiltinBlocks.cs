/*
 * Gives the server's code fixed item-type indices for the blocks and items it handles by name.
 * Each field calls ItemTypes.IndexLookup.GetIndex once, when the class is first touched, and is
 * then read as a plain ushort. The fields fall into groups: ground and tools, trees, crop growth
 * stages, bed parts, and ovens and furnaces in four facings, both unlit and lit.
 */
namespace BlockTypes.Builtin
{
	/// <summary>
	/// The indices of the item types the server's code names, looked up by name in
	/// ItemTypes.IndexLookup on first use; so first use must come after ItemTypes.ReadTypes.
	/// </summary>
	public static class BuiltinBlocks
	{
		/// <summary>
		/// Each lookup runs once in the static initializer, so a type list reloaded afterwards does
		/// not update these values.
		/// </summary>
		public static readonly ushort Dirt = ItemTypes.IndexLookup.GetIndex("dirt");
		public static readonly ushort InfiniteStone = ItemTypes.IndexLookup.GetIndex("infinitestone");
		public static readonly ushort PickAxe = ItemTypes.IndexLookup.GetIndex("pickaxe");

		public static readonly ushort Log = ItemTypes.IndexLookup.GetIndex("log");
		public static readonly ushort LogTemperate = ItemTypes.IndexLookup.GetIndex("logtemperate");
		public static readonly ushort Leaves = ItemTypes.IndexLookup.GetIndex("leaves");
		public static readonly ushort LeavesTemperate = ItemTypes.IndexLookup.GetIndex("leavestemperate");
		/// <summary>
		/// This field is looked up under the key "sappling" as written, so renaming the field does
		/// not change which type it finds.
		/// </summary>
		public static readonly ushort Sapling = ItemTypes.IndexLookup.GetIndex("sappling");

		/// <summary>
		/// Wheat has three stage fields. Flax has one field for the plant itself and two for its
		/// stages.
		/// </summary>
		public static readonly ushort WheatStage1 = ItemTypes.IndexLookup.GetIndex("wheatstage1");
		public static readonly ushort WheatStage2 = ItemTypes.IndexLookup.GetIndex("wheatstage2");
		public static readonly ushort WheatStage3 = ItemTypes.IndexLookup.GetIndex("wheatstage3");
		public static readonly ushort Flax = ItemTypes.IndexLookup.GetIndex("flax");
		public static readonly ushort FlaxStage1 = ItemTypes.IndexLookup.GetIndex("flaxstage1");
		public static readonly ushort FlaxStage2 = ItemTypes.IndexLookup.GetIndex("flaxstage2");

		/// <summary>
		/// Bed comes with eight directional parts: a head and an end for each of x+, x-, z+ and z-.
		/// The suffix in each field name matches its key.
		/// </summary>
		public static readonly ushort Bed = ItemTypes.IndexLookup.GetIndex("bed");
		public static readonly ushort BedHeadXP = ItemTypes.IndexLookup.GetIndex("bedheadx+");
		public static readonly ushort BedHeadXN = ItemTypes.IndexLookup.GetIndex("bedheadx-");
		public static readonly ushort BedHeadZP = ItemTypes.IndexLookup.GetIndex("bedheadz+");
		public static readonly ushort BedHeadZN = ItemTypes.IndexLookup.GetIndex("bedheadz-");
		public static readonly ushort BedEndXP = ItemTypes.IndexLookup.GetIndex("bedendx+");
		public static readonly ushort BedEndXN = ItemTypes.IndexLookup.GetIndex("bedendx-");
		public static readonly ushort BedEndZP = ItemTypes.IndexLookup.GetIndex("bedendz+");
		public static readonly ushort BedEndZN = ItemTypes.IndexLookup.GetIndex("bedendz-");

		/// <summary>
		/// Each facing has an unlit and a lit field with the same suffix, so OvenUnlitXP pairs with
		/// OvenLitXP.
		/// </summary>
		public static readonly ushort OvenUnlitXP = ItemTypes.IndexLookup.GetIndex("ovenx+");
		public static readonly ushort OvenUnlitXN = ItemTypes.IndexLookup.GetIndex("ovenx-");
		public static readonly ushort OvenUnlitZP = ItemTypes.IndexLookup.GetIndex("ovenz+");
		public static readonly ushort OvenUnlitZN = ItemTypes.IndexLookup.GetIndex("ovenz-");
		public static readonly ushort OvenLitXP = ItemTypes.IndexLookup.GetIndex("ovenlitx+");
		public static readonly ushort OvenLitXN = ItemTypes.IndexLookup.GetIndex("ovenlitx-");
		public static readonly ushort OvenLitZP = ItemTypes.IndexLookup.GetIndex("ovenlitz+");
		public static readonly ushort OvenLitZN = ItemTypes.IndexLookup.GetIndex("ovenlitz-");

		/// <summary>
		/// These follow the same naming scheme as the ovens: four facings, each unlit and lit.
		/// </summary>
		public static readonly ushort FurnaceUnlitXP = ItemTypes.IndexLookup.GetIndex("furnacex+");
		public static readonly ushort FurnaceUnlitXN = ItemTypes.IndexLookup.GetIndex("furnacex-");
		public static readonly ushort FurnaceUnlitZP = ItemTypes.IndexLookup.GetIndex("furnacez+");
		public static readonly ushort FurnaceUnlitZN = ItemTypes.IndexLookup.GetIndex("furnacez-");
		public static readonly ushort FurnaceLitXP = ItemTypes.IndexLookup.GetIndex("furnacelitx+");
		public static readonly ushort FurnaceLitXN = ItemTypes.IndexLookup.GetIndex("furnacelitx-");
		public static readonly ushort FurnaceLitZP = ItemTypes.IndexLookup.GetIndex("furnacelitz+");
		public static readonly ushort FurnaceLitZN = ItemTypes.IndexLookup.GetIndex("furnacelitz-");

		// An explicit static constructor keeps the lookups from running before the first use.
		static BuiltinBlocks() {
		}
	}
}
