/*
 * Keeps an NPC's carried items as a list of stacks with a weight capacity, loaded from and saved
 * to a JSON object holding a "capacity" value and stacks under keys "0", "1" and so on. Each
 * change to the list is followed by RecalculateUsedCapacity, so UsedCapacity and Full reflect the
 * summed stack weights, while Count and TotalFuel are summed again on every read. Items come in
 * through the Add overloads, which merge into an existing stack, and leave through the Take, fuel,
 * dump and single-item methods.
 */
using System.Collections.Generic;
using Welremex.Extensions;

namespace NPC
{
  public class NPCInventory
  {
    private float capacity;
    /// <summary>
    /// Cached sum of stack weights; only RecalculateUsedCapacity writes it.
    /// </summary>
    private float usedCapacity;
    private readonly List<InventoryItem> inventory = new List<InventoryItem>(1);

    #region Creation / Refresh / Capacity
    public NPCInventory(Welremex.JSON.JSONNode node)
    {
      this.capacity = node["capacity"].GetAs<float>();
      int i = 0;
      Welremex.JSON.JSONNode child;
      // Reads children "0", "1" and onward in order and stops at the first missing key, so keys
      // must run consecutively from zero, as GetJSON writes them.
      while (node.GetChild(i.ToString(), out child))
      {
        this.inventory.Add((InventoryItem)child);
        i++;
      }
      this.RecalculateUsedCapacity();
    }
    /// <summary>
    /// Starts with an empty list, so UsedCapacity stays 0 until the first Add.
    /// </summary>
    public NPCInventory(float capacity)
    {
      this.SetCapacity(capacity);
    }
    /// <summary>
    /// Counts as full once the used weight reaches the capacity, e.g. capacity 10 with used 10 is
    /// full.
    /// </summary>
    public bool Full { get { return this.UsedCapacity >= this.capacity; } }
    public float Capacity { get { return this.capacity; } }
    public float UsedCapacity { get { return this.usedCapacity; } }

    /// <summary>
    /// Returns the total amount of all items.
    /// </summary>
    public int Count { get { return this.inventory.Sum(InventoryItem.FuncGetAmount); } }

    /// <summary>
    /// Returns sum of the fuel value of all items.
    /// </summary>
    public float TotalFuel { get { return this.inventory.Sum(InventoryItem.FuncGetFuelValue); } }

    private void RecalculateUsedCapacity() { this.usedCapacity = this.inventory.Sum(InventoryItem.FuncGetWeight); }
    #endregion Creation / Refresh / Capacity

