using NPC;
using Welremex;
using Welremex.JSON;
using UnityEngine;
using BlockTypes.Builtin;
using Vector3Int = Welremex.Vector3Int;

/// <summary>
/// The farmers' twin for trees: plants saplings on the field row and cuts the trees they grow
/// into, carrying the wood (and the saplings the leaves drop) to the stockpile. Trees stand on
/// every third cell in x and z, so the crowns (one block around the trunk) do not overlap.
/// </summary>
public class ForesterAreaJob : AreaJob
{
	const int Spacing = 3;

	private bool shouldDumpInventory;

	public ForesterAreaJob(Bounds box, NetworkID id, int npcID)
	{
		this.InitializeAreaJob(new Vector3Int(box.min), new Vector3Int(box.max), id, npcID);
		// Only a freshly placed job lays dirt under the field, so saplings have fertile ground.
		base.SetLayer(BuiltinBlocks.Dirt, -1);
	}

	public ForesterAreaJob(NetworkID owner, JSONNode node)
	{
		this.InitializeAreaJob(owner, node);
	}

	public override float TimeBetweenJobs { get { return 2f; } }

	public override NPCType NeedsNPCType { get { return NPCType.Forester; } }

	public override bool NeedsItems { get { return this.shouldDumpInventory; } }

	public override void TakeItems(ref NPCBase.NPCState state)
	{
		base.TakeItems(ref state);
		this.shouldDumpInventory = false;
	}

	/// <summary>
	/// Works the cell picked by CalculateSubPosition: plants a sapling on air (from the NPC's own
	/// inventory first, then the stockpile), cuts a grown tree, and only waits beside anything else.
	/// positionSub is reset each time, so the next JobLocation read picks a new cell.
	/// </summary>
	public override void Do(ref NPCBase.NPCState state)
	{
		if (base.CheckTime())
		{
			state.JobIsDone = true;
			if (this.positionSub.IsValid)
			{
				ushort type;
				if (World.TryGetTypeAt(this.positionSub, out type))
				{
					if (type == 0)
					{
						if (!(state.Inventory.TryGetOneItem(BuiltinBlocks.Sapling) ||
							usedNPC.Colony.UsedStockpile.TryGetOneItem(BuiltinBlocks.Sapling)))
						{
							state.SetIndicator(NPCIndicatorType.MissingItem, 2f, BuiltinBlocks.Sapling);
							base.OverrideCooldown(2.0);
							shouldDumpInventory = (state.Inventory.UsedCapacity > 0f);
						}
						else
						{
							ServerManager.TrySetBlockUser(this.positionSub, BuiltinBlocks.Sapling, NetworkID.Invalid);
							state.SetCooldown(1.0);
							base.OverrideCooldown(1.0);
							shouldDumpInventory = false;
						}
					}
					else if (IsLog(type))
					{
						CutTree(this.positionSub, ref state);
						state.SetCooldown(3.0);
						base.OverrideCooldown(3.0);
						// A whole tree is a load: it goes to the stockpile before the next cell.
						shouldDumpInventory = (state.Inventory.UsedCapacity > 0f);
					}
					else
					{
						// A growing sapling, or something in the way.
						state.SetCooldown(5.0);
						shouldDumpInventory = (state.Inventory.UsedCapacity > 0f);
					}
				}
				this.positionSub = Vector3Int.invalidPos;
			}
		}
	}

	/// <summary>
	/// Takes the crown first (leaves within one block of the trunk, from its foot to one above its
	/// top), then the trunk from the top down, adding each block's drops to the NPC's inventory.
	/// Cutting the logs first would let the leaves decay without drops.
	/// </summary>
	void CutTree(Vector3Int foot, ref NPCBase.NPCState state)
	{
		int height = 0;
		ushort type;
		while (World.TryGetTypeAt(foot.Add(0, height, 0), out type) && IsLog(type))
		{
			height++;
		}
		for (int y = height; y >= 0; y--)
		{
			for (int x = -1; x <= 1; x++)
			{
				for (int z = -1; z <= 1; z++)
				{
					Vector3Int leaf = foot.Add(x, y, z);
					if (World.TryGetTypeAt(leaf, out type) && ItemTypesServer.TypeHasParentOfType(type, BuiltinBlocks.Leaves))
					{
						Harvest(leaf, type, ref state);
					}
				}
			}
		}
		for (int y = height - 1; y >= 0; y--)
		{
			Vector3Int log = foot.Add(0, y, 0);
			if (World.TryGetTypeAt(log, out type) && IsLog(type))
			{
				Harvest(log, type, ref state);
			}
		}
	}

	void Harvest(Vector3Int position, ushort type, ref NPCBase.NPCState state)
	{
		// Drops are added only when removing the block succeeded.
		if (ServerManager.TrySetBlockUser(position, 0, NetworkID.Invalid))
		{
			state.Inventory.Add(ItemTypes.RemovalItems(type));
		}
	}

	static bool IsLog(ushort type)
	{
		return ItemTypesServer.TypeHasParentOfType(type, BuiltinBlocks.Log);
	}

	/// <summary>
	/// Walks the tree cells of the field row as a serpentine, like the farmers. A grown tree wins at
	/// once, and so does the first empty cell when the stockpile has saplings. Otherwise the first
	/// empty cell is used, and with nothing to do a random tree cell gives the NPC a place to stand.
	/// </summary>
	public override void CalculateSubPosition()
	{
		bool hasSaplings = usedNPC.Colony.UsedStockpile.AmountContained(BuiltinBlocks.Sapling) > 0;
		bool backwards = false;
		int zLast = positionMin.z + (positionMax.z - positionMin.z) / Spacing * Spacing;
		Vector3Int firstEmpty = Vector3Int.invalidPos;
		for (int x = positionMin.x; x <= positionMax.x; x += Spacing)
		{
			for (int z = backwards ? zLast : positionMin.z; backwards ? (z >= positionMin.z) : (z <= positionMax.z); z += backwards ? -Spacing : Spacing)
			{
				Vector3Int cell = new Vector3Int(x, positionMin.y, z);
				ushort type;
				// One unloaded or unreadable cell aborts the scan and leaves positionSub as it was.
				if (!(AI.AI.Loaded(cell) && World.TryGetTypeAt(cell, out type)))
				{
					return;
				}
				if (type == 0)
				{
					if (hasSaplings)
					{
						positionSub = cell;
						return;
					}
					if (!firstEmpty.IsValid)
					{
						firstEmpty = cell;
					}
				}
				else if (IsLog(type))
				{
					positionSub = cell;
					return;
				}
			}
			backwards = !backwards;
		}
		if (firstEmpty.IsValid)
		{
			positionSub = firstEmpty;
			return;
		}
		int xCell = positionMin.x + Welremex.Random.Next(0, (positionMax.x - positionMin.x) / Spacing + 1) * Spacing;
		int zCell = positionMin.z + Welremex.Random.Next(0, (positionMax.z - positionMin.z) / Spacing + 1) * Spacing;
		positionSub = new Vector3Int(xCell, positionMin.y, zCell);
	}
}
