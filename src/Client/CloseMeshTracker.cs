/*
 * Keeps chunks near a moving position flagged with SetCloseMeshState(true), and clears the flag on
 * chunks that drift out of range. UpdatePosition first prunes far entries, then flags every loaded
 * chunk in a cube around the new chunk position. IsClose tests against the last stored position. A
 * distance setting of zero, or no world, clears every flag.
 */
using System;
using System.Collections.Generic;
using General.Settings;

public class CloseMeshTracker
{
	private Variables variables;
	private Welremex.Vector3Int lastPosition;
	/// <summary>
	/// Positions of the chunks that currently carry the close flag.
	/// </summary>
	private HashSet<Welremex.Vector3Int> closeMeshes = new HashSet<Welremex.Vector3Int>(default(Welremex.Vector3Int));
	/// <summary>
	/// Scratch copy of the set, so entries can be removed from the set while it is being walked.
	/// </summary>
	private Welremex.Vector3Int[] closeMeshesArray = new Welremex.Vector3Int[1];

	public CloseMeshTracker()
	{
		variables = new Variables();
	}

	public void UpdatePosition(Welremex.Vector3Int v)
	{
		if (Data.World == null || variables.ReflectionProbeChunkDistance == 0)
		{
			if (closeMeshes.Count > 0)
			{
				if (Data.World != null)
				{
					foreach (Welremex.Vector3Int chunkPosition in closeMeshes)
					{
						Chunk c = Data.World.GetChunk(chunkPosition);
						if (c != null)
						{
							c.SetCloseMeshState(false);
						}
					}
				}

				closeMeshes.Clear();
			}
			return;
		}

		lastPosition = v.ToChunk();

		// Grows with 30 spare slots so small increases do not reallocate on every call.
		if (closeMeshesArray.Length < closeMeshes.Count)
		{
			Array.Resize(ref closeMeshesArray, closeMeshes.Count + 30);
		}
		closeMeshes.CopyTo(closeMeshesArray);
		int count = closeMeshes.Count;
		for (int i = 0; i < count; i++)
		{
			var item = closeMeshesArray[i];
			var chunk = Data.World.GetChunk(item);
			if (chunk != null)
			{
				// Largest axis distance in world units, divided by 16 to give chunks. With an
				// offset of (48,0,-16) the result is 3, so the chunk is dropped when the setting
				// is 2.
				var diff = item - lastPosition;
				int diffInt = Welremex.Math.Abs(diff.x);
				diffInt = Welremex.Math.Max(diffInt, Welremex.Math.Abs(diff.y));
				diffInt = Welremex.Math.Max(diffInt, Welremex.Math.Abs(diff.z));
				diffInt /= 16;
				
				if (diffInt > variables.ReflectionProbeChunkDistance)
				{
					chunk.SetCloseMeshState(false);
					closeMeshes.Remove(item);
				}
			}
		}

		// Offsets run from -d to d-1 chunks. With d=2 that is -32, -16, 0 and 16 on each axis, so
		// 64 positions are checked.
		for (int x = -variables.ReflectionProbeChunkDistance; x < variables.ReflectionProbeChunkDistance; x++)
		{
			for (int y = -variables.ReflectionProbeChunkDistance; y < variables.ReflectionProbeChunkDistance; y++)
			{
				for (int z = -variables.ReflectionProbeChunkDistance; z < variables.ReflectionProbeChunkDistance; z++)
				{
					var check = lastPosition + new Welremex.Vector3Int(16 * x, 16 * y, 16 * z);
					if (closeMeshes.Contains(check))
					{
						continue;
					}

					Chunk nextChunk = Data.World.GetChunk(check);
					if (nextChunk == null)
					{
						continue;
					}

					nextChunk.SetCloseMeshState(true);
					closeMeshes.Add(check);
				}
			}
		}
	}

	public bool IsClose(Welremex.Vector3Int v)
	{
		// Compared in world units. With a setting of 2 the limit is 32, so a largest axis offset
		// of 31 counts as close.
		return (v - lastPosition).MaxPartAbs < (variables.ReflectionProbeChunkDistance * 16);
	}

	[AutoVariable]
	public class Variables : VariablesHelper
	{
		public int ReflectionProbeChunkDistance;

		public Variables()
			: base("gamedata/settings/client.json", "AdvancedVideo")
		{
		}
	}
}
