/*
 * Pins the mining rules to numbers: dig time, whether a tool yields a drop, which item and count a
 * block drops, and the bonus, bounty and experience rolls. The rolls take a Random, so Fixed makes
 * every draw predictable and each asserted outcome exact.
 */
using System;
using Xunit;

namespace Stratum.Core.Tests;

public class MiningTests
{
    // A Random whose NextDouble gives d and whose integer draws give the highest value allowed.
    private sealed class Fixed(double d) : Random
    {
        public override double NextDouble() => d;
        public override int Next(int maxValue) => maxValue - 1;
        public override int Next(int minValue, int maxValue) => maxValue - 1;
    }

    private static BlockDef B(string key) => Blocks.Get(Blocks.Id(key));

    [Fact]
    public void Breaking_a_stone_with_a_pickaxe_pays_out_cobble()
    {
        var pick = Items.Get("wood_pickaxe");
        var stone = B("stone");
        Assert.Equal(1.125f, Mining.Time(stone, pick, false), 4);
        Assert.True(Mining.Drops(stone, pick));
        Assert.Equal(("cobble", 1), Mining.Drop(stone));
    }

    /// <summary>
    /// Creative mode breaks bedrock in 0.12 s, while survival gives infinity for it. Torch and dirt
    /// are timed with nothing held. Stone with a wood axe takes 7.425 s, 6.6 times the 1.125 s a
    /// wood pickaxe needs.
    /// </summary>
    [Theory]
    [InlineData("bedrock", null, true, 0.12f)]
    [InlineData("bedrock", null, false, float.PositiveInfinity)]
    [InlineData("torch", null, false, 0.05f)]
    [InlineData("dirt", null, false, 0.75f)]
    [InlineData("stone", "wood_axe", false, 7.425f)]
    [InlineData("iron_ore", "wood_pickaxe", false, 8.6625f)]
    public void Time_follows_creative_hardness_tool_and_tier(string block, string? held, bool creative, float seconds)
        => Assert.Equal(seconds, Mining.Time(B(block), Items.Get(held), creative), 0.001f);

    [Fact]
    public void Drops_needs_a_pickaxe_of_the_tier_only_for_tiered_pickaxe_blocks()
    {
        // Iron ore needs at least a copper pickaxe, since the stone tier is too low. A wrong tool
        // on stone yields nothing, while oak log drops even by hand.
        Assert.False(Mining.Drops(B("iron_ore"), Items.Get("stone_pickaxe")));
        Assert.True(Mining.Drops(B("iron_ore"), Items.Get("copper_pickaxe")));
        Assert.False(Mining.Drops(B("stone"), Items.Get("iron_axe")));
        Assert.True(Mining.Drops(B("oak_log"), null));
    }

    [Fact]
    public void Bonus_rolls_each_chance_on_its_own()
    {
        // Gravel gives flint at a draw of 0.05 but not at 0.2, so its chance lies between the two;
        // stone has no bonus even at a draw of 0.
        Assert.Equal("flint", Mining.Bonus(B("gravel"), new Fixed(0.05)));
        Assert.Null(Mining.Bonus(B("gravel"), new Fixed(0.2)));
        Assert.Null(Mining.Bonus(B("stone"), new Fixed(0)));
        // Wheat id plus 3. Bonus2 is a separate roll whose seed chance ends at 0.5, since 0.49
        // hits and 0.5 misses.
        var wheat = Blocks.Get((byte)(Blocks.Wheat + 3));
        Assert.Equal("seeds", Mining.Bonus2(wheat, new Fixed(0.49)));
        Assert.Null(Mining.Bonus2(wheat, new Fixed(0.5)));
        Assert.Null(Mining.Bonus2(B("gravel"), new Fixed(0)));
    }

    [Fact]
    public void Bounty_multiplies_pickaxe_drops_by_the_f_enchant()
    {
        var lucky = Items.Get("iron_pickaxe@f3");
        // With integer draws at their top, a base of 2 becomes 8 under f3 and 4 under f1. Glass,
        // and dirt under an enchanted shovel, stay at 1.
        Assert.Equal(8, Mining.Bounty(B("coal_ore"), lucky, new Fixed(0), 2));
        Assert.Equal(4, Mining.Bounty(B("coal_ore"), Items.Get("iron_pickaxe@f1"), new Fixed(0), 2));
        Assert.Equal(2, Mining.Bounty(B("coal_ore"), Items.Get("iron_pickaxe"), new Fixed(0), 2));
        Assert.Equal(1, Mining.Bounty(B("glass"), lucky, new Fixed(0), 1));
        Assert.Equal(1, Mining.Bounty(B("dirt"), Items.Get("iron_shovel@f3"), new Fixed(0), 1));
    }

    [Fact]
    public void XpFor_pays_only_for_ores()
    {
        // With NextDouble at 0 and integer draws at their top, coal ore pays 2 and jade ore pays
        // 7, while iron ore pays nothing.
        Assert.Equal(2, Mining.XpFor(B("coal_ore"), new Fixed(0)));
        Assert.Equal(7, Mining.XpFor(B("jade_ore"), new Fixed(0)));
        Assert.Equal(0, Mining.XpFor(B("iron_ore"), new Fixed(0)));
    }

    [Fact]
    public void Drop_falls_back_to_the_family_key_and_empty_means_nothing()
    {
        // Variant keys such as furnace_2, chest_3 and oak_slab_top drop their family item. Glass
        // drops nothing, which shows as a null key with count 0.
        Assert.Equal(("sunstone_shard", 2), Mining.Drop(B("sunstone_ore")));
        Assert.Equal(("furnace", 1), Mining.Drop(B("furnace_2")));
        Assert.Equal(("chest", 1), Mining.Drop(B("chest_3")));
        Assert.Equal(("oak_slab", 1), Mining.Drop(B("oak_slab_top")));
        Assert.Equal(("dirt", 1), Mining.Drop(B("dirt")));
        Assert.Equal(((string)null, 0), Mining.Drop(B("glass")));
    }
}
