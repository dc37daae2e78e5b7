/*
 * Lets the player draw construction areas. SetAreaType picks the kind, a right click sets the
 * first corner, and each OnHover stretches a 3D selection to the hovered block. A selection
 * overlapping an existing area turns red; otherwise it turns green and is marked valid. A second
 * right click on a valid selection logs and clears it. Left clicks clear an active selection, or,
 * after a short pause since the last clear, open the area popup for an area under the aim or the
 * tool popup.
 */
using UnityEngine;
using Welremex.AI.Areas;
using Welremex.Selecting;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;

namespace Welremex.Tools 
{
  public static class ToolConstruction
  {
    static AreaType currentAreaType = AreaType.None;
    static Vector3Int selectionMinimum = Vector3Int.invalidPos;
    static Vector3Int selectionMaximum = Vector3Int.invalidPos;
    static Selection selection;
    static bool isValid;
    
    /// <summary>
    /// Time of the last ClearSelection, used to ignore left clicks for 0.25 seconds afterwards.
    /// </summary>
    static double lastClear;

    public static void Reset()
    {
      currentAreaType = AreaType.None;
      selectionMinimum = Vector3Int.invalidPos;
      selectionMaximum = Vector3Int.invalidPos;
      selection = null;
      isValid = false;
      return;
    }

    public static void OnLeftClick(bool didHitVoxel, Vector3Int locationAim, Vector3Int locationBuild)
    {
      if (selectionMinimum.IsValid)
      {
        ClearSelection();
        return;
      }
      // If the selection was cleared at 10.0, a left click at 10.2 is ignored and one at 10.3 goes
      // through.
      if (lastClear + 0.25 > Time.SecondsSinceStartDouble)
      {
        return;
      }
      if (didHitVoxel)
      {
        if (AreaTracker.TryHighlightArea(locationAim))
        {
          PopupAreaSelection.SetPosition(locationAim);
          ManagementObject.ActivatePopup("AreaSelection");
          return;
        }
        // Also checks the block above the aimed one, so an area resting on the hit surface can be
        // opened.
        if (AreaTracker.TryHighlightArea(locationAim.Add(0, 1, 0)))
        {
          PopupAreaSelection.SetPosition(locationAim.Add(0, 1, 0));
          ManagementObject.ActivatePopup("AreaSelection");
          return;
        }
      }
      ManagementObject.ActivatePopup("ToolConstruction");
    }

    public static void ClearSelection()
    {
      lastClear = Time.SecondsSinceStartDouble;
      isValid = false;
      selectionMinimum = Vector3Int.invalidPos;
      selectionMaximum = Vector3Int.invalidPos;
      ManagementObject.ShowSelectionSize(false);
      if (selection != null)
      {
        selection.SetActive(false);
        selection.SetColor(Color.cyan);
      }
    }

    static void CheckSelection()
    {
      if (selection == null)
      {
        selection = Selection.New(SelectionType.ThreeD);
      }
    }

    static void SetSelection(Color color, int x, int y, int z, string text)
    {
      string name;
      switch (currentAreaType)
      {
        case AreaType.BuildArea:
          name = "Build Area";
          break;
        case AreaType.DestroyArea:
          name = "Destroy Area";
          break;
        case AreaType.None:
        default:
          name = "None";
          break;
      }
      if (selection != null)
      {
        selection.SetColor(color);
      }
      // Any zero dimension, such as the 0,0,0 passed when there is no first corner, shows only the
      // area name.
      if (x * y * z == 0)
      {
        ManagementObject.SetSelectionText(name);
      }
      else
      {
        ManagementObject.SetSelectionText(string.Format("{0}\n{1} x {2} x {3} ({4})\n{5}", new object[]
        {
          name, 
          x, 
          y, 
          z, 
          x * y * z,
          text
        }));
      }
      ManagementObject.ShowSelectionSize(true);
    }

    public static void OnHover(Vector3Int locationHit, Vector3Int locationBuild)
    {
      if (!selectionMinimum.IsValid)
      {
        SetSelection(Color.white, 0, 0, 0, string.Empty);
        return;
      }
      else if (!(currentAreaType == AreaType.None) & selectionMinimum.IsValid)
      {
        isValid = false;
        if (!locationHit.IsValid)
        {
          ManagementObject.ShowSelectionSize(false);
          return;
        }
        // selectionMinimum is only set in OnRightClick after CheckSelection, and Reset clears both
        // together, so selection is non-null here.
        selection.SetActive(true);
        CheckSelection();
        Bounds bounds = new Bounds();
        selectionMaximum = locationHit;
        bounds.SetMinMax(
          Vector3Int.Min(selectionMinimum, selectionMaximum).Vector,
          Vector3Int.Max(selectionMinimum, selectionMaximum).Vector);
        // Sizes count blocks inclusively. Corners (0,0,0) and (2,0,4) give bounds size (2,0,4),
        // shown as 3 x 1 x 5 (15).
        int xSize = Mathf.RoundToInt(bounds.size.x) + 1;
        int ySize = Mathf.RoundToInt(bounds.size.y) + 1;
        int zSize = Mathf.RoundToInt(bounds.size.z) + 1;
        // When SetBounds returns false, isValid stays false and the text is not updated.
        if (selection.SetBounds(bounds))
        {
          if (AreaTracker.Intersects(bounds))
          {
            SetSelection(Color.red, xSize, ySize, zSize, "Covers existing area");
            return;
          }
          SetSelection(Color.green, xSize, ySize, zSize, string.Empty);
          isValid = true;
          return;
        }
      }
    }

    public static void OnRightClick(Vector3Int locationHit, Vector3Int locationBuild)
    {
      switch (currentAreaType)
      {
        case AreaType.None:
        default:
          ManagementObject.ShowSelectionSize(false);
          ManagementObject.ActivatePopup("ToolConstruction");
          return;
        case AreaType.BuildArea:
          CheckSelection();
          if (!selectionMinimum.IsValid)
          {
            // A first corner is refused at an invalid position, at the zero position, or inside an
            // existing area.
            if (locationHit.IsValid 
                && locationHit != Vector3Int.zero 
                && !AreaTracker.IsArea(locationHit))
            {
              selectionMinimum = locationHit;
              return;
            }
          }
          else if (isValid)
          {
            // Reached only when the latest OnHover marked the selection valid; otherwise the case
            // breaks and nothing changes.
            Log.Write("Made build area");
            ClearSelection();
            return;
          }
          break;
        case AreaType.DestroyArea:
          CheckSelection();
          if (!selectionMinimum.IsValid)
          {
            if (locationHit.IsValid 
                && locationHit != Vector3Int.zero 
                && !AreaTracker.IsArea(locationHit))
            {
              selectionMinimum = locationHit;
              return;
            }
          }
          else if (isValid)
          {
            Log.Write("Made destroy area");
            ClearSelection();
            return;
          }
          break;
      }
    }

    public static void SetAreaType(AreaType type)
    {
      currentAreaType = type;
    }
  }
}
