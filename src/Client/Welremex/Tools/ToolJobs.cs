/*
 * Client-side placement of job areas. SetAreaType picks the job, and a first right click stores
 * one corner in selectionMinimum. Each OnHover then stretches a flat rectangle to the aimed block,
 * checks it, colours it and sets isValid. A second right click commits it only if that last check
 * passed: it sends the area to the server, adds it to AreaTracker and clears the selection. Mines
 * take a single right click on one block, and a left click cancels a pending selection or opens an
 * area or job popup.
 */
using BlockTypes.Builtin;
using ColonySurvival.Client;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using ColonySurvival.Common;
using ColonySurvival.Server;
using ColonySurvival.Shared;
using ColonySurvival.Shared.Components;
using Welremex.AI.Areas;
using Welremex.JSON;
using Welremex.Mods.BaseGame.Server;
using Welremex.Selecting;
using Welremex.Tools;
using Welremex.UI.Localization;
using UnityEngine;

namespace Welremex.Tools
{
    public static class ToolJobs
    {
        /// <summary>
        /// Returns the shared state to its start values; the old selection object is only dropped,
        /// so the next CheckSelection builds a fresh one.
        /// </summary>
        public static void Reset()
        {
            currentAreaType = AreaType.None;
            selectionMinimum = Vector3Int.invalidPos;
            selectionMaximum = Vector3Int.invalidPos;
            selection = null;
            isValid = false;
        }

        public static void OnLeftClick(bool didHitVoxel, Vector3Int locationAim, Vector3Int locationBuild)
        {
            // A left click while a first corner is pending cancels the selection and does nothing
            // else.
            if (selectionMinimum.IsValid)
            {
                ClearSelection();
                return;
            }
            // Clicks within a quarter second of the last clear are ignored: cleared at 10.0, a
            // click at 10.2 is dropped and one at 10.3 goes on.
            if (Time.SecondsSinceStartDouble - lastClear < 0.25)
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
                // The block above the aimed voxel is tried too, so aiming at the ground under an
                // area still finds that area.
                if (AreaTracker.TryHighlightArea(locationAim.Add(0, 1, 0)))
                {
                    PopupAreaSelection.SetPosition(locationAim.Add(0, 1, 0));
                    ManagementObject.ActivatePopup("AreaSelection");
                    return;
                }
            }
            // Reached when no voxel was hit or no area was found at either height.
            ManagementObject.ActivatePopup("ToolJob");
        }

        public static void ClearSelection()
        {
            // Stamps the time checked by the left-click delay; clearing only the minimum corner is
            // enough to end the selection, because isValid goes false and the next hover
            // overwrites the maximum.
            lastClear = Time.SecondsSinceStartDouble;
            isValid = false;
            selectionMinimum = Vector3Int.invalidPos;
            ManagementObject.ShowSelectionSize(false);
            if (selection != null)
            {
                // The selection object is hidden, not destroyed, so CheckSelection reuses it.
                selection.SetActive(false);
            }
        }

        private static void CheckSelection()
        {
            if (selection == null)
            {
                // Built lazily once and shared by every later selection.
                selection = Selection.New(SelectionType.TwoD);
            }
        }

        /// <summary>
        /// Shows the localized tool name for the current area type (Mine gets the miner name) and
        /// recolours the selection object if one exists. With either size zero only the name is
        /// shown; otherwise 5 by 4 with text t shows "name", "5 x 4 (20)" and t on three lines. It
        /// always shows the size display.
        /// </summary>
        private static void SetSelection(Color color, int x, int z, string text)
        {
            string toolName;
            switch (currentAreaType)
            {
                case AreaType.Forestry:
                    toolName = Locale.GetTranslation("popup.tooljob.forestertool");
                    break;
                case AreaType.WheatFarm:
                    toolName = Locale.GetTranslation("popup.tooljob.wheatfarmertool");
                    break;
                case AreaType.Mine:
                    toolName = Locale.GetTranslation("popup.tooljob.minertool");
                    break;
                case AreaType.FlaxFarm:
                    toolName = Locale.GetTranslation("popup.tooljob.flaxfarmertool");
                    break;
                default:
                    toolName = Locale.GetTranslation("popup.tooljob.notool");
                    break;
            }
            if (selection != null)
            {
                selection.SetColor(color);
            }
            if (x * z == 0)
            {
                ManagementObject.SetSelectionText(toolName);
            }
            else
            {
                ManagementObject.SetSelectionText(string.Format("{0}\n{1} x {2} ({3})\n{4}", new object[]
                {
                    toolName,
                    x,
                    z,
                    x * z,
                    text
                }));
            }
            ManagementObject.ShowSelectionSize(true);
        }

