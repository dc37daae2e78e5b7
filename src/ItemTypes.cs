using System;
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;

/// <summary>
/// The item and block types, read from gamedata/types.json (an object: type name to its
/// properties). Index 0 is air. A saved world keeps the indices it was made with: the lookup is
/// stored in its save folder and read back on load.
/// </summary>
public static class ItemTypes
{
	const string TypesFile = "gamedata/types.json";
	const string AirName = "air";

	/// <summary>
	/// One type as read from the types file. Defaults: solid, no base needed, not fertile, no
	/// parent, no NPC limit, no fuel or food value, a weight of 1, printed by its name, no
	/// sounds, and removing it gives one of itself.
	/// </summary>
	public class ItemTypeRaw
	{
		public string name;
		public ushort ItemIndex;
		public string ParentType;
		public int NPCLimit = int.MaxValue;
		public bool IsSolid = true;
		public bool NeedsBase;
		public bool IsFertile;
		public float FuelValue;
		public float FoodValue;
		public float Weight = 1f;
		public string NamePrintable;
		public string OnPlaceAudio;
		public string OnRemoveAudio;
		public List<ItemTypeDrops> OnRemove;
		JSONNode onRemoveNode;

		/// <summary> node is null for a type the saved lookup holds but the types file no longer has. </summary>
		public ItemTypeRaw(string name, ushort index, JSONNode node) {
			this.name = name;
			ItemIndex = index;
			NamePrintable = name;
			if (node == null) {
				return;
			}
			ParentType = Get(node, "parentType", ParentType);
			NPCLimit = Get(node, "npcLimit", NPCLimit);
			IsSolid = Get(node, "isSolid", IsSolid);
			NeedsBase = Get(node, "needsBase", NeedsBase);
			IsFertile = Get(node, "isFertile", IsFertile);
			FuelValue = Get(node, "fuelValue", FuelValue);
			FoodValue = Get(node, "foodValue", FoodValue);
			Weight = Get(node, "weight", Weight);
			NamePrintable = Get(node, "printName", NamePrintable);
			OnPlaceAudio = Get(node, "onPlaceAudio", OnPlaceAudio);
			OnRemoveAudio = Get(node, "onRemoveAudio", OnRemoveAudio);
			node.GetChild("onRemove", out onRemoveNode);
		}

		static T Get<T>(JSONNode node, string key, T fallback) {
			T value;
			return node.TryGetAs(key, out value) ? value : fallback;
		}

		/// <summary> Reads the drops once every name has an index; with no "onRemove" the type drops itself. </summary>
		internal void ResolveDrops() {
			OnRemove = new List<ItemTypeDrops>();
			if (onRemoveNode == null) {
				OnRemove.Add(new ItemTypeDrops(ItemIndex, 1, 1.0));
				return;
			}
			foreach (JSONNode drop in onRemoveNode.LoopArray()) {
				OnRemove.Add(new ItemTypeDrops(IndexLookup.GetIndex(drop.GetAs<string>("type")), Get(drop, "amount", 1), Get(drop, "chance", 1.0)));
			}
		}
	}

	/// <summary> What removing a block gives: item, with the chance (0 to 1) of getting it. </summary>
	public struct ItemTypeDrops
	{
		public InventoryItem item;
		public double chance;

		public ItemTypeDrops(ushort type, int amount, double chance) {
			item = new InventoryItem(type, amount);
			this.chance = chance;
		}
	}

	/// <summary> Name to index and back. </summary>
	public static class IndexLookup
	{
		internal static Dictionary<string, ushort> indices = new Dictionary<string, ushort>();
		internal static List<string> names = new List<string>();

		/// <summary> Throws KeyNotFoundException for a name that is no type. </summary>
		public static ushort GetIndex(string name) {
			return indices[name];
		}

		public static bool TryGetIndex(string name, out ushort index) {
			return indices.TryGetValue(name, out index);
		}

		public static string GetName(ushort index) {
			return names[index];
		}
	}

