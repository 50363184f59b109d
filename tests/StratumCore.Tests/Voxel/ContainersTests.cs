/*
 * Checks the container and sign store: file persistence, per-box slot management, sign text
 * cleanup, coordinate key packing, and SpotFor's search for a free cell. The per-test temp file is
 * deleted in Dispose after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Stratum.Core.Tests;

public class ContainersTests : IDisposable
{
    /// <summary>
    /// A unique file per test instance, so tests run in parallel do not share data.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), "stratum-boxes-" + Guid.NewGuid().ToString("N"));
    public void Dispose() => File.Delete(_file);

    [Fact]
    public void A_chest_and_a_sign_survive_Save_and_Load()
    {
        var c = new Containers();
        c.Set(10, 64, -20, 4, new Stack("coal", 12) { Wear = 3 });
        // At creates an empty box here, and Count being 1 after Load shows empty boxes are not
        // saved.
        c.At(0, 1, 0);
        c.SetSign(-5, 70, 8, "Hello\nmine");
        c.Save(_file);
        // Save clears Dirty.
        Assert.False(c.Dirty);
        var back = new Containers();
        back.Load(_file);
        Assert.Equal(new Stack("coal", 12) { Wear = 3 }, back.At(10, 64, -20)[4]);
        Assert.Equal(Containers.ChestSlots, back.At(10, 64, -20).Length);
        Assert.False(back.Has(0, 1, 0));
        Assert.Equal("Hello\nmine", back.Signs[Containers.Key(-5, 70, 8)]);
        Assert.Equal(1, back.Count);
    }

    [Fact]
    public void At_Set_Put_Remove_Has_and_IsEmpty_manage_one_box()
    {
        var c = new Containers();
        Assert.True(c.IsEmpty(1, 2, 3));
        Assert.False(c.Has(1, 2, 3));
        c.Set(1, 2, 3, 30, new Stack("stick", 1));
        // Setting slot 30 makes the box 31 slots long.
        Assert.Equal(31, c.At(1, 2, 3).Length);
        // A negative slot is tolerated without throwing. The box stays non-empty because slot 30
        // still holds the stick.
        c.Set(1, 2, 3, -1, new Stack("stick", 1));
        Assert.False(c.IsEmpty(1, 2, 3));
        // Put drops empty stacks, unknown items ("ghost") and zero counts, and packs the rest from
        // slot 0 into a ChestSlots-long box.
        c.Put(1, 2, 3, new[] { Stack.None, new Stack("ghost", 5), new Stack("coal", 2), new Stack("stone", 0) });
        var a = c.At(1, 2, 3);
        Assert.Equal(Containers.ChestSlots, a.Length);
        Assert.Equal(new Stack("coal", 2), a[0]);
        Assert.True(a[1].Empty);
        // Remove returns the stored array itself, and returns an empty array once nothing is left.
        Assert.Same(a, c.Remove(1, 2, 3));
        Assert.False(c.Has(1, 2, 3));
        Assert.Empty(c.Remove(1, 2, 3));
        // At with a size argument creates a box of that length.
        Assert.Equal(64, c.At(1, 2, 3, 64).Length);
    }

    [Fact]
    public void CleanSign_keeps_four_lines_of_24_and_blank_text_clears_the_sign()
    {
        Assert.Equal("", Containers.CleanSign(null));
        // CRLF becomes LF, and lines after the fourth are dropped.
        Assert.Equal("a\nb\nc\nd", Containers.CleanSign("a\r\nb\nc\nd\ne"));
        Assert.Equal(new string('x', 24), Containers.CleanSign(new string('x', 30)));
        string full = string.Join("\n", new string('a', 24), new string('b', 24), new string('c', 24), new string('d', 24));
        Assert.Equal(full, Containers.CleanSign(full));
        var c = new Containers();
        c.SetSign(0, 0, 0, "hi");
        // Whitespace-only text removes the sign entirely.
        c.SetSign(0, 0, 0, " \n ");
        Assert.Empty(c.Signs);
    }

    /// <summary>
    /// The cases include zero, negative values and large magnitudes, which Key must pack without
    /// mixing the three fields.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 0)]
    [InlineData(-5, 4095, 123456)]
    [InlineData(33554431, 7, -33554432)]
    public void Unkey_reverses_Key(int x, int y, int z) => Assert.Equal((x, y, z), Containers.Unkey(Containers.Key(x, y, z)));

    [Fact]
    public void Load_clears_boxes_on_a_missing_file_and_refuses_unknown_versions()
    {
        var c = new Containers();
        c.Set(0, 0, 0, 0, new Stack("coal", 1));
        c.SetSign(1, 1, 1, "kept");
        // A missing file empties the boxes but keeps the signs.
        c.Load(_file);
        Assert.Equal(0, c.Count);
        Assert.Single(c.Signs);
        // A file holding only the int 3 is refused with InvalidDataException.
        File.WriteAllBytes(_file, BitConverter.GetBytes(3));
        Assert.Throws<InvalidDataException>(() => c.Load(_file));
    }

    [Fact]
    public void SpotFor_finds_the_nearest_free_cell_on_solid_ground()
    {
        var w = new Dictionary<(int, int, int), byte>();
        for (int x = -5; x <= 5; x++) for (int z = -5; z <= 5; z++) w[(x, 9, z)] = Blocks.Stone;
        byte Get(int x, int y, int z) => w.TryGetValue((x, y, z), out var b) ? b : Blocks.Air;
        // SpotFor returns the lowest free cell above solid ground, searching down from a start
        // above the floor (12 to 10).
        Assert.Equal((0, 10, 0), Containers.SpotFor(Get, 0, 10, 0));
        Assert.Equal((0, 10, 0), Containers.SpotFor(Get, 0, 12, 0));
        w[(0, 10, 0)] = Blocks.Water;
        w[(0, 11, 0)] = Blocks.Stone;
        // Water does not count as a spot, and stone fills 11, so the first free cell over solid
        // ground is 12.
        Assert.Equal((0, 12, 0), Containers.SpotFor(Get, 0, 10, 0));
        w[(0, 11, 0)] = Blocks.TallGrass;
        w[(0, 10, 0)] = Blocks.Stone;
        // Tall grass counts as free space standing on the stone at 10.
        Assert.Equal((0, 11, 0), Containers.SpotFor(Get, 0, 10, 0));
        // With no ground at all and a start below the world, the result is raised to y = 1.
        Assert.Equal((40, 1, 40), Containers.SpotFor(Get, 40, -3, 40));
    }
}
