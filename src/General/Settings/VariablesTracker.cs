using System.Collections.Generic;
using Welremex;

namespace General.Settings
{
	/// <summary> Every settings object that a reload (the /reloadvariablesserver command) reads again. </summary>
	public static class VariablesTracker
	{
		static readonly List<VariablesHelper> helpers = new List<VariablesHelper>();

		public static void Add(VariablesHelper helper) {
			lock (helpers) {
				helpers.Add(helper);
			}
		}

		public static void ReloadVariables() {
			VariablesHelper[] toReload;
			lock (helpers) {
				toReload = helpers.ToArray();
			}
			for (int i = 0; i < toReload.Length; i++) {
				toReload[i].ReloadSettings();
			}
			Log.Write("Reloaded {0} sets of settings", toReload.Length);
		}
	}
}
