/*
 * Sends one network message to the given NetworkID. The message holds, for each of four area
 * kinds, the count and data that the matching job tracker reports for that ID. It starts with the
 * ushort 14, then each section writes an AreaType byte followed by the tracker's count and its
 * copied data.
 */
using System.Linq;
using BlockTypes.Builtin;
using Welremex;
using Welremex.JSON;
using UnityEngine;

public static class AreaClientTracker
{
    public static void SendData(NetworkID goal)
    {
        using (ByteBuilder bb = ByteBuilder.Get())
        {
            bb.Write((ushort)14);

            // Sections follow this order, which differs from the enum order; the type byte written
            // before each one tags it.
            bb.Write((byte)AreaType.WheatFarm);
            bb.Write(WheatFarmerJobTracker.GetCount(goal));
            WheatFarmerJobTracker.CopyData(goal, bb);

            bb.Write((byte)AreaType.Forestry);
            bb.Write(ForesterAreaJobTracker.GetCount(goal));
            ForesterAreaJobTracker.CopyData(goal, bb);

            bb.Write((byte)AreaType.Mine);
            bb.Write(MinerAreaJobTracker.GetCount(goal));
            MinerAreaJobTracker.CopyData(goal, bb);

            bb.Write((byte)AreaType.FlaxFarm);
            bb.Write(FlaxFarmerJobTracker.GetCount(goal));
            FlaxFarmerJobTracker.CopyData(goal, bb);

            NetworkWrapper.Send(bb.ToArray(), goal);
        }
    }

    /// <summary>
    /// Backed by byte, so each value fits in the single byte written above; None is not sent here.
    /// </summary>
    private enum AreaType : byte
    {
        None,
        Forestry,
        WheatFarm,
        FlaxFarm,
        Mine,
    }
}
