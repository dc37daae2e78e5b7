/*
 * Keeps a record of every known player, keyed by NetworkID, plus a separate list of the players
 * now connected. That list drives broadcasting, proximity searches, damage and health
 * regeneration. GetPlayer creates a record at the spawn point for an unknown ID, so Connect,
 * SetName, OnDeath and SetHealth all work on first contact. Connect and Disconnect move records in
 * and out of the connected list, while the record itself stays in the database. SavePlayers writes
 * only the records flagged ShouldSave, a flag that the Position, Name and Health setters raise.
 * Update must be called repeatedly for regeneration to happen.
 */
using UnityEngine;
using Welremex;
using Welremex.Collections.Threadsafe;
using System.Collections.Generic;
using General.Settings;
using System;
using Permissions;
using Welremex.Chatting;
using Vector3Int = Welremex.Vector3Int;

public static class Players
{
	#region Player class

	/// <summary>
	/// A player record. Every setter except IsConnected marks the record as needing a save.
	/// </summary>
	public class Player
	{
		NetworkID id;

		Vector3Double position;
		string name;
		float health;
		bool isConnected;

		bool shouldSave;

		/// <summary>
		/// Used when loading saved players, and leaves shouldSave false. LoadPlayer then sets Name,
		/// which raises the flag anyway.
		/// </summary>
		public Player (Vector3 position, NetworkID owner, float health)
		{
			this.position = new Vector3Int (position).VectorD;
			this.health = health;
			this.id = owner;
		}

		/// <summary>
		/// A brand new player starts at the terrain spawn location with the configured starting
		/// health, flagged so that it gets saved.
		/// </summary>
		public Player (NetworkID owner)
		{
			this.position = TerrainGenerator.GetSpawnLocation ().VectorD;
			this.health = variables.StartingHealth;
			this.id = owner;
			shouldSave = true;
		}

		public NetworkID ID { get { return id; } }
		public bool ShouldSave { get { return shouldSave; } set { shouldSave = value; } }

		public Vector3Double Position {
			get { 
				return position;
			}
			set { 
				position = value;
				shouldSave = true;
			}
		}

		public string Name {
			get { 
				// A name that was never set reads as an empty string, never null.
				return name == null ? string.Empty : name;
			}
			set {
				name = value;
				shouldSave = true;
			}
		}

		public float Health {
			get {
				return health;
			}
			set {
				health = value;
				shouldSave = true;
			}
		}

		/// <summary>
		/// Connection state is not saved data, so this setter leaves shouldSave alone.
		/// </summary>
		public bool IsConnected {
			get { return isConnected; }
			set { isConnected = value; }
		}

		/// <summary>
		/// x and z go through Welremex.Math.RoundToInt, while y is cast to int, which truncates
		/// toward zero. For example, a y of 5.9 gives 5.
		/// </summary>
		public Vector3Int VoxelPosition {
			get {
				return new Vector3Int (
					Welremex.Math.RoundToInt (position.x),
					(int)position.y,
					Welremex.Math.RoundToInt (position.z)
				);
			}
		}
	}

	#endregion

    /// <summary>
    /// Holds every known player, connected or not, and is never shrunk here.
    /// </summary>
    static ThreadedDictionary<NetworkID, Player> playerDatabaseDict = new ThreadedDictionary<NetworkID, Player>(16);
	/// <summary>
	/// A plain List holding only the connected players. Every loop in this class walks it by index.
	/// </summary>
	static List<Player> playersConnected = new List<Player>();
	static Variables variables = new Variables();

    public static int CountConnected { get { return playersConnected.Count; } }

	/// <summary>
	/// These tuning values are set up by VariablesHelper, from the server settings file and the
	/// "Player" section name passed to its constructor.
	/// </summary>
	[AutoVariable]
	public class Variables : VariablesHelper
	{
		public float StartingHealth;
		public float HealthAudioThreshold;
		public long HealthUpdateTimerMS;
		public float HealthRegenerateMax;
		public float HealthRegenerationSpeed;

		public Variables():base("gamedata/settings/server.json", "Player")
		{
		}
	}

    /// <summary>
    /// Compares names case-insensitively across all known players, including disconnected ones, and
    /// returns the first match found.
    /// </summary>
    public static bool TryMatchName(string name, out Player player)
    {
		return playerDatabaseDict.TryFindFirstWhere((Player p) => { return string.Equals(name, p.Name, System.StringComparison.InvariantCultureIgnoreCase); }, out player);
    }
    
    /// <summary>
    /// The message is the FoundNames type followed by an ID and name pair for each connected player
    /// other than the requester. No count is written, so the reader has to go on until the data
    /// ends.
    /// </summary>
    public static void SendNames(NetworkID goal)
    {
        using (var builder = ByteBuilder.Get())
        {
            builder.Write((ushort)NetworkMessageType.FoundNames);
            for (int i = 0; i < playersConnected.Count; i++)
            {
                var p = playersConnected[i];
                if (p.ID != goal)
                {
                    p.ID.GetBytes(builder);
                    builder.Write(p.Name);
                }
            }
            NetworkWrapper.Send(builder.ToArray(), goal);
        }
    }

