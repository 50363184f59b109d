/*
 * Runs Water over a stone floor in a dictionary world and checks flow levels, falls, new sources
 * and hardening against lava. It then checks the weather timer's turns, events and names.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Stratum.Core.Tests;

public class WaterTests
{
    private readonly Dictionary<(int, int, int), byte> _w = new();
    private readonly Water _water;

    public WaterTests()
    {
        for (int x = -12; x <= 12; x++) for (int z = -12; z <= 12; z++) _w[(x, 0, z)] = Blocks.Stone;
        // Writing id 0 removes the entry, so a dried cell reads as Air.
        _water = new Water((x, y, z) => _w.TryGetValue((x, y, z), out var b) ? b : Blocks.Air,
                           (x, y, z, id) => { if (id == 0) _w.Remove((x, y, z)); else _w[(x, y, z)] = id; });
    }

    private void Place(int x, int y, int z, byte id) { _w[(x, y, z)] = id; _water.Wake(x, y, z); }
    private byte At(int x, int y, int z) => _w.TryGetValue((x, y, z), out var b) ? b : Blocks.Air;

    private void Settle()
    {
        // Runs up to 400 ticks of 0.25 s, 100 s in all; still being busy after that fails the
        // test.
        for (int i = 0; i < 400 && _water.Busy; i++) _water.Tick(0.25f);
        Assert.False(_water.Busy);
    }

    [Fact]
    public void A_source_spreads_level_by_level_and_its_sheet_dries_when_cut_off()
    {
        Place(0, 1, 0, Blocks.Water);
        Assert.True(_water.Busy);
        Settle();
        // Each step away along x lowers the level by one, down to WaterReach. The cell (-2, 1, 2),
        // four steps off, holds level 4, and x = 8 stays dry.
        for (int n = 1; n <= Blocks.WaterReach; n++) Assert.Equal(Blocks.WaterAt[n], At(n, 1, 0));
        Assert.Equal(Blocks.WaterAt[4], At(-2, 1, 2));
        Assert.Equal(Blocks.Air, At(8, 1, 0));
        // Removing the source lets the whole sheet dry away.
        Place(0, 1, 0, Blocks.Air);
        Settle();
        Assert.DoesNotContain(_w.Values, Blocks.IsFluid);
    }

    [Fact]
    public void Water_pours_over_an_edge_and_runs_on_below()
    {
        // A hole at (3, 0, 0) over stone at y = -1 lets water fall in.
        _w[(3, 0, 0)] = Blocks.Air;
        _w[(3, -1, 0)] = Blocks.Stone;
        Place(0, 1, 0, Blocks.Water);
        Settle();
        Assert.Equal(Blocks.WaterAt[1], At(3, 0, 0));
        Assert.Equal(Blocks.WaterAt[3], At(3, 1, 0));
        Assert.Equal(Blocks.WaterAt[6], At(4, 1, 0));
    }

    [Fact]
    public void Two_sources_make_a_third_between_them()
    {
        Place(0, 1, 0, Blocks.Water);
        Place(2, 1, 0, Blocks.Water);
        Settle();
        // The gap between two sources fills as a new source, and its side neighbour then gets
        // level 1.
        Assert.Equal(Blocks.Water, At(1, 1, 0));
        Assert.Equal(Blocks.WaterAt[1], At(1, 1, 1));
    }

    [Fact]
    public void Water_meeting_lava_hardens_it()
    {
        Place(0, 1, 0, Blocks.Lava);
        Place(0, 1, 6, Blocks.LavaAt[2]);
        Place(1, 1, 0, Blocks.Water);
        Place(1, 1, 6, Blocks.Water);
        Place(-6, 1, -6, Blocks.Water);
        Place(-6, 2, -6, Blocks.Lava);
        _water.Tick(0.25f);
        // Within one tick, water reaching a lava source makes obsidian and water reaching flowing
        // lava makes cobble. Lava above water turns the water to stone.
        Assert.Equal(Blocks.Obsidian, At(0, 1, 0));
        Assert.Equal(Blocks.Cobble, At(0, 1, 6));
        Assert.Equal(Blocks.Stone, At(-6, 1, -6));
    }

    [Fact]
    public void Lava_beside_water_hardens_itself_while_the_water_waits()
    {
        Place(1, 1, 0, Blocks.Water);
        Place(1, 1, 6, Blocks.Water);
        _water.Tick(0.25f);
        Place(0, 1, 0, Blocks.Lava);
        Place(0, 1, 6, Blocks.LavaAt[1]);
        // The water has settled before the lava arrives, so the lava's own tick hardens it. The
        // level-1 water at x = 2 is left untouched.
        _water.Tick(0.1f);
        Assert.Equal(Blocks.Obsidian, At(0, 1, 0));
        Assert.Equal(Blocks.Cobble, At(0, 1, 6));
        Assert.Equal(Blocks.WaterAt[1], At(2, 1, 0));
    }

    [Fact]
    public void Weather_turns_when_its_time_runs_out()
    {
        var sim = new WeatherSim(4);
        var seen = new List<int>();
        sim.Changed += seen.Add;
        // The first clear spell lasts more than 899 s and no more than 901 s. The wet spell then
        // runs 300 to 720 s, and the next clear one 600 to 1800 s.
        sim.Tick(899);
        Assert.Empty(seen);
        sim.Tick(2);
        Assert.NotEqual(WeatherSim.Clear, sim.State);
        Assert.InRange(sim.Left, 300, 720);
        sim.Tick(sim.Left);
        Assert.Equal(WeatherSim.Clear, sim.State);
        Assert.InRange(sim.Left, 600, 1800);
        Assert.Equal(2, seen.Count);
        // Set with 9 gives Thunder, and setting the current state again raises no Changed event.
        sim.Set(9, 30);
        Assert.Equal(WeatherSim.Thunder, sim.State);
        sim.Set(WeatherSim.Thunder, 30);
        Assert.Equal(new[] { WeatherSim.Thunder }, seen.Skip(2));
    }

    [Fact]
    public void Weather_names_parse_back()
    {
        Assert.Equal(WeatherSim.Rain, WeatherSim.Parse(WeatherSim.Name(WeatherSim.Rain)));
        Assert.Equal(WeatherSim.Clear, WeatherSim.Parse(WeatherSim.Name(WeatherSim.Clear)));
        Assert.Equal("thunderstorm", WeatherSim.Name(WeatherSim.Thunder));
        // Parse also accepts storm and sun, and returns -1 for a name it does not know.
        Assert.Equal(WeatherSim.Thunder, WeatherSim.Parse("storm"));
        Assert.Equal(WeatherSim.Clear, WeatherSim.Parse("sun"));
        Assert.Equal(-1, WeatherSim.Parse("hail"));
    }
}
