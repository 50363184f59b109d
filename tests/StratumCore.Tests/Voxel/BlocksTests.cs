/*
 * Checks the block registry and block geometry through small fixed cases and a sparse world map.
 * Each test reads blocks through At, which returns air for any cell never written. That lets
 * ShapeAt and Joins be driven by placing single neighbours. Shapes are compared by value against
 * ConnectBoxes results, and by reference where the tests expect cached or shared arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Stratum.Core.Tests;

public class BlocksTests
{
    /// <summary>
    /// Sparse world for ShapeAt: only placed blocks are stored, so every other cell reads as air.
    /// </summary>
    private readonly Dictionary<(int, int, int), byte> _w = new();
    private byte At(int x, int y, int z) => _w.TryGetValue((x, y, z), out var b) ? b : Blocks.Air;

    [Fact]
    public void Registry_finds_blocks_by_key_and_id()
    {
        // An unknown key maps to Air, and an out-of-range id such as 255 returns the same
        // definition object as Air.
        byte stone = Blocks.Id("stone");
        Assert.Equal("Stone", Blocks.Get(stone).Name);
        Assert.Equal("stone", Blocks.Keys[stone]);
        Assert.Equal(Blocks.Stone, stone);
        Assert.Equal(Blocks.Air, Blocks.Id("no_such_block"));
        Assert.Same(Blocks.Get(Blocks.Air), Blocks.Get(255));
    }

    [Fact]
    public void Flip_toggles_a_state_bit_within_the_family()
    {
        // Flip XORs the given bit into the state part of the id. For example 5 (0b101) XOR 2 gives
        // 7 (0b111), so the door keeps its family.
        Assert.Equal(Blocks.OakDoor + 7, Blocks.Flip((byte)(Blocks.OakDoor + 5), 2));
        Assert.Equal(Blocks.FarmlandWet, Blocks.Flip(Blocks.Farmland, 1));
        Assert.Equal(Blocks.Farmland, Blocks.Flip(Blocks.FarmlandWet, 1));
    }

    /// <summary>
    /// Face indices follow RayBox: 0 is +x, 1 is -x, 2 is top, 3 is bottom, 4 is +z and 5 is -z.
    /// Looking along +x puts the front on the -x face, toward the viewer. The tie (1, 1) resolves
    /// to the z axis, giving face 5.
    /// </summary>
    [Theory]
    [InlineData(0f, 1f, 5)]
    [InlineData(0f, -1f, 4)]
    [InlineData(1f, 0f, 1)]
    [InlineData(-1f, 0f, 0)]
    [InlineData(1f, 1f, 5)]
    public void Facing_turns_the_front_toward_the_viewer(float lx, float lz, int frontFace)
    {
        // The turned id must keep the furnace BaseId, so Facing only changes state bits.
        var d = Blocks.Get(Blocks.Facing(Blocks.Furnace, lx, lz));
        Assert.Equal(Blocks.Furnace, d.BaseId);
        for (int f = 0; f < 6; f++)
            Assert.Equal(f == frontFace ? Tex.FurnaceFront : f is 2 or 3 ? Tex.FurnaceTop : Tex.FurnaceSide, d.Face(f));
    }

    [Fact]
    public void Facing_leaves_a_block_without_a_front()
    {
        Assert.Equal(Blocks.Stone, Blocks.Facing(Blocks.Stone, 1, 0));
        // Grass has distinct top (2), bottom (3) and side (4) textures but no front, so Facing
        // leaves it unchanged.
        Assert.Equal(Tex.GrassTop, Blocks.Get(Blocks.Grass).Face(2));
        Assert.Equal(Tex.Dirt, Blocks.Get(Blocks.Grass).Face(3));
        Assert.Equal(Tex.GrassSide, Blocks.Get(Blocks.Grass).Face(4));
    }

    [Fact]
    public void Box_turns_a_quarter_about_the_vertical_axis()
    {
        // A quarter turn maps x to z and z to 1 - x, and leaves y alone. Here x 0..0.25 becomes z
        // 0.75..1, and z 0..0.5 becomes x 0..0.5.
        var b = new Box(0, 0.1f, 0, 0.25f, 0.9f, 0.5f);
        var t = b.Turn();
        Assert.Equal((0f, 0.1f, 0.75f, 0.5f, 0.9f, 1f), (t.X0, t.Y0, t.Z0, t.X1, t.Y1, t.Z1));
        // Turns wrap modulo 4, so four turns are the identity and -1 equals 3.
        Assert.Equal(b, b.Turn(4));
        Assert.Equal(b.Turn(3), b.Turn(-1));
    }

    [Fact]
    public void ConnectBoxes_adds_an_arm_per_joined_side()
    {
        // Mask bits, as the ShapeAt test bears out: 1 is +z, 2 is +x, 4 is -z and 8 is -x. Mask 0
        // gives only the post.
        Assert.Single(Blocks.ConnectBoxes(Connect.Fence, 0));
        var fence = Blocks.ConnectBoxes(Connect.Fence, 1);
        Assert.Equal(3, fence.Length);
        // Both boxes after the post belong to the +z arm and reach the cell edge at z = 1.
        Assert.All(fence.Skip(1), a => Assert.Equal(1f, a.Z1));
        var east = Blocks.ConnectBoxes(Connect.Wall, 2);
        Assert.Equal(1f, east[1].X1);
        // Repeated calls with the same kind and mask return the same cached array.
        Assert.Same(fence, Blocks.ConnectBoxes(Connect.Fence, 1));
        // A wire joined on one side runs straight through.
        var wire = Blocks.ConnectBoxes(Connect.Wire, 4);
        Assert.Equal(3, wire.Length);
        Assert.Contains(wire, a => a.Z1 == 1f);
        Assert.Contains(wire, a => a.Z0 == 0f);
    }

    [Fact]
    public void Joins_links_same_kinds_gates_and_full_cubes_only()
    {
        // A fence joins its own kind and gates in any state (+3). It also joins full cubes like
        // stone, but not glass, slabs or air.
        var fence = Blocks.Get(Blocks.OakFence);
        Assert.True(Blocks.Joins(fence, Blocks.OakFence));
        Assert.True(Blocks.Joins(fence, (byte)(Blocks.FenceGate + 3)));
        Assert.True(Blocks.Joins(fence, Blocks.Stone));
        Assert.False(Blocks.Joins(fence, Blocks.Glass));
        Assert.False(Blocks.Joins(fence, Blocks.Id("oak_slab")));
        Assert.False(Blocks.Joins(fence, Blocks.Air));
        Assert.True(Blocks.Joins(Blocks.Get(Blocks.GlassPane), Blocks.IronBars));
        // Walls and fences are different kinds, so they do not join each other.
        Assert.False(Blocks.Joins(Blocks.Get(Blocks.CobbleWall), Blocks.OakFence));
    }

    [Fact]
    public void ShapeAt_reads_the_neighbours_for_fence_wall_pane_and_wire()
    {
        _w[(1, 0, 0)] = Blocks.OakFence;
        // Only the +x neighbour is a fence, so the mask is 2.
        Assert.Equal(Blocks.ConnectBoxes(Connect.Fence, 2), Blocks.ShapeAt(At, 0, 0, 0, Blocks.Get(Blocks.OakFence)));
        _w[(0, 0, -1)] = Blocks.Stone;
        // The wall ignores the fence at +x and joins the stone at -z, giving mask 4.
        Assert.Equal(Blocks.ConnectBoxes(Connect.Wall, 4), Blocks.ShapeAt(At, 0, 0, 0, Blocks.Get(Blocks.CobbleWall)));
        _w[(-1, 0, 0)] = Blocks.IronBars;
        // The pane joins the stone at -z (4) and the iron bars at -x (8), and skips the fence.
        Assert.Equal(Blocks.ConnectBoxes(Connect.Pane, 4 | 8), Blocks.ShapeAt(At, 0, 0, 0, Blocks.Get(Blocks.GlassPane)));
        var wire = Blocks.ShapeAt(At, 0, 0, 0, Blocks.Get(Blocks.SparkWire));
        // None of the neighbours joins a wire, so the wire is a single flat square covering the
        // whole cell.
        Assert.Equal(new Box(0, 0, 0, 1, 0.0625f, 1), Assert.Single(wire));
        var slab = Blocks.Get(Blocks.Id("oak_slab"));
        // Blocks without a connect kind get their own Boxes array back unchanged.
        Assert.Same(slab.Boxes, Blocks.ShapeAt(At, 0, 0, 0, slab));
    }
}
