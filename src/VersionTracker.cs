using System.Collections.Generic;
using System.IO;
using Welremex;
using Welremex.JSON;

/// <summary>
/// Keeps the version the saved data was last written by in a JSON file, and brings older data up
/// to date with the updaters registered for the versions in between.
/// </summary>
public static class VersionTracker
{
	public class Version
	{
		public readonly int Major;
		public readonly int Minor;
		public readonly int Patch;

		public Version(int major, int minor, int patch) {
			Major = major;
			Minor = minor;
			Patch = patch;
		}

		public int CompareTo(Version other) {
			if (Major != other.Major) {
				return Major.CompareTo(other.Major);
			}
			if (Minor != other.Minor) {
				return Minor.CompareTo(other.Minor);
			}
			return Patch.CompareTo(other.Patch);
		}

		public override string ToString() {
			return string.Format("{0}.{1}.{2}", Major, Minor, Patch);
		}

		/// <summary> Reads "major.minor.patch". </summary>
		public static Version Parse(string text) {
			string[] parts = text.Split('.');
			return new Version(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
		}
	}

	/// <summary> Updates the saved data; it may add notes (value nodes) to the array log. </summary>
	public delegate void Updater(JSONNode log);

	class Registration {
		public Version from;
		public Version to;
		public Updater updater;
	}

	static readonly List<Registration> registrations = new List<Registration>();

	/// <summary> Registers updater (null: nothing to change) that brings data of version from up to version to. </summary>
	public static void RegisterUpdater(Version from, Version to, Updater updater) {
		registrations.Add(new Registration { from = from, to = to, updater = updater });
	}

	/// <summary>
	/// Reads the stored version from path (none stored counts as 0.0.0). If it is older than current,
	/// follows the updaters from the stored version on: each runs the registration that starts at the
	/// version reached so far (the first registered wins) and moves it to that registration's end,
	/// until current or a version no updater starts at is reached. Then stores current with the notes
	/// the updaters made.
	/// </summary>
	public static void CheckVersion(string path, Version current) {
		Version stored = new Version(0, 0, 0);
		JSONNode node;
		if (JSON.Deserialize(path, out node, false)) {
			stored = Version.Parse(node.GetAs<string>("version"));
		}
		if (stored.CompareTo(current) >= 0) {
			return;
		}
		Log.Write("Updating saved data from version {0} to {1}", stored, current);
		// The updaters work in the folder the version is kept in, so it exists before they run.
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		JSONNode log = new JSONNode(NodeType.Array);
		Version reached = stored;
		Registration registration;
		while (reached.CompareTo(current) < 0 && (registration = registrations.Find(r => r.from.CompareTo(reached) == 0)) != null) {
			if (registration.updater != null) {
				Log.Write("Running updater {0} -> {1}", registration.from, registration.to);
				registration.updater(log);
			}
			reached = registration.to;
		}
		foreach (JSONNode note in log.LoopArray()) {
			Log.Write("Update: {0}", note.GetAs<string>());
		}
		JSON.Serialize(path, new JSONNode(NodeType.Object)
			.SetAs("version", current.ToString())
			.SetChild("updateLog", log));
	}
}
