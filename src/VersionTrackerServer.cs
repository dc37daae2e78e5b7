/*
 * Declares the server's current save version and registers upgrade steps between older versions,
 * then checks the saved version file. UnityWrapper.Start calls CheckVersion before anything else.
 * Each step names a source and a target version; only the step from 0.0.0 carries an action, and
 * it goes straight to CurrentVersion.
 */
using System;
using System.IO;
using Welremex.JSON;

public static class VersionTrackerServer
{
	/// <summary>
	/// Target of the 0.0.0 step and the version passed to the check; the last registered step also
	/// ends here, at 0.1.15.
	/// </summary>
	public static VersionTracker.Version CurrentVersion = new VersionTracker.Version(0, 1, 15);

	public static void CheckVersion()
	{
		// Saves from before versions were tracked (0.0.0) have the server settings file deleted, and
		// a note is added to the update log.
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 0, 0), CurrentVersion, delegate(JSONNode node)
		{
			File.Delete("gamedata/savegames/server.json");
            node.Add(new JSONNode(NodeType.Object).SetAs("Deleted gamedata/savegames/server.json"));
		});
		// These steps pass null as their action and chain 0.0.1 up to 0.1.15 one version at a
		// time, except for the gap noted below.
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 0, 1), new VersionTracker.Version(0, 1, 0), null);
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 1, 0), new VersionTracker.Version(0, 1, 1), null);
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 1, 1), new VersionTracker.Version(0, 1, 2), null);
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 1, 2), new VersionTracker.Version(0, 1, 3), null);
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 1, 3), new VersionTracker.Version(0, 1, 4), null);
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 1, 4), new VersionTracker.Version(0, 1, 5), null);
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 1, 5), new VersionTracker.Version(0, 1, 6), null);
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 1, 6), new VersionTracker.Version(0, 1, 7), null);
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 1, 7), new VersionTracker.Version(0, 1, 8), null);
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 1, 8), new VersionTracker.Version(0, 1, 9), null);
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 1, 9), new VersionTracker.Version(0, 1, 10), null);
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 1, 10), new VersionTracker.Version(0, 1, 11), null);
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 1, 11), new VersionTracker.Version(0, 1, 12), null);
		// skipping 0.1.13
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 1, 12), new VersionTracker.Version(0, 1, 14), null);
		VersionTracker.RegisterUpdater(new VersionTracker.Version(0, 1, 14), new VersionTracker.Version(0, 1, 15), null);
		// Runs after every step is registered, with the path of the saved version file.
		VersionTracker.CheckVersion("gamedata/savegames/serverversion.json", CurrentVersion);
	}
}
