using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The server keeps its state in static classes, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests {
	static class TestSetup {
		/// <summary> The server reads gamedata/ from its working directory: the repository's root. </summary>
		[ModuleInitializer]
		internal static void UseRepositoryRoot() {
			Directory.SetCurrentDirectory(RepositoryRoot());
		}

		static string RepositoryRoot([CallerFilePath] string thisFile = "") {
			return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile), "..", ".."));
		}
	}
}
