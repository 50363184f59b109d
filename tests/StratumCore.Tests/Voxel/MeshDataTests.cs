/*
 * Checks that MeshData.Release returns its rented vertex and index arrays to the shared ArrayPool
 * and nulls both fields, so the pool hands each array out again exactly once.
 */
using System.Buffers;
using Xunit;

namespace Stratum.Core.Tests;

public class MeshDataTests
{
    [Fact]
    public void Release_hands_the_buffers_back_once()
    {
        var verts = ArrayPool<Vertex>.Shared.Rent(3001);
        var index = ArrayPool<int>.Shared.Rent(4501);
        var m = new MeshData { Verts = verts, Index = index, Light = null, VertCount = 3 };
        m.Release();
        Assert.Null(m.Verts);
        Assert.Null(m.Index);
        // A second call finds both fields null and must not return either array a second time.
        m.Release();
        // Handed back once: the pool gives each array out again, and only once.
        Assert.Same(verts, ArrayPool<Vertex>.Shared.Rent(3001));
        Assert.NotSame(verts, ArrayPool<Vertex>.Shared.Rent(3001));
        Assert.Same(index, ArrayPool<int>.Shared.Rent(4501));
        Assert.NotSame(index, ArrayPool<int>.Shared.Rent(4501));
    }
}
