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
    private static Rotating.RotationSide rotationSide = Rotating.RotationSide.XPositive;
    public static void Rotate()
    {
      // Cycles through the four sides in enum order: XPositive, ZPositive, XNegative, ZNegative,
      // then back to XPositive.
      rotationSide = (Rotating.RotationSide)(((int)rotationSide + 1) % 4);
    }
    /// <summary>
    /// Maps the chosen side to the matching rotated sub-type of the held item.
    /// </summary>
    public static ushort GetRotatedType(ushort type)
    {
      ItemTypesClient.RotatableSubTypes rotatableSubTypes = ItemTypesClient.RotatableData[type];
      switch (Rotating.rotationSide)
      {
        case Rotating.RotationSide.XNegative:
          return rotatableSubTypes.typeXMinus;
        case Rotating.RotationSide.XPositive:
          return rotatableSubTypes.typeXPlus;
        case Rotating.RotationSide.ZNegative:
          return rotatableSubTypes.typeZMinus;
        case Rotating.RotationSide.ZPositive:
          return rotatableSubTypes.typeZPlus;
        default:
          return type;
      }
    }
    public static void OnHoverRotatable(ushort type, VoxelPhysics.VoxelRayCastHit hit)
    {
      // Marker mesh and material are created once on first hover and reused.
      if (Rotating.markerMesh == null)
      {
        Rotating.markerMesh = GameManager.Instance.RotationMesh;
        Rotating.markerMaterial = new Material(Shader.Find("Custom/PBSSimple"));
        Rotating.markerMaterial.SetColor("_SelectionAlbedo", Color.green.gamma);
      }
      Quaternion rotation;
      switch (Rotating.rotationSide)
      {
        case Rotating.RotationSide.XNegative:
          rotation = Quaternion.LookRotation(Vector3.left, Vector3.up);
          break;
        case Rotating.RotationSide.XPositive:
          rotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
          break;
        case Rotating.RotationSide.ZNegative:
          rotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
          break;
        default:
          rotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
          break;
      }

      // Drawn on layer 9 at the build position, shifted into scene coordinates.
      Graphics.DrawMesh(Rotating.markerMesh, FloatingOrigin.RealToFake(hit.voxelBuild.Vector), rotation, Rotating.markerMaterial, 9);
    }
  }
}
