/*
 * Builds the render meshes for one 16×16×16 chunk in two phases. FillAll reads the chunk's own
 * per-voxel flags into a BufferDataCollection, along with the 16×16 face of each of the six
 * neighbouring chunks that touches it. It then marks every voxel face that a neighbour hides and
 * turns voxels with at least one open face into pooled MeshBuffers, keeping terrain and water
 * separate. WriteMesh later gives each pending buffer a fresh renderer and returns the buffers to
 * the pool. The renderer list is kept for layer changes, origin shifts and the final Clean.
 */
using System.Collections.Generic;
using Welremex;
using UnityEngine;

public class ChunkMesh
{
    /// <summary>
    /// Per-voxel flags: the low three bits describe the voxel itself, and FillAll sets a side bit
    /// when the neighbour on that side hides the face. A voxel with all six side bits set
    /// (AnySideExists, value 504) produces no terrain or water faces.
    /// </summary>
    [System.Flags]
    public enum BufferData : ushort
    {
        BlocksSight = 1,
        IsAir = 2,
        IsWater = 4,
        //exists flags for when you mirror results on yourself
        XPosExists = 8,
        XNegExists = 16,
        YPosExists = 32,
        YNegExists = 64,
        ZPosExists = 128,
        ZNegExists = 256,
        /// <summary>
        /// IsNotSimple is 6, so one bit test rejects voxels that are air or water from the terrain
        /// pass.
        /// </summary>
        IsNotSimple = IsAir | IsWater,
        AnySideExists = XPosExists | XNegExists | YPosExists | YNegExists | ZPosExists | ZNegExists
    }

    /// <summary>
    /// Scratch storage for one FillAll call. selfBuffer holds 4096 entries laid out as x*256 + y*16
    /// + z, and each neighbour array holds the 256 entries of the face touching this chunk. A valid
    /// flag stays false when that neighbour could not be read, and every read of its array is then
    /// skipped.
    /// </summary>
    public class BufferDataCollection
    {
        public BufferData[] selfBuffer;
        public BufferData[] chunkXP;
        public BufferData[] chunkXM;
        public BufferData[] chunkYP;
        public BufferData[] chunkYM;
        public BufferData[] chunkZP;
        public BufferData[] chunkZM;
        public bool validXP;
        public bool validXM;
        public bool validYP;
        public bool validYM;
        public bool validZP;
        public bool validZM;

        public BufferDataCollection()
        {
            selfBuffer = new BufferData[ChunkSize * ChunkSquared];
            chunkXP = new BufferData[ChunkSquared];
            chunkXM = new BufferData[ChunkSquared];
            chunkYP = new BufferData[ChunkSquared];
            chunkYM = new BufferData[ChunkSquared];
            chunkZP = new BufferData[ChunkSquared];
            chunkZM = new BufferData[ChunkSquared];
        }
    }

    const int ChunkSize = 16;
    const int ChunkSquared = ChunkSize * ChunkSize;

    readonly Chunk parent;
    /// <summary>
    /// Finished buffers waiting for WriteMesh; each list is null while nothing is pending and is
    /// only created when the first buffer is added.
    /// </summary>
    List<MeshBuffers> meshesTerrain;
    List<MeshBuffers> meshesWater;
    /// <summary>
    /// Renderers created by the last WriteMesh, all on the same layer.
    /// </summary>
    List<WorldRenderer.CachedRenderer> Renderers;
    bool isCloseMesh;

    public ChunkMesh(Chunk parent)
    {
        this.parent = parent;
        // The layer choice is seeded from the world at construction; later changes come through
        // SetCloseMesh.
        isCloseMesh = Data.World.IsCloseMesh(parent.chunkPosition);
    }


    /// <summary>
    /// Releases but does not return renderer. This renderer/this chunkmesh will not be used again.
    /// </summary>
    public void Clean()
    {
        // Pending buffers go back to the pool before the renderers are released; the Renderers
        // list itself is left filled.
        ReturnBuffers();
        if (Renderers != null)
        {
            for (int i = 0; i < Renderers.Count; i++)
            {
                Renderers[i].Release();
            }
        }
    }

