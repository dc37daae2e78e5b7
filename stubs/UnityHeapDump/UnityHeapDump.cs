// Small replacement for the outside UnityHeapDump tool: only Create, which the server calls. It writes
// what the runtime reports of the managed heap (sizes per generation, collection counts) to a text file
// in dump/, one file per call.
using System;
using System.IO;
using System.Text;

public static class UnityHeapDump {
	public static void Create() {
		GCMemoryInfo info = GC.GetGCMemoryInfo();
		StringBuilder text = new StringBuilder();
		text.AppendFormat("Total managed memory: {0} bytes\n", GC.GetTotalMemory(false));
		text.AppendFormat("Heap size: {0} bytes, fragmented: {1} bytes\n", info.HeapSizeBytes, info.FragmentedBytes);
		for (int generation = 0; generation < info.GenerationInfo.Length; generation++) {
			GCGenerationInfo gen = info.GenerationInfo[generation];
			text.AppendFormat("Generation {0}: {1} bytes, {2} collections\n", generation, gen.SizeAfterBytes, generation <= GC.MaxGeneration ? GC.CollectionCount(generation) : 0);
		}
		Directory.CreateDirectory("dump");
		File.WriteAllText(Path.Combine("dump", string.Format("heap-{0:yyyy-MM-dd_HH-mm-ss-fff}.txt", DateTime.Now)), text.ToString());
	}
}
