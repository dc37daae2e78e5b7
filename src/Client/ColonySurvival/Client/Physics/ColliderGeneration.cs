/*
 * Keeps box colliders on solid voxels near tracked transforms, refreshing them at most every 0.05
 * seconds. Each refresh stamps every solid voxel in a cube of side 2*range+1 around each live
 * tracked transform with the current pass number, creating a collider GameObject where none
 * exists. It then destroys every collider whose stamp was not renewed. Origin shifts move the
 * existing colliders so they stay on their voxels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ColonySurvival.Client.Physics
{
    public static class ColliderGeneration
    {
        private static Transform colliderParent;
        private static List<ColliderSource> trackedColliders;
        private static readonly Dictionary<Welremex.Vector3Int, ColliderBlock> madeBlocks;
        private static Stack<Welremex.Vector3Int> blockDeletionBuffer;
        private struct ColliderSource
        {
            public Transform transform;
            public int range;
            public ColliderSource(Transform transform, int range)
            {
                this.transform = transform;
                this.range = range;
            }
        }
        /// <summary>
        /// Stored by value in madeBlocks; update holds the pass number of the last refresh that
        /// found its voxel solid.
        /// </summary>
        private struct ColliderBlock
        {
            public byte update;
            public GameObject gameObject;
            public ColliderBlock(Welremex.Vector3Int location)
            {
                this.gameObject = new GameObject();
                this.gameObject.AddComponent<BoxCollider>();
                // The voxel's world position is converted into the current floating-origin frame,
                // and OnShift keeps it in step afterwards.
                this.gameObject.transform.position = FloatingOrigin.RealToFake(location).Vector;
                if (colliderParent == null)
                {
                    colliderParent = new GameObject("ColliderParent").transform;
                }
                this.gameObject.transform.parent = colliderParent;
                this.gameObject.layer = 11;
                this.update = currentUpdate;
            }
        }
        private const double updateInterval = 0.05;
        private static double lastUpdate;
        static ColliderGeneration()
        {
            trackedColliders = new List<ColliderSource>(10);
            madeBlocks = new Dictionary<Welremex.Vector3Int, ColliderBlock>(128);
            blockDeletionBuffer = new Stack<Welremex.Vector3Int>(16);
            currentUpdate = 1;
            FloatingOrigin.OnOriginShift += OnShift;
        }
        public static void StartTracking(Transform transform, int range)
        {
            trackedColliders.Add(new ColliderSource(transform, range));
        }
        private static void OnShift(Welremex.Vector3Int shift)
        {
            Vector3 offset = shift.Vector;
            foreach (ColliderBlock block in madeBlocks.Values)
            {
                block.gameObject.transform.position -= offset;
            }
        }
        public static void Update()
        {
            double now = Welremex.Time.SecondsSinceStartDouble;
            if (now - lastUpdate > updateInterval)
            {
                lastUpdate = now;
                UpdateInternal();
            }
        }
        private static byte currentUpdate;
        private static void UpdateInternal()
        {
            // The pass number cycles from 1 to 254 and never takes 0 or 255: after 254 the next
            // value is 1. It starts at 1, so the first pass uses 2.
            currentUpdate = ((currentUpdate + 1 == 255) ? ((byte)1) : ((byte)(currentUpdate + 1)));
            int i = 0;
            while (i < trackedColliders.Count)
            {
                ColliderSource c = trackedColliders[i];
                // Destroyed transforms compare equal to null and are dropped. i is not advanced
                // because RemoveAt moves the next entry into slot i.
                if (c.transform == null)
                {
                    trackedColliders.RemoveAt(i);
                }
                else
                {
                    i++;
                    Welremex.Vector3Int center = new Welremex.Vector3Int(FloatingOrigin.FakeToReal(c.transform.position));
                    // A range of 2 checks 5*5*5 = 125 positions per source. Positions that
                    // TryIsSolid cannot answer, or that are not solid, get no stamp; their
                    // colliders are removed unless another source stamps them.
                    for (int x = -c.range; x <= c.range; x++)
                    {
                        for (int y = -c.range; y <= c.range; y++)
                        {
                            for (int z = -c.range; z <= c.range; z++)
                            {
                                Welremex.Vector3Int position = center.Add(x, y, z);
                                bool isSolid;
                                if (Data.World.TryIsSolid(position, out isSolid) && isSolid)
                                {
                                    CreateOrMarkBlock(position);
                                }
                            }
                        }
                    }
                }
            }
            // Keys are collected first and removed afterwards because a Dictionary cannot be
            // changed while it is being enumerated.
            foreach (KeyValuePair<Welremex.Vector3Int, ColliderBlock> pair in madeBlocks)
            {
                if (pair.Value.update != currentUpdate)
                {
                    blockDeletionBuffer.Push(pair.Key);
                }
            }
            while (blockDeletionBuffer.Count > 0)
            {
                Welremex.Vector3Int location = blockDeletionBuffer.Pop();
                ColliderBlock colliderBlock;
                if (madeBlocks.TryGetValue(location, out colliderBlock))
                {
                    UnityEngine.Object.Destroy(colliderBlock.gameObject);
                    madeBlocks.Remove(location);
                }
            }
        }
        private static void CreateOrMarkBlock(Welremex.Vector3Int position)
        {
            ColliderBlock block;
            // TryGetValue yields a copy of the struct, so the new stamp only takes effect when the
            // copy is written back below. Sources with overlapping ranges reuse the same entry.
            if (madeBlocks.TryGetValue(position, out block))
            {
                block.update = currentUpdate;
            }
            else
            {
                block = new ColliderBlock(position);
            }
            madeBlocks[position] = block;
        }
    }
}
