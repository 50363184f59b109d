/*
 * Builds small circuits on a stone floor and ticks Signal to check how levers, buttons, plates,
 * wires, torches and repeaters pass power. Wires, lamps, levers, buttons and plates use their base
 * id plus one for the on state.
 */
using System.Collections.Generic;
using Xunit;

namespace Stratum.Core.Tests;

public class SignalTests
{
    private readonly Dictionary<(int, int, int), byte> _w = new();
    private readonly Signal _sig;
    private static readonly byte LeverOn = (byte)(Blocks.Lever + 1), LampOn = (byte)(Blocks.SparkLamp + 1);

    public SignalTests()
    {
        for (int x = -2; x <= 20; x++) for (int z = -2; z <= 8; z++) _w[(x, 0, z)] = Blocks.Stone;
        // Writing id 0 deletes the entry, so At reports Air again.
        _sig = new Signal(At, (x, y, z, id) => { if (id == 0) _w.Remove((x, y, z)); else _w[(x, y, z)] = id; });
    }

    private byte At(int x, int y, int z) => _w.TryGetValue((x, y, z), out var b) ? b : Blocks.Air;
    private void Place(int x, int y, int z, byte id) { _w[(x, y, z)] = id; _sig.Wake(x, y, z); }

    [Fact]
    public void A_lever_lights_a_lamp_through_a_wire_and_cuts_it_again()
    {
        Place(1, 1, 0, Blocks.SparkWire);
        Place(2, 1, 0, Blocks.SparkWire);
        Place(3, 1, 0, Blocks.SparkLamp);
        Place(0, 1, 0, LeverOn);
        _sig.Tick(0.05f, null);
        // One tick carries power from the lever through both wires to the lamp. Switching the
        // lever off undoes it in one more tick.
        Assert.Equal(Blocks.SparkWire + 1, At(2, 1, 0));
        Assert.Equal(LampOn, At(3, 1, 0));
        Place(0, 1, 0, Blocks.Lever);
        _sig.Tick(0.05f, null);
        Assert.Equal(Blocks.SparkWire, At(1, 1, 0));
        Assert.Equal(Blocks.SparkLamp, At(3, 1, 0));
    }

    [Fact]
    public void Power_fades_one_level_per_wire()
    {
        for (int x = 1; x <= 16; x++) Place(x, 1, 0, Blocks.SparkWire);
        Place(0, 1, 0, LeverOn);
        _sig.Tick(0.05f, null);
        // A lever reaches 15 wires: the wire at x = 15 is still lit and the one at x = 16 is not.
        Assert.Equal(Blocks.SparkWire + 1, At(15, 1, 0));
        Assert.Equal(Blocks.SparkWire, At(16, 1, 0));
    }

    [Fact]
    public void WireMask_joins_up_a_step_only_when_nothing_solid_is_above()
    {
        // A wire at (0, 1, 0), with a stone step at +x topped by wire, and repeaters at -x and +z.
        _w[(0, 1, 0)] = Blocks.SparkWire;
        _w[(1, 1, 0)] = Blocks.Stone;
        _w[(1, 2, 0)] = Blocks.SparkWire;
        _w[(-1, 1, 0)] = (byte)(Blocks.Repeater + 2);
        _w[(0, 1, 1)] = (byte)(Blocks.Repeater + 2);
        Assert.Equal(2 | 8, Signal.WireMask(At, 0, 1, 0));
        _w[(0, 2, 0)] = Blocks.Stone;
        // Stone over the wire breaks only the step link, so bit 2 was the step and 8 stays.
        Assert.Equal(8, Signal.WireMask(At, 0, 1, 0));
    }

