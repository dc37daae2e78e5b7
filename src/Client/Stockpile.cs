/*
 * Keeps the client's copy of the player's stockpile and the stack the player is dragging, and
 * talks to the server about both. The dragged stack moves between two states. In the Dragging
 * state it changes locally through SetDragging and ClearDragging. Add, AddWithCallback and
 * SendGrabDragging send a request and switch to WaitingServer, and SetGrabbingItems applies the
 * server's reply and switches back. LoadFromBytes replaces the whole list from a server update and
 * refreshes the menu, food and arrow counts.
 */
using System;
using System.Collections.Generic;
using Welremex;

using ColonySurvival.Client.UI.Ingame;

public static class Stockpile
{
	public static int Count
	{
		get { return spots.Count; }
	}

	public static bool IsDraggingQueued
	{
		get { return DraggingState == EDraggingState.WaitingServer; }
	}

    /// <summary>
    /// While a request is pending this returns the empty default item, so the held stack disappears
    /// until the server answers.
    /// </summary>
    public static InventoryItem DraggedItems
    {
        get
        {
            return DraggingState == EDraggingState.Dragging ? Dragging : default(InventoryItem);
        }
    }

	public static void Add(ushort type, int amount)
	{
		if (amount > 0 & type > 0)
		{
			SendAddition(type, amount);
			DraggingState = EDraggingState.WaitingServer;
		}
	}

	/// <summary>
	/// For a non-empty toAdd, the server adds it and replies with newDraggedOnSuccess as the new
	/// dragged item, which SetGrabbingItems then applies. Otherwise nothing is sent: the swap
	/// happens locally and the state stays as it was.
	/// </summary>
	public static void AddWithCallback(InventoryItem toAdd, InventoryItem newDraggedOnSuccess)
	{
		if (toAdd.Amount > 0 && toAdd.Type > 0)
		{
			DraggingState = EDraggingState.WaitingServer;
			using (var stream = ByteBuilder.Get())
			{
				stream.Write((ushort)NetworkData.EClientRequestType.RequestConvertDraggingAdd);
				stream.Write(toAdd.Type);
				stream.Write(toAdd.Amount);

				stream.Write(newDraggedOnSuccess.Type);
				stream.Write(newDraggedOnSuccess.Amount);
				ClientWrapper.Send(stream.ToArray());
			}
		}
		else
		{
			Dragging = newDraggedOnSuccess;
		}
	}

    public static void Add(InventoryItem item)
    {
        Add(item.Type, item.Amount);
    }

    /// <summary>
    /// Indices follow the order of the last LoadFromBytes, and this is the order the index in
    /// SendGrabDragging refers to on the server.
    /// </summary>
    public static InventoryItem GetAt(int index)
    {
        return spots[index];
    }

    public static void ClearDragging()
    {
        if (DraggingState == EDraggingState.Dragging)
        {
            Dragging = default(InventoryItem);
        }
        else
        {
            Log.WriteWarning("Attempted to clear dragging while state wasn't dragging; it was: " + DraggingState);
        }
    }

	public static void SetDragging(InventoryItem spot)
	{
		if (DraggingState == EDraggingState.Dragging)
		{
			Dragging = spot;
		}
		else
		{
		    Log.WriteWarning("Attempted set dragging to spot while state was wrong: " + DraggingState);
		}
	}
	

	public static void LoadFromBytes(ByteReader data)
	{
		spots.Clear();
		// The update is a signed 32-bit stack count followed by that many items.
		int amount = data.ReadS32();
		spots.Capacity = amount;
		
        for (int i = 0; i < amount; i++)
        {
            InventoryItem item = new InventoryItem(data);
            if (item.Type == BlockTypes.Builtin.BuiltinBlocks.Flax)
            {
                SteamManager.StatsManager.SetStat("StockpileFlax", item.Amount);
            }
            else if (item.Type == BlockTypes.Builtin.BuiltinBlocks.GoldCoin)
            {
                SteamManager.StatsManager.SetStat("StockpileCoinsGold", item.Amount);
            }
            else if (item.Type == BlockTypes.Builtin.BuiltinBlocks.Snow)
            {
                SteamManager.StatsManager.SetStat("StockpileSnow", item.Amount);
            }
            else if (item.Type == BlockTypes.Builtin.BuiltinBlocks.CoatedPlanks)
            {
                SteamManager.StatsManager.SetStat("StockpileCoatedPlanks", item.Amount);
            }

            spots.Add(item);
        }

		InventoryStockpileMenu.Refresh();

		FirstPersonData.SetFoodCount(spots.Sum(InventoryItem.FuncGetFoodValue));
		// Only the amounts of spots matched by FuncTypeEquals against the Arrow item are summed,
		// so a stack of 30 arrows gives 30; the 1 is only the value being compared.
		FirstPersonData.SetArrowCount(spots.SumWhere(InventoryItem.FuncTypeEquals, new InventoryItem(BlockTypes.Builtin.BuiltinBlocks.Arrow, 1), InventoryItem.FuncGetAmount));
	}

	public static void RequestServer()
	{
		// Returns to Dragging with an empty item before asking for the pile. A reply to an earlier
		// request then arrives outside WaitingServer, and SetGrabbingItems rejects it with a
		// warning.
		DraggingState = EDraggingState.Dragging;
		Dragging = new InventoryItem();
		using (var stream = ByteBuilder.Get())
		{
			stream.Write((ushort)NetworkData.EClientRequestType.RequestStockpile);
			ClientWrapper.Send(stream.ToArray());
		}
	}

	public static void SendGrabDragging(int index, int amount)
	{
		DraggingState = EDraggingState.WaitingServer;
		using (var stream = ByteBuilder.Get())
		{
			stream.Write((ushort)NetworkData.EClientRequestType.RequestDraggingGrab);
			stream.Write(index);
			stream.Write(amount);
			ClientWrapper.Send(stream.ToArray());
		}
	}
	
	public static void SetGrabbingItems(ByteReader data)
	{
		// A reply is accepted only while a request is pending, and the item read from it replaces
		// whatever was held.
		if (DraggingState == EDraggingState.WaitingServer)
		{
            Dragging = new InventoryItem(data);
			DraggingState = EDraggingState.Dragging;
			InventoryMenu.UpdateDragged();
		}
		else
		{
			Log.WriteWarning("Received 'grabbing items' from server, but wasn't expecting it!");
		}
	}
	private static void SendAddition(ushort type, int amount)
	{
		using (var stream = ByteBuilder.Get())
		{
			stream.Write((ushort)NetworkData.EClientRequestType.RequestAdd);
			stream.Write(type);
			stream.Write(amount);
			ClientWrapper.Send(stream.ToArray());
		}
	}

	private enum EDraggingState
	{
		Invalid,
		Dragging,
		WaitingServer
	}
	
    static InventoryItem Dragging;
	/// <summary>
	/// Starts in the Dragging state with the default item, so SetDragging and ClearDragging work
	/// before any request is sent.
	/// </summary>
	private static EDraggingState DraggingState = EDraggingState.Dragging;
	private static readonly List<InventoryItem> spots = new List<InventoryItem>();
}
