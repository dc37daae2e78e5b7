/*
 * Keeps per-player overrides of item limits and sends them to clients. Lookups go through
 * PlayerLookup and fall back to ItemTypesServer.GetLimit when a player or an item has no override.
 * The SendLimits methods pair each recipe with the limit of its first result type and encode the
 * list with GetLimitBytes into one message. GetJSONArray and LoadJSONArray turn a player's
 * overrides into arrays of type/amount items and back for saving.
 */
using System;
using System.Collections.Generic;
using BlockTypes;
using Welremex.JSON;
using Welremex.Chatting;
using Welremex;

public static class RecipeLimits
{
	const ushort LimitsMessageType = 23;
	/// <summary>
	/// Upper bound on any stored limit, applied both by SetLimit and when loading from JSON.
	/// </summary>
	const int MaxLimit = 2000000000;

	/// <summary>
	/// A player gets an entry only through SetLimit or LoadJSONArray; everyone else uses the item
	/// defaults.
	/// </summary>
	static Dictionary<NetworkID, PlayerLimits> PlayerLookup = new Dictionary<NetworkID, PlayerLimits>();

	public static int GetLimit(NetworkID ID, ushort type)
	{
		if (PlayerLookup.TryGetValue (ID, out PlayerLimits limits))
		{
			return limits[type];
		}
		return ItemTypesServer.GetLimit (type);
	}

	/// <summary>
	/// Removes the player's override for one item so the default applies again; does nothing for a
	/// player without an entry.
	/// </summary>
	public static void ResetLimit(NetworkID ID, ushort type)
	{
		if (PlayerLookup.TryGetValue (ID, out PlayerLimits limits))
		{
			limits.Reset(type);
		}
	}

	public static void SetLimit(NetworkID ID, ushort type, int limit)
	{
		// Clamps first, then rejects negatives: 2147483647 becomes 2000000000 and is stored, while
		// -5 triggers the chat reply and nothing is stored.
		limit = Welremex.Math.Min(limit, MaxLimit);
		if (limit < 0)
		{
			Chat.Send (ID, "Can't set limit to lower than zero", ChatSenderType.Server);
			return;
		}
		//create if doesn't exist
		if (!PlayerLookup.TryGetValue (ID, out PlayerLimits limits)) {
			PlayerLookup [ID] = limits = new PlayerLimits ();
		}
		limits [type] = limit;
	}

	/// <summary>
	/// Shared buffer reused by every send; each send clears it first, so its contents hold only
	/// until the next send.
	/// </summary>
	static readonly List<Limit> FoundLimitsToSend = new List<Limit>();

	public static void SendLimitsCrafting(NetworkID id)
	{
		FoundLimitsToSend.Clear ();
		foreach (RecipeCrafting recipe in RecipeCraftingStatic.AllRecipes) {
			// Unlike SendLimitsGeneric, only recipes that NPCs can craft are included here.
			if (recipe.CanNPCCraft) {
				Limit limit;
				limit.recipe = recipe;
				limit.amount = GetLimit (id, recipe.Results [0].Type);
				FoundLimitsToSend.Add (limit);
			}
		}
		byte[] message = GetLimitBytes (FoundLimitsToSend, LimitsMessageType);
		NetworkWrapper.Send (message, id);
	}

	public static void SendLimitsBaking(NetworkID id)
	{
		SendLimitsGeneric (id, RecipeBaking.AllRecipes);
	}

	public static void SendLimitsSmelting(NetworkID id)
	{
		SendLimitsGeneric (id, RecipeSmelting.AllRecipes);
	}

	public static void SendLimitsMinting(NetworkID id)
	{
		SendLimitsGeneric (id, RecipeMinting.AllRecipes);
	}

	public static void SendLimitsShopping(NetworkID id)
	{
		SendLimitsGeneric (id, RecipeShopping.AllRecipes);
	}

	private static void SendLimitsGeneric(NetworkID id, Recipe[] recipes)
	{
		FoundLimitsToSend.Clear ();
		for (int i = 0; i < recipes.Length; i++)
		{
			Recipe recipe = recipes [i];
			Limit limit;
			limit.recipe = recipe;
			limit.amount = GetLimit (id, recipe.Results [0].Type);
			FoundLimitsToSend.Add (limit);
		}
		NetworkWrapper.Send (GetLimitBytes (FoundLimitsToSend, LimitsMessageType), id);
	}

	/// <summary>
	/// Layout: message type, limit count, then for each limit the requirement count and
	/// requirements, the result count and results, and finally the limit amount.
	/// </summary>
	static byte[] GetLimitBytes(List<Limit> limits, ushort messageType)
	{
		using (ByteBuilder builder = ByteBuilder.Get ()) {
			builder.Write (messageType);
			builder.Write (limits.Count);
			for (int i = 0; i < limits.Count; i++) {
				Limit limit = limits [i];
				Recipe recipe = limit.recipe;
				int amount = limit.amount;

				builder.Write (recipe.Requirements.Count);
				for (int j = 0; j < recipe.Requirements.Count; j++) {
					recipe.Requirements [j].ToBytes (builder);
				}
				builder.Write (recipe.Results.Count);
				for (int j = 0; j < recipe.Results.Count; j++) {
					recipe.Results [j].ToBytes (builder);
				}
				builder.Write (amount);
			}
			// The byte array is taken before the builder is disposed at the end of the using
			// block.
			return builder.ToArray ();
		}
	}

	public static bool ShouldSaveFor(NetworkID ID)
	{
		// True only for a player with at least one stored override.
		return PlayerLookup.TryGetValue (ID, out PlayerLimits limits) && limits.Count > 0;
	}

	public static JSONNode GetJSONArray(NetworkID ID)
	{
		if (!PlayerLookup.TryGetValue (ID, out PlayerLimits limits)) {
			// A player without an entry yields null rather than an empty array.
			return null;
		}
		JSONNode ret = new JSONNode (NodeType.Array);
		limits.AddToJSON (ret);
		return ret;
	}

	public static void LoadJSONArray(NetworkID ID, JSONNode arrayNode)
	{
		if (!PlayerLookup.TryGetValue (ID, out PlayerLimits limits)) {
			limits = new PlayerLimits ();
			PlayerLookup [ID] = limits;
		}
		// Loaded values merge into any existing overrides rather than replacing them, and are
		// clamped to MaxLimit.
		limits.AddFromJSON (arrayNode);
	}

	class PlayerLimits
	{
		readonly Dictionary<ushort, int> Limits = new Dictionary<ushort, int>();

		public int this[ushort key] {
			get
			{
				// A missing key falls back to the item's default limit without adding an entry, so
				// Count counts only explicit overrides.
				return Limits.TryGetValue (key, out int ret) ? ret : ItemTypesServer.GetLimit (key);
			}
			set
			{
				Limits [key] = value;
			}
		}

		public int Count
		{
			get
			{
				return Limits.Count;
			}
		}

		public void AddToJSON(JSONNode node)
		{
			foreach (KeyValuePair<ushort, int> keyval in Limits) {
				// Each override is written as an InventoryItem whose type is the item and whose
				// amount is the limit.
				node.Add (new InventoryItem (keyval.Key, keyval.Value));
			}
		}

		public void AddFromJSON(JSONNode node)
		{
			foreach (JSONNode n in node.LoopArray()) {
				InventoryItem item =  (InventoryItem)n;
				this [item.Type] = Welremex.Math.Min (item.Amount, MaxLimit);
			}
		}

		public void Reset(ushort type)
		{
			Limits.Remove (type);
		}
	}

	struct Limit
	{
		public int amount;
		public Recipe recipe;
	}
}
