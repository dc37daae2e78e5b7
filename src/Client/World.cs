/*
 * Keeps the client's view of the block world as a fixed ring of chunk slots centred on the camera.
 * The constructor fills the slots for a box reaching vision blocks from the start position and
 * asks the server for their data. UpdatePosition then moves the centre as the camera crosses chunk
 * borders, reusing the slots that leave the box for the ones that enter and requesting only those,
 * or re-requesting everything new after a long jump. Block reads and writes find their slot
 * through ChunkToIndex; reads below y 0 give type 1 and writes there are ignored.
 */
using UnityEngine;
using Welremex;
using General.Networking;
using Vector3Int = Welremex.Vector3Int;
using BoundsInt = Welremex.BoundsInt;

public class World {
    /// <summary>
    /// Flat array of chunks.x × chunks.y × chunks.z slots; each slot is reused for every chunk
    /// position that maps to it, and no slot is null after the constructor.
    /// </summary>
    private readonly Chunk[] worldArray;

    /// <summary>
    /// Half the box width in blocks per axis; it must be a power of two for the masking in
    /// ChunkToIndex.
    /// </summary>
    private Vector3Int vision = new Vector3Int(256, 256, 256);
    private Vector3Int center;
    private Vector3Int chunks;
    private Vector3Int wrap;
    private Vector3Int minimumCorner;
    private Vector3Int maximumCorner;

    private CloseMeshTracker closeMeshTracker;

    public World(Vector3 position) {
        if (!Math.IsPowerOfTwo(vision.x) || !Math.IsPowerOfTwo(vision.y) || !Math.IsPowerOfTwo(vision.z)) {
            // Only logs; construction carries on regardless.
            Debug.LogError("Viewing distance not power of two");
        }

        // (256 / 16) × 2 = 32 slots per axis with the default vision; wrap = 31 is the mask.
        chunks = (vision / 16) * 2;
        wrap = chunks - Vector3Int.one;

        // Must run before the array is filled, because the loops below read the corners it sets.
        SetCenter(new Vector3Int(position).ToChunk());

        worldArray = new Chunk[chunks.x * chunks.y * chunks.z];

        for (int x = minimumCorner.x; x < maximumCorner.x; x += 16) {
            for (int y = minimumCorner.y; y < maximumCorner.y; y += 16) {
                for (int z = minimumCorner.z; z < maximumCorner.z; z += 16) {
                    worldArray[ChunkToIndex(new Vector3Int(x, y, z))] = new Chunk(x, y, z);
                }
            }
        }

        // With y clamped at 0 the box can cover fewer layers than the array. For example, a centre
        // at y 0 gives y from 0 to 256, which is 16 of the 32 layers. The other slots get empty
        // chunks so OnNewOrigin and the Clean calls in the Move methods never meet null.
        for (int i = 0; i < worldArray.Length; i++) {
            if (worldArray[i] == null) {
                worldArray[i] = new Chunk();
            }
        }

        // One request for the whole box, given by its two corners.
        using (ByteBuilder builder = ByteBuilder.Get()) {
            builder.Write((ushort)ClientMessageType.ReceiveWorldData);
            builder.Write(minimumCorner);
            builder.Write(maximumCorner);
            ClientWrapper.Send(builder.ToArray());
        }

        closeMeshTracker = new CloseMeshTracker();
    }

    public void UpdateCloseMeshes() {
        if (PlayerBody.Exists) {
            closeMeshTracker.UpdatePosition(PlayerBody.PositionReal.ToVector3Int);
        }
    }

    public void OnNewOrigin() {
        for (int i = 0; i < worldArray.Length; i++) {
            worldArray[i].OnNewOrigin();
        }
    }

    public void Release() {
        foreach (var chunk in worldArray) {
            if (chunk != null) {
                chunk.Destroy();
            }
        }
    }

    public Chunk GetChunk(Vector3Int chunkPosition) {
        return InRange(chunkPosition) ? worldArray[ChunkToIndex(chunkPosition)] : null;
    }

    /// <summary>
    /// Below y 0 it reports success with type 1; outside the box it returns false and type is still
    /// 1.
    /// </summary>
    public bool TryGetTypeAt(Vector3Int position, out ushort type) {
        type = 1;
        if (position.y < 0) {
            return true;
        }

        Chunk chunk = GetChunk(position.ToChunk());

        if (chunk == null) {
            return false;
        }

        return chunk.TryGetTypeAt(position.ToChunkLocal(), out type);
    }

    public bool InRange(Vector3Int chunkPosition) {
        return chunkPosition >= minimumCorner && chunkPosition < maximumCorner;
    }

