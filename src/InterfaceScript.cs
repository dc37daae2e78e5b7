/*
 * Menu controller for a dedicated server: it reads server name, IP and player limit from
 * ServerManager.ServerVariables into the input fields once, and writes edits back with
 * AutoSerialize. It collects world name, monster options and network type from UI callbacks, then
 * starts a new world or loads an existing one through ServerManager. It also lists existing save
 * folders as load buttons and forwards typed console text as commands or server chat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using General;
using General.Networking;
using Welremex;
using Welremex.Chatting;
using UnityEngine;
using UnityEngine.UI;

public class InterfaceScript : MonoBehaviour
{
	public GameObject LoadWorldParent;

	public GameObject LoadWorldPrototype;

	public GameObject WorldGen;

	public GameObject InGameMenu;

	private bool PopulatedWorldList;

	private bool LocalAreaChecked;

	private bool MonstersEnabled = true;

	private bool MonstersAtDay;

	private bool MonstersDoubled;

	private NetworkType networkType = NetworkType.SteamOnline;

	private string worldName;

	private string initialSettingsName;

	[SerializeField]
	private GameObject ServerTypeMenu;

	[SerializeField]
	private InputField ServerNameField;

	[SerializeField]
	private InputField ServerIPField;

	[SerializeField]
	private InputField MaxPlayerCount;

	private bool didOnEnable;

	private void OnEnable()
	{
		// The guard makes later enables keep whatever the user has typed rather than reloading the
		// stored settings.
		if (!didOnEnable)
		{
			didOnEnable = true;
			ServerNameField.text = ServerManager.ServerVariables.ServerName;
			ServerIPField.text = ServerManager.ServerVariables.ServerIP;
			MaxPlayerCount.text = ServerManager.ServerVariables.MaxPlayerCount.ToString();
			initialSettingsName = "normal";
		}
	}

	public void EnterText(string text)
	{
		// Text is broadcast and logged only when it is not a recognised command.
		if (!string.IsNullOrEmpty(text) && !ChatCommands.CommandManager.TryDoCommand(NetworkID.Server, text))
		{
			string message = $"Server: {text}";
			Chat.SendToAll(message, ChatSenderType.Server);
			Welremex.Log.Write(message);
		}
	}

	public void SetWorldName(string name)
	{
		if (!string.IsNullOrEmpty(name))
		{
			Welremex.Log.Write("Setting world name to [{0}].", name);
			worldName = name;
		}
	}

	public void SetServerName(string name)
	{
		// Saves and logs only when the name actually changes.
		if (!string.Equals(name, ServerManager.ServerVariables.ServerName))
		{
			ServerManager.ServerVariables.ServerName = name;
			ServerManager.ServerVariables.AutoSerialize();
			Welremex.Log.Write("Set server name to [{0}]", name);
		}
	}

	public void SetServerIP(string ip)
	{
		// Text that does not parse as an IP address is rejected with a warning and the stored IP
		// is left as it is.
		if (System.Net.IPAddress.TryParse(ip, out var _))
		{
			if (!string.Equals(ip, ServerManager.ServerVariables.ServerIP))
			{
				Welremex.Log.Write("Set IP to [{0}]", ip);
				ServerManager.ServerVariables.ServerIP = ip;
				ServerManager.ServerVariables.AutoSerialize();
			}
		}
		else
		{
			Welremex.Log.WriteWarning("Could not parse [{0}] as IP address.", ip);
		}
	}

	public void ExitToDesktop()
	{
		General.Application.QueueKill();
	}

	public void GenerateWorld()
	{
		// An empty name or an existing save folder aborts before any menu changes or network
		// setup.
		if (string.IsNullOrEmpty(worldName))
		{
			Welremex.Log.WriteError("Can't generate world without a name. Please put one in.");
		}
		else if (Directory.Exists("gamedata/savegames/" + worldName))
		{
			Welremex.Log.WriteError("World with that name already exists. Choose a new one.");
		}
		else
		{
			ServerTypeMenu.SetActive(value: false);
			WorldGen.SetActive(value: false);
			InGameMenu.SetActive(value: true);
			// Network is set up before the server, and the seed is random for each new world.
			ServerManager.InitializeNetwork(networkType);
			ServerManager.Initialize(new ServerOptions
			{
				worldName = worldName,
				seedA = Welremex.Random.Next(int.MinValue, int.MaxValue),
				monstersOn = MonstersEnabled,
				initialSettingsType = initialSettingsName,
				monstersDayTime = MonstersAtDay,
				monstersDoubled = MonstersDoubled
			});
		}
	}

	public void ReloadWhiteBlackList()
	{
		BlackAndWhitelisting.Reload();
	}

	public void LoadWorld()
	{
		ServerTypeMenu.SetActive(value: false);
		InGameMenu.SetActive(value: true);
		ServerManager.InitializeNetwork(networkType);
		// Only the world name is passed; the monster and settings options apply to generation
		// alone.
		ServerManager.Initialize(new ServerOptions
		{
			worldName = worldName
		});
	}

	public void PopulateWorldList()
	{
		if (PopulatedWorldList)
		{
			return;
		}
		float y = -12.5f;
		List<string> worlds = new List<string>(Directory.GetDirectories("gamedata/savegames/"));
		// Newest first by the settings.json write time. The fixed-width text format sorts the same
		// way as the times themselves, but only to the minute.
		worlds.Sort(delegate(string a, string b)
		{
			string timeA = File.GetLastWriteTime(a + "/settings.json").ToString("yyyy-MM-dd - HH:mm");
			string timeB = File.GetLastWriteTime(b + "/settings.json").ToString("yyyy-MM-dd - HH:mm");
			return string.Compare(timeB, timeA, ignoreCase: true);
		});
		for (int i = 0; i < worlds.Count; i++)
		{
			string name = Path.GetFileName(worlds[i]);
			GameObject gameObject = UnityEngine.Object.Instantiate(LoadWorldPrototype, LoadWorldParent.transform);
			((RectTransform)gameObject.transform).anchoredPosition = new Vector2(150f, y);
			y -= 30f;
			Text label = gameObject.GetComponentInChildren<Text>();
			label.text = "Load " + name;
			Button button = gameObject.GetComponent<Button>();
			button.onClick.AddListener(delegate
			{
				// name is declared inside the loop, so each button captures its own world.
				worldName = name;
				LoadWorld();
			});
		}
		PopulatedWorldList = true;
		// The prototype is hidden only after every clone has been made from it.
		LoadWorldPrototype.SetActive(value: false);
	}

	public void SetMaxPlayerCount(string count)
	{
		// Text that is not a whole number leaves the old value, with a warning.
		if (!int.TryParse(count, out int max))
		{
			Welremex.Log.WriteWarning("Could not parse [{0}] as player count.", count);
			return;
		}
		ServerManager.ServerVariables.MaxPlayerCount = max;
		ServerManager.ServerVariables.AutoSerialize();
		Welremex.Log.Write("Set max player count to {0}", count);
	}

	public void SetMonstersEnabled(bool value)
	{
		MonstersEnabled = value;
		Welremex.Log.Write("Set monsters enabled to {0}", value);
	}

	public void SetMonstersDayTime(bool value)
	{
		MonstersAtDay = value;
		Welremex.Log.Write("Set monsters at day time to: {0}", value);
	}

	public void SetMonstersDoubled(bool value)
	{
		MonstersDoubled = value;
		Welremex.Log.Write("Set monsters doubled to: {0}", value);
	}

	public void SetSingleplayer(bool value)
	{
		// Only a true value acts, so unchecking a toggle leaves the network type as the other
		// toggle set it.
		if (value)
		{
			networkType = NetworkType.LAN;
			Welremex.Log.Write("Setting network type to Singleplayer");
		}
	}

	public void SetSteamLAN(bool value)
	{
		if (value)
		{
			networkType = NetworkType.SteamLAN;
			Welremex.Log.Write("Setting network type to Steam Unlisted");
		}
	}

	public void SetSteamOnline(bool value)
	{
		if (value)
		{
			networkType = NetworkType.SteamOnline;
			Welremex.Log.Write("Setting network type to Steam Public");
		}
	}
}