    /// <summary>
    /// Releases the buffers. Clean this mesh if you'll never use it again. But don't touch the renderers.
    /// WriteMesh() first.
    /// </summary>
    public void ReturnBuffers()
    {
        if (meshesTerrain != null)
        {
            for (int i = 0; i < meshesTerrain.Count; i++)
            {
                meshesTerrain[i].ReturnBuffer();
            }
            // Nulling the list makes a second call, or a later WriteMesh, skip these buffers
            // instead of returning or using them twice.
            meshesTerrain = null;
        }
        if (meshesWater != null)
        {
            for (int i = 0; i < meshesWater.Count; i++)
            {
                meshesWater[i].ReturnBuffer();
            }
            meshesWater = null;
        }
    }

    public void SetCloseMesh(bool state)
    {
        isCloseMesh = state;
        if (Renderers != null)
        {
            for (int i = 0; i < Renderers.Count; i++)
            {
                // Existing renderers move between layer 13 (close) and layer 8. The stored flag
                // also sets the layer for renderers made by later WriteMesh calls.
                Renderers[i].SetLayer(state ? 13 : 8);
            }
        }
    }

    public void OnNewOrigin()
    {
        if (Renderers != null)
        {
            for (int i = 0; i < Renderers.Count; i++)
            {
                // Each renderer recomputes its position after a floating-origin shift; the mesh
                // data is left as it is.
                Renderers[i].UpdatePosition();
            }
        }
    }

