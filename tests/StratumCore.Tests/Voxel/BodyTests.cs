/*
 * Checks collision and ray casting for an upright box body against block shapes on a 7x7 stone
 * floor at y = 0. Sweep moves a body along one axis (0 x, 1 y, 2 z) and returns how far it may go.
 * Blocked tests overlap at a position. TopAt and Ray read single block shapes, and RayBox and
 * RayHit name the face a ray enters. The body arguments are centre x, feet y, centre z, half width
 * and height.
 */
using System.Collections.Generic;
using Xunit;

namespace Stratum.Core.Tests;

public class BodyTests
{
    private readonly Dictionary<(int, int, int), byte> _w = new();
    private byte At(int x, int y, int z) => _w.TryGetValue((x, y, z), out var b) ? b : Blocks.Air;
    /// <summary>
    /// The plain slab fills the lower half of its cell, and the top slab the upper half.
    /// </summary>
    private static readonly byte Slab = Blocks.Id("oak_slab"), TopSlab = Blocks.Id("oak_slab_top");

    /// <summary>
    /// Each test gets a fresh instance, so the floor is rebuilt per test.
    /// </summary>
    public BodyTests()
    {
        for (int x = -3; x <= 3; x++) for (int z = -3; z <= 3; z++) _w[(x, 0, z)] = Blocks.Stone;
    }

    [Fact]
    public void A_falling_body_lands_on_the_floor_and_fits_there()
    {
        // The feet fall from 3 toward the floor top at 1 and stop 0.001 short, so the move is
        // -1.999 instead of -2.
        float fall = Body.Sweep(At, 0.5f, 3f, 0.5f, 0.3f, 1.8f, 1, -5f);
        Assert.Equal(-1.999f, fall, 0.0001f);
        Assert.False(Body.Blocked(At, 0.5f, 3f + fall, 0.5f, 0.3f, 1.8f));
        // Feet at 0.9 sit inside the stone cell, so this position overlaps.
        Assert.True(Body.Blocked(At, 0.5f, 0.9f, 0.5f, 0.3f, 1.8f));
    }

    [Fact]
    public void Sweep_stops_short_of_the_nearest_box_ahead()
    {
        _w[(2, 1, 0)] = Blocks.Stone;
        _w[(0, 1, 0)] = Slab;
        // The body's right side is at 0.8 and the stone starts at x = 2, so the gap of 1.2 less
        // the 0.001 margin gives 1.199. The slab under the feet ends at 1.5 and does not block
        // sideways motion.
        Assert.Equal(1.199f, Body.Sweep(At, 0.5f, 1.5f, 0.5f, 0.3f, 1.8f, 0, 5f), 0.0001f);
        Assert.Equal(0.5f, Body.Sweep(At, 0.5f, 1.5f, 0.5f, 0.3f, 1.8f, 0, 0.5f));
        // Falling from 2.5 onto the slab top at 1.5 stops 0.001 short, giving -0.999.
        Assert.Equal(-0.999f, Body.Sweep(At, 0.5f, 2.5f, 0.5f, 0.3f, 1.8f, 1, -3f), 0.0001f);
        Assert.Equal(0f, Body.Sweep(At, 0.5f, 1.5f, 0.5f, 0.3f, 1.8f, 2, 0f));
        // The gap here is 0.0004, which is smaller than the margin, so the move clamps to 0
        // instead of going negative.
        Assert.Equal(0f, Body.Sweep(At, 1.6996f, 1.5f, 0.5f, 0.3f, 1.8f, 0, 1f));
    }

    [Fact]
    public void Blocked_uses_a_slab_and_a_fence_by_their_shapes()
    {
        _w[(0, 1, 0)] = Slab;
        // Feet exactly on the slab top only touch it and are not blocked.
        Assert.False(Body.Blocked(At, 0.5f, 1.5f, 0.5f, 0.3f, 1.8f));
        Assert.True(Body.Blocked(At, 0.5f, 1.4f, 0.5f, 0.3f, 1.8f));
        _w[(0, 1, 0)] = Blocks.OakFence;
        // The fence shape rises above its cell top at 2 but stays below 2.5.
        Assert.True(Body.Blocked(At, 0.5f, 2.0f, 0.5f, 0.3f, 1.8f));
        Assert.False(Body.Blocked(At, 0.5f, 2.5f, 0.5f, 0.3f, 1.8f));
        // A body spanning x -0.1..0.3 misses a lone fence's central post.
        Assert.False(Body.Blocked(At, 0.1f, 1f, 0.5f, 0.2f, 1.8f));
        _w[(-1, 1, 0)] = Blocks.OakFence;
        // Once a fence stands at -1, the fence at 0 grows a -x arm that reaches the body. So
        // Blocked builds fence shapes from the world's neighbours.
        Assert.True(Body.Blocked(At, 0.1f, 1f, 0.5f, 0.2f, 1.8f));
    }

