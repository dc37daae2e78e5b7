/*
 * Contract for located blocks with scheduled updates, removal handling and JSON saving.
 */
using Welremex;
using Welremex.JSON;

namespace UpdatableBlocks
{
	public interface IUpdatableBlock
	{
		Vector3Int Location { get; set; }

		long GetNextUpdate();

		bool Update();

		void OnRemove();

		void SaveJSON(JSONNode node);
	}
}
