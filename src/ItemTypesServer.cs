/*
 * Keeps a table from item type index to an ItemAction holding callbacks for placement, removal,
 * type change and neighbour updates. The static constructor fills it for built-in blocks, and
 * RegisterType, RegisterParent and ProcessItemType add more entries. Callers report block changes
 * through OnChange, OnAdd, OnRemove and UpdateNear, which look up the affected type's entry and
 * let it dispatch. An entry with a non-zero typeMain falls back to that type's entry when it lacks
 * a callback, walking upward until a callback is found or typeMain is 0. Neighbour updates with no
 * handler use a default rule that clears base-needing blocks left without solid support.
 */
using BlockTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using Welremex;

public static class ItemTypesServer
{
    /// <summary>
    /// Describes one neighbour notification: the block at changedPosition went from changedOldType
    /// to changedNewType, and updateType is the type found one updateOffset away.
    /// </summary>
    public struct OnUpdateData
    {
        /// <summary>
        /// Position of the neighbour being notified; changed (4,10,7) with offset (0,1,0) gives
        /// (4,11,7).
        /// </summary>
        public Vector3Int updatePosition
        {
            get
            {
                return changedPosition + updateOffset;
            }
        }
        public Vector3Int changedPosition;
        public Vector3Int updateOffset;
        public ushort updateType;
        public ushort changedOldType;
        public ushort changedNewType;
    }

    /// <summary>
    /// Each setter copies the struct, changes the copy and returns it, leaving the receiver as it
    /// was; that is why the static constructor can start every registration from the same empty
    /// noChange value.
    /// </summary>
    public struct ItemActionBuilder
    {
        public Action<Vector3Int, ushort, NetworkID> onAdd;
        public Action<Vector3Int, ushort> onRemove;
        public Action<Vector3Int, ushort, ushort, NetworkID> onChange;
        public Action<OnUpdateData> onUpdateAdjacent;
        /// <summary>
        /// A change into one of these types is handled by onChange instead of a removal followed by
        /// an add.
        /// </summary>
        public List<ushort> changeTypes;
        /// <summary>
        /// Index of the type whose entry is consulted when this one lacks a callback; 0 ends the
        /// chain.
        /// </summary>
        public ushort typeMain;
        static Func<string, ushort> stringToItemIndex = ItemTypes.IndexLookup.GetIndex;

        public ItemActionBuilder SetOnAdd(Action<Vector3Int, ushort, NetworkID> dlg)
        {
            ItemActionBuilder builder = this;
            builder.onAdd = dlg;
            return builder;
        }

        public ItemActionBuilder SetOnRemove(Action<Vector3Int, ushort> dlg)
        {
            ItemActionBuilder builder = this;
            builder.onRemove = dlg;
            return builder;
        }

        public ItemActionBuilder SetOnChange(Action<Vector3Int, ushort, ushort, NetworkID> dlg)
        {
            ItemActionBuilder builder = this;
            builder.onChange = dlg;
            return builder;
        }

        public ItemActionBuilder SetOnUpdateAdjacent(Action<OnUpdateData> dlg)
        {
            ItemActionBuilder builder = this;
            builder.onUpdateAdjacent = dlg;
            return builder;
        }

        public ItemActionBuilder SetMain(ushort type)
        {
            ItemActionBuilder builder = this;
            builder.typeMain = type;
            return builder;
        }

        /// <summary>
        /// Names become indices through ItemTypes.IndexLookup.GetIndex. A null list gets a new one;
        /// otherwise indices are appended to the existing list, which is the same object held by
        /// any earlier copy of this builder.
        /// </summary>
        public ItemActionBuilder SetChangeTypes(params string[] types)
        {
            ItemActionBuilder builder = this;
            IEnumerable<ushort> ints = types.Select(stringToItemIndex);
            if (builder.changeTypes == null)
                builder.changeTypes = new List<ushort>(ints);
            else
                builder.changeTypes.AddRange(ints);
            return builder;
        }
    }

    struct ItemAction
    {
        public Action<Vector3Int, ushort, NetworkID> onAdd;
        public Action<Vector3Int, ushort> onRemove;
        public Action<Vector3Int, ushort, ushort, NetworkID> onChange;
        public Action<OnUpdateData> onUpdateAdjacent;
        public ushort[] changeTypes;
        public ushort typeMain;