    #region Fill buffer
    /// <summary>
    /// Fills the buffer in situ. Don't lock anything.
    /// </summary>
    public void FillAll(BufferDataCollection buffer)
    {
        //step 1: collect everything
        this.parent.MeshingFillBuffer(buffer.selfBuffer);
        // Side indices 0 to 5 follow the order +X, -X, +Y, -Y, +Z, -Z, matching the arrays they
        // fill. Each neighbour lies ChunkSize away because chunk positions are in voxel units.
        buffer.validXP = FetchNeighbour(new Vector3Int(ChunkSize, 0, 0), 0, buffer.chunkXP);
        buffer.validXM = FetchNeighbour(new Vector3Int(-ChunkSize, 0, 0), 1, buffer.chunkXM);
        buffer.validYP = FetchNeighbour(new Vector3Int(0, ChunkSize, 0), 2, buffer.chunkYP);
        buffer.validYM = FetchNeighbour(new Vector3Int(0, -ChunkSize, 0), 3, buffer.chunkYM);
        buffer.validZP = FetchNeighbour(new Vector3Int(0, 0, ChunkSize), 4, buffer.chunkZP);
        buffer.validZM = FetchNeighbour(new Vector3Int(0, 0, -ChunkSize), 5, buffer.chunkZM);
        //step 2, check neighbouring chunks for tranparency first
        //this will set first set all solid mesh buffers which are adjacent to candidate transparent planes

        BufferData[] bufferData = buffer.selfBuffer;
        // index walks x outermost and z innermost, so it equals x*256 + y*16 + z. The neighbour on
        // +X is at index+256, on +Y at index+16 and on +Z at index+1; for example, voxel (1,2,3)
        // has index 291.
        int index = 0;
        for (int x = 0; x < ChunkSize; x++)
        {
            for (int y = 0; y < ChunkSize; y++)
            {
                for (int z = 0; z < ChunkSize; z++, index++)
                {
                    BufferData current = bufferData[index];
                    // Air voxels skip the write-back, keep their flags as filled and are never
                    // meshed.
                    if ((current & BufferData.IsAir) != 0)
                        continue;//always fine
                    // Water hides a face when the neighbour is water or blocks sight, so
                    // water-to-water and water-to-solid faces are dropped.
                    if ((current & BufferData.IsWater) != 0)
                    {
                        //mirror some data
                        if (x < ChunkSize - 1)
                        {
                            // Inside the chunk, neighbours are read from selfBuffer with bit
                            // tests, so side flags already written for earlier voxels do not
                            // change the result.
                            BufferData next = bufferData[index + ChunkSquared];
                            if ((next & BufferData.IsWater) != 0 || (next & BufferData.BlocksSight) != 0)
                            {
                                current |= BufferData.XPosExists;
                            }
                        }
                        else if (buffer.validXP)
                        {
                            // At x = 15 the +X neighbour lies in the next chunk, whose face is
                            // indexed y*16+z; for example, voxel (15,4,7) reads chunkXP[71]. The
                            // test compares whole values, so an entry matches only when it equals
                            // IsWater or BlocksSight exactly.
                            BufferData other = buffer.chunkXP[(y * ChunkSize) + z];
                            if (other == BufferData.IsWater || other == BufferData.BlocksSight)
                            {
                                current |= BufferData.XPosExists;
                            }
                        }
                        if (x > 0)
                        {
                            BufferData next = bufferData[index - ChunkSquared];
                            if ((next & BufferData.IsWater) != 0 || (next & BufferData.BlocksSight) != 0)
                            {
                                current |= BufferData.XNegExists;
                            }
                        }
                        else if (buffer.validXM)
                        {
                            BufferData other = buffer.chunkXM[(y * ChunkSize) + z];
                            if (other == BufferData.IsWater || other == BufferData.BlocksSight)
                            {
                                current |= BufferData.XNegExists;
                            }
                        }

                        if (y < ChunkSize - 1)
                        {
                            BufferData next = bufferData[index + ChunkSize];
                            if ((next & BufferData.IsWater) != 0 || (next & BufferData.BlocksSight) != 0)
                            {
                                current |= BufferData.YPosExists;
                            }
                        }
                        else if (buffer.validYP)
                        {
                            // The Y faces index chunkYP and chunkYM with x*16+z, and the Z faces
                            // below use x*16+y. When a neighbour is not valid, the flag stays
                            // clear and the face counts as open.
                            BufferData other = buffer.chunkYP[(x * ChunkSize) + z];
                            if (other == BufferData.IsWater || other == BufferData.BlocksSight)
                            {
                                current |= BufferData.YPosExists;
                            }
                        }
                        if (y > 0)
                        {
                            BufferData next = bufferData[index - ChunkSize];
                            if ((next & BufferData.IsWater) != 0 || (next & BufferData.BlocksSight) != 0)
                            {
                                current |= BufferData.YNegExists;
                            }
                        }
                        else if (buffer.validYM)
                        {
                            BufferData other = buffer.chunkYM[(x * ChunkSize) + z];
                            if (other == BufferData.IsWater || other == BufferData.BlocksSight)
                            {
                                current |= BufferData.YNegExists;
                            }
                        }

                        if (z < ChunkSize - 1)
                        {
                            BufferData next = bufferData[index + 1];
                            if ((next & BufferData.IsWater) != 0 || (next & BufferData.BlocksSight) != 0)
                            {
                                current |= BufferData.ZPosExists;
                            }
                        }
                        else if (buffer.validZP)
                        {
                            BufferData other = buffer.chunkZP[(x * ChunkSize) + y];
                            if (other == BufferData.IsWater || other == BufferData.BlocksSight)
                            {
                                current |= BufferData.ZPosExists;
                            }
                        }
                        if (z > 0)
                        {
                            BufferData next = bufferData[index - 1];
                            if ((next & BufferData.IsWater) != 0 || (next & BufferData.BlocksSight) != 0)
                            {
                                current |= BufferData.ZNegExists;
                            }
                        }
                        else if (buffer.validZM)
                        {
                            BufferData other = buffer.chunkZM[(x * ChunkSize) + y];
                            if (other == BufferData.IsWater || other == BufferData.BlocksSight)
                            {
                                current |= BufferData.ZNegExists;
                            }
                        }
                    }
                    else
                    {
                        // A solid voxel hides a face only behind a neighbour that has BlocksSight,
                        // so a face next to any voxel without that flag stays open.
                        if (x < ChunkSize - 1)
                        {
                            if ((bufferData[index + ChunkSquared] & BufferData.BlocksSight) != 0)
                            {
                                current |= BufferData.XPosExists;
                            }
                        }
                        else if (buffer.validXP && buffer.chunkXP[(y * ChunkSize) + z] == BufferData.BlocksSight)
                        {
                            current |= BufferData.XPosExists;
                        }
                        if (x > 0)
                        {
                            if ((bufferData[index - ChunkSquared] & BufferData.BlocksSight) != 0)
                            {
                                current |= BufferData.XNegExists;
                            }
                        }
                        else if (buffer.validXM && buffer.chunkXM[(y * ChunkSize) + z] == BufferData.BlocksSight)
                        {
                            current |= BufferData.XNegExists;
                        }

                        if (y < ChunkSize - 1)
                        {
                            if ((bufferData[index + ChunkSize] & BufferData.BlocksSight) != 0)
                            {
                                current |= BufferData.YPosExists;
                            }
                        }
                        else if (buffer.validYP && buffer.chunkYP[(x * ChunkSize) + z] == BufferData.BlocksSight)
                        {
                            current |= BufferData.YPosExists;
                        }
                        if (y > 0)
                        {
                            if ((bufferData[index - ChunkSize] & BufferData.BlocksSight) != 0)
                            {
                                current |= BufferData.YNegExists;
                            }
                        }
                        else if (buffer.validYM && buffer.chunkYM[(x * ChunkSize) + z] == BufferData.BlocksSight)
                        {
                            current |= BufferData.YNegExists;
                        }

                        if (z < ChunkSize - 1)
                        {
                            if ((bufferData[index + 1] & BufferData.BlocksSight) != 0)
                            {
                                current |= BufferData.ZPosExists;
                            }
                        }
                        else if (buffer.validZP && buffer.chunkZP[(x * ChunkSize) + y] == BufferData.BlocksSight)
                        {
                            current |= BufferData.ZPosExists;
                        }
                        if (z > 0)
                        {
                            if ((bufferData[index - 1] & BufferData.BlocksSight) != 0)
                            {
                                current |= BufferData.ZNegExists;
                            }
                        }
                        else if (buffer.validZM && buffer.chunkZM[(x * ChunkSize) + y] == BufferData.BlocksSight)
                        {
                            current |= BufferData.ZNegExists;
                        }
                    }
                    // The side flags are written back into selfBuffer, so after FillAll the
                    // caller's collection holds the culling result rather than the raw chunk data.
                    bufferData[index] = current;
                }
            }
        }

        //part 3: do the actual buffering
        //we do this afterwards because we want to get the relevant data from neighbouring chunks regardless
        MeshBuffers buffers = null;
        index = 0;
        for (int x = 0; x < ChunkSize; x++)
        {
            for (int y = 0; y < ChunkSize; y++)
            {
                for (int z = 0; z < ChunkSize; z++, index++)
                {
                    BufferData current = bufferData[index];
                    // A voxel is meshed when at least one side flag is clear and it is neither air
                    // nor water. For example, a voxel enclosed on all sides carries all six flags
                    // (504) and is skipped. One whose upper neighbour lacks BlocksSight has no
                    // YPosExists and goes to Rendering.GetMeshData with its flags.
                    if (((current & BufferData.AnySideExists) != BufferData.AnySideExists) & (current & BufferData.IsNotSimple) == 0)
                    {
                        if (buffers == null)
                        {
                            // A pooled buffer is taken only when needed, so a chunk with nothing
                            // to draw takes none and leaves meshesTerrain null.
                            buffers = MeshBuffers.GetBuffer();
                        }
                        //so it has any mesh side existing, and it's not water or air
                        Rendering.GetMeshData(parent.GetTypeAtLocalUnchecked(x, y, z), new Vector3(x, y, z), current, buffers, true);
                        // Once a buffer's triangle list passes 60000 entries it is stored, and the
                        // next voxel starts a new buffer. A dense chunk can therefore end up with
                        // several terrain buffers and renderers.
                        if (buffers.Triangles.Count > 60000)
                        {
                            if (meshesTerrain == null)
                            {
                                meshesTerrain = new List<MeshBuffers>(2);
                            }
                            meshesTerrain.Add(buffers);
                            buffers = null;
                        }
                    }
                }
            }
        }
        // The partly filled last buffer is stored here. Setting buffers to null makes the water
        // pass start its own buffer instead of mixing water into terrain.
        if (buffers != null)
        {
            if (meshesTerrain == null)
            {
                meshesTerrain = new List<MeshBuffers>(1);
            }
            meshesTerrain.Add(buffers);
            buffers = null;
        }
        // This pass is skipped entirely unless the chunk reports water, which leaves meshesWater
        // null.
        if (parent.HasWater)
        {
            index = 0;
            for (int x = 0; x < ChunkSize; x++)
            {
                for (int y = 0; y < ChunkSize; y++)
                {
                    for (int z = 0; z < ChunkSize; z++, index++)
                    {
                        BufferData current = bufferData[index];
                        // Water voxels with any open face are meshed, with the same 60000 split as
                        // terrain.
                        if ((current & BufferData.IsWater) != 0 && (current & BufferData.AnySideExists) != BufferData.AnySideExists)
                        {
                            if (buffers == null)
                            {
                                buffers = MeshBuffers.GetBuffer();
                            }
                            Rendering.GetMeshData(parent.GetTypeAtLocalUnchecked(x, y, z), new Vector3(x, y, z), current, buffers, false);
                            if (buffers.Triangles.Count > 60000)
                            {
                                if (meshesWater == null)
                                {
                                    meshesWater = new List<MeshBuffers>(2);
                                }
                                meshesWater.Add(buffers);
                                buffers = null;
                            }
                        }
                    }
                }
            }
            if (buffers != null)
            {
                if (meshesWater == null)
                {
                    meshesWater = new List<MeshBuffers>(1);
                }
                meshesWater.Add(buffers);
                buffers = null;
            }
        }
    }

