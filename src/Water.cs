using System.Collections.Generic;
using General.Settings;
using Welremex;
using Welremex.JSON;

/// <summary>
/// Water spreads into air: SpreadMilliseconds after a water block appears, or after a neighbour of
/// one turns to air, it fills the air below it, or, standing on something, the air on its four
/// sides. Sideways it reaches at most MaxSpreadDistance blocks from the water it came from;
/// falling costs no distance. Water still waiting to spread is saved with the world.
/// </summary>
public static class Water
{
	[AutoVariable]
	public class Variables : VariablesHelper
	{
		[AutoVariable("500")]
		public int SpreadMilliseconds;
		[AutoVariable("7")]
		public int MaxSpreadDistance;

		public Variables()
			: base("gamedata/settings/server.json", "Water")
		{
		}
	}

	struct Spread
	{
		public long time;
		public Vector3Int position;
		public int distance;
	}

	static Variables variables = new Variables();
	/// <summary> In order of time, as every spread waits the same delay. </summary>
	static Queue<Spread> queue = new Queue<Spread>();
	/// <summary> The distance OnAdd gives the water being added; nonzero only while Tick spreads. </summary>
	static int addedDistance;

	static ushort WaterType {
		get { return ItemTypes.IndexLookup.GetIndex("water"); }
	}

	static string GetJSONPath() {
		return string.Format("gamedata/savegames/{0}/water.json", ServerManager.WorldName);
	}

	static void Enqueue(Vector3Int position, int distance) {
		queue.Enqueue(new Spread { time = Time.MillisecondsSinceStart + variables.SpreadMilliseconds, position = position, distance = distance });
	}

	public static void OnAdd(Vector3Int position, ushort type, NetworkID owner) {
		Enqueue(position, addedDistance);
	}

	/// <summary> A neighbour that turned to air, beside or below the water, lets it flow again. </summary>
	public static void OnUpdateAdjacent(ItemTypesServer.OnUpdateData data) {
		if (data.changedNewType == 0 && data.updateOffset != new Vector3Int(0, -1, 0)) {
			Enqueue(data.updatePosition, 0);
		}
	}

	public static void Tick() {
		long now = Time.MillisecondsSinceStart;
		while (queue.Count > 0 && queue.Peek().time <= now) {
			Spread spread = queue.Dequeue();
			ushort type;
			if (World.TryGetTypeAt(spread.position, out type) && type == WaterType) {
				SpreadFrom(spread.position, spread.distance);
			}
		}
	}

	static void SpreadFrom(Vector3Int position, int distance) {
		ushort below;
		if (!World.TryGetTypeAt(position.Add(0, -1, 0), out below)) {
			return;
		}
		if (below == 0) {
			TryFill(position.Add(0, -1, 0), distance);
			return;
		}
		if (distance >= variables.MaxSpreadDistance) {
			return;
		}
		TryFill(position.Add(1, 0, 0), distance + 1);
		TryFill(position.Add(-1, 0, 0), distance + 1);
		TryFill(position.Add(0, 0, 1), distance + 1);
		TryFill(position.Add(0, 0, -1), distance + 1);
	}

	static void TryFill(Vector3Int position, int distance) {
		ushort type;
		if (World.TryGetTypeAt(position, out type) && type == 0) {
			addedDistance = distance;
			ServerManager.TrySetBlock(position, WaterType, NetworkID.Invalid, true);
			addedDistance = 0;
		}
	}

	public static void Load() {
		queue.Clear();
		JSONNode node;
		if (JSON.Deserialize(GetJSONPath(), out node, false)) {
			foreach (JSONNode spread in node.LoopArray()) {
				Enqueue((Vector3Int)spread["position"], spread.GetAs<int>("distance"));
			}
		}
		General.Application.OnQuit(0, Save, "Saving water");
	}

	static void Save() {
		JSONNode node = new JSONNode(NodeType.Array);
		foreach (Spread spread in queue) {
			node.Add(new JSONNode(NodeType.Object)
				.SetChild("position", (JSONNode)spread.position)
				.SetAs("distance", spread.distance));
		}
		JSON.Serialize(GetJSONPath(), node);
	}
}
