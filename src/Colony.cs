/*
 * Tracks each player's colony of NPC followers, keeps one Colony per NetworkID in a static
 * dictionary created lazily by Get, and pushes colonist, laborer and food figures to the owner's
 * client. Siege mode raises food use per hour by a server multiplier. It is entered after too many
 * failed zombie spawns or when followers exist without a banner, and left after a successful spawn
 * or when no followers remain. Location, TryAddLaborer and CheckBannerForSiegeMode call
 * CheckBanner first to refresh the cached ownerBanner from BannerTracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welremex;
using Welremex.Chatting;
using Welremex.Extensions;
using NPC;

public class Colony
{
    private readonly Players.Player owner;
    /// <summary>
    /// Insertion order matters: the laborer indexes used by FindLaborer and GetLaborerIndex count
    /// laborers in list order.
    /// </summary>
    private List<NPCBase> followers = new List<NPCBase>(1);
    /// <summary>
    /// Cached copy of the owner's banner; it can be stale until CheckBanner runs again.
    /// </summary>
    private Banner ownerBanner = null;
    /// <summary>
    /// Consecutive failed zombie spawns, reset to 0 by any successful spawn.
    /// </summary>
    private int failedZombieSpawns = 0;
    private bool inSiegeMode = false;
    private float foodUsePerHour;
    /// <summary>
    /// Shared registry across all players; Get is the only place that adds entries, and nothing
    /// here removes them.
    /// </summary>
    private static Dictionary<NetworkID, Colony> collection = new Dictionary<NetworkID, Colony>(1);
    
    public Colony(NetworkID owner)
    {
        this.owner = Players.GetPlayer(owner);
        CheckBanner();
        foodUsePerHour = ServerManager.ServerVariables.NPCFoodUsePerHour;
    }

    public float FoodUsePerHour
    {
        get
        {
            return this.foodUsePerHour;
        }
    }

    public int LaborerCount
    {
        get
        {
            return this.followers.GetCountWhere(b => b.NPCType == NPCType.Laborer);
        }
    }

    public int FollowerCount
    {
        get
        {
            return this.followers.Count;
        }
    }

    public Players.Player Owner
    {
        get
        {
            return this.owner;
        }
    }

    public Stockpile UsedStockpile
    {
        get {
            return Stockpile.GetStockPile(this.owner.ID);
        }
    }

    public Vector3Int Location
    {
        get
        {
            // Refreshes the cached banner as a side effect, so reading Location also updates
            // ownerBanner.
            return CheckBanner() ? this.ownerBanner.KeyLocation : Vector3Int.invalidPos;
        }
    }

    public void CheckBannerForSiegeMode()
    {
        CheckBanner();
        // With no followers, siege mode is dropped; with followers and no banner, it is forced on.
        // Having both followers and a banner leaves the mode unchanged here.
        if (this.followers.Count == 0 && this.inSiegeMode)
        {
            SetSiegeMode(false);
        } else if (this.followers.Count > 0 && !this.inSiegeMode && this.ownerBanner == null)
        {
            SetSiegeMode(true);
        }
    }

    public int GetLaborerIndex(NPCBase npc)
    {
        // Counts the laborers that appear before npc. For example, with [laborer A, non-laborer B,
        // laborer C], C gives 1, matching FindLaborer(1). An npc that is not in the list also
        // yields 0.
        int result = 0;
        for (int i = 0; i < this.followers.Count; i++)
        {
            if (this.followers[i] == npc)
            {
                return result;
            }
            if (this.followers[i].NPCType == NPCType.Laborer) {
                result++;
            }
        }
        return 0;
    }

    public void OnZombieSpawn(bool success)
    {
        if (success)
        {
            this.failedZombieSpawns = 0;
            if (this.inSiegeMode)
            {
                SetSiegeMode(false);
            }
        }
        else
        {
            // Failures are not counted while in siege mode. The counter is only reset by a
            // success, so if siege mode ends another way, the next failure re-enters it.
            if (this.inSiegeMode)
            {
                return;
            }
            this.failedZombieSpawns++;
            // The comparison is strictly greater: with a threshold of 3, the fourth consecutive
            // failure triggers siege mode.
            if (this.failedZombieSpawns > ServerManager.ServerVariables.SiegeModeThreshold) {
                SetSiegeMode(true);
            }
        }
    }

    private void SetSiegeMode(bool val)
    {
        // Refuses to end siege mode while followers exist without a banner, so a successful zombie
        // spawn cannot clear it in that state.
        if (!val && this.ownerBanner == null && this.followers.Count > 0)
        {
            return;
        }
        this.inSiegeMode = val;
        if (val)
        {
            // For example, a base rate of 0.5 with a multiplier of 2 gives 1 food per hour per
            // follower.
            this.foodUsePerHour = (ServerManager.ServerVariables.NPCFoodUsePerHour * ServerManager.ServerVariables.NPCfoodUseMultiplierSiegeMode);
            Chat.Send(this.owner.ID, "<color=red>Siege mode activated for this night, food requirements increased because the banner is disconnected from the world</color>", ChatSenderType.Server);
        }
        else
        {
            this.foodUsePerHour = ServerManager.ServerVariables.NPCFoodUsePerHour;
            Chat.Send(this.owner.ID, "<color=green>Siege mode deactivated.</color>", ChatSenderType.Server);
        }
        SendUpdate();
    }

    private bool CheckBanner()
    {
        this.ownerBanner = BannerTracker.Get(this.owner.ID);
        return this.ownerBanner != null;
    }

    public Vector3Int GetClosestStockpileCrate(Vector3Int org)
    {
        var crate = Stockpile.GetStockPile(this.owner.ID).ClosestCrate(org);
        if (crate.IsValid) {
            return crate;
        }
        // Uses the cached banner without refreshing it, and falls back to invalidPos when neither
        // a crate nor a banner is known.
        return ownerBanner == null ? Vector3Int.invalidPos : this.ownerBanner.KeyLocation;
    }

    public void RegisterNPC(NPCBase npc)
    {
        // Unlike RemoveNPC and TryAddLaborer, registering does not push an update to the client.
        this.followers.Add(npc);
    }
    public void RemoveNPC(NPCBase npc)
    {
        this.followers.Remove(npc);
        this.SendUpdate();
    }
    public void TryAddLaborer()
    {
        // The banner is the spawn point, so recruiting needs one.
        if (CheckBanner())
        {
            // Each follower needs a bed: with 3 beds and 3 followers recruiting is refused, and
            // with 4 beds it continues.
            if (BedBlockTracker.GetCount(this.owner.ID) <= this.followers.Count)
            {
                Chat.Send(this.owner.ID, "<color=red>Could not recruit a new colonist; not enough free beds.</color>", ChatSenderType.Server);
                return;
            }

            if (this.UsedStockpile.TotalFood < ServerManager.ServerVariables.LaborerCost)
            {
                Chat.Send(this.owner.ID, "<color=red>Could not recruit a new colonist; not enough food in stockpile.</color>", ChatSenderType.Server);
                return;
            }

            float food = 0f;
            // TotalFood was checked above, but removal can still fail, so its result is checked as
            // well.
            if (!this.UsedStockpile.TryRemoveFood(ref food, ServerManager.ServerVariables.LaborerCost))
            {
                Chat.Send(this.owner.ID, "<color=red>Could not recruit a new colonist; not enough food in stockpile.</color>", ChatSenderType.Server);
                return;
            }
     
            NPCBase npc = new NPCBase(NPCType.Laborer, this.ownerBanner.KeyLocation.VectorD, this);
            this.followers.Add(npc);
            this.SendUpdate();
        }
        else
        {
            Chat.Send(this.owner.ID, "<color=red>Could not recruit a new colonist; place a banner first.</color>", ChatSenderType.Server);
        }
    }
    public NPCBase FindLaborer()
    {
        return FindLaborer(0);
    }
    /// <summary>
    /// Returns the laborer at position index among laborers only, skipping non-laborers; returns
    /// null when there are not that many laborers.
    /// </summary>
    public NPCBase FindLaborer(int index)
    {
        for (int i = 0; i < this.followers.Count; i++)
        {
            if (this.followers[i].NPCType == NPCType.Laborer)
            {
                if (index > 0)
                {
                    index--;
                }
                else
                {
                    return this.followers[i];
                }
            }
        }
        return null;
    }
    public void SendUpdate()
    {
        if (this.owner.IsConnected)
        {
            Colony.SendColonistCount(this.owner.ID);
            Colony.SendLaborerCount(this.owner.ID);
            Colony.SendFoodUsage(this.owner.ID);
        }
    }

    public static void CheckBanners()
    {
        foreach (KeyValuePair<NetworkID, Colony> keyValuePair in collection)
        {
            keyValuePair.Value.CheckBannerForSiegeMode();
        }
    }
    public static Colony Get(NetworkID owner)
    {
        Colony colony;
        if (!collection.TryGetValue(owner, out colony))
        {
            colony = new Colony(owner);
            collection[owner] = colony;
        }
        return colony;
    }

    public static void SendLaborerCount(NetworkID owner)
    {
        Players.Player player = Players.GetPlayer(owner);
        if (player.IsConnected)
        {
            using (ByteBuilder netWriter = ByteBuilder.Get())
            {
                netWriter.Write((ushort)21);
                netWriter.Write(Get(owner).LaborerCount - NPC.JobTracker.GetCount(owner));
                NetworkWrapper.Send(netWriter.ToArray(), player);
            }
        }
    }

    public static void SendColonistCount(NetworkID owner)
    {
        Players.Player player = Players.GetPlayer(owner);
        if (player.IsConnected)
        {
            using (ByteBuilder netWriter = ByteBuilder.Get())
            {
                netWriter.Write((ushort)20);
                netWriter.Write(Colony.Get(owner).followers.Count);
                NetworkWrapper.Send(netWriter.ToArray(), player);
            }
        }
    }

    public static void SendFoodUsage(NetworkID owner)
    {
        Players.Player player = Players.GetPlayer(owner);
        if (player.IsConnected)
        {
            using (ByteBuilder netWriter = ByteBuilder.Get())
            {
                ServerManager.Variables variables = ServerManager.ServerVariables;
                Colony colony = Colony.Get(owner);
                netWriter.Write((ushort)22);
                // Sends the daily total at the base rate; for example, 5 followers at 0.5 per hour
                // gives 5 * 24 * 0.5 = 60. The siege multiplier is sent separately as the next
                // value, and it is 1 when not in siege.
                netWriter.Write(colony.followers.Count * 24f * variables.NPCFoodUsePerHour);
                netWriter.Write(colony.inSiegeMode ? variables.NPCfoodUseMultiplierSiegeMode : 1f);
                NetworkWrapper.Send(netWriter.ToArray(), player);
            }
        }
    }
}