        /// <summary>
        /// typeMain holds the parent's index, so only ancestors are tested. After
        /// RegisterParent("a","b"), asking the entry for "a" about "b" matches at the first step;
        /// reaching b's own parent needs b's entry to carry a non-zero typeMain.
        /// </summary>
        public bool TypeHasParentOfType(ushort type)
        {
            ItemAction action = this;
            do
            {
                if (action.typeMain == type)
                    return true;
                if (action.typeMain == 0)
                    return false;
            } while (action.TryGetParent(out action));
            return false;
        }

        /// <summary>
        /// The callback receives the original child type, not the index of the entry that owns it.
        /// If no entry in the chain has onAdd, nothing happens.
        /// </summary>
        public void InvokeOnAdd(Vector3Int position, ushort type, NetworkID owner)
        {
            ItemAction action = this;
            do
            {
                if (action.onAdd != null)
                {
                    action.onAdd.Invoke(position, type, owner);
                    return;
                }
            } while (action.TryGetParent(out action));
        }

        public void InvokeOnRemove(Vector3Int position, ushort typeOld)
        {
            ItemAction action = this;
            do
            {
                if (action.onRemove != null)
                {
                    action.onRemove.Invoke(position, typeOld);
                    return;
                }
            } while (action.TryGetParent(out action));
        }

        /// <summary>
        /// The first entry in the chain whose changeTypes contains typeNew owns the change. If its
        /// onChange is null the change calls nothing at all; furnace and oven list changeTypes
        /// without onChange, so a switch into a listed type fires no callback.
        /// </summary>
        public void InvokeOnChange(Vector3Int position, ushort typeOld, ushort typeNew, NetworkID owner)
        {
            ItemAction action = this;
            do
            {
                if (action.changeTypes != null)
                    for (int i = 0; i < action.changeTypes.Length; i++)
                        if (action.changeTypes[i] == typeNew)
                        { // the new type was handled by this action
                            if (action.onChange != null)
                                action.onChange.Invoke(position, typeOld, typeNew, owner);
                            return;
                        }
            } while (action.TryGetParent(out action));
            //didn't find it, remove and add manually
            InvokeOnRemove(position, typeOld);
            OnAdd(position, typeNew, owner);
        }

        /// <summary>
        /// With no onUpdateAdjacent anywhere in the chain, the default support rule runs instead.
        /// </summary>
        public void InvokeOnUpdateAdjacent(OnUpdateData data)
        {
            ItemAction action = this;
            do
            {
                if (action.onUpdateAdjacent != null)
                {
                    action.onUpdateAdjacent.Invoke(data);
                    return;
                }
            } while (action.TryGetParent(out action));
            OnUpdateAdjacentDefault(data);
        }

        /// <summary>
        /// Assigning this first satisfies the out parameter when typeMain is 0. The method returns
        /// false at the root or when the parent index has no entry, and that ends every walk.
        /// </summary>
        bool TryGetParent(out ItemAction action)
        {
            action = this;
            return typeMain != 0 && itemActions.TryGetValue(typeMain, out action);
        }

        /// <summary>
        /// changeTypes is copied into an array, so later appends to the builder's list leave the
        /// stored entry unchanged.
        /// </summary>
        public static implicit operator ItemAction(ItemActionBuilder builder)
        {
            ItemAction action;
            action.changeTypes = builder.changeTypes == null ? null : builder.changeTypes.ToArray();
            action.onAdd = builder.onAdd;
            action.onRemove = builder.onRemove;
            action.onUpdateAdjacent = builder.onUpdateAdjacent;
            action.onChange = builder.onChange;
            action.typeMain = builder.typeMain;
            return action;
        }
    }

    static readonly Dictionary<ushort, ItemAction> itemActions;
    /// <summary>
    /// Only types whose raw definition set NPCLimit to something other than int.MaxValue are
    /// stored.
    /// </summary>
    static Dictionary<ushort, int> NPCStackLimits;