    [Fact]
    public void A_button_holds_for_ButtonFor_seconds()
    {
        Place(0, 1, 1, Blocks.SparkLamp);
        Place(0, 1, 0, (byte)(Blocks.Button + 1));
        _sig.Tick(0.05f, null);
        Assert.Equal(LampOn, At(0, 1, 1));
        // The button is still pressed 0.1 s before ButtonFor runs out and released 0.1 s after,
        // when the lamp goes dark.
        _sig.Tick(Signal.ButtonFor - 0.1f, null);
        Assert.Equal(Blocks.Button + 1, At(0, 1, 0));
        _sig.Tick(0.2f, null);
        Assert.Equal(Blocks.Button, At(0, 1, 0));
        Assert.Equal(Blocks.SparkLamp, At(0, 1, 1));
    }

    [Fact]
    public void A_plate_holds_while_stood_on_and_PlateFor_after()
    {
        Place(0, 1, 0, Blocks.PressurePlate);
        Place(1, 1, 0, Blocks.SparkLamp);
        var feet = new[] { (0.5f, 1.0f, 0.5f) };
        _sig.Tick(0.05f, feet);
        Assert.Equal(Blocks.PressurePlate + 1, At(0, 1, 0));
        Assert.Equal(LampOn, At(1, 1, 0));
        _sig.Tick(1f, feet);
        // After the feet leave, the plate stays down until PlateFor has passed.
        _sig.Tick(Signal.PlateFor - 0.1f, null);
        Assert.Equal(LampOn, At(1, 1, 0));
        _sig.Tick(0.2f, null);
        Assert.Equal(Blocks.PressurePlate, At(0, 1, 0));
        Assert.Equal(Blocks.SparkLamp, At(1, 1, 0));
    }

    [Fact]
    public void A_spark_torch_and_a_repeater_follow_after_Delay()
    {
        // lever, wire along z, a stone block carrying a torch
        Place(0, 1, 1, Blocks.SparkWire);
        Place(0, 1, 2, Blocks.Stone);
        Place(0, 2, 2, Blocks.SparkTorch);
        Place(0, 1, 0, LeverOn);
        // lever, repeater facing +x, lamp
        Place(1, 1, 5, (byte)(Blocks.Repeater + 2));
        Place(2, 1, 5, Blocks.SparkLamp);
        Place(0, 1, 5, LeverOn);
        // The first tick powers the wire but changes neither the torch nor the repeater. Only
        // after Delay more do the torch, the repeater and the lamp switch.
        _sig.Tick(0.05f, null);
        Assert.Equal(Blocks.SparkTorch, At(0, 2, 2));
        Assert.Equal(Blocks.Repeater + 2, At(1, 1, 5));
        Assert.Equal(Blocks.SparkLamp, At(2, 1, 5));
        _sig.Tick(Signal.Delay + 0.01f, null);
        Assert.Equal(Blocks.SparkTorch + 1, At(0, 2, 2));
        Assert.Equal(Blocks.Repeater + 3, At(1, 1, 5));
        Assert.Equal(LampOn, At(2, 1, 5));
    }

    [Fact]
    public void BoosterPowered_follows_the_rail_axis_eight_blocks()
    {
        var w = new Dictionary<(int, int, int), byte>();
        for (int x = 0; x <= 9; x++) w[(x, 1, 0)] = (byte)(Blocks.BoosterRail + 1);
        w[(0, 1, 1)] = LeverOn;
        byte Get(int x, int y, int z) => w.TryGetValue((x, y, z), out var b) ? b : Blocks.Air;
        // Power reaches the booster beside the lever and runs along the x axis through x = 8, but
        // not to x = 9. The lever's own cell is not a rail, and turning the lever off unpowers the
        // line.
        Assert.True(Signal.BoosterPowered(Get, 0, 1, 0));
        Assert.True(Signal.BoosterPowered(Get, 8, 1, 0));
        Assert.False(Signal.BoosterPowered(Get, 9, 1, 0));
        Assert.False(Signal.BoosterPowered(Get, 0, 1, 1));
        w[(0, 1, 1)] = Blocks.Lever;
        Assert.False(Signal.BoosterPowered(Get, 0, 1, 0));
    }
}
