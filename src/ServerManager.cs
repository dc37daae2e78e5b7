/*
 * Holds server-wide state and the entry points that start, change and save the world. Initialize
 * loads settings, item types, inventories, recipes, permissions and time, then opens the world
 * through a FileSaver that SaveWorld later uses. Block edits go through TrySetBlock or
 * TrySetBlockUser, which read the current type, notify ItemTypesServer, write the block, broadcast
 * it and update the neighbours. Each Send method builds a message that begins with its type number
 * and sends it through NetworkWrapper.
 */
using System;
using System.IO;
using Welremex.Collections.Threadsafe;
using Welremex.JSON;
using General;
using General.Networking;
using General.Settings;
using Permissions;
using Welremex;

public static class ServerManager
{
	const ushort BlockChangeMessageType = 4;
	const ushort GameAudioMessageType = 9;
	const ushort AddForceMessageType = 27;
	const ushort AirType = 0;

	/// <summary>
	/// Server settings read from a JSON file; fields marked with AutoVariable carry a default value
	/// in the attribute, and LoadedSuccesfully is kept out of that mapping.
	/// </summary>
	[AutoVariable]
	public class Variables : VariablesHelper
	{
		public string ServerName;
		[AutoVariable("0.0.0.0")]
		public string ServerIP;
		[AutoVariable("50")]
		public float LaborerCost;
		[AutoVariable("0.208333")]
		public float NPCFoodUsePerHour;
		[AutoVariable("6.0")]
		public float NPCfoodUseMultiplierSiegeMode;	
		[AutoVariable("150")]
		public int SiegeModeThreshold;
		[AutoVariable("10")]
		public int MaxPlayerCount;
		[NonAutoVariable]
		public bool LoadedSuccesfully;

		public Variables(string path)
		{
			// file must be set before ReloadSettings, which deserializes from it.
			this.file = path;
			this.ReloadSettings ();
			VariablesTracker.Add (this);
		}

		public override void ReloadSettings()
		{
			// Records whether the file parsed; the auto variables are loaded in either case.
			this.LoadedSuccesfully = JSON.Deserialize (this.file, out this.rootSettingsNode, false);
			// When LoadAutoVariables returns true, ServerName is replaced by one built from the
			// machine name and the settings are written back to the file.
			if (this.LoadAutoVariables (this, false)) {
				this.ServerName = string.Format ("Server from {0}", Environment.MachineName);
				this.AutoSerialize ();
			}
		}
	}
	public static FileSaver fileSaver;
	static Variables serverVariables;
	public static Variables ServerVariables
	{
		get
		{
			// Created on first access; if the file could not be read, the loaded values are
			// written out to it.
			if (serverVariables == null) {
				serverVariables = new Variables ("gamedata/savegames/server.json");
				if (!serverVariables.LoadedSuccesfully) {
					serverVariables.AutoSerialize ();
				}
			}
			return serverVariables;
		}
	}

	public static string WorldName;
	static WorldSettings worldSettings;
	public static WorldSettings WorldSettings
	{
		get
		{
			// Null until Initialize sets WorldName; built once on the first access after that, so
			// a later change of WorldName does not replace it.
			if (WorldName == null)
				return null;
			if (worldSettings == null) {
				worldSettings = new WorldSettings (WorldName);
			}
			return worldSettings;
		}
	}

	public static void SendAudio(UnityEngine.Vector3 position, string type)
	{
		using (ByteBuilder builder = ByteBuilder.Get ()) {
			builder.Write (GameAudioMessageType);
			builder.Write (position);
			builder.Write (type);
			NetworkWrapper.SendToAll(builder.ToArray());
		}
	}

	public static void SendAudioToAllBut(UnityEngine.Vector3 position, string type, NetworkID id)
	{
		using (ByteBuilder builder = ByteBuilder.Get ()) {
			builder.Write (GameAudioMessageType);
			builder.Write (position);
			builder.Write (type);
			NetworkWrapper.SendToAllBut(builder.ToArray(), id);
		}
	}

	public static void SendForce(NetworkID id, UnityEngine.Vector3 force)
	{
		using (ByteBuilder builder = ByteBuilder.Get ()) {
			builder.Write (AddForceMessageType);
			builder.Write (force);
			NetworkWrapper.Send (builder.ToArray (), id);
		}
	}

	public static void SendBlockChange(Vector3Int position, ushort type)
	{
		using (ByteBuilder builder = ByteBuilder.Get ()) {
			builder.Write (BlockChangeMessageType);
			builder.Write (position);
			builder.Write (type);
			NetworkWrapper.SendToAll(builder.ToArray());
		}
	}

	/// <summary>
	/// Sends to every client except the given one; the block-setting methods pass the owner of the
	/// change here.
	/// </summary>
	public static void SendBlockChange(Vector3Int position, ushort type, NetworkID exception)
	{
		using (ByteBuilder builder = ByteBuilder.Get ()) {
			builder.Write (BlockChangeMessageType);
			builder.Write (position);
			builder.Write (type);
			NetworkWrapper.SendToAllBut(builder.ToArray(), exception);
		}
	}

	public static void Disconnect(NetworkID id)
	{
		if (Players.Disconnect (id)) {
			NetworkWrapper.InvokePlayerDisconnect (id);
		}
	}

	public static void SetBlock(Vector3Int position, ushort typeNew, NetworkID owner, bool sendToServer)
	{
		TrySetBlock (position, typeNew, owner, sendToServer);
	}

