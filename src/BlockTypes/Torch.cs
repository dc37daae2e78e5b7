using Welremex;

namespace BlockTypes
{
	/// <summary>
	/// A torch needs support: a solid block below it or on one of its four sides. When the last
	/// one is gone the torch is removed.
	/// </summary>
	public static class Torch
	{
		static readonly Vector3Int[] supportOffsets = {
			new Vector3Int(0, -1, 0),
			new Vector3Int(1, 0, 0),
			new Vector3Int(-1, 0, 0),
			new Vector3Int(0, 0, 1),
			new Vector3Int(0, 0, -1)
		};

		public static void OnUpdateAdjacent(ItemTypesServer.OnUpdateData data) {
			// The block above a torch holds nothing up, and a solid neighbour still supports it.
			if (data.updateOffset == new Vector3Int(0, -1, 0) || ItemTypes.Solids[data.changedNewType]) {
				return;
			}
			Vector3Int torch = data.updatePosition;
			for (int i = 0; i < supportOffsets.Length; i++) {
				Vector3Int position = torch + supportOffsets[i];
				ushort type;
				// A neighbour that cannot be read (not loaded) counts as support.
				if (!World.TryGetTypeAt(position, out type) || ItemTypes.Solids[type]) {
					return;
				}
			}
			ServerManager.TrySetBlock(torch, 0, NetworkID.Invalid, true);
		}
	}
}