        public static void OnHover(Vector3Int location)
        {
            if (!selectionMinimum.IsValid)
            {
                // With no first corner yet, only the tool name is shown in white.
                SetSelection(Color.white, 0, 0, string.Empty);
                return;
            }
            if (currentAreaType != AreaType.None && selectionMinimum.IsValid)
            {
                // Cleared at the start so placement is allowed only after a hover that passes
                // every check below.
                isValid = false;
                if (!location.IsValid)
                {
                    ManagementObject.ShowSelectionSize(false);
                    return;
                }
                CheckSelection();
                Bounds bounds = new Bounds();
                selectionMaximum = location;
                // Component-wise min and max make the corner order irrelevant.
                bounds.SetMinMax(Vector3Int.Min(selectionMinimum, selectionMaximum).Vector, Vector3Int.Max(selectionMinimum, selectionMaximum).Vector);
                // Bounds run from block coordinate to block coordinate, so one is added: x from 3
                // to 7 gives size 4, which is 5 blocks.
                int xSize = Mathf.RoundToInt(bounds.size.x) + 1;
                int zSize = Mathf.RoundToInt(bounds.size.z) + 1;
                // If SetBounds returns false, nothing more is checked or shown, and isValid stays
                // false.
                if (selection.SetBounds(bounds))
                {
                    if (!selection.Is2D)
                    {
                        SetSelection(Color.red, xSize, zSize, Locale.GetTranslation("popup.tooljob.notflat"));
                        return;
                    }
                    // Block area must be 20 to 100 inclusive: 4 x 5 = 20 passes, 4 x 4 = 16 is too
                    // small and 10 x 11 = 110 is too large.
                    if (xSize * zSize < 20)
                    {
                        SetSelection(Color.red, xSize, zSize, Locale.GetTranslation("popup.tooljob.toosmall"));
                        return;
                    }
                    if (xSize * zSize > 100)
                    {
                        SetSelection(Color.red, xSize, zSize, Locale.GetTranslation("popup.tooljob.toolarge"));
                        return;
                    }
                    if (AreaTracker.Intersects(bounds))
                    {
                        SetSelection(Color.red, xSize, zSize, Locale.GetTranslation("popup.tooljob.coversarea"));
                        return;
                    }
                    // Forestry also needs at least 3 blocks on each side, so 2 x 10 fails here
                    // despite its area of 20.
                    if (currentAreaType == AreaType.Forestry && (xSize < 3 || zSize < 3))
                    {
                        SetSelection(Color.red, xSize, zSize, Locale.GetTranslation("popup.tooljob.toonarrow"));
                        return;
                    }
                    Vector3Int min = new Vector3Int(bounds.min);
                    Vector3Int max = new Vector3Int(bounds.max);
                    // The layer under the selection is the ground; every block there must be
                    // fertile.
                    int y = min.y - 1;
                    for (int i = min.x; i <= max.x; i++)
                    {
                        for (int j = min.z; j <= max.z; j++)
                        {
                            ushort type;
                            if (!Data.World.TryGetTypeAt(new Vector3Int(i, y, j), out type) || !ItemTypes.IsFertile(type))
                            {
                                // A nonzero ground type is reported as not arable, and type 0 as
                                // not flat.
                                if (type != 0)
                                {
                                    SetSelection(Color.red, xSize, zSize, Locale.GetTranslation("popup.tooljob.notarable"));
                                }
                                else
                                {
                                    SetSelection(Color.red, xSize, zSize, Locale.GetTranslation("popup.tooljob.notflat"));
                                }
                                return;
                            }
                            if (!Data.World.TryGetTypeAt(new Vector3Int(i, min.y, j), out type))
                            {
                                // If a block in the selection layer can't be read, the method
                                // stops; the last message stays and isValid remains false.
                                return;
                            }
                            bool isFree;
                            // Forestry needs an empty block; wheat and flax also accept their
                            // listed growth stages. Any other type stops the check.
                            switch (currentAreaType)
                            {
                                case AreaType.Forestry:
                                    isFree = type == 0;
                                    break;
                                case AreaType.WheatFarm:
                                    isFree = type == 0 || type == BuiltinBlocks.WheatStage1 || type == BuiltinBlocks.WheatStage2 || type == BuiltinBlocks.WheatStage3;
                                    break;
                                case AreaType.FlaxFarm:
                                    isFree = type == 0 || type == BuiltinBlocks.FlaxStage1 || type == BuiltinBlocks.FlaxStage2;
                                    break;
                                default:
                                    return;
                            }
                            if (!isFree)
                            {
                                SetSelection(Color.red, xSize, zSize, Locale.GetTranslation("popup.tooljob.occupiedblocks"));
                                return;
                            }
                            // The layer above the selection must be empty for every area type.
                            if (!Data.World.TryGetTypeAt(new Vector3Int(i, min.y + 1, j), out type))
                            {
                                return;
                            }
                            if (type != 0)
                            {
                                SetSelection(Color.red, xSize, zSize, Locale.GetTranslation("popup.tooljob.occupiedblocks"));
                                return;
                            }
                        }
                    }
                    // Reached only after every column passes, which makes this rectangle
                    // committable.
                    SetSelection(Color.green, xSize, zSize, string.Empty);
                    isValid = true;
                }
            }
        }