	/// <summary>
	/// A player is reached when the largest absolute axis difference from position is strictly less
	/// than range.
	/// </summary>
	public static void SendToNearby(Vector3Int position, byte[] data, int range)
	{
		for (int i = 0; i < playersConnected.Count; i++)
		{
			var cur = playersConnected[i];
			if ((cur.VoxelPosition - position).MaxPartAbs < range)
				NetworkWrapper.Send(data, cur);
		}
	}

	public static void SendToAll(byte[] data)
	{
		for (int i = 0; i < playersConnected.Count; i++)
		{
			NetworkWrapper.Send(data, playersConnected[i]);
		}
	}

	public static void SendToAllBut(byte[] data, NetworkID exception)
	{
		for (int i = 0; i < playersConnected.Count; i++)
		{
			var cur = playersConnected[i];
			if (cur.ID != exception)
				NetworkWrapper.Send(data, cur);
		}
	}

	/// <summary>
	/// Players whose health is not greater than zero are skipped, and that includes NaN health.
	/// With nobody eligible, the method returns false and distanceSqr stays at double.MaxValue.
	/// </summary>
	public static bool FindClosestAlive(Vector3Double pos, out Player player, out double distanceSqr)
	{
		distanceSqr = double.MaxValue;
		player = null;
		for (int i = 0; i < playersConnected.Count; i++)
		{
			var cur = playersConnected[i];
			if (!(cur.Health > 0f))
				continue;
			double curDistanceSqr = (cur.Position - pos).sqrMagnitude;
			if (curDistanceSqr < distanceSqr)
			{
				player = cur;
				distanceSqr = curDistanceSqr;
			}
		}
		return player != null;
	}

    /// <summary>
    /// Unlike FindClosestAlive, this one counts dead players too. Any exception during the scan
    /// makes it return false.
    /// </summary>
    public static bool TryFindClosest(Vector3Double pos, out Player player)
    {
        player = null;
        try
        {
            double distanceSqr = double.MaxValue;
            for (int i = 0; i < playersConnected.Count; i++)
            {
                var cur = playersConnected[i];
                double curDistanceSqr = (cur.Position - pos).sqrMagnitude;
                if (curDistanceSqr < distanceSqr)
                {
                    player = cur;
                    distanceSqr = curDistanceSqr;
                }
            }
            return player != null;
        }
        catch(Exception)
        {
            return false;
        }
    }

	/// <summary>
	/// A chunk stays alive while any connected player is within 320 on every axis, and the bound is
	/// inclusive.
	/// </summary>
	public static bool ShouldKeepChunkAlive(Vector3Int chunk)
	{
		for (int i = 0; i < playersConnected.Count; i++)
		{
			if ((playersConnected[i].VoxelPosition - chunk).MaxPartAbs <= 320)
				return true;
		}
		return false;
	}

	/// <summary>
	/// A NaN health value from the save is replaced by the starting health.
	/// </summary>
	public static void LoadPlayer(NetworkID id, Vector3 pos, float health, string name)
    {
		health = float.IsNaN(health) ? variables.StartingHealth : health;
		var newPlayer = new Player(pos, id, health);
		newPlayer.Name = name;
		playerDatabaseDict.Add(id, newPlayer);
    }

	public static void SavePlayers()
    {
		playerDatabaseDict.ForeachValue((Player p) => { if (p.ShouldSave) ServerManager.fileSaver.SaveData(p); });
    }

    /// <summary>
    /// Unknown senders get a new record through GetPlayer before the name is set.
    /// </summary>
    public static void SetName(NetworkID sender, ByteReader data)
	{
		string name = data.ReadString ();
		Player player = GetPlayer (sender);
		player.Name = name;

		Log.Write ("Set name of {0} to [{1}]", sender, name);
        
		Chat.SendToAllBut (sender, "Connected " + name, ChatSenderType.Server);
	}

	/// <summary>
	/// Health is set to zero on the server only; nothing is sent back to the dying player here.
	/// </summary>
	public static void OnDeath(NetworkID sender)
	{
		var player = GetPlayer(sender);
		player.Health = 0f;
		ServerManager.SendAudioToAllBut(GetPlayer(sender).Position.ToVector3, "grunt", sender);
		Inventory.Clear(sender);
		Log.Write("Player {0} died.", sender);
	}
	/// <summary>
	/// The player is moved to base first, then given the starting health, which is also sent to the
	/// client.
	/// </summary>
	public static void OnDeathReset(NetworkID sender)
	{
		ChatCommands.Implementations.Teleport.TeleportToBase(sender);
		SetHealth(sender, variables.StartingHealth, true);
		Welremex.Log.Write("Player {0} respawned.", sender);
	}

	public static Player GetPlayer(NetworkID sender)
	{
		Player player;
		if (playerDatabaseDict.TryGetValue(sender, out player)){
			return player;
		}
		player = new Player(sender);
		playerDatabaseDict.Add(sender, player);
		return player;
	}

