/*
 * Checks chunk storage: a Write/Read round trip, clipping of heights, the MaxY high-water mark,
 * and the packing of Key. Blocks is a flat array indexed as y*256 + z*16 + x.
 */
using System.IO;
using Xunit;

namespace Stratum.Core.Tests;

public class ChunkTests
{
    [Fact]
    public void A_chunk_keeps_its_blocks_through_Write_and_Read()
    {
        var c = new Chunk(3, -2);
        c.Set(3, 10, 5, Blocks.Stone);
        c.Set(15, 200, 15, Blocks.Glass);
        var ms = new MemoryStream();
        c.Write(ms);
        ms.Position = 0;
        var back = new Chunk(3, -2);
        back.Read(ms);
        Assert.Equal(c.Blocks, back.Blocks);
        Assert.Equal(Blocks.Stone, back.Get(3, 10, 5));
        // (3, 10, 5) sits at 10*256 + 5*16 + 3 = 2643.
        Assert.Equal(Blocks.Stone, back.Blocks[2643]);
        // Read restores MaxY as the highest occupied y.
        Assert.Equal(200, back.MaxY);
    }

    [Fact]
    public void Get_and_Set_treat_heights_outside_the_world_as_air()
    {
        var c = new Chunk(0, 0);
        // Heights outside 0..255 are ignored by Set and read as 0 by Get, and MaxY stays 0.
        c.Set(0, 256, 0, Blocks.Stone);
        c.Set(0, -1, 0, Blocks.Stone);
        Assert.Equal(0, c.Get(0, 256, 0));
        Assert.Equal(0, c.Get(0, -1, 0));
        Assert.Equal(0, c.MaxY);
        Assert.All(c.Blocks, b => Assert.Equal(0, b));
    }

    [Fact]
    public void MaxY_grows_on_Set_and_drops_only_on_RecalcMaxY()
    {
        var c = new Chunk(0, 0);
        c.Set(4, 30, 9, Blocks.Dirt);
        c.Set(15, 90, 15, Blocks.Stone);
        // Setting air does not lower MaxY. Only RecalcMaxY rescans, dropping it to 30 and then to
        // 0 when the chunk is empty.
        c.Set(15, 90, 15, Blocks.Air);
        Assert.Equal(90, c.MaxY);
        c.RecalcMaxY();
        Assert.Equal(30, c.MaxY);
        c.Set(4, 30, 9, Blocks.Air);
        c.RecalcMaxY();
        Assert.Equal(0, c.MaxY);
    }

    [Fact]
    public void Read_throws_on_a_cut_stream()
    {
        var c = new Chunk(0, 0);
        // The data is filled with varied non-zero values so the written stream is not trivially
        // small.
        for (int i = 0; i < Chunk.Volume; i += 7) c.Blocks[i] = (byte)(i % 200);
        var ms = new MemoryStream();
        c.Write(ms);
        var cut = new MemoryStream(ms.ToArray(), 0, (int)ms.Length / 2);
        // A stream cut in half must raise EndOfStreamException instead of returning a partly
        // filled chunk.
        Assert.Throws<EndOfStreamException>(() => new Chunk(0, 0).Read(cut));
    }

    [Fact]
    public void Key_keeps_x_and_z_apart_even_when_negative()
    {
        // Key places x in the high 32 bits and z in the low 32 bits. A negative z must not spill
        // into the x half.
        long k = Chunk.Key(1, -1);
        Assert.Equal(1, (int)(k >> 32));
        Assert.Equal(-1, (int)k);
        Assert.NotEqual(Chunk.Key(-1, 2), Chunk.Key(2, -1));
        Assert.NotEqual(Chunk.Key(0, -1), Chunk.Key(-1, -1));
    }
}
