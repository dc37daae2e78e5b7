/*
 * Per-world settings read from gamedata/savegames/<world>/settings.json. The constructor sets that
 * path, loads it, and only then registers the instance with VariablesTracker. ReloadSettings loads
 * the file, lets LoadAutoVariables handle the attribute-marked fields, then
 * ReloadSettingsExtension rebuilds the two item lists from JSON arrays. AutoSerialize writes the
 * ToJSON result plus both arrays back to the same path.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;
using General.Settings;

[AutoVariable]
public class WorldSettings : VariablesHelper
{
	[AutoVariable("true")]
    public bool ZombiesEnabled;

	[AutoVariable("false")]
    public bool MonstersDayTime;

	[AutoVariable("false")]
    public bool MonstersDoubled;

    public int SeedA;

    public DateTime Time;

	/// <summary>
	/// Marked NonAutoVariable and handled by hand in ReloadSettingsExtension and AutoSerialize
	/// instead.
	/// </summary>
	[NonAutoVariable]
    public List<InventoryItem> InitialStockpile;

	[NonAutoVariable]
    public List<InventoryItem> InitialInventory;

    public WorldSettings(string worldName)
    {
        file = string.Format("gamedata/savegames/{0}/settings.json", worldName);
        subfile = null;

        ReloadSettings();

        VariablesTracker.Add(this);
    }

    public override void ReloadSettings()
    {
        LoadFile(file, subfile, false);

        LoadAutoVariables(this, false);

        ReloadSettingsExtension();
    }

    public override void ReloadSettingsExtension()
    {
        // New lists on every reload, so items never pile up across reloads; with no root node or
        // no matching key they stay empty.
        InitialInventory = new List<InventoryItem>();
        InitialStockpile = new List<InventoryItem>();

        if (rootSettingsNode != null)
        {
            JSONNode result;
            if (rootSettingsNode.GetChild("InitialStockpile", out result))
            {
                foreach (JSONNode item in result.LoopArray())
                {
                    // Each array element is cast straight to InventoryItem.
                    InitialStockpile.Add((InventoryItem)item);
                }
            }

            if (rootSettingsNode.GetChild("InitialInventory", out result))
            {
                foreach (JSONNode item in result.LoopArray())
                {
                    InitialInventory.Add((InventoryItem)item);
                }
            }
        }
    }

    // Custom due to needed nodearrays
    public override void AutoSerialize()
    {
        JSONNode node = ToJSON();

        // Additional json array nodes
        var initialStockpileNode = new JSONNode(NodeType.Array);
        // The array node is attached first and filled afterward by the loop below.
        node["InitialStockpile"] = initialStockpileNode;

        foreach (InventoryItem item in InitialStockpile)
        {
            initialStockpileNode.Add((JSONNode)item);
        }

        var initialInventoryNode = new JSONNode(NodeType.Array);
        node["InitialInventory"] = initialInventoryNode;

        foreach (InventoryItem item in InitialInventory)
        {
            initialInventoryNode.Add((JSONNode)item);
        }

        // Overwrites the settings file that ReloadSettings reads.
        JSON.Serialize(file, node);
    }
}