    public static bool TryGetPlayer(NetworkID goal, out Player result)
    {
        return playerDatabaseDict.TryGetValue(goal, out result);
    }

	/// <summary>
	/// Only connected players are affected. Health is not clamped, so it can go below zero, and the
	/// SetHealth message carries the value after the damage is taken.
	/// </summary>
	public static void TakeHit(NetworkID id, float damage, bool sendToPlayer = false)
	{
		for (int i = 0; i < playersConnected.Count; i++)
		{
			if (playersConnected [i].ID == id) {
				Player player = playersConnected [i];
				player.Health -= damage;
				if (damage > variables.HealthAudioThreshold) {
					ServerManager.SendAudio (player.Position.ToVector3, "grunt");
				}
				if (sendToPlayer) {
					using (var builder = ByteBuilder.Get ()) {
						builder.Write ((ushort)NetworkMessageType.SetHealth);
						builder.Write (player.Health);
						NetworkWrapper.Send (builder.ToArray (), player);
					}
				}
			}
		}
	}

	/// <summary>
	/// Creates the record when it is missing. The client hears of the change only when sendToPlayer
	/// is true.
	/// </summary>
	public static void SetHealth(NetworkID sender, float health, bool sendToPlayer = false)
	{
		var player = GetPlayer(sender);
		player.Health = health;

		if (sendToPlayer)
		{
			using (var builder = ByteBuilder.Get())
			{
				builder.Write((ushort)NetworkMessageType.SetHealth);
				builder.Write(health);
				NetworkWrapper.Send(builder.ToArray(), player);
			}
		}
	}

	/// <summary>
	/// The player is added to the connected list and biome data is sent to them.
	/// </summary>
	public static void Connect(NetworkID id)
	{
		Player player = GetPlayer (id);
		player.IsConnected = true;
		playersConnected.Add (player);

		Log.Write("Connected player: {0} (previously named {1})",id.ToStringReadable(), player.Name);

		TerrainGenerator.SendBiomeDataTimed (player);
    }

	/// <summary>
	/// Returns false when the player was not connected. Otherwise the record is saved at once,
	/// whatever ShouldSave says, and the client is sent a Disconnected message.
	/// </summary>
	public static bool Disconnect(NetworkID id)
	{
		Player player = GetPlayer (id);
		if (!player.IsConnected)
			return false;

		if (playersConnected.Contains (player))
			playersConnected.Remove (player);

		player.IsConnected = false;
		ServerManager.fileSaver.SaveData (player);

		using (var builder = ByteBuilder.Get ()) {
			builder.Write((ushort)NetworkMessageType.Disconnected);
			NetworkWrapper.Send (builder.ToArray (), player);
		}

		Log.Write("Disconnected player: {0} (named {1})",id.ToStringReadable(), player.Name);
		Chat.SendToAll ("Disconnected " + player.Name, ChatSenderType.Server);
		return true;
	}

    /// <summary>
    /// One message buffer is built and sent to everyone. The list is cleared only after the loop,
    /// so the indexes stay valid while it runs.
    /// </summary>
    public static void DisconnectAll()
    {
        using (var builder = ByteBuilder.Get())
        {
            builder.Write((ushort)NetworkMessageType.Disconnected);
            byte[] data = builder.ToArray();
            for (int i = 0; i < playersConnected.Count; i++)
            {
                NetworkWrapper.Send(data, playersConnected[i]);

                Player player = playersConnected[i];
                player.IsConnected = false;
                ServerManager.fileSaver.SaveData(player);

                Log.Write("Disconnected player: {0} (named {1})", player.ID.ToStringReadable(), player.Name);
            }
            playersConnected.Clear();
        }
    }

    /// <summary>
    /// Runs at most once per HealthUpdateTimerMS. Each living player below HealthRegenerateMax
    /// gains the smaller of the gap and HealthRegenerationSpeed. With a max of 100, a speed of 5
    /// and a health of 97, the player gains 3 and reaches 100, and then the new value is sent.
    /// </summary>
    public static void Update()
	{
		var ms = Welremex.Time.MillisecondsSinceStart;
		if (ms - lastUpdate >= variables.HealthUpdateTimerMS) {
			lastUpdate = ms;
			for (int i = 0; i < playersConnected.Count; i++) {
				var player = playersConnected [i];
				if (player.Health > 0f && player.Health < variables.HealthRegenerateMax) {
					var newHealth = Welremex.Math.Min (variables.HealthRegenerateMax - player.Health, variables.HealthRegenerationSpeed);
					player.Health += newHealth;
					using (var builder = ByteBuilder.Get ()) {
						builder.Write ((ushort)NetworkMessageType.SetHealth);
						builder.Write (player.Health);
						NetworkWrapper.Send (builder.ToArray (), player);
					}
				}
			}
		}
    }

	static Welremex.Threading.SpinLock dataLock;

	/// <summary>
	/// Starts at zero, so the first Update compares the timer against the time since start.
	/// </summary>
	static long lastUpdate;
	static System.Action<Player> fb;
}
