/*
 * Stores tracked blocks by position, and per owner by position, and persists them to one JSON file
 * per world and type name. Add and Remove keep both indexes in step. Load reads an object keyed by
 * owner id, holding arrays of block nodes, through the supplied parser. Save writes the same
 * shape, or deletes the file when nothing is tracked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Permissions;
using Welremex;
using Welremex.JSON;

public class BlockTracker<BlockType> where BlockType : TrackedBlock
{
	/// <summary>
	/// Receives the owner id from the object key and one block node; a null result is skipped.
	/// </summary>
	private readonly Func<NetworkID, JSONNode, BlockType> parser;

	private readonly string saveFileFull;

	/// <summary>
	/// SortedList keeps Values indexable in key order, which GetByOwner and the scans rely on.
	/// </summary>
	readonly SortedList<Vector3Int, BlockType> ByPosition = new SortedList<Vector3Int, BlockType>(1);
	readonly SortedList<NetworkID, SortedList<Vector3Int, BlockType>> ByOwnerByPosition = new SortedList<NetworkID, SortedList<Vector3Int, BlockType>>(1);
	public BlockTracker(string typeName, Func<NetworkID, JSONNode, BlockType> parser)
	{
		this.saveFileFull = string.Format("gamedata/savegames/{0}/blocktypes/{1}.json", ServerManager.WorldName, typeName);
		this.parser = parser;
	}

	public int Count => ByPosition.Count;

	/// <summary>
	/// This is the live Values view of the position index, so it changes as blocks are added or
	/// removed.
	/// </summary>
	public IList<BlockType> BorrowedList => ByPosition.Values;

	/// <summary>
	/// SortedList.Add throws on a duplicate key, so a second block at an occupied position throws,
	/// before its owner's list holds it.
	/// </summary>
	public void Add(BlockType block)
	{
		NetworkID owner = block.Owner;
		Vector3Int position = block.KeyLocation;
		ByPosition.Add(block.KeyLocation, block);
		// Blocks with an Invalid owner live only in the position index, so per-owner counts and
		// lookups never see them.
		if (owner != NetworkID.Invalid)
		{
			if (!ByOwnerByPosition.TryGetValue(owner, out var byPosition))
			{
				byPosition = new SortedList<Vector3Int, BlockType>(1);
				ByOwnerByPosition.Add(owner, byPosition);
			}
			byPosition.Add(position, block);
		}
	}

	/// <summary>
	/// An absent position is a no-op. SetInvalid runs last, so anyone still holding the block sees
	/// IsValid false; GetClosest relies on this.
	/// </summary>
	public void Remove(Vector3Int position)
	{
		if (ByPosition.TryGetValue(position, out var b))
		{
			ByPosition.Remove(position);
			NetworkID id = b.Owner;
			if (ByOwnerByPosition.TryGetValue(id, out var byOwner))
			{
				byOwner.Remove(position);
			}
			b.SetInvalid();
		}
	}
	public int GetCount(NetworkID owner)
	{
		if (ByOwnerByPosition.TryGetValue(owner, out var byOwner))
		{
			return byOwner.Count;
		}
		else
		{
			// An owner who has never had a block has no inner list, so this returns 0.
			return 0;
		}
	}
	public bool TryGetAt(Vector3Int position, out BlockType block)
	{
		return ByPosition.TryGetValue(position, out block);
	}
	public BlockType GetByOwner(NetworkID owner)
	{
		if (ByOwnerByPosition.TryGetValue(owner, out var ByPosition) && ByPosition != null && ByPosition.Count > 0)
		{
			// This returns the owner's block with the lowest position in Vector3Int ordering.
			return ByPosition.Values[0];
		}
		return null;
	}
	/// <summary>
	/// Scans the owner's blocks linearly. Because the test is a strict less-than, ties keep the
	/// earlier position, and a rating of float.MaxValue is never chosen. The result is null when
	/// the owner has no blocks or none rates lower.
	/// </summary>
	public BlockType GetByOwnerWhereMinimum(NetworkID owner, Func<BlockType, float> rater)
	{
		if (ByOwnerByPosition.TryGetValue(owner, out var ByPosition) && ByPosition != null && ByPosition.Count > 0)
		{
			int count = ByPosition.Count;
			float minimum_rating = float.MaxValue;
			BlockType minimum_ranked = null;
			for (int i = 0; i < count; i++)
			{
				BlockType tracked = ByPosition.Values[i];
				float rating = rater(tracked);
				if (rating < minimum_rating)
				{
					minimum_ranked = tracked;
					minimum_rating = rating;
				}
			}
			return minimum_ranked;
		}
		return null;
	}
	/// <summary>
	/// Checks every tracked position of any owner and returns true on the first whose difference
	/// from position has MaxPartAbs at most maxDistance.
	/// </summary>
	public bool ContainsBlockWithinDistanceByAxis(Vector3Int position, int maxDistance)
	{
		var keys = ByPosition.Keys;
		for (int i = 0; i < ByPosition.Count; i++)
		{
			if ((position - keys[i]).MaxPartAbs <= maxDistance)
			{
				return true;
			}
		}
		return false;
	}
	public bool Contains(Vector3Int position)
	{
		return ByPosition.ContainsKey(position);
	}
	/// <summary>
	/// Appends each owned block's data in position order; an unknown owner writes nothing.
	/// </summary>
	public void CopyData(NetworkID owner, ByteBuilder builder)
	{
		if (ByOwnerByPosition.TryGetValue(owner, out var ByPosition))
		{
			for (int i = 0; i < ByPosition.Count; i++)
			{
				var value = ByPosition.Values[i];
				value.CopyData(builder);
			}
		}
	}

	public void Load()
	{
		// A missing or unreadable file, or a null root, leaves the tracker as it was.
		if (!JSON.Deserialize(saveFileFull, out var loadedTypeNode, false))
		{
			return;
		}
		if (loadedTypeNode == null)
		{
			return;
		}
		foreach (var jroot in loadedTypeNode.LoopObject())
		{
			NetworkID.TryParse(jroot.Key, out NetworkID id);
			foreach (var child in jroot.Value.LoopArray())
			{
				var parsed = parser(id, child);
				if (parsed != null)
				{
					// A position repeated in the file makes Add throw, because the position index
					// is a SortedList.
					Add(parsed);
				}
			}
		}
	}
	public void Save()
	{
		// With nothing tracked, the file is deleted rather than written as an empty object.
		if (ByPosition.Count > 0)
		{
			var saveNode = new JSONNode(NodeType.Object);
			foreach (var kvp in ByPosition)
			{
				// Each block is saved inside its own try, so a failing block is logged and skipped
				// while the rest are still written.
				try
				{
					string ownerkey = kvp.Value.Owner.ToString();
					if (!saveNode.GetChild(ownerkey, out var array))
					{
						array = new JSONNode(NodeType.Array);
						saveNode.SetChild(ownerkey, array);
					}
					JSONNode toAdd = kvp.Value.GetJSON();
					// Blocks whose GetJSON returns null are left out of the file.
					if (toAdd != null)
					{
						array.Add(toAdd);
					}

				}
				catch (Exception e)
				{
					Log.WriteError("[Error] Exception in saving blocktypes of type {0}: \n {1}", typeof(BlockType), e);
				}
			}
			JSON.Serialize(saveFileFull, saveNode);
		}
		else
		{
			File.Delete(saveFileFull);
		}
	}
}
