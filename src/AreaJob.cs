/*
 * Describes a box-shaped work area by two inclusive corner cells plus a cached target cell that
 * subclasses choose in CalculateSubPosition. JobLocation recomputes the target only while it is
 * invalid, so subclasses reset positionSub to invalidPos once it has been used.
 */
using NPC;
using Welremex;
using Welremex.JSON;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

public class AreaJob : Job
{
    protected Vector3Int positionMin;
    protected Vector3Int positionMax;
    protected Vector3Int positionSub = Vector3Int.invalidPos;

    public AreaJob() { }

    public void InitializeAreaJob(Vector3Int min, Vector3Int max, NetworkID owner, int npcID)
    {
        this.positionMin = min;
        this.positionMax = max;
        // The min corner doubles as the job's own position.
        this.InitializeJob(owner, min, npcID);
    }

    public void InitializeAreaJob(NetworkID owner, JSONNode node)
    {
        this.InitializeAreaJob(
            (Vector3Int)node["positionMin"],
            (Vector3Int)node["positionMax"],
            owner,
            node["npcID"].GetAs<int>());
    }

    public virtual void CalculateSubPosition()
    {
    }

    public override Vector3Int JobLocation
    {
        get
        {
            if (this.positionSub.IsValid)
            {
                return this.positionSub;
            }
            this.CalculateSubPosition();
            return this.positionSub;
        }
    }

    public override JSONNode GetJSON()
    {
        return base.GetJSON().SetChild("positionMin", (JSONNode)this.positionMin).SetChild("positionMax", (JSONNode)this.positionMax);
    }

    public override void CopyData(ByteBuilder b)
    {
        Bounds bounds = new Bounds();
        // Example: min (0,0,0) and max (4,2,6) are sent as center (2,1,3) and size (4,2,6).
        bounds.SetMinMax(this.positionMin.Vector, this.positionMax.Vector);
        b.Write(bounds.center);
        b.Write(bounds.size);
    }

    protected void SetLayer(ushort type, int layer)
    {
        // Layer counts from positionMin.y, so with min.y 10 a layer of -1 fills y 9 across every x
        // and z of the box, both ends included.
        int y = this.positionMin.y + layer;
        for (int x = this.positionMin.x; x <= this.positionMax.x; x++)
        {
            for (int z = this.positionMin.z; z <= this.positionMax.z; z++)
            {
                ServerManager.SetBlock(new Vector3Int(x, y, z), type, NetworkID.Invalid, true);
            }
        }
    }
}
