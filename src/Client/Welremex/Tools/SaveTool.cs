/*
 * Saves structures with two clicks. The first SetPosition stores a corner, and the second writes
 * every non-air block strictly between the two corners to a timestamped JSON file under
 * gamedata/structures, then clears the corner. Between clicks, SetHover draws slightly enlarged
 * cubes over the blocks that would be saved. Saved coordinates are relative to a center at the
 * middle of the box in X and Z, one above the lower corner in Y.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ColonySurvival.Client.UI.Ingame;
using Welremex.JSON;
using Welremex.Selecting;
using Random = UnityEngine.Random;


namespace Welremex.Tools 
{
  public static class SaveTool
  {
    /// <summary>
    /// invalidPos means no first corner is stored yet.
    /// </summary>
    static Vector3Int savedPosition = Vector3Int.invalidPos;
    static Mesh mesh;
    static Material material;
  
    public static void SetPosition (Vector3Int position)
    {
      if (savedPosition.IsValid)
      {
        try
        {
          // Both corners' chunks must be loaded; otherwise a message is printed and nothing is
          // saved.
          if (Data.World.GetChunk(position.ToChunk()) == null)
          {
            PrintText(string.Format("Ignored savetool; position {0} isn't loaded", position));
            return;
          }
          if (Data.World.GetChunk(savedPosition.ToChunk()) == null)
          {
            PrintText(string.Format("Ignored savetool; position {0} isn't loaded", savedPosition));
            return;
          }
          
          JSONNode result = new JSONNode(NodeType.Array);
          GetBlocks(savedPosition, position, result);
          if (result.ChildCount > 0)
          {
            JSON.JSON.Serialize(string.Format("gamedata/structures/{0}.json", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")), result);
            PrintText(string.Format("Saved structure with {0} blocks", result.ChildCount));
          }
          else
          {
            PrintText("Saved 0 blocks");
          }
        }
        finally
        {
          // Runs on the early returns and on exceptions too, so any second click always clears the
          // first corner.
          Reset();
        }
      }
      else
      {
        savedPosition = position;
        PrintText("Selected first position: " + position);
      }
    }
  
    public static void SetHover (Vector3Int position)
    {
      if (savedPosition.IsValid)
      {
        if (mesh == null)
        {
          GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);

          // Set mesh and material
          mesh = go.GetComponent<MeshFilter>().mesh;
          material = go.GetComponent<MeshRenderer>().material;
          UnityEngine.Object.Destroy(go);
        }
      
        Vector3Int pos1 = Vector3Int.Min(position, savedPosition);
        Vector3Int pos2 = Vector3Int.Max(position, savedPosition);
        
        // Only blocks strictly inside the corners are visited. Corners (0,0,0) and (4,2,3) give x
        // 1..3, y 1 and z 1..2, which is 6 positions; corners that differ by 1 or less on any axis
        // give none.
        for (int x = pos1.x + 1; x < pos2.x; x++)
        {
          for (int y = pos1.y + 1; y < pos2.y; y++)
          {
            for (int z = pos1.z + 1; z < pos2.z; z++)
            {
              ushort type;
              if (Data.World.TryGetTypeAt(new Vector3Int(x, y, z), out type))
              {
                if (type != 0)
                {
                  // The 1.1 scale makes the cube slightly larger than a block so it surrounds it.
                  Matrix4x4 matrix = Matrix4x4.TRS(FloatingOrigin.RealToFake(new Vector3Int(x, y, z)).Vector, Quaternion.identity, Vector3.one * 1.1f);
                  Graphics.DrawMesh(mesh, matrix, material, 0);
                }
              }
            }
          }
        }
      }
    }

    public static void Reset ()
    {
      savedPosition = Vector3Int.invalidPos;
    }
    
    static void PrintText(string text)
    {
      ChatBox.AddText(text);
    }

    static void GetBlocks (Vector3Int a, Vector3Int b, JSONNode storage)
    {
      Vector3Int pos1 = Vector3Int.Min(a, b);
      Vector3Int pos2 = Vector3Int.Max(a, b);
      
      // For pos1 (0,0,0) and pos2 (5,3,4) the center is (2,1,2). The >> 1 rounds toward negative
      // infinity, so an X sum of -3 gives -2.
      Vector3Int center = new Vector3Int((pos1.x + pos2.x) >> 1, pos1.y + 1, (pos1.z + pos2.z) >> 1);

      for (int x = pos1.x + 1; x < pos2.x; x++)
      {
        for (int y = pos1.y + 1; y < pos2.y; y++)
        {
          for (int z = pos1.z + 1; z < pos2.z; z++)
          {
            Vector3Int blockPosition = new Vector3Int(x, y, z);
            ushort type;
            if (Data.World.TryGetTypeAt(blockPosition, out type))
            {
              // Type 0 is skipped, and so are positions whose type lookup fails.
              if (type != 0)
              {
                storage.Add(GetNode(blockPosition - center, type));
              }
            }
          }
        }
      }
    }
    
    /// <summary>
    /// Produces one object with relative x, y and z and the block's name under t.
    /// </summary>
    static JSONNode GetNode (Vector3Int position, ushort type)
    {
      return
        new JSONNode(NodeType.Object)
        .SetAs<int>("x", position.x)
        .SetAs<int>("y", position.y)
        .SetAs<int>("z", position.z)
        .SetAs<string>("t", ItemTypes.IndexLookup.GetName(type));
    }
  }
}
