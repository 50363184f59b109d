/*
 * Lays rails into a dictionary world and checks how Shape picks a rail's form from its neighbours.
 * It also checks which sides Ends and Joins report, and where Along puts a cart on each shape.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Stratum.Core.Tests;

public class RailsTests
{
    private readonly Dictionary<(int, int, int), byte> _w = new();
    private byte At(int x, int y, int z) => _w.TryGetValue((x, y, z), out var b) ? b : Blocks.Air;
    private void Put(int x, int y, int z, byte id) => _w[(x, y, z)] = id;
    /// <summary>
    /// Rail shape k is stored as an offset from Blocks.Rail.
    /// </summary>
    private static byte R(int k) => (byte)(Blocks.Rail + k);

    [Fact]
    public void A_laid_rail_bends_toward_its_neighbours_and_a_cart_rides_it()
    {
        Put(0, 0, 1, R(0));
        Put(1, 0, 0, R(1));
        // Neighbours at +z and +x turn the new rail into a corner.
        byte corner = Rails.Shape(At, 0, 0, 0, Blocks.Rail, 0);
        Assert.Equal((0, 1, -1), Rails.Ends(corner));
        var (x, h, z) = Rails.Along(corner, 0, 0.5f);
        // At t = 0.5 the cart lies 0.5 from (1, 1), on a quarter circle of radius 0.5. That arc's
        // length is π/4, about 0.785.
        Assert.Equal(0.5, Math.Sqrt((x - 1) * (x - 1) + (z - 1) * (z - 1)), 4);
        Assert.Equal(0.0625f, h);
        Assert.Equal(0.785f, Rails.Length(corner));
    }

    [Fact]
    public void Shape_prefers_a_rise_then_a_straight_then_a_corner()
    {
        // With no neighbours, the facing argument alone decides the shape, here a plain R(0).
        Assert.Equal(R(0), Rails.Shape(At, 0, 0, 0, Blocks.Rail, 2));
        Put(1, 0, 0, R(1));
        Put(0, 0, 1, R(0));
        Put(-1, 0, 0, R(1));
        Assert.Equal(R(1), Rails.Shape(At, 0, 0, 0, Blocks.Rail, 0));
        Put(0, 1, -1, R(0));
        // A rail one block up at -z outranks the straight and makes a rise.
        Assert.Equal(R(6 + 2), Rails.Shape(At, 0, 0, 0, Blocks.Rail, 0));
        Assert.Equal((2, 0, 2), Rails.Ends(R(8)));
    }

    [Fact]
    public void Boosters_have_no_corners()
    {
        Put(0, 0, 1, R(0));
        Put(1, 0, 0, R(1));
        // Even with the neighbours that bent a plain rail into a corner, a booster keeps its
        // straight form.
        Assert.Equal(Blocks.BoosterRail, Rails.Shape(At, 0, 0, 0, Blocks.BoosterRail, 1));
        Assert.Equal((3, 1, 3), Rails.Ends((byte)(Blocks.BoosterRail + 5)));
    }

    [Fact]
    public void Ends_and_Joins_name_the_corner_sides()
    {
        Assert.Equal((3, 0, -1), Rails.Ends(R(5)));
        Assert.True(Rails.Joins(R(3), 2));
        Assert.True(Rails.Joins(R(3), 1));
        Assert.False(Rails.Joins(R(3), 3));
    }

    [Fact]
    public void Settle_turns_a_loose_neighbour_but_keeps_one_joined_at_both_ends()
    {
        Put(0, 0, 0, R(0));
        Put(1, 0, 0, R(0));
        // Settling at (0, 0, 0) turns the loose neighbour at +x to R(1). Settling at (1, 0, 5)
        // leaves the rail at (0, 0, 5) alone, since it already joins both of its z neighbours.
        Rails.Settle(At, Put, 0, 0, 0);
        Assert.Equal(R(1), At(1, 0, 0));
        Put(0, 0, 5, R(0));
        Put(0, 0, 6, R(0));
        Put(0, 0, 4, R(0));
        Put(1, 0, 5, R(1));
        Rails.Settle(At, Put, 1, 0, 5);
        Assert.Equal(R(0), At(0, 0, 5));
    }

    [Fact]
    public void Along_runs_straight_and_climbs_toward_the_high_end()
    {
        Assert.Equal((0.5f, 0.0625f, 0.5f), Rails.Along(R(1), 3, 0.5f));
        Assert.Equal((0f, 0.0625f, 0.5f), Rails.Along(R(1), 3, 0f));
        // R(7) climbs one block over its run, which is why its Length is 1.414, about √2. With 1
        // instead of 3 as the second argument, the same t stays low.
        Assert.Equal((1f, 1.0625f, 0.5f), Rails.Along(R(7), 3, 1f));
        Assert.Equal(0.0625f, Rails.Along(R(7), 1, 1f).Item2);
        Assert.Equal(1.414f, Rails.Length(R(7)));
        Assert.Equal(1f, Rails.Length(R(1)));
    }
}