    static ItemTypesServer()
    {
        NPCStackLimits = new Dictionary<ushort, int>(10);

        itemActions = new Dictionary<ushort,ItemAction>(70);
        ItemActionBuilder noChange = new ItemActionBuilder();
        RegisterType(
            "banner", noChange.SetOnAdd(BannerTracker.Add).SetOnRemove(BannerTracker.Remove));
        RegisterType(
            "quiver", noChange.SetOnAdd(QuiverJobTracker.Add).SetOnRemove(QuiverJobTracker.Remove));
        RegisterType(
            "water", noChange.SetOnAdd(Water.OnAdd).SetOnUpdateAdjacent(Water.OnUpdateAdjacent));
        RegisterType(
            "torch", noChange.SetOnUpdateAdjacent(Torch.OnUpdateAdjacent));
        RegisterType(
            "crate", noChange.SetOnAdd(StockpileBlockTracker.Add).SetOnRemove(StockpileBlockTracker.Remove));
        RegisterType(
            "workbench", noChange.SetOnAdd(WorkBenchJobTracker.Add).SetOnRemove(WorkBenchJobTracker.Remove));
        RegisterType(
            "bed", noChange.SetOnAdd(BedBlockTracker.OnAdd).SetOnRemove(BedBlockTracker.OnRemove));
        RegisterType(
            "mint", noChange.SetOnAdd(MintJobTracker.Add).SetOnRemove(MintJobTracker.Remove));
        RegisterType(
            "shop", noChange.SetOnAdd(ShopJobTracker.Add).SetOnRemove(ShopJobTracker.Remove));
        RegisterType(
            "furnace", noChange.SetOnAdd(FurnaceJobTracker.Add).SetOnRemove(FurnaceJobTracker.Remove).SetChangeTypes("furnacex+", "furnacex-", "furnacez+", "furnacez-", "furnacelitx+", "furnacelitx-", "furnacelitz+", "furnacelitz-"));
        RegisterType(
            "oven", noChange.SetOnAdd(OvenJobTracker.Add).SetOnRemove(OvenJobTracker.Remove).SetChangeTypes("ovenx+", "ovenz+", "ovenx-", "ovenz-", "ovenlitx+", "ovenlitz+", "ovenlitx-", "ovenlitz-"));
        RegisterType(
            "wheatstage", noChange.SetOnAdd(UpdatableBlocks.Wheat.OnAdd).SetOnRemove(UpdatableBlocks.Wheat.OnRemove).SetOnChange(UpdatableBlocks.Wheat.OnChange).SetChangeTypes("wheatstage1", "wheatstage2", "wheatstage3"));
        RegisterType(
            "flaxstage", noChange.SetOnAdd(UpdatableBlocks.Flax.OnAdd).SetOnRemove(UpdatableBlocks.Flax.OnRemove).SetOnChange(UpdatableBlocks.Flax.OnChange).SetChangeTypes("flaxstage1", "flaxstage2"));
        RegisterType(
            "sappling", noChange.SetOnAdd(UpdatableBlocks.Sapling.OnAdd).SetOnRemove(UpdatableBlocks.Sapling.OnRemove));
        RegisterType(
            "log", noChange.SetOnRemove(BlockTypes.Log.OnRemove));
    }

    /// <summary>
    /// The indexer overwrites, so a later call for the same name replaces the earlier entry,
    /// including a built-in one.
    /// </summary>
    public static void RegisterType(string itemName, ItemActionBuilder action)
    {
        itemActions[ItemTypes.IndexLookup.GetIndex(itemName)] = action;
    }

    /// <summary>
    /// The stored entry has no callbacks and only typeMain set, so every event on itemName is
    /// served by itemMain's callbacks.
    /// </summary>
    public static void RegisterParent(string itemName, string itemMain)
    {
        //slightly backwards. kinda hacky
        RegisterType(itemName, new ItemActionBuilder().SetMain(ItemTypes.IndexLookup.GetIndex(itemMain)));
    }

    public static int GetLimit(ushort type)
    {
        int stackSize; 
        return NPCStackLimits.TryGetValue(type, out stackSize) ? stackSize : 2000000000;
    }