    public bool TryIsSolid(Vector3Int position, out bool result) {
        // Stays true when the block can't be read.
        result = true;
        ushort type;
        if (!TryGetTypeAt(position, out type)) {
            return false;
        }
        result = ItemTypes.Solids[type];
        return true;
    }

    /// <summary>
    /// Changes no block: it queues the chunk in ChunkManager's making buffer, which
    /// ClientWrapper.Update flushes.
    /// </summary>
    public bool TryRefreshBlockSilent(Vector3Int position) {
        if (position.y < 0) {
            return false;
        }
        Chunk chunk = GetChunk(position.ToChunk());
        if (chunk == null) {
            return false;
        }
        ChunkManager.AddToMakingBuffered(chunk);
        return true;
    }

    public void SetTypeAt(Vector3Int position, ushort type) {
        if (position.y < 0) {
            return;
        }

        GetChunk(position.ToChunk()).SetTypeAt(position.ToChunkLocal(), type);
    }

    public void SetTypeAtSilently(Vector3Int position, ushort type) {
        if (position.y < 0) {
            return;
        }

        GetChunk(position.ToChunk()).SetTypeAtSilently(position.ToChunkLocal(), type);
    }

    /// <summary>
    /// p is the camera in floating-origin coordinates, while center is real, so p is converted
    /// before the difference is taken.
    /// </summary>
    public void UpdatePosition(Vector3 p) {
        Vector3Int cameraPosition = FloatingOrigin.FakeToReal(new Vector3Int(p));

        Vector3Int chunkMovement = cameraPosition - center;
        MoveCenter(chunkMovement.ToChunk());

        var p3 = new Vector3Int(p);
        // Each part of p is rounded toward zero to a multiple of 256: x 300 gives 256 and x -300
        // gives -256. With the test below, no shift happens while every part lies from -511 to
        // 255.
        var o = p3 - (p3 % 256);

        //Don't shift when we are at 0,0,0 (0 - 256), so origin can be respected when zooming out
        if (o.x > 0 || o.y > 0 || o.z > 0 ||
            o.x < -256 ||
            o.y < -256 ||
            o.z < -256) {
            FloatingOrigin.ShiftOrigin(o);
        }
    }

    public bool IsCloseMesh(Vector3Int chunk) {
        return closeMeshTracker.IsClose(chunk);
    }

    /// <summary>
    /// The corners are centre ± vision, a half-open box 2 × vision wide. y is clamped so nothing
    /// below 0 is loaded; for example, a centre at y 64 gives y from 0 to 320.
    /// </summary>
    private void SetCenter(Vector3Int position) {
        center = position;
        minimumCorner = center - vision;
        maximumCorner = center + vision;

        minimumCorner.y = Math.Max(0, minimumCorner.y);
        maximumCorner.y = Math.Max(0, maximumCorner.y);
    }

    /// <summary>
    /// chunkPosition is in blocks and a multiple of 16. Dividing by 16 and masking with wrap folds
    /// each axis into 0..31, so positions 512 blocks apart share a slot. For example, (32, 0, -16)
    /// → (2, 0, -1) → (2, 0, 31) → 2·1024 + 31 = 2079. Because the box is exactly 512 wide, no two
    /// positions inside it share a slot.
    /// </summary>
    private int ChunkToIndex(Vector3Int chunkPosition) {
        Vector3Int p = Vector3Int.AndBitwise(chunkPosition / 16, wrap);
        return p.x * chunks.y * chunks.z + p.y * chunks.z + p.z;
    }

    /// <summary>
    /// movement is in blocks. A step of at most one chunk on every axis scrolls each axis
    /// separately, while a larger jump on any axis recentres at once.
    /// </summary>
    private void MoveCenter(Vector3Int movement) {
        if (movement == Vector3Int.zero) {
            return;
        }

        if (movement.MaxPartAbs <= 16) {
            if (movement.x >= 16) {
                //move in X
                MoveX(16);
            } else if (movement.x < 0) {
                //move in -X
                MoveX(-16);
            }

            if (movement.y >= 16) {
                //move in Y
                MoveY(16);
            } else if (movement.y < 0) {
                //move in -Y
                MoveY(-16);
            }

            if (movement.z >= 16) {
                //move in Z
                MoveZ(16);
            } else if (movement.z < 0) {
                //move in -Z
                MoveZ(-16);
            }
        } else {
            // Inclusive bounds of the old box, used to tell which chunks of the new box were
            // already loaded.
            var oldBounds = new BoundsInt(minimumCorner, maximumCorner - Vector3Int.one);
            SetCenter(center + movement);

            using (ByteBuilder builder = ByteBuilder.Get()) {

                // After the new corners, the message holds one bool per chunk in x, then y, then z
                // loop order. true marks a chunk outside the old box, whose slot is cleaned for
                // its new position.
                builder.Write((ushort)ClientMessageType.BufferFlush);
                builder.Write(minimumCorner);
                builder.Write(maximumCorner);

                for (int x = minimumCorner.x; x < maximumCorner.x; x += 16) {
                    for (int y = minimumCorner.y; y < maximumCorner.y; y += 16) {
                        for (int z = minimumCorner.z; z < maximumCorner.z; z += 16) {
                            Vector3Int chunkPosition = new Vector3Int(x, y, z);

                            bool requestRealData = !oldBounds.Contains(chunkPosition);

                            builder.Write(requestRealData);

                            if (requestRealData) {
                                worldArray[ChunkToIndex(chunkPosition)].Clean(chunkPosition);
                            }
                        }
                    }
                }

                ClientWrapper.Send(builder.ToArray());
            }
        }
    }