        public static void OnRightClick(Vector3Int locationBuild)
        {
            // True when the previous rendered frame also saw a right click, i.e. the button is
            // held. The frame is stored on every call, so holding acts only on the first frame.
            bool heldLastFrame = LastHeldToolJobFrame + 1 == UnityEngine.Time.renderedFrameCount;
            LastHeldToolJobFrame = UnityEngine.Time.renderedFrameCount;
            switch (currentAreaType)
            {
                case AreaType.None:
                    ManagementObject.ShowSelectionSize(false);
                    ManagementObject.ActivatePopup("ToolJob");
                    return;
                case AreaType.Forestry:
                case AreaType.WheatFarm:
                case AreaType.FlaxFarm:
                    {
                        if (heldLastFrame)
                        {
                            return;
                        }
                        CheckSelection();
                        if (!selectionMinimum.IsValid)
                        {
                            // A first corner is taken only at a valid build position that is not
                            // the zero vector and not inside a known area; otherwise the click
                            // does nothing.
                            if (locationBuild.IsValid && locationBuild != Vector3Int.zero && !AreaTracker.IsArea(locationBuild))
                            {
                                selectionMinimum = locationBuild;
                                return;
                            }
                        }
                        else if (isValid)
                        {
                            // Rebuilds the bounds from the same two corners the last successful
                            // hover checked.
                            Bounds bounds = new Bounds();
                            bounds.SetMinMax(Vector3Int.Min(selectionMinimum, selectionMaximum).Vector, Vector3Int.Max(selectionMinimum, selectionMaximum).Vector);
                            SelectionType selectionType;
                            switch (currentAreaType)
                            {
                                case AreaType.Forestry:
                                    selectionType = SelectionType.Forester;
                                    break;
                                case AreaType.WheatFarm:
                                    selectionType = SelectionType.WheatFarmer;
                                    break;
                                case AreaType.FlaxFarm:
                                    selectionType = SelectionType.FlaxFarmer;
                                    break;
                                default:
                                    return;
                            }
                            using (ByteBuilder byteBuilder = ByteBuilder.Get())
                            {
                                // Message layout: a ushort 10, the selection type as a ushort,
                                // then the bounds centre and size.
                                byteBuilder.Write((ushort)10);
                                byteBuilder.Write((ushort)selectionType);
                                byteBuilder.Write(bounds.center);
                                byteBuilder.Write(bounds.size);
                                ClientWrapper.Send(byteBuilder.ToArray());
                            }
                            // The area is recorded locally as well as sent to the server.
                            AreaTracker.Add(currentAreaType, new Area(currentAreaType, bounds));
                            // Also starts the left-click delay.
                            ClearSelection();
                            return;
                        }
                        // A second click before a valid hover does nothing.
                        break;
                    }
                case AreaType.Mine:
                    if (heldLastFrame)
                    {
                        return;
                    }
                    // A mine needs no drag: a build position at height 1 outside known areas
                    // places zero-size bounds at that block at once.
                    if (locationBuild.y == 1 && !AreaTracker.IsArea(locationBuild))
                    {
                        Bounds mineBounds = new Bounds(locationBuild.Vector, Vector3.zero);
                        using (ByteBuilder byteBuilder = ByteBuilder.Get())
                        {
                            byteBuilder.Write((ushort)10);
                            byteBuilder.Write((ushort)SelectionType.Miner);
                            byteBuilder.Write(mineBounds.center);
                            byteBuilder.Write(mineBounds.size);
                            ClientWrapper.Send(byteBuilder.ToArray());
                        }
                        AreaTracker.Add(AreaType.Mine, new Area(AreaType.Mine, mineBounds));
                        ManagementObject.ShowSelectionSize(false);
                        return;
                    }
                    // Any other mine click falls back to the job popup.
                    ManagementObject.ShowSelectionSize(false);
                    ManagementObject.ActivatePopup("ToolJob");
                    return;
                default:
                    ManagementObject.ShowSelectionSize(false);
                    ManagementObject.ActivatePopup("ToolJob");
                    return;
            }
        }

        /// <summary>
        /// Changes only the job type; a pending corner is kept and rechecked against the new type
        /// on the next hover.
        /// </summary>
        public static void SetAreaType(AreaType type)
        {
            currentAreaType = type;
        }

        private static AreaType currentAreaType = AreaType.None;

        /// <summary>
        /// First corner; IsValid on this marks a selection in progress.
        /// </summary>
        private static Vector3Int selectionMinimum = Vector3Int.invalidPos;

        /// <summary>
        /// Set to the aimed block by each hover that has a valid location.
        /// </summary>
        private static Vector3Int selectionMaximum = Vector3Int.invalidPos;

        private static Selection selection;

        /// <summary>
        /// True only after a hover passed every check; it gates the commit on right click.
        /// </summary>
        private static bool isValid;

        /// <summary>
        /// Time of the last ClearSelection, used by the left-click delay.
        /// </summary>
        private static double lastClear = 0.0;

        /// <summary>
        /// Frame of the last right click, compared with the current frame to detect a held button.
        /// </summary>
        private static int LastHeldToolJobFrame = -1;
    }
}
