/*
 * Holds the current placement facing, which Rotate cycles. GetRotatedType maps a rotatable type to
 * its subtype for that facing, and OnHoverRotatable draws a green arrow marker at the build
 * position.
 */
using UnityEngine;

namespace Welremex.Tools 
{
  public static class Rotating
  {
    enum RotationSide
    {
      XPositive,
      ZPositive,
      XNegative,
      ZNegative
    }

    static Mesh markerMesh;
    static Material markerMaterial;
    private static RotationSide rotationSide = RotationSide.XPositive;
    public static void Rotate()
    {
      // Cycles in enum order: XPositive to ZPositive to XNegative to ZNegative, then back to
      // XPositive.
      rotationSide = (RotationSide)(((int)rotationSide + 1) % 4);
    }
    public static ushort GetRotatedType(ushort type)
    {
      ItemTypesClient.RotatableSubTypes rotatableSubTypes = ItemTypesClient.RotatableData[type];
      // Every enum value has a case, so the default only returns the input for out-of-range
      // values.
      switch (rotationSide)
      {
        case RotationSide.XNegative:
          return rotatableSubTypes.typeXMinus;
        case RotationSide.XPositive:
          return rotatableSubTypes.typeXPlus;
        case RotationSide.ZNegative:
          return rotatableSubTypes.typeZMinus;
        case RotationSide.ZPositive:
          return rotatableSubTypes.typeZPlus;
        default:
          return type;
      }
    }
    public static void OnHoverRotatable(ushort type, VoxelPhysics.VoxelRayCastHit hit)
    {
      // The marker mesh and material are created on first hover and reused afterwards.
      if (markerMesh == null)
      {
        markerMesh = GameManager.Instance.RotationMesh;
        markerMaterial = new Material(Shader.Find("Custom/PBSSimple"));
        markerMaterial.SetColor("_SelectionAlbedo", Color.green.gamma);
      }
      Quaternion rotation;
      switch (rotationSide)
      {
        case RotationSide.XNegative:
          rotation = Quaternion.LookRotation(Vector3.left, Vector3.up);
          break;
        case RotationSide.XPositive:
          rotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
          break;
        case RotationSide.ZNegative:
          rotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
          break;
        default:
          rotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
          break;
      }

      // Drawn for one frame on layer 9 at the build position converted to fake space.
      Graphics.DrawMesh(markerMesh, FloatingOrigin.RealToFake(hit.voxelBuild.Vector), rotation, markerMaterial, 9);
    }
  }
}
