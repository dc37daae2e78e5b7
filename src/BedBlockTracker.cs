/*
 * Keeps each two-cell bed consistent in the world and records every placed bed per owner in a
 * BlockTracker. OnAdd places the foot cell next to a head block according to its facing. On
 * success it records the bed and sends the owner a new count; otherwise, on the main thread, it
 * clears the head and refunds one Bed item to the stockpile. OnRemove clears the partner cell of
 * whichever half was removed and drops the record stored at the head cell. Load restores saved
 * beds and registers Save to run on quit.
 */
using System;
using NPC;
using Welremex;
using Welremex.JSON;
using Welremex.Threading;

//This is everything required to track beds.
public static class BedBlockTracker
{
	/// <summary>
	/// The parser yields null for a null node, and BlockTracker.Load skips null results, so an
	/// empty entry in the save file adds no bed.
	/// </summary>
	static BlockTracker<BedBlock> tracker = new BlockTracker<BedBlock>("bedblock", (owner, node) => node == null ? null : new BedBlock(owner, node));

	/// <summary>
	/// A nonzero type is refused when the cell reads as occupied; any type is refused when the
	/// cell can't be written (its chunk not loaded).
	/// </summary>
	static bool SetBlockHelper(Vector3Int position, ushort newType)
	{
		// Clearing a cell (type 0) skips the occupancy check, so OnRemove can erase a bed half
		// whatever reads there.
		if (newType != 0 && World.TryGetTypeAt(position, out var t) && t != 0)
		{
			return false;
		}
		if (!World.TrySetTypeAt(position, newType))
		{
			return false;
		}
		// Clients are told of the change only after the world write has succeeded.
		ServerManager.SendBlockChange(position, newType);
		return true;
	}
	public static void OnAdd(Vector3Int position, ushort type, NetworkID id)
	{
		bool placed;
		// Each head facing puts the matching end one cell along its axis. For example, BedHeadXP
		// at (5,10,5) puts BedEndXN at (6,10,5). Any other type returns without tracking anything.
		if (type == BlockTypes.Builtin.BuiltinBlocks.BedHeadXP)
		{
			placed = SetBlockHelper(position.Add(1, 0, 0), BlockTypes.Builtin.BuiltinBlocks.BedEndXN);
		}
		else if (type == BlockTypes.Builtin.BuiltinBlocks.BedHeadXN)
		{
			placed = SetBlockHelper(position.Add(-1, 0, 0), BlockTypes.Builtin.BuiltinBlocks.BedEndXP);
		}
		else if (type == BlockTypes.Builtin.BuiltinBlocks.BedHeadZP)
		{
			placed = SetBlockHelper(position.Add(0, 0, 1), BlockTypes.Builtin.BuiltinBlocks.BedEndZN);
		}
		else if (type == BlockTypes.Builtin.BuiltinBlocks.BedHeadZN)
		{
			placed = SetBlockHelper(position.Add(0, 0, -1), BlockTypes.Builtin.BuiltinBlocks.BedEndZP);
		}
		else
		{
			return;
		}
		if (placed)
		{
			// The bed is tracked only when both halves exist. The owner's count is sent
			// afterwards, so it already includes this bed.
			tracker.Add(new BedBlock(position, id, type));
			SendCount(id);
			return;
		}
		// If the foot could not be placed, the head is removed and the Bed item is given back to
		// the owner's stockpile. This is queued to the main thread, and nothing is tracked.
		ThreadManager.InvokeOnMainThread(() =>
		{
			ServerManager.SetBlock(position, 0, NetworkID.Invalid, true);
			Stockpile stockpile = Stockpile.GetStockPile(id);
			stockpile.Add(BlockTypes.Builtin.BuiltinBlocks.Bed, 1);
		});
	}
	public static bool TryGet(Vector3Int position, out BedBlock block)
	{
		return tracker.TryGetAt(position, out block);
	}
	public static void Load()
	{
		tracker.Load();
		Log.Write("[Initializing] Loaded {0} Bedblocks.", tracker.Count);

		General.Application.OnQuit(0, tracker.Save, "Saving bedblocks");

	}
	public static void OnRemove(Vector3Int position, ushort type)
	{
		// A removed head clears its end only if the neighbouring cell still holds the matching
		// end, so an unrelated block there is left alone.
		if (type == BlockTypes.Builtin.BuiltinBlocks.BedHeadXP)
		{
			if (World.TryGetTypeAt(position.Add(1, 0, 0), out var otherType) && otherType == BlockTypes.Builtin.BuiltinBlocks.BedEndXN)
			{
				SetBlockHelper(position.Add(1, 0, 0), 0);
			}
		}
		else if (type == BlockTypes.Builtin.BuiltinBlocks.BedHeadXN)
		{
			if (World.TryGetTypeAt(position.Add(-1, 0, 0), out var otherType) && otherType == BlockTypes.Builtin.BuiltinBlocks.BedEndXP)
			{
				SetBlockHelper(position.Add(-1, 0, 0), 0);
			}
		}
		else if (type == BlockTypes.Builtin.BuiltinBlocks.BedHeadZP)
		{
			if (World.TryGetTypeAt(position.Add(0, 0, 1), out var otherType) && otherType == BlockTypes.Builtin.BuiltinBlocks.BedEndZN)
			{
				SetBlockHelper(position.Add(0, 0, 1), 0);
			}
		}
		else if (type == BlockTypes.Builtin.BuiltinBlocks.BedHeadZN)
		{
			if (World.TryGetTypeAt(position.Add(0, 0, -1), out var otherType) && otherType == BlockTypes.Builtin.BuiltinBlocks.BedEndZP)
			{
				SetBlockHelper(position.Add(0, 0, -1), 0);
			}
		}
		else if (type == BlockTypes.Builtin.BuiltinBlocks.BedEndXP)
		{
			// For an end half, position is moved onto the head cell so the lookup below finds the
			// record. For example, BedEndXP at (4,0,0) looks for BedHeadXN at (5,0,0). The move
			// happens even when the head is gone.
			position = position.Add(1, 0, 0);
			if (World.TryGetTypeAt(position, out var otherType) && otherType == BlockTypes.Builtin.BuiltinBlocks.BedHeadXN)
			{
				SetBlockHelper(position, 0);
			}
		}
		else if (type == BlockTypes.Builtin.BuiltinBlocks.BedEndXN)
		{
			position = position.Add(-1, 0, 0);
			if (World.TryGetTypeAt(position, out var otherType) && otherType == BlockTypes.Builtin.BuiltinBlocks.BedHeadXP)
			{
				SetBlockHelper(position, 0);
			}
		}
		else if (type == BlockTypes.Builtin.BuiltinBlocks.BedEndZP)
		{
			position = position.Add(0, 0, 1);
			if (World.TryGetTypeAt(position, out var otherType) && otherType == BlockTypes.Builtin.BuiltinBlocks.BedHeadZN)
			{
				SetBlockHelper(position, 0);
			}
		}
		else if (type == BlockTypes.Builtin.BuiltinBlocks.BedEndZN)
		{
			position = position.Add(0, 0, -1);
			if (World.TryGetTypeAt(position, out var otherType) && otherType == BlockTypes.Builtin.BuiltinBlocks.BedHeadZP)
			{
				SetBlockHelper(position, 0);
			}
		}
		else
		{
			return;
		}
		// The record may be missing, for example when the head never got its foot. The count goes
		// to the record's owner, since this method receives no owner.
		if (tracker.TryGetAt(position, out var block))
		{
			tracker.Remove(position);
			SendCount(block.Owner);
		}
	}
	public static BedBlock GetClosest(NetworkID networkID, Vector3Int positionStockpileBase)
	{
		// Used or invalid beds rate float.MaxValue, which never passes the strict minimum test, so
		// they are never returned. Others rate by squared distance from positionStockpileBase. The
		// result is null when no free, valid bed exists.
		return tracker.GetByOwnerWhereMinimum(networkID, (bed) => bed.IsUsed || !bed.IsValid ? float.MaxValue : (positionStockpileBase - bed.KeyLocation).SqrMagnitude);
	}
	public static void SendCount(NetworkID owner)
	{
		var player = Players.GetPlayer(owner);
		// Disconnected players are sent nothing.
		if (!player.IsConnected) return;
		using var byteBuilder = ByteBuilder.Get();
		// The message is the id 19 followed by the owner's bed count.
		byteBuilder.Write((ushort)19);
		byteBuilder.Write(tracker.GetCount(owner));
		NetworkWrapper.Send(byteBuilder.ToArray(), player);
	}
	public static int GetCount(NetworkID owner)
	{
		return tracker.GetCount(owner);
	}
}
