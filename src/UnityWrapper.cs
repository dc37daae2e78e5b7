/*
 * Drives the server from Unity's frame loop. Start records the instance, hooks logging, registers
 * numbered shutdown steps and initializes the chunk, AI and command subsystems. It then parses
 * command-line flags into a ServerOptions and starts a singleplayer server for -batchmode or
 * -nographics launches. Each frame, Update either completes a queued quit or runs queued
 * main-thread work, ticks every subsystem in a fixed order, runs main-thread work again and
 * flushes Steam buffers. Exceptions in Start and Update are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Welremex;
using Welremex.Threading;

public class UnityWrapper : MonoBehaviour
{
	/// <summary> Currently active UnityWrapper </summary>
	public static UnityWrapper Instance{
		get {
			return _Instance;
		}
	}

	/// <summary>
	/// Backing field for Instance; it stays null until Start runs.
	/// </summary>
	static UnityWrapper _Instance;
	public GameObject ArrowPrototype;
	public GameObject NPCPrototype;
	public GameObject Spear;
	double lastPathDataVisualization;

	#region Private Methods
	[SerializeField]
	void OnApplicationQuit()
	{
		General.Application.Kill();
	}

	/// <summary> Dumps the unity heap memory </summary>
	[SerializeField]
	public void DumpHeapMemory()
	{
		UnityHeapDump.Create();
	}

	/// <summary> Invokes the garbage collector </summary>
	[SerializeField]
	public void FullGCCollect()
	{
		System.GC.Collect();
	}

	[SerializeField]
	void Start(){
		VersionTrackerServer.CheckVersion();
		try {
			_Instance = this; // Set instance as soon as possible, as initializing/loading chunks will set it.
			// Unity aims for 50 frames per second, which sets how often Update ticks every
			// subsystem.
			Application.targetFrameRate = 50;

			Log.AddExternalLog(ServerLog.LogAsyncMessage);
			Log.AddExternalExceptionLog(ServerLog.LogAsyncExceptionMessage);
			Log.Write("Current version: {0}", VersionTrackerServer.CurrentVersion);
          
 
			// Each shutdown step is registered with a number (-1, 0 or 1), an action and a
			// description for the log.
			General.Application.OnQuit(-1, Players.DisconnectAll, "Disconnecting all players");
			General.Application.OnQuit(0, NetworkWrapper.Close,   "Closing network wrapper");
			General.Application.OnQuit(0, Players.SavePlayers,    "Saving player data");
			General.Application.OnQuit(1, ServerManager.SaveWorld,"Saving world to storage");
			General.Application.OnQuit(1, () =>{
				// A quit can be requested before any world has loaded, so the settings save is
				// skipped while WorldSettings is null.
				if(ServerManager.WorldSettings != null){
					ServerManager.WorldSettings.AutoSerialize();
				}
			}, "Saving world settings");

			ChunkQueue.Initialize();
			AI.AI.Initialize();
			ChatCommands.CommandManager.Initialize();
			string[] tempargs = System.Environment.GetCommandLineArgs();
			ServerOptions option;
			option = new ServerOptions();
			option.worldName = "Invalid launch";
			StringComparison compare = StringComparison.CurrentCultureIgnoreCase;
			// Every argument is logged and matched case-insensitively in the current culture; a
			// flag given twice keeps the later value.
			for (int i = 0; i < tempargs.Length; i++) {
				Log.Write("Launched with {0} arg", tempargs [i]);
				// The chain matches with StartsWith, so a flag that was a prefix of another would
				// shadow it; none of the current flags overlap.
				if (tempargs [i].Equals("-batchmode", compare)) {
					// hello, singleplayer server
					option.isSingleplayer = true;
				} else if (tempargs [i].Equals("-nographics", compare)) {
					// hello, singleplayer server
					option.isSingleplayer = true;
				} else if(tempargs [i].StartsWith("-seed", compare)){
					// Remove strips the five-character flag plus one separator, so "-seed=42"
					// gives 42; unparsable text leaves seedA at 0, and a bare "-seed" makes Remove
					// throw into the catch below.
					int.TryParse(tempargs [i].Remove(0, 6), out option.seedA);
				} else if (tempargs [i].StartsWith ("-world", compare)) {                 
					option.worldName = tempargs [i].Remove (0, 7);                 
				}
            
				#region monsters
				else if (tempargs [i].StartsWith ("-monsterson", compare)) {                 
					// Each flag below removes its own length plus one separator; bool.Parse throws
					// on text that is not true or false, which ends Start through the catch.
					option.monstersOn = bool.Parse (tempargs [i].Remove (0, 12));
				}
			
				else if (tempargs [i].StartsWith ("-initialSettings", compare)) {
					option.initialSettingsType = tempargs [i].Remove (0, 17);
				}
				else if (tempargs [i].StartsWith ("-monstersday", compare)) {                 
					option.monstersDayTime = bool.Parse (tempargs [i].Remove (0, 13));
				}
				else if (tempargs [i].StartsWith ("-monstersdouble", compare)) {                 
					option.monstersDoubled = bool.Parse (tempargs [i].Remove (0, 16));
				}
				#endregion
			}

			//start singleplayer
			if (option.isSingleplayer) {
				// Only singleplayer launches call ServerManager here; other launches reach the end
				// of Start without it.
				ServerManager.Initialize (option);
				ServerManager.InitializeNetwork (General.Networking.NetworkType.Singleplayer);
			}
                   

		} catch (System.Exception ex) {
			Log.WriteError ("Uncaught exception in UnityWrapper.start: {0}", ex);
			throw; // Ensure Mono shuts down properly in the case that something goes wrong
		}
	}

	[SerializeField]
	void Update()
	{
		try {
			#region Quitting stuff
			//Checking to see if we can quit on this pass, as we have no external threads updating any more, which prevents general freeze on exit
			if(General.Application.IsQuitQueued){
				// Kill runs before Unity's own quit, and the early return keeps this frame from
				// ticking any subsystem.
				General.Application.Kill();
				Application.Quit();
				return;
			}
			#endregion

			DebugStats.StartGraph(DebugStats.GraphType.UnityThread);
			// Main-thread work runs before and after the subsystem ticks; both passes are timed
			// under UnityThread, the ticks under Scripts.
			ThreadManager.ExecuteMainThread();
			DebugStats.StopGraph(DebugStats.GraphType.UnityThread);

			DebugStats.StartGraph(DebugStats.GraphType.Scripts);
			SteamManager.Update();
			ChunkUpdating.Update ();
			Water.Tick ();
			UpdatableBlocks.BlockTracker.Update ();
			NetworkWrapper.Update ();

			Players.Update();
			NPC.JobTracker.Update();
			NPC.NPCTracker.Update();
			NPC.NPCTracker.SendUpdates();
			NPC.ZombieTracker.Update();
			NPC.ZombieSpawner.Update();
			Arrow.SendUpdates();
			Stockpile.SendDirtyStockpiles();
			Colony.CheckBanners ();

			DebugStats.StopGraph(DebugStats.GraphType.Scripts);
			DebugStats.StartGraph(DebugStats.GraphType.UnityThread);
			ThreadManager.ExecuteMainThread();
			DebugStats.StopGraph(DebugStats.GraphType.UnityThread);

			SteamManager.FlushBuffers();
			DebugStats.SetStat(DebugStats.NumberType.ActiveChunks, World.ChunkCount);
		} catch (Exception ex) {
			Log.WriteException ("Uncaught exception in UnityWrapper.Update:", ex);
			throw; // Ensure Mono shuts down properly in the case that something goes wrong
		}
	}

	void DEBUG_DrawAIData(){
		// Runs only once the world is initialized and more than 2 seconds have passed; the stamp
		// is set before the banner checks, so runs that find nothing also wait.
		if(!World.Initialized || Welremex.Time.SecondsSinceStartDouble - lastPathDataVisualization <= 2)
			return;

		lastPathDataVisualization = Welremex.Time.SecondsSinceStartDouble;
		var allbanners = BannerTracker.GetBanners ();
		if (allbanners.Count == 0) {
			return;
		}
		var banner = allbanners [0];
		if (banner != null) {
			var position = banner.KeyLocation;
			if (AI.AI.Loaded (position)) {
				var datalist = AI.AI.GetAssociatedList (position);
				if (datalist != null) {
					datalist.DebugNested (25, 2.5f);
				} else {
					Log.Write ("Not visualizing path data; DataList == null");
				}
			} else {
				var chunk = World.GetChunk (position.ToChunk ());
				if (chunk == null){
					Log.Write ("Not visualizing path data; chunk == null");
				}else{
					Log.Write ("Not visualizig path data; chunk aistate insufficient @ {0}", chunk.AIState);
				}
			}
		} else {
			Log.Write ("Not visualizing path data; banner null");
		}
	}
	#endregion
}
