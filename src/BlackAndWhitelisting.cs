/*
 * Keeps allow and deny lists of numeric Steam IDs in memory, mirrored to two text files under
 * gamedata/savegames. Reload clears both lists and reparses the files, or writes a header-only
 * default file when one is missing. Add and Remove act only when the list actually changes, and
 * then rewrite the whole file as header plus one ID per line. An empty whitelist admits everyone
 * and an empty blacklist bans no one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Welremex;

public static class BlackAndWhitelisting
{
	private static List<ulong> Whitelisted = new List<ulong>();

	private static List<ulong> Blacklisted = new List<ulong>();

	private const string whiteListDefault = "Add steam ID's to this text file to whitelist them into the server.\nIf there are no ID's in this file, whitelisting is turned off.\nID's are mostly 17 numbers long; they seem to start with a 7 often.\nYou can use a tool like steamidfinder to find the ID.\n";

	private const string blackListDefault = "Add steam ID's to this text file to blacklist from joining the server.\nIf there are no ID's in this file, blacklisting is turned off.\nID's are mostly 17 numbers long; they seem to start with a 7 often.\nYou can use a tool like steamidfinder to find the ID.\n";

	public static void Reload()
	{
		// Without a world name nothing is read and the lists keep their current contents.
		if (ServerManager.WorldName == null)
		{
			return;
		}
		string whitelistPath = "gamedata/savegames/whitelist.txt";
		string blacklistPath = "gamedata/savegames/blacklist.txt";
		Whitelisted.Clear();
		Blacklisted.Clear();
		if (File.Exists(whitelistPath))
		{
			string[] lines = File.ReadAllLines(whitelistPath);
			for (int i = 0; i < lines.Length; i++)
			{
				// Lines that don't parse as ulong, such as the header text or blanks, are skipped;
				// repeated IDs are kept.
				if (ulong.TryParse(lines[i], out var id))
				{
					Whitelisted.Add(id);
				}
			}
		}
		else
		{
			File.WriteAllText(whitelistPath, whiteListDefault);
		}
		if (File.Exists(blacklistPath))
		{
			string[] lines = File.ReadAllLines(blacklistPath);
			for (int i = 0; i < lines.Length; i++)
			{
				if (ulong.TryParse(lines[i], out var id))
				{
					Blacklisted.Add(id);
				}
			}
		}
		else
		{
			File.WriteAllText(blacklistPath, blackListDefault);
		}
	}

	private static void WriteBlackList()
	{
		StringBuilder stringBuilder = new StringBuilder();
		// The header ends with a newline, so each appended ID lands on its own line and parses on
		// the next Reload.
		stringBuilder.Append(blackListDefault);
		for (int i = 0; i < Blacklisted.Count; i++)
		{
			stringBuilder.AppendLine(Blacklisted[i].ToString());
		}
		File.WriteAllText("gamedata/savegames/blacklist.txt", stringBuilder.ToString());
	}

	private static void WriteWhiteList()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(whiteListDefault);
		for (int i = 0; i < Whitelisted.Count; i++)
		{
			stringBuilder.AppendLine(Whitelisted[i].ToString());
		}
		File.WriteAllText("gamedata/savegames/whitelist.txt", stringBuilder.ToString());
	}

	public static void AddBlackList(ulong ID)
	{
		if (!Blacklisted.Contains(ID))
		{
			Blacklisted.Add(ID);
			WriteBlackList();
		}
	}

	public static void AddWhiteList(ulong ID)
	{
		if (!Whitelisted.Contains(ID))
		{
			Whitelisted.Add(ID);
			WriteWhiteList();
		}
	}

	public static void RemoveBlackList(ulong ID)
	{
		if (Blacklisted.Remove(ID))
		{
			WriteBlackList();
		}
	}

	public static void RemoveWhiteList(ulong ID)
	{
		if (Whitelisted.Remove(ID))
		{
			WriteWhiteList();
		}
	}

	public static bool IsAllowedWhiteList(ulong ID)
	{
		// Example: whitelist {5} admits 5 and rejects 6; an empty whitelist admits any ID.
		if (Whitelisted.Count != 0 && !Whitelisted.Contains(ID))
		{
			return false;
		}
		return true;
	}

	public static bool IsAllowedBlackList(ulong ID)
	{
		// Example: blacklist {5} rejects 5 and admits 6; an empty blacklist admits any ID.
		if (Blacklisted.Count != 0 && Blacklisted.Contains(ID))
		{
			return false;
		}
		return true;
	}
}