    /// <summary>
    /// Scrolls one chunk layer along x. The leaving and entering layers are 2 × vision = 512 blocks
    /// apart and so share slots. With centre x 0 and movement 16, xFirst -256 is reused for xSecond
    /// 256; with -16, xFirst 240 is reused for xSecond -272. The centre moves last because the
    /// loops and the request use the current corners.
    /// </summary>
    private void MoveX(int movement) {
        int xFirst = center.x + (movement > 0 ? -vision.x : vision.x - 16);
        int xSecond = center.x + (movement > 0 ? vision.x : -vision.x - 16);

        for (int i = minimumCorner.y; i < maximumCorner.y; i += 16) {
            for (int j = minimumCorner.z; j < maximumCorner.z; j += 16) {
                worldArray[ChunkToIndex(new Vector3Int(xFirst, i, j))].Clean(new Vector3Int(xSecond, i, j));
            }
        }

        using (ByteBuilder builder = ByteBuilder.Get()) {
            builder.Write((ushort)ClientMessageType.ReceiveWorldData);
            builder.Write(xSecond);
            builder.Write(minimumCorner.y);
            builder.Write(minimumCorner.z);
            builder.Write(xSecond + 16);
            builder.Write(maximumCorner.y);
            builder.Write(maximumCorner.z);
            ClientWrapper.Send(builder.ToArray());
        }

        SetCenter(center.Add(movement, 0, 0));
    }

    private void MoveY(int movement) {
        int yFirst = center.y + (movement > 0 ? - vision.y : vision.y - 16);
        int ySecond = center.y + (movement > 0 ? vision.y : -vision.y - 16);

        for (int i = minimumCorner.x; i < maximumCorner.x; i += 16) {
            for (int j = minimumCorner.z; j < maximumCorner.z; j += 16) {
                worldArray[ChunkToIndex(new Vector3Int(i, yFirst, j))].Clean(new Vector3Int(i,ySecond, j));
            }
        }

        // Layers below y 0 are never requested, though their slots are still cleaned.
        if (ySecond >= 0) {
            using (ByteBuilder builder = ByteBuilder.Get()) {
                builder.Write((ushort)ClientMessageType.ReceiveWorldData);
                builder.Write(minimumCorner.x);
                builder.Write(ySecond);
                builder.Write(minimumCorner.z);
                builder.Write(maximumCorner.x);
                builder.Write(ySecond + 16);
                builder.Write(maximumCorner.z);
                ClientWrapper.Send(builder.ToArray());
            }
        }

        SetCenter(center.Add(0, movement, 0));
    }

    private void MoveZ(int movement) {
        int zFirst = center.z + (movement > 0 ? -vision.z : vision.z - 16);
        int zSecond = center.z + (movement > 0 ? vision.z : -vision.z - 16);

        for (int i = minimumCorner.x; i < maximumCorner.x; i += 16) {
            for (int j = minimumCorner.y; j < maximumCorner.y; j += 16) {
                worldArray[ChunkToIndex(new Vector3Int(i, j, zFirst))].Clean(new Vector3Int(i, j, zSecond));
            }
        }


        using (ByteBuilder builder = ByteBuilder.Get()) {
            builder.Write((ushort)ClientMessageType.ReceiveWorldData);
            builder.Write(minimumCorner.x);
            builder.Write(minimumCorner.y);
            builder.Write(zSecond);
            builder.Write(maximumCorner.x);
            builder.Write(maximumCorner.y);
            builder.Write(zSecond + 16);
            ClientWrapper.Send(builder.ToArray());
        }

        SetCenter(center.Add(0, 0, movement));
    }
}
