using System;
using System.Buffers;
using System.Runtime.CompilerServices;

namespace Stratum.Core;

/// <summary>What a chunk mesh holds once faces are cut, kept in the pooled buffers that
/// filled it, with separate counts for solid and water faces.</summary>
public sealed class MeshData
{
    /// <summary>
    /// Pooled arrays can be longer than requested, so only the first VertCount entries are valid.
    /// </summary>
    public Vertex[] Verts;
    public int VertCount;
    public int[] Index;
    public int SolidCount, WaterCount;
    /// <summary>The height span the faces cover.</summary>
    public int MinY, MaxY;
    /// <summary>Per-vertex light values.</summary>
    public byte[] Light;

    /// <summary>Hand the buffers back once a mesh is replaced or dropped.</summary>
    public void Release()
    {
        if (Verts != null) ArrayPool<Vertex>.Shared.Return(Verts);
        if (Index != null) ArrayPool<int>.Shared.Return(Index);
        if (Light != null) ArrayPool<byte>.Shared.Return(Light);
        // Nulling after the return makes a second Release a no-op instead of returning the same
        // array to the pool twice.
        Verts = null;
        Index = null;
        Light = null;
    }
}
