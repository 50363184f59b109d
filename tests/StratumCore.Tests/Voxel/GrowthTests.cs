/*
 * Checks crop, sapling and grass growth driven by random ticks and by bone meal. Each Growth reads
 * and writes through the given At and Put delegates and takes an int seed. Put with id 0 deletes
 * the entry, so _w holds only non-air blocks.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Stratum.Core.Tests;

public class GrowthTests
{
    private readonly Dictionary<(int, int, int), byte> _w = new();
    private byte At(int x, int y, int z) => _w.TryGetValue((x, y, z), out var b) ? b : Blocks.Air;
    private void Put(int x, int y, int z, byte id) { if (id == 0) _w.Remove((x, y, z)); else _w[(x, y, z)] = id; }

    [Fact]
    public void Random_ticks_grow_wheat_on_farmland_and_clear_it_elsewhere()
    {
        // Odd layers hold farmland, except stone at x = 0, and each even layer above holds wheat.
        var c = new Chunk(0, 0);
        for (int y = 1; y < 255; y += 2)
            for (int x = 0; x < 16; x++)
                for (int z = 0; z < 16; z++)
                {
                    c.Set(x, y, z, x == 0 ? Blocks.Stone : Blocks.Farmland);
                    c.Set(x, y + 1, z, Blocks.Wheat);
                }
        // The reader returns air outside chunk (0, 0), and Loaded restricts ticking to that chunk.
        var g = new Growth((x, y, z) => (uint)x < 16 && (uint)z < 16 ? c.Get(x, y, z) : Blocks.Air, c.Set, 7)
        {
            Loaded = (x, z) => x == 0 && z == 0,
        };
        // 40 ticks of 0.25 each around a viewer at the chunk centre.
        for (int i = 0; i < 40; i++) g.Tick(0.25f, new[] { (8f, 8f) });
        // Indices of the even wheat layers 2..254, where i >> 8 is y and i & 15 is x.
        var wheat = Enumerable.Range(0, Chunk.Volume).Where(i => (i >> 8) % 2 == 0 && i >> 8 > 0 && i >> 8 < 255).ToList();
        // Wheat on farmland advances to a later stage, and wheat on the stone column is cleared to
        // air. Neither happens the other way round.
        Assert.Contains(wheat, i => (i & 15) != 0 && c.Blocks[i] > Blocks.Wheat && c.Blocks[i] <= Blocks.Wheat + 3);
        Assert.Contains(wheat, i => (i & 15) == 0 && c.Blocks[i] == Blocks.Air);
        Assert.DoesNotContain(wheat, i => (i & 15) == 0 && c.Blocks[i] > Blocks.Wheat);
        Assert.DoesNotContain(wheat, i => (i & 15) != 0 && c.Blocks[i] == Blocks.Air);
        // Every farmland layer is still farmland after ticking.
        Assert.All(Enumerable.Range(1, 127), l => Assert.Equal(Blocks.Farmland, c.Get(5, 2 * l - 1, 5)));
    }

    [Fact]
    public void BoneMeal_moves_wheat_on_one_or_two_stages_and_stops_when_ripe()
    {
        var g = new Growth(At, Put, 3);
        for (int i = 0; i < 20; i++)
        {
            Put(0, 1, 0, Blocks.Wheat);
            Assert.True(g.BoneMeal(0, 1, 0));
            // One use advances wheat by one or two stages.
            Assert.InRange((int)At(0, 1, 0), Blocks.Wheat + 1, Blocks.Wheat + 2);
        }
        Put(0, 1, 0, (byte)(Blocks.Wheat + 2));
        Assert.True(g.BoneMeal(0, 1, 0));
        Assert.Equal(Blocks.Wheat + 3, At(0, 1, 0));
        // Bone meal never pushes past the ripe stage Wheat + 3. It returns false on ripe wheat and
        // on non-crops.
        Assert.False(g.BoneMeal(0, 1, 0));
        Put(0, 1, 0, Blocks.Stone);
        Assert.False(g.BoneMeal(0, 1, 0));
    }

    [Fact]
    public void BoneMeal_on_a_sapling_grows_a_tree_in_time()
    {
        Put(0, 0, 0, Blocks.Grass);
        Put(0, 1, 0, Blocks.SaplingOak);
        var g = new Growth(At, Put, 11);
        // A use may fail to grow the tree, so it repeats until the sapling changes, with a cap of
        // 30 tries.
        for (int i = 0; i < 30 && At(0, 1, 0) == Blocks.SaplingOak; i++) Assert.True(g.BoneMeal(0, 1, 0));
        Assert.Equal(Blocks.OakLog, At(0, 1, 0));
        // Growing a tree turns the grass under it to dirt.
        Assert.Equal(Blocks.Dirt, At(0, 0, 0));
    }

    [Fact]
    public void BoneMeal_on_grass_sprouts_plants_on_open_grass()
    {
        for (int x = -3; x <= 3; x++) for (int z = -3; z <= 3; z++) Put(x, 0, z, Blocks.Grass);
        // The stone is an obstacle: plants appear only on open grass and the stone stays.
        Put(1, 1, 1, Blocks.Stone);
        Assert.True(new Growth(At, Put, 5).BoneMeal(0, 0, 0));
        var plants = new HashSet<byte> { Blocks.TallGrass, Blocks.RedFlower, Blocks.YellowFlower, Blocks.BlueFlower };
        Assert.Contains(_w.Values, plants.Contains);
        Assert.All(_w.Where(kv => kv.Key.Item2 == 1 && kv.Key != (1, 1, 1)), kv => Assert.Contains(kv.Value, plants));
        Assert.Equal(Blocks.Stone, At(1, 1, 1));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void GrowTree_raises_a_trunk_under_leaves(bool pine)
    {
        byte sap = pine ? Blocks.SaplingPine : Blocks.SaplingOak;
        byte log = pine ? Blocks.PineLog : Blocks.OakLog;
        byte leaves = pine ? Blocks.PineNeedles : Blocks.OakLeaves;
        Put(0, 5, 0, sap);
        // Leaves two cells up do not stop the trunk.
        Put(0, 7, 0, Blocks.OakLeaves);
        Assert.True(new Growth(At, Put, 9).GrowTree(0, 5, 0, sap));
        int top = 5;
        while (At(0, top, 0) == log) top++;
        // Trunk heights are 4..6 for oak and 7..10 for pine. Leaves cap the trunk and sit beside
        // its top log.
        Assert.InRange(top - 5, pine ? 7 : 4, pine ? 10 : 6);
        Assert.Equal(leaves, At(0, top, 0));
        Assert.Equal(leaves, At(1, top - 1, 0));
    }

    [Fact]
    public void GrowTree_needs_room_above()
    {
        Put(0, 1, 0, Blocks.SaplingOak);
        // Stone three cells above blocks the tree. The world is left untouched, still holding 2
        // blocks.
        Put(0, 4, 0, Blocks.Stone);
        Assert.False(new Growth(At, Put, 9).GrowTree(0, 1, 0, Blocks.SaplingOak));
        Assert.Equal(2, _w.Count);
        // A sapling at y 250 has no room to grow.
        Assert.False(new Growth(At, Put, 9).GrowTree(0, 250, 0, Blocks.SaplingOak));
    }
}
