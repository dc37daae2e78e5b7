/*
 * Tracks NPCs in two static indexes, one by ID and one by the chunk of their position, and drives
 * their updates, network sends and persistence. Load rebuilds NPCs from the world's npc.json,
 * grouped by owner ID, and registers Save to run on quit. Update advances each NPC once per call
 * and removes those whose Update returns false, while SendUpdates pushes state to clients at most
 * every 160 milliseconds. The chunk index has to be kept in step through UpdateNPCChunk when an
 * NPC changes chunk, because Remove and TryGetNear look NPCs up by chunk.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;

namespace NPC
{
  public static class NPCTracker
  {
    /// <summary>
    /// Milliseconds between two rounds of SendUpdates.
    /// </summary>
    private const int TimeBetweenUpdate = 160;
    /// <summary>
    /// Maps a chunk key to the NPCs in that chunk; a list that becomes empty stays in the
    /// dictionary, and only lists found null in TryGetNear are dropped.
    /// </summary>
    private static Dictionary<Welremex.Vector3Int, List<NPCBase>> npcListByChunk = new Dictionary<Welremex.Vector3Int, List<NPCBase>>();
    private static Dictionary<int, NPCBase> npcAll = new Dictionary<int, NPCBase>();
    /// <summary>
    /// Scratch list shared by RemoveAll and Update, so removals happen after enumerating npcAll
    /// rather than during it.
    /// </summary>
    private static List<NPCBase> npcsToRemove = new List<NPCBase>();
    /// <summary>
    /// A negative value marks that Update has not run yet.
    /// </summary>
    private static double TimeLastUpdateReal = -1.0;
    private static double TimeLastUpdateIngameHours = -1.0;
    /// <summary>
    /// Real seconds and in-game hours elapsed between the two latest Update calls.
    /// </summary>
    public static float UpdateTimeReal = 0.01f;
    public static float UpdateTimeIngameHours = 0.1f;
    /// <summary>
    /// Earliest MillisecondsSinceStart at which SendUpdates sends again.
    /// </summary>
    private static long TimeToUpdate;
    #region Save/Load
    public static void Load()
    {
      JSONNode node;
      string savegameFile = string.Format("gamedata/savegames/{0}/npc.json", ServerManager.WorldName);
      if (Welremex.JSON.JSON.Deserialize(savegameFile, out node, false))
      {
        foreach (KeyValuePair<string, JSONNode> keyValuePair in node.LoopObject())
        {
          NetworkID owner;
          NetworkID.TryParse(keyValuePair.Key, out owner);
          // Each array entry becomes one NPCBase; the object is not kept here, and the count
          // logged below is read from npcAll.
          foreach (JSONNode npcNode in keyValuePair.Value.LoopArray())
            new NPCBase(owner, npcNode);
        }
        Log.Write("[Initializing] Loaded {0} NPC's", npcAll.Count);
      }
      // Registered whether or not a save file was found, so a new world is still saved on quit.
      General.Application.OnQuit(0, Save, "Saving npcs");
    }
    public static void Save()
    {
      string path = string.Format("gamedata/savegames/{0}/npc.json", ServerManager.WorldName);
      // With no NPCs the file is deleted instead of writing an empty object.
      if (npcAll.Count == 0)
      {
        System.IO.File.Delete(path);
      }
      else
      {
        JSONNode root = new JSONNode(Welremex.JSON.NodeType.Object);
        foreach (NPCBase npc in npcAll.Values)
        {
          // A failing NPC is logged and skipped, so the rest are still written.
          try
          {
            SaveNPC(npc, root);
          }
          catch (System.Exception exception)
          {
            Log.WriteException("[Error] Exception in saving NPC's:", exception);
          }
        }        
        Welremex.JSON.JSON.Serialize(path, root);
      }
    }
    private static void SaveNPC(NPCBase npc, JSONNode root)
    {
      // Groups NPCs into one array per owner ID string, the layout Load reads back.
      string key = npc.Colony.Owner.ID.ToString();
      JSONNode node;
      if (!root.GetChild(key, out node))
      {
        node = new JSONNode(Welremex.JSON.NodeType.Array);
        root[key] = node;
      }
      node.Add(npc.GetJSON());
    }
    #endregion Save/Load

    #region Add/Remove
    /// <summary>
    /// Adds a NPC to the tracker
    /// </summary>
    /// <param name="npc">the NPC to add</param>
    public static void Add(NPCBase npc)
    {
      // Dictionary.Add throws on a duplicate ID, so an NPC can only be added again after it is
      // removed.
      npcAll.Add(npc.ID, npc);
      Welremex.Vector3Int chunk = new Welremex.Vector3Int(npc.Position).ToChunk();
      List<NPCBase> npcBaseList;
      if (npcListByChunk.TryGetValue(chunk, out npcBaseList))
        npcBaseList.Add(npc);
      else
        npcListByChunk[chunk] = new List<NPCBase>(2) { npc };
    }
    /// <summary>
    /// Removes an NPC from the tracker
    /// </summary>
    /// <param name="npc">the NPC to remove</param>
    public static void Remove(NPCBase npc)
    {
      npcAll.Remove(npc.ID);
      List<NPCBase> npcBaseList;
      // The chunk comes from the current position, so the NPC is found only if UpdateNPCChunk kept
      // the chunk index in step with its movement.
      Welremex.Vector3Int chunk = new Welremex.Vector3Int(npc.Position).ToChunk();
      if (!npcListByChunk.TryGetValue(chunk, out npcBaseList)) return;
      npcBaseList.Remove(npc);
    }
    /// <summary>
    /// Removes all NPCs owned by the given colony owner.
    /// </summary>
    public static void RemoveAll(NetworkID owner)
    {
      npcsToRemove.Clear();
      // OnDeath runs during the scan, but removal waits until after it, because removing from
      // npcAll while enumerating it would break the foreach.
      foreach (KeyValuePair<int, NPCBase> npc in npcAll)
      {
        Colony colony = npc.Value.Colony;
        if (colony != null && colony.Owner.ID == owner)
        {
          npc.Value.OnDeath();
          npcsToRemove.Add(npc.Value);
        }
      }
      if (npcsToRemove.Count <= 0) return;
      for (int index = 0; index < npcsToRemove.Count; ++index)
        Remove(npcsToRemove[index]);
      npcsToRemove.Clear();
    }
    #endregion Add/Remove

    #region Getting NPCS
    public static bool TryGetNPC(int ID, out NPCBase npc) { return npcAll.TryGetValue(ID, out npc); }
    /// <summary>
    /// Gets the nearby NPC, if there is no NPC nearby returns false.
    /// </summary>
    public static bool TryGetNear(Welremex.Vector3Double posStart, int range, out NPCBase result)
    {
      result = null;
      Welremex.Vector3Int startBlock = new Welremex.Vector3Int(posStart);
      // Searches the cube of chunks spanning range blocks on each axis; the loops step chunk keys
      // by 16, treating them as block coordinates of chunk origins.
      Welremex.Vector3Int chunkMin = (startBlock - Welremex.Vector3Int.one * range).ToChunk();
      Welremex.Vector3Int chunkMax = (startBlock + Welremex.Vector3Int.one * range).ToChunk();
      // Only NPCs strictly closer than range qualify, compared as squared distances; with range 8
      // a hit needs a squared distance under 64, and each closer hit lowers the bound.
      double closestSqDistance = range * range;
      for (int x = chunkMin.x; x <= chunkMax.x; x += 16)
      {
        for (int y = chunkMin.y; y <= chunkMax.y; y += 16)
        {
          for (int z = chunkMin.z; z <= chunkMax.z; z += 16)
          {
            List<NPCBase> npcBaseList;
            if (npcListByChunk.TryGetValue(new Welremex.Vector3Int(x, y, z), out npcBaseList))
            {
              if (npcBaseList == null)
                npcListByChunk.Remove(new Welremex.Vector3Int(x, y, z));
              else
              {
                for (int index = 0; index < npcBaseList.Count; ++index)
                {
                  NPCBase npcBase = npcBaseList[index];
                  if (npcBase.IsValid)
                  {
                    Welremex.Vector3Double position = npcBase.Position;
                    double sqDistance = (posStart - position).sqrMagnitude;
                    if (sqDistance < closestSqDistance)
                    {
                      result = npcBase;
                      closestSqDistance = sqDistance;
                    }
                  }
                }
              }
            }
          }
        }
      }
      return result != null;
    }
    public static bool Contains(int ID) { return npcAll.ContainsKey(ID); }
    #endregion Getting NPCS

    #region Updating & Communicating
    /// <summary>
    /// Updates all NPC's in the tracker.
    /// </summary>
    public static void Update()
    {
      // The first call only records the baselines, so NPCs are first updated on the second call.
      if (TimeLastUpdateReal < 0.0)
      {
        TimeLastUpdateReal = Welremex.Time.SecondsSinceStartDouble;
        TimeLastUpdateIngameHours = TimeCycle.TotalTime;
      }
      else
      {
        UpdateTimeReal = (float)(Welremex.Time.SecondsSinceStartDouble - TimeLastUpdateReal);
        // Clamped at zero so in-game time that moves backwards gives no negative step.
        UpdateTimeIngameHours = Welremex.Math.Max(0.0f, (float)(TimeCycle.TotalTime - TimeLastUpdateIngameHours));
        TimeLastUpdateReal = Welremex.Time.SecondsSinceStartDouble;
        TimeLastUpdateIngameHours = TimeCycle.TotalTime;
        // A gap of more than one in-game hour skips NPC updates for this call; the baselines have
        // already moved, so the next call measures from here.
        if (UpdateTimeIngameHours > 1f) return;
        foreach (NPCBase npcBase in npcAll.Values)
        {
          if (!npcBase.Update())
          {
            npcBase.OnDeath();
            npcsToRemove.Add(npcBase);
          }
        }
        if (npcsToRemove.Count <= 0) return;
        for (int index = 0; index < npcsToRemove.Count; ++index)
          Remove(npcsToRemove[index]);
        npcsToRemove.Clear();
      }
    }
    /// <summary>
    /// Send an update for all client side NPC's, and makes sure they are in the correct position, this also keeps them loaded on the client side
    /// </summary>
    public static void SendUpdates()
    {
      // Does nothing without connected players; otherwise sends at most once per
      // TimeBetweenUpdate, e.g. a send at 1000 ms blocks further sends until the clock passes 1160
      // ms.
      if (Players.CountConnected <= 0 || TimeToUpdate >= Welremex.Time.MillisecondsSinceStart) return;
      TimeToUpdate = Welremex.Time.MillisecondsSinceStart + TimeBetweenUpdate;
      foreach (NPCBase npcBase in npcAll.Values)
        npcBase.SendUpdate();
    }
    #endregion Updating & Communicating

    /// <summary>
    /// Updates the NPC which has the given ID and is stored in the given chunk, to position in the new chunk
    /// </summary>
    public static void UpdateNPCChunk(int ID, Welremex.Vector3Int oldChunk, Welremex.Vector3Int newChunk)
    {
      List<NPCBase> npcBaseList;
      // Finds the NPC by ID in the old chunk's list and moves it to the new chunk's list, creating
      // that list when it is absent or null.
      npcListByChunk.TryGetValue(oldChunk, out npcBaseList);
      NPCBase npcBase = null;
      for (int index = 0; index < npcBaseList.Count; ++index)
      {
        if (npcBaseList[index].ID == ID)
        {
          npcBase = npcBaseList[index];
          npcBaseList.RemoveAt(index);
          break;
        }
      }
      if (npcListByChunk.TryGetValue(newChunk, out npcBaseList) && npcBaseList != null)
        npcBaseList.Add(npcBase);
      else
        npcListByChunk[newChunk] = new List<NPCBase>(2) { npcBase };
    }
  }
}
