using System.Collections.Generic;
using Welremex;
using Welremex.Extensions;
using Welremex.JSON;

/// <summary>
/// The goods of one owner's colony, one stack per type in the order the types first came in. The
/// client addresses stacks by that order (grab by index), so every change marks the pile dirty and
/// SendDirtyStockpiles sends it again.
/// </summary>
public class Stockpile
{
	private static readonly Dictionary<NetworkID, Stockpile> stockpiles = new Dictionary<NetworkID, Stockpile>();

	private readonly NetworkID owner;
	private readonly List<InventoryItem> items = new List<InventoryItem>();
	private bool isDirty;

	private Stockpile(NetworkID owner)
	{
		this.owner = owner;
	}

	public NetworkID Owner { get { return owner; } }

	/// <summary>
	/// Never returns null: an owner without a pile gets a new one holding the world's initial
	/// stockpile.
	/// </summary>
	public static Stockpile GetStockPile(NetworkID owner)
	{
		if (!stockpiles.TryGetValue(owner, out Stockpile stockpile))
		{
			stockpile = new Stockpile(owner);
			List<InventoryItem> initial = ServerManager.WorldSettings.InitialStockpile;
			for (int i = 0; i < initial.Count; i++)
			{
				stockpile.Add(initial[i]);
			}
			stockpiles[owner] = stockpile;
		}
		return stockpile;
	}

	public static bool TryGetStockpile(NetworkID owner, out Stockpile stockpile)
	{
		return stockpiles.TryGetValue(owner, out stockpile);
	}

	public static void LoadInitial(bool isNew, string initialSettingsType)
	{
		Inventory.LoadInitial(isNew, initialSettingsType, "InitialStockpile", ServerManager.WorldSettings.InitialStockpile);
	}

	/// <summary>
	/// Gives owner the saved pile (an array of items) in place of any pile it had.
	/// </summary>
	public static void Load(NetworkID owner, JSONNode array)
	{
		Stockpile stockpile = new Stockpile(owner);
		foreach (JSONNode child in array.LoopArray())
		{
			stockpile.Add((InventoryItem)child);
		}
		stockpiles[owner] = stockpile;
	}

	public void SerializeToJSON(JSONNode array)
	{
		for (int i = 0; i < items.Count; i++)
		{
			array.Add(items[i]);
		}
	}

	public int AmountContained(ushort type)
	{
		int index = IndexOf(type);
		return index < 0 ? 0 : items[index].Amount;
	}

	/// <summary>
	/// Returns false, adding nothing, for type 0 or an amount below 1.
	/// </summary>
	public bool Add(ushort type, int amount)
	{
		if (type == 0 || amount < 1)
		{
			return false;
		}
		int index = IndexOf(type);
		if (index < 0)
		{
			items.Add(new InventoryItem(type, amount));
		}
		else
		{
			items[index] = items[index] + amount;
		}
		isDirty = true;
		return true;
	}

	public bool Add(InventoryItem item)
	{
		return Add(item.Type, item.Amount);
	}

	/// <summary>
	/// Removes the whole amount, or nothing and returns false when the pile holds less. A stack
	/// that reaches 0 leaves the list.
	/// </summary>
	public bool Remove(InventoryItem item)
	{
		int index = IndexOf(item.Type);
		if (index < 0 || items[index].Amount < item.Amount)
		{
			return false;
		}
		TakeAt(index, item.Amount);
		return true;
	}

	public bool TryGetOneItem(ushort type)
	{
		return Remove(new InventoryItem(type, 1));
	}

	/// <summary>
	/// The summed food value of every item in the pile.
	/// </summary>
	public float TotalFood
	{
		get
		{
			float total = 0f;
			for (int i = 0; i < items.Count; i++)
			{
				total += ItemTypes.GetFoodValue(items[i].Type) * items[i].Amount;
			}
			return total;
		}
	}

	/// <summary>
	/// Eats food items one at a time, first stacks first, adding each item's food value to food
	/// until food reaches amount. Returns false when the food runs out first; what was eaten by then
	/// stays eaten and counted in food.
	/// </summary>
	public bool TryRemoveFood(ref float food, float amount)
	{
		int index = 0;
		while (food < amount)
		{
			while (index < items.Count && ItemTypes.GetFoodValue(items[index].Type) <= 0f)
			{
				index++;
			}
			if (index >= items.Count)
			{
				return false;
			}
			food += ItemTypes.GetFoodValue(items[index].Type);
			// When the last item of a stack is eaten, the next stack slides into index.
			TakeAt(index, 1);
		}
		return true;
	}

