using UnityEngine;

/// <summary>
/// Used to identify whether an item is an NPC body, used for zombies.
/// </summary>
public class NPCBodyIdentifier : MonoBehaviour
{
  /// <summary>
  /// Invalid is the first enum member, so a body whose identifier was never set reads as Invalid.
  /// </summary>
  public BodyType type;
  public int ID;
  public enum BodyType
  {
    Invalid,
    Zombie
  }
  public void SetIdentifier(NPCBodyIdentifier.BodyType type, int ID)
  {
    this.type = type;
    this.ID = ID;
  }
}
