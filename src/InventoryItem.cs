using System;
using Welremex;
using Welremex.JSON;

/// <summary>
/// A stack of one item type: the type index and how many. Type 0 with amount 0 is the empty stack.
/// In JSON a stack is its type's name and its amount: { "type": "planks", "amount": 4 }.
/// </summary>
public struct InventoryItem
{
	public static readonly InventoryItem Empty = new InventoryItem(0, 0);

	public static readonly Func<InventoryItem, int> FuncGetAmount = (item) => item.Amount;
	/// <summary>The fuel value of the whole stack.</summary>
	public static readonly Func<InventoryItem, float> FuncGetFuelValue = (item) => ItemTypes.GetFuelValue(item.Type) * item.Amount;
	/// <summary>The weight of the whole stack.</summary>
	public static readonly Func<InventoryItem, float> FuncGetWeight = (item) => ItemTypes.GetWeight(item.Type) * item.Amount;
	public static readonly Func<InventoryItem, InventoryItem, bool> FuncTypeEquals = (a, b) => a.Type == b.Type;

	public ushort Type { get; }
	public int Amount { get; }

	public InventoryItem(ushort type, int amount) {
		Type = type;
		Amount = amount;
	}

	/// <summary>Reads the type (ushort) and the amount (int), the layout ToBytes writes.</summary>
	public InventoryItem(ByteReader reader) {
		Type = reader.ReadU16();
		Amount = reader.ReadS32();
	}

	public void ToBytes(ByteBuilder builder) {
		builder.Write(Type);
		builder.Write(Amount);
	}

	public JSONNode GetJSON() {
		return new JSONNode(NodeType.Object).SetAs("type", ItemTypes.IndexLookup.GetName(Type)).SetAs("amount", Amount);
	}

	public static implicit operator JSONNode(InventoryItem item) {
		return item.GetJSON();
	}

	public static explicit operator InventoryItem(JSONNode node) {
		return new InventoryItem(ItemTypes.IndexLookup.GetIndex(node.GetAs<string>("type")), node.GetAs<int>("amount"));
	}

	public static InventoryItem operator +(InventoryItem item, int amount) {
		return new InventoryItem(item.Type, item.Amount + amount);
	}

	public static InventoryItem operator -(InventoryItem item, int amount) {
		return new InventoryItem(item.Type, item.Amount - amount);
	}

	/// <summary>The stack for that many crafts: 2 planks times 3 gives 6 planks.</summary>
	public static InventoryItem operator *(InventoryItem item, int times) {
		return new InventoryItem(item.Type, item.Amount * times);
	}

	public static bool operator ==(InventoryItem a, InventoryItem b) {
		return a.Type == b.Type && a.Amount == b.Amount;
	}

	public static bool operator !=(InventoryItem a, InventoryItem b) {
		return !(a == b);
	}

	public override bool Equals(object obj) {
		return obj is InventoryItem other && this == other;
	}

	public override int GetHashCode() {
		return (Type << 16) ^ Amount;
	}
}
