/*
 * Keeps a static list of light wrappers, one per block position, each holding up to two
 * CustomLight objects together with their real world positions. Torch, Furnace and Oven load their
 * light settings from item custom data in static constructors. When a position has no wrapper yet,
 * they create lights with a looping torch sound, parent them under a shared object and append a
 * wrapper. Lights are placed through FloatingOrigin.RealToFake, so the class subscribes to the
 * origin-shift event and re-places every wrapper from its stored real positions. Chunk and block
 * updates become fake-space bounds that each light checks, while Remove and Release destroy the
 * lights' game objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Welremex;
using Welremex.JSON;
using Vector3Int = Welremex.Vector3Int;

public static class LightWrappers
{
  /// <summary>
  /// All additions go through the Add methods of Torch, Furnace and Oven. Each of these first looks
  /// for an existing wrapper at the position, so a position lookup finds at most one wrapper.
  /// </summary>
  static List<LightWrapper> wrapperList = new List<LightWrapper>();
  /// <summary>
  /// Created lazily by SetParent. Release only drops the reference, so the next SetParent makes a
  /// fresh parent object.
  /// </summary>
  static GameObject wrapperParent;
  /// <summary>
  /// Vertical lift for torch lights: 0.3 for ordinary torches and 0.16 when the type is TorchYP.
  /// </summary>
  const float torchYHeight = 0.3f;
  const float torchYPHeight = 0.16f;
  /// <summary>
  /// notchSideVertical is used as the horizontal X or Z offset toward the lit face, and
  /// notchSideDown as a downward Y offset, for furnace side lights and oven lights.
  /// </summary>
  const float notchSideVertical = 0.55f;
  const float notchSideDown = 0.25f;

  /// <summary>
  /// Stored delegates handed to List.ForEach on origin shifts and to FindIndexWhere with a position
  /// argument.
  /// </summary>
  static Action<LightWrapper> LightShift = delegate(LightWrapper light)
  {
    light.UpdatePos();
  };
  static Func<LightWrapper, Vector3Int, bool> LightPositionEquals = delegate(LightWrapper light, Vector3Int pos)
  {
    return light.position == pos;
  };
  
  /// <summary>
  /// Runs on first use of the class, so wrappers created afterwards are re-placed on every origin
  /// shift.
  /// </summary>
  static LightWrappers()
  {
    FloatingOrigin.OnOriginShift += OnShift;
  }
  
  /// <summary>
  /// Destroys the game object of every light, then starts a new empty list.
  /// </summary>
  public static void Release ()
  {
    wrapperList.ForEach(delegate(LightWrapper light) { light.Destroy(); });
    wrapperList = new List<LightWrapper>();
    wrapperParent = null;
  }

  /// <summary>
  /// Builds the 16-cube covering a chunk. For chunkPos (32,0,16), min (32,0,16) and max (48,16,32)
  /// give center (40,8,24), which is then moved into fake space; the size is unchanged because only
  /// the center is converted.
  /// </summary>
  public static void UpdateNearChunk(Vector3Int chunkPos)
  {
    Bounds bounds = new Bounds();
    bounds.SetMinMax(chunkPos.Vector, chunkPos.Vector + new Vector3(16, 16, 16));
    
    bounds.center = FloatingOrigin.RealToFake(bounds.center);
    
    UpdateLightsCovering(bounds);
  }

  /// <summary>
  /// Same as the chunk version but for a single 1x1x1 block starting at posInt.
  /// </summary>
  public static void UpdateLightsCovering(Vector3Int posInt)
  {
    Bounds bounds = new Bounds();
    bounds.SetMinMax(posInt.Vector, posInt.Add(1,1,1).Vector);
  
    bounds.center = FloatingOrigin.RealToFake(bounds.center);
    
    UpdateLightsCovering(bounds);
  }

  /// <summary>
  /// Every light in every wrapper gets the chance to react to the bounds. Null lights are skipped
  /// inside CheckLightA and CheckLightB.
  /// </summary>
  public static void UpdateLightsCovering(Bounds bounds)
  {
    for (int i = 0; i < wrapperList.Count; i++)
    {
      LightWrapper wrapper = wrapperList[i];
      wrapper.CheckLightA(bounds);
      wrapper.CheckLightB(bounds);
    }
  }

  /// <summary>
  /// With linear rolloff the loop plays at full volume within 2 units and fades to nothing at 8.
  /// </summary>
  private static void AddTorchLoop(GameObject gameObject, float volume)
  {
    AudioSource source = AudioManager.Loop("torch", gameObject, volume);
    source.rolloffMode = AudioRolloffMode.Linear;
    source.maxDistance = 8;
    source.minDistance = 2;
  }

  /// <summary>
  /// The first call touches Torch, which runs its static constructor and reads the torch custom
  /// data.
  /// </summary>
  public static void AddTorch(Vector3Int position, ushort type)
  {
    Torch.Add(position, type);
  }

  public static void AddFurnace(Vector3Int position, ushort type)
  {
    Furnace.Add(position, type);
  }

  public static void AddOven(Vector3Int position, ushort type)
  {
    Oven.Add(position, type);
  }

  /// <summary>
  /// The type argument is ignored; the first wrapper at the position is destroyed and removed, and
  /// nothing happens if none exists.
  /// </summary>
  public static void Remove(Vector3Int position, ushort type)
  {
    int index = wrapperList.FindIndexWhere(LightPositionEquals, position);
    if (index >= 0)
    {
      LightWrapper wrapper = wrapperList[index];
      wrapper.Destroy();
      wrapperList.RemoveAt(index);
    }
  }
  
  static void SetParent(Component light)
  {
    if (wrapperParent == null)
    {
      wrapperParent = new GameObject("LightWrapperParent");
    }
    light.gameObject.transform.parent = wrapperParent.transform;
  }
  
  /// <summary>
  /// The shift amount is not needed because each wrapper recomputes fake positions from its stored
  /// real positions.
  /// </summary>
  static void OnShift(Vector3Int shift)
  {
    wrapperList.ForEach(LightShift);
  }

  /// <summary>
  /// Holds up to two lights for one block. Real positions are kept beside the lights because the
  /// transforms only hold fake-space positions that go stale after an origin shift.
  /// </summary>
  class LightWrapper
  {
    Vector3Double worldPositionA;
    CustomLight lightA;
    Vector3Double worldPositionB;
    CustomLight lightB;
    public Vector3Int position;
    public LightWrapper (Vector3Int position)
    {
      this.position = position;
    }
    
    /// <summary>
    /// The light must be non-null, since its transform is set at once.
    /// </summary>
    public void SetLightA (CustomLight light, Vector3Double position)
    {
      this.worldPositionA = position;
      this.lightA = light;
      lightA.gameObject.transform.position = FloatingOrigin.RealToFake(this.worldPositionA);
    }
    
    public void CheckLightA(Bounds bounds)
    {
      if (lightA != null)
      {
        lightA.CheckUpdate(bounds);
      }
    }

    public void SetLightB (CustomLight light, Vector3Double position)
    {
      this.worldPositionB = position;
      this.lightB = light;
      lightB.gameObject.transform.position = FloatingOrigin.RealToFake(this.worldPositionB);
    }
    
    public void CheckLightB(Bounds bounds)
    {
      if (lightB != null)
      {
        lightB.CheckUpdate(bounds);
      }
    }

    public void UpdatePos()
    {
      if (lightA != null)
      {
        lightA.gameObject.transform.position = FloatingOrigin.RealToFake(this.worldPositionA);
      }
      if (lightB != null)
      {
        lightB.gameObject.transform.position = FloatingOrigin.RealToFake(this.worldPositionB);
      }
    }
    
    /// <summary>
    /// Nulling the references makes a second call, and later CheckLightA, CheckLightB or UpdatePos
    /// calls, do nothing.
    /// </summary>
    public void Destroy()
    {
      if (lightA != null)
      {
        UnityEngine.Object.Destroy(lightA.gameObject);
        lightA = null;
      }
      if (lightB != null)
      {
        UnityEngine.Object.Destroy(lightB.gameObject);
        lightB = null;
      }
    }
  }

  /// <summary>
  /// Colour channels come as 0-255 values and are scaled to 0-1; for example, red 255 becomes 1.0
  /// and 128 becomes about 0.502.
  /// </summary>
  static class Torch
  {
    static readonly float intensity;
    static readonly float volume;
    static readonly float range;
    static Color color;
    
    static Torch ()
    {
      JSONNode data = ItemTypes.GetCustomData("torch");
      volume = data["volume"].GetAs<float>();
      intensity = data["intensity"].GetAs<float>();
      range = data["range"].GetAs<float>();

      color = new Color()
      {
        r = data["red"].GetAs<float>() / 255f,
        g = data["green"].GetAs<float>() / 255f,
        b = data["blue"].GetAs<float>() / 255f,
        a = 1
      };
      Log.Write("Initialized torch class");
    }
    
    public static void Add(Vector3Int position, ushort type)
    {
      int index = wrapperList.FindIndexWhere(LightPositionEquals, position);
      if (index < 0)
      {
        // TorchYP torches sit lower (0.16) than other torch types (0.3).
        Vector3 offset = type == BlockTypes.Builtin.BuiltinBlocks.TorchYP ? Vector3.up * torchYPHeight : Vector3.up * torchYHeight;
        
        // The light is created at the block position and then moved to position plus offset by
        // SetLightA.
        CustomLight light = CustomLight.Create(
          position,
          color,
          intensity, 
          range);
        
        AddTorchLoop(light.gameObject, volume);
        SetParent(light);
        
        LightWrapper wrapper = new LightWrapper(position);
        wrapper.SetLightA (light, position.VectorD + offset);
        
        wrapperList.Add(wrapper);  
      }
    }
  }

  /// <summary>
  /// Furnaces get two lights, "up" and "side", each with its own volume, intensity, range and
  /// colour from the furnace custom data.
  /// </summary>
  static class Furnace
  {
    static readonly float upVolume;
    static readonly float upIntensity;
    static readonly float upRange;
    static Color upColor;
    static readonly float sideVolume;
    static readonly float sideIntensity;
    static readonly float sideRange;
    static Color sideColor;
    
    static Furnace ()
    {
      JSONNode data = ItemTypes.GetCustomData("furnace");
      JSONNode up = data["up"];

      upVolume = up["volume"].GetAs<float>();
      upIntensity = up["intensity"].GetAs<float>();
      upRange = up["range"].GetAs<float>();

      upColor = new Color()
      {
        r = up["red"].GetAs<float>() / 255f,
        g = up["green"].GetAs<float>() / 255f,
        b = up["blue"].GetAs<float>() / 255f,
        a = 1
      };

      JSONNode side = data["side"];

      sideVolume = side["volume"].GetAs<float>();
      sideIntensity = side["intensity"].GetAs<float>();
      sideRange = side["range"].GetAs<float>();

      sideColor = new Color()
      {
        r = side["red"].GetAs<float>() / 255f,
        g = side["green"].GetAs<float>() / 255f,
        b = side["blue"].GetAs<float>() / 255f,
        a = 1
      };
    }
    
    public static void Add(Vector3Int position, ushort type)
    {
      int index = wrapperList.FindIndexWhere(LightPositionEquals, position);
      if (index < 0)
      {
        // The up light ends 0.55 above the block position through SetLightA.
        CustomLight light = CustomLight.Create(
          position, 
          upColor,
          upIntensity, 
          upRange);

        AddTorchLoop(light.gameObject, upVolume);
        SetParent(light);
        
        // The side light is offset toward the lit face. For FurnaceLitXP the offset is
        // (0.55,-0.25,0); other types keep a zero offset, leaving the side light at the block
        // position.
        Vector3 offset = Vector3.zero;
        if (type == BlockTypes.Builtin.BuiltinBlocks.FurnaceLitXP)
        {
          offset = new Vector3(notchSideVertical, -notchSideDown, 0f);
        }
        else if (type == BlockTypes.Builtin.BuiltinBlocks.FurnaceLitXN)
        {
          offset = new Vector3(-notchSideVertical, -notchSideDown, 0f);
        }
        else if (type == BlockTypes.Builtin.BuiltinBlocks.FurnaceLitZP)
        {
          offset = new Vector3(0f, -notchSideDown, notchSideVertical);
        }
        else if (type == BlockTypes.Builtin.BuiltinBlocks.FurnaceLitZN)
        {
          offset = new Vector3(0f, -notchSideDown, -notchSideVertical);
        }
        
        CustomLight sideLight = CustomLight.Create(
          position, 
          sideColor,
          sideIntensity, 
          sideRange);
        
        AddTorchLoop(sideLight.gameObject, sideVolume);
        // wrapperParent is non-null here only because SetParent(light) ran above, so this line
        // must stay after that call.
        sideLight.transform.parent = wrapperParent.transform;
        
        LightWrapper wrapper = new LightWrapper(position);
        wrapper.SetLightA (light, position.VectorD + Vector3.up * 0.55f);
        wrapper.SetLightB (sideLight, position.VectorD + offset);
        
        wrapperList.Add(wrapper);
      }
    }
  }

  /// <summary>
  /// Ovens get a single light placed at the side offset of their lit face, with no up light.
  /// </summary>
  static class Oven
  {
    static readonly float volume;
    static readonly float intensity;
    static readonly float range;
    static Color color;
    
    static Oven ()
    {
      JSONNode data = ItemTypes.GetCustomData("oven");
      volume = data["volume"].GetAs<float>();
      intensity = data["intensity"].GetAs<float>();
      range = data["range"].GetAs<float>();

      color = new Color()
      {
        r = data["red"].GetAs<float>() / 255f,
        g = data["green"].GetAs<float>() / 255f,
        b = data["blue"].GetAs<float>() / 255f,
        a = 1
      };
    }
    
    public static void Add(Vector3Int position, ushort type)
    {
      int index = wrapperList.FindIndexWhere(LightPositionEquals, position);
      if (index < 0)
      {
        // For OvenLitZN the offset becomes (0,-0.25,-0.55); unlisted types stay at the block
        // position.
        Vector3 offset = Vector3.zero;
        if (type == BlockTypes.Builtin.BuiltinBlocks.OvenLitXP)
        {
          offset = new Vector3(notchSideVertical, -notchSideDown, 0f);
        }
        else if (type == BlockTypes.Builtin.BuiltinBlocks.OvenLitXN)
        {
          offset = new Vector3(-notchSideVertical, -notchSideDown, 0f);
        }
        else if (type == BlockTypes.Builtin.BuiltinBlocks.OvenLitZP)
        {
          offset = new Vector3(0f, -notchSideDown, notchSideVertical);
        }
        else if (type == BlockTypes.Builtin.BuiltinBlocks.OvenLitZN)
        {
          offset = new Vector3(0f, -notchSideDown, -notchSideVertical);
        }
        
        CustomLight light = CustomLight.Create(
          position,
          color,
          intensity, 
          range);

        AddTorchLoop(light.gameObject, volume);
        SetParent(light);

        LightWrapper wrapper = new LightWrapper(position);
        wrapper.SetLightA (light, position.VectorD + offset);
        
        wrapperList.Add(wrapper);  
      }
    }
  }
}