    /// <summary>
    /// Dictionary.Add throws if the same ItemIndex is processed twice with a limit set.
    /// </summary>
    public static void ProcessItemType(ItemTypes.ItemTypeRaw itemTypeRaw)
    {
        if (itemTypeRaw.ParentType != null)
            RegisterParent(itemTypeRaw.name, itemTypeRaw.ParentType);
        if (itemTypeRaw.NPCLimit != int.MaxValue)
            NPCStackLimits.Add(itemTypeRaw.ItemIndex, itemTypeRaw.NPCLimit);
    }

    public static void OnAdd(Vector3Int position, ushort type, NetworkID owner)
    {
        ItemAction action;
        if (itemActions.TryGetValue(type, out action))
            action.InvokeOnAdd(position, type, owner);
    }

    /// <summary>
    /// A type counts as its own parent; otherwise typeTest's entry chain is walked. A type with no
    /// entry is only a parent of itself.
    /// </summary>
    public static bool TypeHasParentOfType(ushort typeTest, ushort typeParent)
    {
        if (typeTest == typeParent)
            return true;
        ItemAction action;
        return itemActions.TryGetValue(typeTest, out action) && action.TypeHasParentOfType(typeParent);
    }

    /// <summary>
    /// Notifies the six face neighbours in the order -x, +x, -y, +y, -z, +z.
    /// </summary>
    public static void UpdateNear(Vector3Int position, ushort oldType, ushort newType)
    {
        OnUpdateData data = new OnUpdateData();
        data.changedNewType = newType;
        data.changedOldType = oldType;
        data.changedPosition = position;
        OnUpdateAdjacent(data, new Vector3Int(-1, 0, 0));
        OnUpdateAdjacent(data, new Vector3Int(1, 0, 0));
        OnUpdateAdjacent(data, new Vector3Int(0, -1, 0));
        OnUpdateAdjacent(data, new Vector3Int(0, 1, 0));
        OnUpdateAdjacent(data, new Vector3Int(0, 0, -1));
        OnUpdateAdjacent(data, new Vector3Int(0, 0, 1));
    }

    /// <summary>
    /// Only the neighbour directly above reacts. If its type needs a base and the changed block's
    /// new type is not solid, it is set to type 0 with no owner; changing (2,5,2) to a non-solid
    /// type clears a base-needing item at (2,6,2).
    /// </summary>
    static void OnUpdateAdjacentDefault(OnUpdateData data)
    {
        if (data.updateOffset == new Vector3Int(0, 1, 0)
            && ItemTypes.NeedsBase(data.updateType)
            && !ItemTypes.Solids[data.changedNewType])
            ServerManager.TrySetBlock(data.changedPosition + data.updateOffset, 0, NetworkID.Invalid, true);
    }

    /// <summary>
    /// data is passed by value, so setting updateOffset and updateType here does not carry into the
    /// next neighbour's call.
    /// </summary>
    static void OnUpdateAdjacent(OnUpdateData data, Vector3Int offset)
    {
        data.updateOffset = offset;
        Vector3Int pos = data.changedPosition + offset;
        ItemAction action;
        // A failed world lookup or a type without an entry goes straight to the default rule.
        if (World.TryGetTypeAt(pos, out data.updateType) && itemActions.TryGetValue(data.updateType, out action))
            action.InvokeOnUpdateAdjacent(data);
        else
            OnUpdateAdjacentDefault(data);
    }

    public static void OnRemove(Vector3Int position, ushort typeOld)
    {
        ItemAction action;
        if (itemActions.TryGetValue(typeOld, out action))
            action.InvokeOnRemove(position, typeOld);
    }

    /// <summary>
    /// Type 0 on either side is treated as plain removal or placement. Otherwise the old type's
    /// chain decides; when the old type has no entry, only the new type's add runs.
    /// </summary>
    public static void OnChange(Vector3Int position, ushort typeOld, ushort typeNew, NetworkID owner)
    {
        if (typeNew == 0)
        {
            OnRemove(position, typeOld);
            return;
        }
        if (typeOld == 0)
        {
            OnAdd(position, typeNew, owner);
            return;
        }
        ItemAction action;
        if (itemActions.TryGetValue(typeOld, out action))
            action.InvokeOnChange(position, typeOld, typeNew, owner);
        else
            OnAdd(position, typeNew, owner);
    }

}