	public static bool TrySetBlock(Vector3Int position, ushort typeNew, NetworkID owner, bool sendToServer)
	{
		// Returns false when the current type cannot be read; an unchanged type returns true with
		// no events, messages or neighbour updates.
		if (!World.TryGetTypeAt (position, out ushort type)) {
			return false;
		}
		if (type == typeNew) {
			return true;
		}

		// OnChange runs before the write, so it has already fired even if TrySetTypeAt then fails.
		ItemTypesServer.OnChange (position, type, typeNew, owner);

		if (!World.TrySetTypeAt (position, typeNew)) {
			return false;
		}
		// When requested, the change goes to every client except owner.
		if (sendToServer) {
			SendBlockChange (position, typeNew, owner);
		}
		// The neighbours hear of the change once it is written and sent.
		ItemTypesServer.UpdateNear (position, type, typeNew);

		return true;
	}

	public static bool TrySetBlockUser(Vector3Int position, ushort typeNew, NetworkID owner)
	{
		if (!World.TryGetTypeAt (position, out ushort type)) {
			return false;
		}
		if (type == typeNew) {
			return true;
		}

		ItemTypesServer.OnChange (position, type, typeNew, owner);

		if (!World.TrySetTypeAt (position, typeNew)) {
			return false;
		}
		// Removing a block, that is placing type 0, plays the old type's removal sound, otherwise
		// the new type's placement sound; a null key means no sound, and the sound skips the
		// owner.
		string audioKey;
		if (typeNew == AirType) {
			audioKey = ItemTypes.OnAudioRemove (type);
		} else {
			audioKey = ItemTypes.OnAudioPlace (typeNew);
		}
		if (audioKey != null) {
			SendAudioToAllBut (position.Vector, audioKey, owner);
		}
		// Unlike TrySetBlock, the block change is broadcast unconditionally.
		SendBlockChange (position, typeNew, owner);
		ItemTypesServer.UpdateNear (position, type, typeNew);

		return true;
	}

	public static void Initialize(ServerOptions options)
	{
		// WorldName must be set first so the WorldSettings property returns an object instead of
		// null.
		WorldName = options.worldName;
		// A world counts as new when its savegame directory does not exist yet, and the options
		// seed world settings only in that case.
		bool isNew = !System.IO.Directory.Exists ("gamedata/savegames/" + options.worldName);
		if (isNew) {
			WorldSettings.ZombiesEnabled = options.monstersOn;
			WorldSettings.SeedA = options.seedA;
			WorldSettings.Time = TimeCycle.variables.StartDate;
			WorldSettings.MonstersDayTime = options.monstersDayTime;
			WorldSettings.MonstersDoubled = options.monstersDoubled;
		}
		// The hook is registered before ReadTypes so ProcessItemType sees the types read there.
		ItemTypes.OnProcessType.Add (ItemTypesServer.ProcessItemType);
		ItemTypes.ReadTypes (WorldName, isNew);
		Inventory.LoadInitial (isNew, options.initialSettingsType);
		Stockpile.LoadInitial (isNew, options.initialSettingsType);
		if (isNew) {
			// Settings of a new world are written only after inventory and stockpile have loaded
			// their initial data.
			WorldSettings.AutoSerialize ();
		}
		BlackAndWhitelisting.Reload ();
		Structures.Initialize ();
		RecipeCraftingStatic.ReadRecipes ();
		RecipeSmelting.ReadRecipes ();
		RecipeBaking.ReadRecipes ();
		RecipeMinting.ReadRecipes ();
		RecipeShopping.ReadRecipes ();
		PermissionsManager.Reload ();
		TimeCycle.Initialize ();
		//load regions
		Log.Write ("[Initializing] Making/Loading world named [{0}]", options.worldName);
		try
		{
			// A failure here is logged and swallowed, leaving fileSaver null, which turns
			// SaveWorld into a no-op.
			fileSaver = new FileSaver (ref options);
		} catch (Exception e)
		{
			Log.WriteException ("Failed loading world;", e);
		}

		if (!TerrainGenerator.IsInitialized)
		{
			TerrainGenerator.Initialize();
		}
		// Set even when loading the world failed.
		World.Initialized = true;
	}

	public static void InitializeNetwork(NetworkType type)
	{
		switch (type) {
		case NetworkType.Invalid:
			Log.WriteError ("NetworkType selected is invalid.");
			break;
		case NetworkType.Singleplayer:
		case NetworkType.LAN:
			NetworkWrapper.SetType (type);
			break;
		case NetworkType.SteamOnline:
		case NetworkType.SteamLAN:
			// The handler is attached before Initialize, so the network type is set once Steam
			// reports completion, even if that happens during Initialize.
			SteamManager.OnComplete += delegate() {
				NetworkWrapper.SetType(type);
			};
			SteamManager.Initialize (type);
			break;
		}
	}

	public static void SaveWorld()
	{
		if(fileSaver != null)
		{
			//if another write job is pending, wait till nothing needs to be saved
			Log.Write ("Saving world...");
			// World data is saved first, then a full-region save is queued and the caller blocks
			// until the saver finishes.
			World.SaveAll ();
			fileSaver.QueueJob (FileSaver.JobType.SaveAllRegions, Vector3Int.zero);
			fileSaver.WaitTillDone ();
			Log.Write ("Saved world");
		}
	}
}
