/*
 * A tracked bed block that remembers whether it is occupied and its block type, which fixes the
 * pose an NPC sleeps in. It round-trips position and type through JSON by type name, and an
 * invalid bed serializes to null.
 */
using System;
using Welremex;
using Welremex.JSON;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

public class BedBlock : TrackedBlock
{
    private ushort type;

    private bool isUsed;

    public bool IsUsed
    {
        get { return isUsed; }
    }

    public BedBlock(Vector3Int position, NetworkID owner, ushort type)
        : base(position, owner)
    {
        this.type = type;
    }

    /// <summary>
    /// The type is saved by name and resolved back to an index through ItemTypes.IndexLookup.
    /// </summary>
    public BedBlock(NetworkID newOwner, JSONNode node)
    {
        position = (Vector3Int)node["position"];
        type = ItemTypes.IndexLookup.GetIndex(node.GetAs<string>("type"));
        owner = newOwner;
    }

    /// <summary>
    /// Adjusts the given position in place: lowered by 0.4, then moved 0.55 along the head's axis,
    /// with a rotation whose forward points up. Example: (3,5,2) on BedHeadXP becomes (3.55,4.6,2);
    /// any other type is only lowered and faces forward.
    /// </summary>
    public void GetSleepData(ref Vector3 position, out Quaternion rot)
    {
        position.y -= 0.4f;

        if (type == BlockTypes.Builtin.BuiltinBlocks.BedHeadXP) // xposhead
        {
            rot = Quaternion.LookRotation(Vector3.up, Vector3.left); // left
            position.x += 0.55f;
        }
        else if (type == BlockTypes.Builtin.BuiltinBlocks.BedHeadXN) // xneghead
        {
            rot = Quaternion.LookRotation(Vector3.up, Vector3.right); // right
            position.x -= 0.55f;
        }
        else if (type == BlockTypes.Builtin.BuiltinBlocks.BedHeadZP) // zposhead
        {
            rot = Quaternion.LookRotation(Vector3.up, Vector3.back); // back
            position.z += 0.55f;
        }
        else if (type == BlockTypes.Builtin.BuiltinBlocks.BedHeadZN) // znehead
        {
            rot = Quaternion.LookRotation(Vector3.up, Vector3.forward); // forward
            position.z -= 0.55f;
        }
        else
        {
            rot = Quaternion.LookRotation(Vector3.forward, Vector3.up);
        }
    }

    /// <summary>
    /// SetUnUsed and SetUsed both log a redundant transition but still assign the flag, so the end
    /// state is the same either way.
    /// </summary>
    public void SetUnUsed()
    {
        if (!isUsed)
        {
            Log.WriteError("Bed already unused");
        }

        isUsed = false;
    }

    public void SetUsed()
    {
        if (isUsed)
        {
            Log.WriteError("Bed already used");
        }

        isUsed = true;
    }

    public override JSONNode GetJSON()
    {
        if (isValid)
        {
            return new JSONNode(NodeType.Object).SetChild("position", (JSONNode)position).SetAs<string>("type", ItemTypes.IndexLookup.GetName(type)).SetAs<bool>("used", isUsed);
        }

        return null;
    }

    public override void SetInvalid()
    {
        type = 0;
        base.SetInvalid();
    }
}