    [Fact]
    public void TopAt_reads_the_height_of_a_block_at_a_point()
    {
        Assert.Equal(1f, Body.TopAt(Blocks.Stone, 0.5f, 0.5f));
        // -1 means no surface at that point, as for a torch or for the corner beside a fence post.
        Assert.Equal(-1f, Body.TopAt(Blocks.Torch, 0.5f, 0.5f));
        Assert.Equal(0.5f, Body.TopAt(Slab, 0.5f, 0.5f));
        Assert.Equal(1f, Body.TopAt(TopSlab, 0.5f, 0.5f));
        byte stairs = Blocks.Id("oak_stairs");
        // The stair's high half is at larger z: 1 at z 0.75 and 0.5 at z 0.25.
        Assert.Equal(1f, Body.TopAt(stairs, 0.5f, 0.75f));
        Assert.Equal(0.5f, Body.TopAt(stairs, 0.5f, 0.25f));
        Assert.Equal(-1f, Body.TopAt(Blocks.OakFence, 0.1f, 0.1f));
    }

    [Fact]
    public void Ray_hits_whole_blocks_by_the_cube_and_boxed_ones_by_their_boxes()
    {
        // Ray returns the distance along the direction, or -1 on a miss. Here the ray starts one
        // unit before the cube.
        Assert.Equal(1f, Body.Ray(Blocks.Stone, -1f, 0.5f, 0.5f, 1f, 0f, 0f));
        Assert.Equal(-1f, Body.Ray(Blocks.Stone, -1f, 1.5f, 0.5f, 1f, 0f, 0f));
        Assert.Equal(1.5f, Body.Ray(Slab, 0.5f, 2f, 0.5f, 0f, -1f, 0f));
        Assert.Equal(-1f, Body.Ray(Slab, -1f, 0.75f, 0.5f, 1f, 0f, 0f));
        Assert.Equal(-1f, Body.Ray(Blocks.OakFence, -1f, 0.5f, 0.1f, 1f, 0f, 0f));
        // Passing mask-8 boxes gives the fence a -x arm, which the ray at z 0.5 hits at x = 0.
        Assert.Equal(1f, Body.Ray(Blocks.OakFence, -1f, 0.5f, 0.5f, 1f, 0f, 0f, Blocks.ConnectBoxes(Connect.Fence, 8)));
    }

    [Fact]
    public void RayBox_and_RayHit_name_the_face_entered()
    {
        var unit = new Box(0, 0, 0, 1, 1, 1);
        Assert.Equal(2f, Body.RayBox(unit, -2f, 0.5f, 0.5f, 1f, 0f, 0f, out int face));
        Assert.Equal(1, face);
        Body.RayBox(unit, 3f, 0.5f, 0.5f, -1f, 0f, 0f, out face);
        Assert.Equal(0, face);
        Body.RayBox(unit, 0.5f, 3f, 0.5f, 0f, -1f, 0f, out face);
        Assert.Equal(2, face);
        Body.RayBox(unit, 0.5f, 0.5f, -1f, 0f, 0f, 1f, out face);
        Assert.Equal(5, face);
        // A start inside the box returns distance 0 with face -1.
        Assert.Equal(0f, Body.RayBox(unit, 0.5f, 0.5f, 0.5f, 1f, 0f, 0f, out face));
        Assert.Equal(-1, face);
        // A ray pointing away from the box misses.
        Assert.Equal(-1f, Body.RayBox(unit, -2f, 0.5f, 0.5f, -1f, 0f, 0f));
        var shape = new[] { new Box(0, 0, 0.5f, 1, 1, 1), new Box(0, 0, 0, 1, 0.5f, 0.5f) };
        // RayHit keeps the nearest box. The lower box at z 0 is hit at distance 1, before the
        // upper box at z 0.5 (1.5).
        Assert.Equal(1f, Body.RayHit(shape, 0.5f, 0.25f, -1f, 0f, 0f, 1f, out face), 0.0001f);
        Assert.Equal(5, face);
        Assert.Equal(-1f, Body.RayHit(shape, 5f, 5f, 5f, 0f, 1f, 0f, out face));
        Assert.Equal(-1, face);
    }
}