    #region Usage
    /// <summary>
    /// Removes all remaining fuel from inventory without checking fuel value.
    /// </summary>
    public void ClearFuel()
    {
      int index = 0;
      while (index < this.inventory.Count)
      {
        // The index only advances when nothing was removed, because RemoveAt shifts the next stack
        // into the current slot.
        if (ItemTypes.GetFuelValue(this.inventory[index].Type) > 0f)
          this.inventory.RemoveAt(index);
        else
          ++index;
      }
      this.RecalculateUsedCapacity();
    }
    /// <summary>
    /// Removes items with sum of fuel value = given fuel value
    /// </summary>
    public void TakeFuel(float fuelValue)
    {
      // Draws only from the stack with the highest FuncGetFuelValue, taking the requested fuel
      // divided by that type's per-unit fuel, rounded, with at least one unit; e.g. a request of 6
      // against per-unit 2 takes 3 units, and a stack holding 3 or fewer is removed outright.
      int index = this.inventory.FindIndexWhereMax(InventoryItem.FuncGetFuelValue);
      if (index < 0) return;
      InventoryItem inventoryItem = this.inventory[index];
      float unitFuelValue = ItemTypes.GetFuelValue(inventoryItem.Type);
      // A stack with no per-unit fuel is left untouched.
      if (unitFuelValue > 0f)
      {
        int units = Welremex.Math.Max(1, Welremex.Math.RoundToInt(fuelValue / unitFuelValue));
        if (units >= inventoryItem.Amount)
          this.inventory.RemoveAt(index);
        else
          this.inventory[index] = inventoryItem - units;
      }
      this.RecalculateUsedCapacity();
    }
    public void Take(List<InventoryItem> list)
    {
      for (int index = 0; index < list.Count; ++index)
        this.Take(list[index]);
    }
    public void Take(InventoryItem item)
    {
      for (int index = 0; index < this.inventory.Count; ++index)
      {
        InventoryItem inventoryItem = this.inventory[index];
        if (inventoryItem.Type == item.Type)
        {
          // A stack that would fall below one is removed rather than kept at zero or a negative
          // amount, e.g. holding 3 and taking 5 removes it.
          if (inventoryItem.Amount - item.Amount < 1)
          {
            this.inventory.RemoveAt(index);
            this.RecalculateUsedCapacity();
          }
          else
          {
            this.inventory[index] = new InventoryItem(item.Type, inventoryItem.Amount - item.Amount);
            this.RecalculateUsedCapacity();
          }
        }
      }
    }
    public void Add(List<ItemTypes.ItemTypeDrops> list)
    {
      for (int index = 0; index < list.Count; ++index)
      {
        // Each drop is rolled on its own and added when the roll is at or below its chance.
        if (Welremex.Random.NextDouble() <= list[index].chance)
          this.Add(list[index].item);
      }
    }
    public void Add(List<InventoryItem> list)
    {
      for (int index = 0; index < list.Count; ++index)
        this.Add(list[index]);
    }
    public void Add(ushort type, int amount) { this.Add(new InventoryItem(type, amount)); }
    public void Add(InventoryItem item)
    {
      // Type 0 and amounts below one are ignored, so this method stores no empty stack.
      if (item.Type == 0 || item.Amount < 1) return;
      int index = this.inventory.FindIndexWhere(InventoryItem.FuncTypeEquals, item);
      // A stack matched by FuncTypeEquals grows by the added amount through the item's + operator;
      // otherwise the item becomes a new stack.
      if (index >= 0)
        this.inventory[index] = this.inventory[index] + item.Amount;
      else
        this.inventory.Add(item);
      this.RecalculateUsedCapacity();
    }
    public bool TryGetOneItem(ushort type)
    {
      // The probe item of amount 1 only supplies the type to match.
      int index = this.inventory.FindIndexWhere(InventoryItem.FuncTypeEquals, new InventoryItem(type, 1));
      if (index < 0) return false;
      InventoryItem inventoryItem = this.inventory[index];
      if (inventoryItem.Amount > 1)
        this.inventory[index] = inventoryItem - 1;
      else
        this.inventory.RemoveAt(index);
      this.RecalculateUsedCapacity();
      return true;
    }
    /// <summary>
    /// Removes and returns the whole first stack that has a fuel value, or a default InventoryItem
    /// when none does.
    /// </summary>
    public InventoryItem GetFuel()
    {
      for (int index = 0; index < this.inventory.Count; ++index)
      {
        InventoryItem inventoryItem = this.inventory[index];
        if (ItemTypes.GetFuelValue(inventoryItem.Type) > 0f)
        {
          this.inventory.RemoveAt(index);
          this.RecalculateUsedCapacity();
          return inventoryItem;
        }
      }
      return new InventoryItem();
    }
    #endregion Usage

    #region Saveing / Loading
    public Welremex.JSON.JSONNode GetJSON()
    {
      // Writes the layout the JSON constructor reads: the capacity plus one child per non-empty
      // stack.
      Welremex.JSON.JSONNode jsonNode = new Welremex.JSON.JSONNode(Welremex.JSON.NodeType.Object).SetAs("capacity", this.capacity);
      int written = 0;
      for (int index = 0; index < this.inventory.Count; ++index)
      {
        // Empty entries are skipped and not counted in written, so keys stay
        // consecutive for the loading constructor.
        if (this.inventory[index].Type != 0 && this.inventory[index].Amount > 0)
        {
          jsonNode[written.ToString()] = this.inventory[index].GetJSON();
          ++written;
        }
      }
      return jsonNode;
    }
    public void SetCapacity(float capacity) { this.capacity = capacity; }
    #endregion Saveing / Loading

    #region Misc
    public int GetAmount(ushort type)
    {
      return this.inventory.SumWhere(InventoryItem.FuncTypeEquals, new InventoryItem(type, 1), InventoryItem.FuncGetAmount);
    }
    public void Dump(NPCInventory other)
    {
      // The other inventory merges each stack through Add, which checks no capacity and drops type
      // 0 or empty stacks; this inventory is then emptied.
      other.Add(this.inventory);
      this.inventory.Clear();
      this.RecalculateUsedCapacity();
    }
    /// <summary>
    /// Moves stacks into the pile from the end of the list and stops at the first one the pile
    /// refuses. Returns 0 when nothing moved, 1 when some stacks moved before a refusal, and 2 when
    /// the list ended up empty, including an inventory that was already empty.
    /// </summary>
    public int TryDump(Stockpile pile)
    {
      bool movedAny = false;
      while (this.inventory.Count > 0)
      {
        InventoryItem inventoryItem = this.inventory[this.inventory.Count - 1];
        if (!pile.Add(inventoryItem.Type, inventoryItem.Amount))
        {
          // Nothing was removed, so the cached weight needs no refresh.
          if (!movedAny) return 0;
          this.RecalculateUsedCapacity();
          return 1;
        }
        this.inventory.RemoveAt(this.inventory.Count - 1);
        movedAny = true;
      }
      this.RecalculateUsedCapacity();
      return 2;
    } 
    #endregion Misc
  }
}
