/*
 * Checks portal lighting and collapse, the 1:8 mapping between the overworld and the Ember strip,
 * strip generation, and arrival placement. Blocks go through At and Put, where Put with id 0
 * deletes the entry. That makes _w.Count equal the number of non-air blocks.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Stratum.Core.Tests;

public class EmberTests
{
    private readonly Dictionary<(int, int, int), byte> _w = new();
    private byte At(int x, int y, int z) => _w.TryGetValue((x, y, z), out var b) ? b : Blocks.Air;
    private void Put(int x, int y, int z, byte id) { if (id == 0) _w.Remove((x, y, z)); else _w[(x, y, z)] = id; }

    // An obsidian ring around a w x h opening at (x0..x0+w-1, y0..y0+h-1, z), along x or z.
    private void Frame(int x0, int y0, int z, int w, int h, bool alongZ = false)
    {
        // a and b run one cell past the opening on each side, so the ring covers the corners too.
        // A 2x3 opening needs (2+2)*(3+2) - 6 = 14 obsidian.
        for (int a = -1; a <= w; a++)
            for (int b = -1; b <= h; b++)
                if (a < 0 || a == w || b < 0 || b == h)
                    Put(alongZ ? x0 : x0 + a, y0 + b, alongZ ? z + a : z, Blocks.Obsidian);
    }

    [Fact]
    public void A_lit_frame_fills_with_portal_and_collapses_whole()
    {
        Frame(0, 1, 0, 2, 3);
        // Lighting from inside the opening fills all 2*3 = 6 cells with portal.
        Assert.True(Ember.Light(At, Put, 1, 2, 0));
        Assert.Equal(6, _w.Values.Count(v => v == Blocks.Portal));
        Assert.True(Ember.IsPortal(At(0, 3, 0)));
        Ember.Collapse(At, Put, 1, 3, 0);
        Assert.DoesNotContain(_w.Values, Ember.IsPortal);
        // Collapse removes every portal cell and leaves the 14 frame blocks.
        Assert.Equal(14, _w.Count);
    }

    [Fact]
    public void Light_turns_the_portal_to_the_frame_axis_and_refuses_bad_frames()
    {
        Frame(10, 1, 0, 3, 4, alongZ: true);
        Assert.True(Ember.Light(At, Put, 10, 1, 0));
        // A frame that runs along z yields Portal + 1, marking the axis.
        Assert.Equal(Blocks.Portal + 1, At(10, 4, 2));
        Assert.False(Ember.IsPortal(Blocks.Air));
        // A frame that is already filled cannot be lit again.
        Assert.False(Ember.Light(At, Put, 10, 1, 0));
        Frame(20, 1, 0, 1, 3);
        // An opening one block wide is refused.
        Assert.False(Ember.Light(At, Put, 20, 1, 0));
        Frame(30, 1, 0, 2, 3);
        Put(30, 2, 0, Blocks.Stone);
        // Stone inside the opening blocks lighting.
        Assert.False(Ember.Light(At, Put, 31, 1, 0));
        Assert.False(Ember.Light(At, Put, 100, 1, 0));
    }

    [Fact]
    public void The_strip_maps_to_the_overworld_at_one_to_eight()
    {
        // x maps to x / 8 + 60000 in the strip and z maps to z / 8. For example, 800 becomes 60100
        // and -160 becomes -20.
        Assert.Equal((60100f, -20f), Ember.ToEmber(800, -160));
        Assert.Equal((800f, -160f), Ember.ToOverworld(60100, -20));
        // Results are clamped inside the strip: 80000 would map to 70000 but gives 63900, and
        // -80000 gives 56100.
        Assert.Equal(63900f, Ember.ToEmber(80000, 0).Item1);
        Assert.Equal(56100f, Ember.ToEmber(-80000, 0).Item1);
        // X0 is inclusive and X1 is exclusive, for both points and chunk x.
        Assert.True(Ember.In(Ember.X0));
        Assert.False(Ember.In(Ember.X1));
        Assert.False(Ember.In(Ember.X0 - 0.01f));
        Assert.True(Ember.InChunk(Ember.X0 / 16));
        Assert.False(Ember.InChunk(Ember.X0 / 16 - 1));
        Assert.True(Ember.InChunk(Ember.X1 / 16 - 1));
        Assert.False(Ember.InChunk(Ember.X1 / 16));
    }

    [Fact]
    public void Generate_lays_bedrock_a_lava_sea_and_the_keep()
    {
        var (kx, ky, kz) = Ember.KeepAt(133, 0, 1);
        Assert.Equal((kx, ky, kz), Ember.KeepNear(kx + 30, kz - 20, 40, 1));
        // KeepNear only finds the keep within the given radius: at 40 but not at 30 here. A point
        // far outside the strip finds none.
        Assert.Null(Ember.KeepNear(kx + 30, kz - 20, 30, 1));
        Assert.Null(Ember.KeepNear(100, 100, 100000, 1));
        Assert.True(Ember.In(Ember.KeepNear(Ember.X0 + 1, 0, 1000, 1).Value.x - 60));
        var ch = new Chunk(kx >> 4, kz >> 4);
        Ember.Generate(ch, new Noise(1), new Noise(2), 1);
        for (int x = 0; x < 16; x++)
            foreach (int y in new[] { 0, 1, Ember.Roof, Ember.Roof + 1 })
                Assert.Equal(Blocks.Bedrock, ch.Get(x, y, 7));
        Assert.Equal(Blocks.Air, ch.Get(3, Ember.Roof + 2, 3));
        // Blocks are indexed as y*256 + z*16 + x, so i >> 8 is the height of each lava cell.
        var lavaY = Enumerable.Range(0, Chunk.Volume).Where(i => Blocks.IsLava(ch.Blocks[i])).Select(i => i >> 8).ToList();
        Assert.NotEmpty(lavaY);
        Assert.All(lavaY, y => Assert.InRange(y, 2, Ember.LavaTop));
        Assert.Equal(Blocks.CinderBricks, ch.Get(kx & 15, ky - 1, kz & 15));
        // The keep stands on cinder bricks with 14 cells of air above its origin.
        Assert.All(Enumerable.Range(ky, 14), y => Assert.Equal(Blocks.Air, ch.Get(kx & 15, y, kz & 15)));
        var edge = new Chunk(Ember.X0 / 16, 0);
        Ember.Generate(edge, new Noise(1), new Noise(2), 1);
        // The column at the strip's edge is bedrock all the way to Roof + 1.
        Assert.All(Enumerable.Range(0, Ember.Roof + 2), y => Assert.Equal(Blocks.Bedrock, edge.Get(0, y, 9)));
    }

    [Fact]
    public void Arrive_builds_a_frame_once_and_lands_beside_it_after()
    {
        // The first arrival builds a frame with a 6-cell portal and returns a standing spot beside
        // it.
        var spot = Ember.Arrive(At, Put, 100, 200, false, 63);
        Assert.Equal((101.5f, 64f, 199.5f), spot);
        Assert.Equal(6, _w.Values.Count(Ember.IsPortal));
        Assert.Equal(Blocks.Portal, At(102, 66, 200));
        Assert.Equal(Blocks.Obsidian, At(103, 67, 200));
        // A second arrival nearby reuses that portal, so no new portal cells appear and the same
        // spot comes back.
        Assert.Equal(spot, Ember.Arrive(At, Put, 90, 180, false, 63));
        Assert.Equal(6, _w.Values.Count(Ember.IsPortal));
    }

    [Fact]
    public void Arrive_in_the_strip_finds_a_cavern_floor()
    {
        // A sealed cavern with air only at y 41..45.
        for (int x = 59990; x < 60010; x++)
            for (int z = -10; z < 10; z++)
                for (int y = 1; y < 80; y++)
                    if (y <= 40 || y >= 46) Put(x, y, z, Blocks.Cinderstone);
        // The frame's bottom obsidian is placed at 40, and the body lands on the cavern floor at
        // 41.
        Assert.Equal((60001.5f, 41f, -0.5f), Ember.Arrive(At, Put, 60000, 0, true, 0));
        Assert.Equal(Blocks.Portal, At(60001, 41, 0));
        Assert.Equal(Blocks.Obsidian, At(60000, 40, 0));
    }
}
