using System.Collections.Generic;
using Welremex;
using Welremex.JSON;

/// <summary>
/// The items one player carries. The client owns the layout: it sends its whole inventory, slot by
/// slot with empty slots included, and gets back what it sent last.
/// </summary>
public class Inventory
{
	private static readonly Dictionary<NetworkID, Inventory> inventories = new Dictionary<NetworkID, Inventory>();

	private readonly List<InventoryItem> items = new List<InventoryItem>();

	/// <summary>
	/// The inventory message: the slot count, then each slot. A player seen for the first time gets
	/// the world's initial inventory.
	/// </summary>
	public static byte[] GetBytes(NetworkID id)
	{
		if (!inventories.TryGetValue(id, out Inventory inventory))
		{
			inventory = new Inventory();
			inventory.items.AddRange(ServerManager.WorldSettings.InitialInventory);
			inventories[id] = inventory;
		}
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write((ushort)ClientMessageType.InventoryUpdate);
			builder.Write(inventory.items.Count);
			for (int i = 0; i < inventory.items.Count; i++)
			{
				inventory.items[i].ToBytes(builder);
			}
			return builder.ToArray();
		}
	}

	/// <summary>
	/// Replaces the player's inventory with the one the client sent, in the layout GetBytes writes.
	/// </summary>
	public static void Update(NetworkID id, ByteReader data)
	{
		Inventory inventory = new Inventory();
		int count = data.ReadS32();
		for (int i = 0; i < count; i++)
		{
			inventory.items.Add(new InventoryItem(data));
		}
		inventories[id] = inventory;
	}

	/// <summary>
	/// Empties every slot, as on death.
	/// </summary>
	public static void Clear(NetworkID id)
	{
		if (inventories.TryGetValue(id, out Inventory inventory))
		{
			for (int i = 0; i < inventory.items.Count; i++)
			{
				inventory.items[i] = InventoryItem.Empty;
			}
		}
	}

	public static void LoadInitial(bool isNew, string initialSettingsType)
	{
		LoadInitial(isNew, initialSettingsType, "InitialInventory", ServerManager.WorldSettings.InitialInventory);
	}

	/// <summary>
	/// A new world fills initial from the array named key of
	/// gamedata/settings/initialsettings/{type}.json (no type: "normal"); WorldSettings then saves
	/// it with the world. An existing world keeps the one in its settings.json.
	/// </summary>
	public static void LoadInitial(bool isNew, string initialSettingsType, string key, List<InventoryItem> initial)
	{
		if (!isNew)
		{
			return;
		}
		initial.Clear();
		string file = string.Format("gamedata/settings/initialsettings/{0}.json", initialSettingsType ?? "normal");
		if (JSON.Deserialize(file, out JSONNode node, true) && node.GetChild(key, out JSONNode array))
		{
			foreach (JSONNode child in array.LoopArray())
			{
				initial.Add((InventoryItem)child);
			}
		}
	}

	public static bool TryGetInventory(NetworkID id, out Inventory inventory)
	{
		return inventories.TryGetValue(id, out inventory);
	}

	/// <summary>
	/// Adds every slot, empty ones too, to array.
	/// </summary>
	public void SaveJSON(JSONNode array)
	{
		for (int i = 0; i < items.Count; i++)
		{
			array.Add(items[i]);
		}
	}

	public static void Load(NetworkID id, JSONNode array)
	{
		Inventory inventory = new Inventory();
		foreach (JSONNode child in array.LoopArray())
		{
			inventory.items.Add((InventoryItem)child);
		}
		inventories[id] = inventory;
	}
}
