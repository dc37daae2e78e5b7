/*
 * Unity component that drives the client each frame and holds static entry points for scene and
 * server changes. Update runs the main-thread work queue, input, networking, audio and
 * interpolation in a fixed order, inside DebugStats timing sections. FixedUpdate passes the player
 * position to the world and refreshes colliders and close meshes. LateUpdate writes a pending
 * screenshot. ReloadToMainMenu tears down the in-game systems, and StartServer launches a separate
 * server process.
 */
using ColonySurvival.Client;
using ColonySurvival.Client.Physics;
using ColonySurvival.Client.Scenes;
using ColonySurvival.Client.UI.Ingame;
using Welremex.Tools;
using Welremex.UI.SettingsMenu;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Set elsewhere to request a capture; LateUpdate clears it and takes at most one screenshot
    /// per frame.
    /// </summary>
    public static bool TakeScreenShot;
    private General.Settings.VariablesHelper variables = new General.Settings.VariablesHelper("gamedata/settings/client.json", "Screenshots");
    public static float ScreenshotMultiplier = 2f;
    public static int StockCrateSize = 50;
    public static int StockInitSize = 100;
    public static GameManager Instance;
    public static ulong QueuedServerID;
    public List<Material> LastMadeMaterial;
    public Texture2D Crosshair;
    public GameObject Arrow;
    public Mesh RotationMesh;
    public Material VoxelSelectionMaterial;
    public Mesh VoxelSelectionMesh;
    [SerializeField]
    private Text VersionText;
    public static bool IsFocused = true;

    [SerializeField]
    void Start()
    {
        this.VersionText.text = VersionTrackerClient.CurrentVersion.ToString();
        VersionTrackerClient.CheckVersion();
        // Instance is only assigned here in Start, so it is null until this component has started.
        Instance = this;
    }

    void OnApplicationFocus(bool focus)
    {
        IsFocused = focus;
    }

    [SerializeField]
    void OnApplicationQuit()
    {
        General.Application.Kill();
    }

    [SerializeField]
    void Update()
    {
        // A queued quit stops the application code and quits Unity before anything else runs this
        // frame.
        if (General.Application.IsQuitQueued)
        {
            General.Application.Kill();
            UnityEngine.Application.Quit();
            return;
        }
        CursorWrapper.CheckState();
        DebugStats.StartGraph(DebugStats.GraphType.UnityThread);
        // The main-thread queue is run both before and after the script updates, and each run and
        // each script block is timed under its own DebugStats graph.
        Welremex.Threading.ThreadManager.ExecuteMainThread();
        DebugStats.StopGraph(DebugStats.GraphType.UnityThread);
        DebugStats.StartGraph(DebugStats.GraphType.Scripts);
        RagdollTracker.Update();
        SteamManager.Update();
        InputManager.Update();
        ClientWrapper.Update();
        AudioManager.Update();
        // Hover updates run only with a loaded player in the in-game scene.
        if (PlayerBody.IsLoaded && SceneManagerWrapper.GetStateGeneral() == SceneManagerWrapper.SceneStateGeneral.Ingame)
        {
            Welremex.Tools.Hovering.Update();
        }
        DebugStats.StopGraph(DebugStats.GraphType.Scripts);
        DebugStats.StartGraph(DebugStats.GraphType.UnityThread);
        Welremex.Threading.ThreadManager.ExecuteMainThread();
        DebugStats.StopGraph(DebugStats.GraphType.UnityThread);
        DebugStats.StartGraph(DebugStats.GraphType.Scripts);
        NetworkBody.AllExtraPolate();
        NPC.NPCManager.UpdateVisualPositions();
        Projectile.Interpolate();
        // Steam networking buffers are flushed after all other work in the frame, and only when
        // the active manager is the Steam one.
        if (ClientWrapper.GetManager() is NetworkSteam)
        {
            (ClientWrapper.GetManager() as NetworkSteam).FlushBuffers();
        }
        DebugStats.StopGraph(DebugStats.GraphType.Scripts);
    }

    [SerializeField]
    void FixedUpdate()
    {
        if (PlayerBody.Exists && Data.World != null)
        {
            Data.World.UpdatePosition(PlayerBody.PositionFake);
        }
        ColliderGeneration.Update();
        // Close meshes are refreshed only when the ambient reflections setting, read as an
        // integer, is above 5.
        if (Data.World != null && (int)SettingsVideo.AmbientReflections > 5)
        {
            Data.World.UpdateCloseMeshes();
        }
    }

    [SerializeField]
    void LateUpdate()
    {
        if (!TakeScreenShot)
        {
            return;
        }
        TakeScreenShot = false;
        Directory.CreateDirectory("gamedata/screenshots");
        // With CaptureInterface on, Unity captures the screen including the UI, scaled by the
        // configured size multiplier.
        if (this.variables.GetAs<bool>("CaptureInterface"))
        {
            string path = string.Format("gamedata/screenshots/screen_{0}.png", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
            UnityEngine.Application.CaptureScreenshot(path, this.variables.GetAs<int>("CaptureInterfaceSizeMultiplier"));
            Welremex.Log.Write("Captured screenshot with interface: {0}", path);
            return;
        }
        // The name is stamped to the second, so a second capture within the same second writes to
        // the same file and replaces it.
        string filePath = string.Format("gamedata/screenshots/screen_{0}.{1}", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"), this.variables.GetAs<string>("NoInterfaceFileType"));
        int width = this.variables.GetAs<int>("NoInterfaceResolutionX");
        int height = this.variables.GetAs<int>("NoInterfaceResolutionY");
        // Without the interface, the main camera alone renders into a temporary texture of the
        // configured size, and ReadPixels copies it from the active render texture. The camera's
        // target is then reset so it draws to the screen again.
        RenderTexture renderTexture = RenderTexture.GetTemporary(width, height);
        UnityEngine.Camera.main.targetTexture = renderTexture;
        UnityEngine.Camera.main.Render();
        RenderTexture.active = renderTexture;
        Texture2D texture = new Texture2D(width, height, TextureFormat.RGB24, false);
        texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
        UnityEngine.Camera.main.targetTexture = null;
        RenderTexture.ReleaseTemporary(renderTexture);
        byte[] bytes = null;
        if (this.variables.GetAs<string>("NoInterfaceFileType") == "png")
        {
            bytes = texture.EncodeToPNG();
        }
        else if (this.variables.GetAs<string>("NoInterfaceFileType") == "jpg")
        {
            bytes = texture.EncodeToJPG(this.variables.GetAs<int>("NoInterfaceJPGQuality"));
        }
        else
        {
            // An unknown file type only logs a warning; the texture is still destroyed and no file
            // is written.
            Welremex.Log.WriteWarning("Unknown screenshot type: {0}, available are [png, jpg]", this.variables.GetAs<string>("NoInterfaceFileType"));
        }
        UnityEngine.Object.Destroy(texture);
        if (bytes == null)
        {
            return;
        }
        File.WriteAllBytes(filePath, bytes);
        Welremex.Log.Write("Captured screenshot without interface: {0}", filePath);
    }

    /// <summary>
    /// Releases networking, chunks, scenes, tools and UI state, and then the world. Setting
    /// Data.World to null makes FixedUpdate skip its world calls.
    /// </summary>
    public static void ReloadToMainMenu()
    {
        NetworkBody.Clear();
        ChunkManager.Release();
        ClientWrapper.Release();
        SceneManagerWrapper.ClearAll();
        SceneManagerWrapper.LoadMainMenu();
        LightWrappers.Release();
        SaveTool.Reset();
        NPC.NPCManager.Release();
        Welremex.AI.Areas.AreaTracker.Release();
        WorldRenderer.Release();
        InventoryMenu.Release();
        Inventory.Release();
        if (Data.World != null)
        {
            Data.World.Release();
            Data.World = null;
        }
        ToolActionManager.Clear();
    }

    public static void StartNetworking(Scenes.ConnectionScreen.ConnectionType type, gameserveritem_t server = null)
    {
        Scenes.ConnectionScreen.ConnectionScreenStatic.SetConnection(type, server);
        SceneManagerWrapper.ClearScenes();
        SceneManagerWrapper.LoadConnectingScreen();
    }
    public static void SetCursorLock(bool state)
    {
        CursorWrapper.SetLock(state);
    }

    public static void StartServer(string args)
    {
        ProcessStartInfo processStartInfo = new ProcessStartInfo();
        // The server executable name depends on the platform, and any platform other than Linux or
        // Windows throws.
        if (UnityEngine.Application.platform == RuntimePlatform.LinuxPlayer || UnityEngine.Application.platform == RuntimePlatform.LinuxEditor)
        {
            processStartInfo.FileName = "colonyserver.x86_64";
        }
        else if (UnityEngine.Application.platform == RuntimePlatform.WindowsPlayer || UnityEngine.Application.platform == RuntimePlatform.WindowsEditor)
        {
            processStartInfo.FileName = "colonyserver.exe";
        }
        else
        {
            throw new InvalidOperationException("Unsupported platform");
        }
        processStartInfo.WorkingDirectory = string.Empty;
        processStartInfo.Arguments = args;
        processStartInfo.Domain = string.Empty;
        // The process is started without waiting for it or keeping its handle.
        Process.Start(processStartInfo);
    }
}
