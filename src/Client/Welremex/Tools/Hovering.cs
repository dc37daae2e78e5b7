/*
 * Raycasts from the player body, including non-solid voxels, and sends voxel hits with the
 * selected inventory type to OnHover. OnHover routes them to the command tool or the construction
 * tool. For other types it sets the voxel selection, feeds the save tool, and may show a rotation
 * marker.
 */
using UnityEngine;

namespace Welremex.Tools 
{
  public static class Hovering
  {
    public static void Update()
    {
      VoxelPhysics.VoxelRayCastHit hit;
      if (PlayerBody.TryRaycast(VoxelPhysics.RayCastType.Voxels | VoxelPhysics.RayCastType.HitNonSolidVoxel, out hit))
      {
        OnHover(Inventory.GetSelectedType(), hit);
      }
    }
    private static void OnHover(ushort type, VoxelPhysics.VoxelRayCastHit hit)
    {
      if (!hit.isVoxelHit)
      {
        return;
      }
      if (type == BlockTypes.Builtin.BuiltinBlocks.CommandTool)
      {
        ToolJobs.OnHover(hit.voxelBuild);
      }
      else if (type == BlockTypes.Builtin.BuiltinBlocks.ConstructionTool)
      {
        ToolConstruction.OnHover(hit.voxelHit, hit.voxelBuild);
      }
      else
      {
        ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject.SetVoxelSelection(hit.voxelHit);
        if (type == BlockTypes.Builtin.BuiltinBlocks.ToolSaving)
        {
          SaveTool.SetHover(hit.voxelBuild);
        }
        Vector3Int buildPosition = hit.voxelBuild;
        bool isSolidBelow;
        // The rotation marker is shown only if the block below the build position is loaded, the
        // type is rotatable, and the type either needs no base or has solid ground below. An
        // unloaded block below logs an error instead.
        if (Data.World.TryIsSolid(buildPosition.Add(0, -1, 0), out isSolidBelow))
        {
          if (ItemTypesClient.Rotatable[type])
          {
            if (!ItemTypes.NeedsBase(type) || isSolidBelow)
            {
              Rotating.OnHoverRotatable(type, hit);
            }
          }
        }
        else
        {
          Log.WriteError<Vector3Int>("OnHover checking needsBase ran into unloaded block @ {0}", buildPosition.Add(0, -1, 0));
        }
      }
    }
  }
}