    /// <summary>
    /// Copies one face of a neighbouring chunk into buffer and reports whether it may be used.
    /// Positions below y = 0 have no chunk, so the face is filled with BlocksSight and accepted;
    /// this culls the bottom faces of the lowest chunks. A missing chunk, or one whose type is
    /// still below MeshSet, returns false and leaves buffer unchanged.
    /// </summary>
    bool FetchNeighbour(Vector3Int offset, int index, BufferData[] buffer)
    {
        Vector3Int pos = parent.chunkPosition + offset;
        if (pos.y < 0)
        {
            for (int i = 0; i < ChunkSquared; i++)
                buffer[i] = BufferData.BlocksSight;
            return true;
        }
        Chunk chunk = Data.World.GetChunk(pos);
        if (chunk == null) return false;//back out
        // The neighbour is locked only while its type is checked and its side is copied; the
        // finally block unlocks it on the early return and on an exception too.
        chunk.Lock();
        try
        {
            if (chunk.chunkType < ChunkType.MeshSet) return false;//back out
            chunk.FillMeshBufferSide(index, buffer);
        }
        finally
        {
            chunk.Unlock();
        }
        return true;
    }
    #endregion

    /// <summary>
    /// Replaces the previous renderers with one per pending buffer, terrain first and then water,
    /// and returns those buffers to the pool. A call with nothing pending just releases the old
    /// renderers and leaves the chunk with none.
    /// </summary>
    public void WriteMesh()
    {
        if (Renderers != null)
        {
            for (int i = 0; i < Renderers.Count; i++)
            {
                Renderers[i].Release();
            }
            Renderers.Clear();
        }
        if (meshesTerrain != null && meshesTerrain.Count > 0)
        {
            WriteTerrainMeshes();
        }
        if (meshesWater != null && meshesWater.Count > 0)
        {
            WriteWaterMeshes();
        }
    }

