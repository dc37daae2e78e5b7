/*
 * Keeps the persisted set of banner blocks and tells each banner's owner about changes with a
 * BANNER_UPDATE message that carries the banner's KeyLocation, or invalidPos when there is none.
 * The tracker is created only in Load, so Load must run before any other member is called.
 */
using System;
using System.Collections.Generic;
using Welremex;
using Welremex.JSON;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

public static class BannerTracker
{
    private static BlockTracker<Banner> tracker;

    public static IList<Banner> GetBanners()
    {
        return tracker.BorrowedList;
    }

    public static void SendTo(NetworkID id)
    {
        using (ByteBuilder byteBuilder = ByteBuilder.Get())
        {
            byteBuilder.Write((ushort)ColonyChangeMessageType.BANNER_UPDATE);
            Banner banner = Get(id);
            byteBuilder.Write((banner == null) ? Vector3Int.invalidPos : (banner.KeyLocation));
            NetworkWrapper.Send(byteBuilder.ToArray(), id);
        }
    }

    public static void Add(Vector3Int position, ushort type, NetworkID id)
    {
        tracker.Add(new Banner(position, id) { });
        // The update goes out after the banner is added, so Get in SendTo can already find the new
        // banner.
        SendTo(id);
    }

    public static bool ShouldKeepChunk(Vector3Int position)
    {
        return tracker.ContainsBlockWithinDistanceByAxis(position, Banner.LoadedRadius);
    }

    public static void Load()
    {
        tracker = new BlockTracker<Banner>("banner", (NetworkID owner, JSONNode node) => (node == null) ? null : new Banner(owner, node));
        tracker.Load();
        Log.Write("[Initializing] Loaded {0} Banners.", tracker.Count);
        // The banner list is written out when the application quits.
        General.Application.OnQuit(0, () => tracker.Save(), "Saving bannerlist");
    }

    public static void Remove(Vector3Int position, ushort type)
    {
        Banner banner;
        // The owner is sent invalidPos before the banner is dropped, while its owner can still be
        // read; tracker.Remove runs even when no banner sits at the position.
        if (tracker.TryGetAt(position, out banner))
        {
            using (ByteBuilder byteBuilder = ByteBuilder.Get())
            {
                byteBuilder.Write((ushort)ColonyChangeMessageType.BANNER_UPDATE);
                byteBuilder.Write(Vector3Int.invalidPos);
                NetworkWrapper.Send(byteBuilder.ToArray(), banner.Owner);
            }
        }
        tracker.Remove(position);
    }

    public static Banner Get(NetworkID owner)
    {
        return tracker.GetByOwner(owner);
    }
}