	/// <summary>
	/// Moves fuel items worth at least fuel into inventory, whole items only, first stacks first.
	/// Moves nothing and returns false when the pile holds less fuel than that.
	/// </summary>
	public bool TryTransferFuel(float fuel, NPC.NPCInventory inventory)
	{
		if (items.Sum(InventoryItem.FuncGetFuelValue) < fuel)
		{
			return false;
		}
		int index = 0;
		// The index check only guards against float rounding in the sums.
		while (fuel > 0f && index < items.Count)
		{
			InventoryItem item = items[index];
			float value = ItemTypes.GetFuelValue(item.Type);
			if (value <= 0f)
			{
				index++;
				continue;
			}
			// For example, 5 fuel at 2 per item takes 3 items.
			int count = System.Math.Min(item.Amount, (int)System.Math.Ceiling(fuel / value));
			inventory.Add(item.Type, count);
			fuel -= count * value;
			TakeAt(index, count);
		}
		return true;
	}

	/// <summary>
	/// The owner's closest crate, or invalidPos when the owner has none.
	/// </summary>
	public Vector3Int ClosestCrate(Vector3Int position)
	{
		return StockpileBlockTracker.GetClosest(owner, position);
	}

	/// <summary>
	/// Sends the owner the whole pile: the stack count, then each stack.
	/// </summary>
	public void SendUpdate()
	{
		isDirty = false;
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write((ushort)ClientMessageType.StockpileUpdate);
			builder.Write(items.Count);
			for (int i = 0; i < items.Count; i++)
			{
				items[i].ToBytes(builder);
			}
			NetworkWrapper.Send(builder.ToArray(), owner);
		}
	}

	/// <summary>
	/// Sends each pile changed since it was last sent; an owner who is not connected asks for it
	/// on joining.
	/// </summary>
	public static void SendDirtyStockpiles()
	{
		foreach (KeyValuePair<NetworkID, Stockpile> pair in stockpiles)
		{
			if (pair.Value.isDirty)
			{
				pair.Value.SendUpdate();
			}
		}
	}

	/// <summary>
	/// The client put its dragged items (type, amount) into the pile; it now drags nothing.
	/// </summary>
	public void ClientAdd(ByteReader data)
	{
		Add(new InventoryItem(data));
		SendGrabbing(InventoryItem.Empty);
	}

	/// <summary>
	/// The client put items into the pile (type, amount) and drags the second item (type, amount)
	/// from now on.
	/// </summary>
	public void ClientAddWithCallback(ByteReader data)
	{
		InventoryItem toAdd = new InventoryItem(data);
		InventoryItem newDragged = new InventoryItem(data);
		Add(toAdd);
		SendGrabbing(newDragged);
	}

	/// <summary>
	/// The client takes up to amount from the stack at index (int, int); it is sent what it got,
	/// the empty item for an index past the end.
	/// </summary>
	public void ClientGrab(ByteReader data)
	{
		int index = data.ReadS32();
		int amount = data.ReadS32();
		InventoryItem grabbed = InventoryItem.Empty;
		if (index >= 0 && index < items.Count && amount > 0)
		{
			grabbed = new InventoryItem(items[index].Type, System.Math.Min(amount, items[index].Amount));
			TakeAt(index, grabbed.Amount);
		}
		SendGrabbing(grabbed);
	}

	private void SendGrabbing(InventoryItem dragged)
	{
		using (ByteBuilder builder = ByteBuilder.Get())
		{
			builder.Write((ushort)ClientMessageType.SetGrabbingItems);
			dragged.ToBytes(builder);
			NetworkWrapper.Send(builder.ToArray(), owner);
		}
	}

	private int IndexOf(ushort type)
	{
		for (int i = 0; i < items.Count; i++)
		{
			if (items[i].Type == type)
			{
				return i;
			}
		}
		return -1;
	}

	private void TakeAt(int index, int amount)
	{
		if (items[index].Amount > amount)
		{
			items[index] = items[index] - amount;
		}
		else
		{
			items.RemoveAt(index);
		}
		isDirty = true;
	}
}