    void WriteTerrainMeshes()
    {
        for (int i = 0; i < meshesTerrain.Count; i++)
        {
            // Each buffer gets its own renderer from WorldRenderer, placed at the chunk position
            // on the layer chosen by isCloseMesh.
            WorldRenderer.CachedRenderer renderer = WorldRenderer.GetRenderer();
            renderer.Set(meshesTerrain[i], TerrainMaterial.Get(), parent.chunkPosition, true, true, isCloseMesh ? 13 : 8);
            if (Renderers == null)
            {
                Renderers = new List<WorldRenderer.CachedRenderer>(meshesTerrain.Count);
            }
            Renderers.Add(renderer);
        }
        // Buffers are returned to the pool only after every renderer has been set from them.
        for (int i = 0; i < meshesTerrain.Count; i++)
        {
            meshesTerrain[i].ReturnBuffer();
        }
        meshesTerrain = null;
    }
    void WriteWaterMeshes()
    {
        for (int i = 0; i < meshesWater.Count; i++)
        {
            WorldRenderer.CachedRenderer renderer = WorldRenderer.GetRenderer();
            // Water renderers use the water material and the same layer rule, and they are
            // appended after the terrain ones.
            renderer.Set(meshesWater[i], WaterMaterial.Get(), parent.chunkPosition, false, false, isCloseMesh ? 13 : 8);
            if (Renderers == null)
            {
                Renderers = new List<WorldRenderer.CachedRenderer>(meshesWater.Count);
            }
            Renderers.Add(renderer);
        }
        for (int i = 0; i < meshesWater.Count; i++)
        {
            meshesWater[i].ReturnBuffer();
        }
        meshesWater = null;
    }
}