	/// <summary> Called for each type once all types are read, in index order. </summary>
	public static List<Action<ItemTypeRaw>> OnProcessType = new List<Action<ItemTypeRaw>>();

	/// <summary> Indexed by type. </summary>
	public static bool[] Solids = new bool[0];

	static ItemTypeRaw[] types = new ItemTypeRaw[0];

	/// <summary>
	/// Reads the types file. A new world numbers the types in file order (air first); a saved
	/// world takes the indices from its stored lookup and appends types added since. The lookup is
	/// then stored in the world's save folder.
	/// </summary>
	public static void ReadTypes(string worldName, bool isNew) {
		string lookupFile = string.Format("gamedata/savegames/{0}/indexlookup.json", worldName);
		JSONNode typesNode = JSON.Deserialize(TypesFile);

		IndexLookup.indices.Clear();
		IndexLookup.names.Clear();
		AddName(AirName);
		JSONNode savedLookup;
		if (!isNew && JSON.Deserialize(lookupFile, out savedLookup, false)) {
			foreach (JSONNode name in savedLookup.LoopArray()) {
				AddName(name.GetAs<string>());
			}
		}
		foreach (KeyValuePair<string, JSONNode> pair in typesNode.LoopObject()) {
			AddName(pair.Key);
		}

		types = new ItemTypeRaw[IndexLookup.names.Count];
		Solids = new bool[types.Length];
		for (ushort i = 0; i < types.Length; i++) {
			string name = IndexLookup.names[i];
			JSONNode node;
			typesNode.GetChild(name, out node);
			types[i] = new ItemTypeRaw(name, i, node);
			Solids[i] = types[i].IsSolid;
		}
		for (int i = 0; i < types.Length; i++) {
			types[i].ResolveDrops();
		}

		JSONNode lookup = new JSONNode(NodeType.Array);
		for (int i = 1; i < IndexLookup.names.Count; i++) {
			lookup.Add(new JSONNode(NodeType.Value).SetAs(IndexLookup.names[i]));
		}
		JSON.Serialize(lookupFile, lookup);
		Log.Write("[Initializing] Read {0} item types", types.Length);

		for (int i = 0; i < types.Length; i++) {
			for (int j = 0; j < OnProcessType.Count; j++) {
				OnProcessType[j](types[i]);
			}
		}
	}

	static void AddName(string name) {
		if (!IndexLookup.indices.ContainsKey(name)) {
			IndexLookup.indices[name] = (ushort)IndexLookup.names.Count;
			IndexLookup.names.Add(name);
		}
	}

	/// <summary> Writes the lookup for a client: the count, then each name in index order. </summary>
	public static void WriteIndexLookup(ByteBuilder builder) {
		builder.Write((ushort)IndexLookup.names.Count);
		for (int i = 0; i < IndexLookup.names.Count; i++) {
			builder.Write(IndexLookup.names[i]);
		}
	}

	public static bool NeedsBase(ushort type) {
		return types[type].NeedsBase;
	}

	/// <summary> Whether crops and saplings grow on it. </summary>
	public static bool IsFertile(ushort type) {
		return types[type].IsFertile;
	}

	public static float GetFuelValue(ushort type) {
		return types[type].FuelValue;
	}

	public static float GetFoodValue(ushort type) {
		return types[type].FoodValue;
	}

	/// <summary> How much of an NPC's carrying capacity one item takes. </summary>
	public static float GetWeight(ushort type) {
		return types[type].Weight;
	}

	public static string GetNamePrintable(ushort type) {
		return types[type].NamePrintable;
	}

	/// <summary> The sound key played when the type is placed; null for none. </summary>
	public static string OnAudioPlace(ushort type) {
		return types[type].OnPlaceAudio;
	}

	/// <summary> The sound key played when the type is removed; null for none. </summary>
	public static string OnAudioRemove(ushort type) {
		return types[type].OnRemoveAudio;
	}

	/// <summary> What removing the type gives. The list is shared: read it, don't change it. </summary>
	public static List<ItemTypeDrops> RemovalItems(ushort type) {
		return types[type].OnRemove;
	}
}
