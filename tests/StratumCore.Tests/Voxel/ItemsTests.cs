/*
 * Checks item lookup and inventory handling: crafting chains, wildcard ingredient names, stacking
 * limits, all-or-nothing taking, craft rollback, tool wear and worn armour. Making picks the first
 * recipe whose output matches.
 */
using System.Linq;
using Xunit;

namespace Stratum.Core.Tests;

public class ItemsTests
{
    private static Recipe Making(string output) => Items.Recipes.First(r => r.Out == output);

    [Fact]
    public void A_log_becomes_planks_sticks_and_a_pickaxe()
    {
        var inv = new Inventory();
        Assert.Equal(0, inv.Add("oak_log", 2));
        Assert.True(inv.Craft(Making("oak_planks")));
        Assert.True(inv.Craft(Making("oak_planks")));
        Assert.True(inv.Craft(Making("stick")));
        Assert.True(inv.Craft(Making("wood_pickaxe")));
        Assert.Equal(1, inv.Count("wood_pickaxe"));
        Assert.Equal(2, inv.Count("stick"));
        // "@planks" counts every plank kind together.
        Assert.Equal(3, inv.Count("@planks"));
        Assert.Equal(0, inv.Count("oak_log"));
        // Too little material remains for a furnace, so Craft returns false.
        Assert.False(inv.Craft(Making("furnace")));
    }

    [Fact]
    public void Get_resolves_base_and_enchanted_ids()
    {
        Assert.Equal("Stone", Items.Get("stone").Name);
        Assert.Equal(Blocks.Stone, Items.Get("stone").Block);
        var fast = Items.Get("wood_pickaxe@e2");
        Assert.Equal(3.2f, fast.Speed, 4);
        Assert.Equal("wood_pickaxe", fast.Base);
        Assert.Equal("Wooden Pickaxe (Swiftness II)", fast.Name);
        // Enchanted lookups are cached, so the same id returns the same object.
        Assert.Same(fast, Items.Get("wood_pickaxe@e2"));
        Assert.Equal(2f, Items.Get("wood_pickaxe").Speed);
        // Stone cannot take s, so the enchanted id does not resolve.
        Assert.Null(Items.Get("stone@s1"));
        Assert.Null(Items.Get("no_such_item"));
        Assert.Null(Items.Get(null));
    }

    [Fact]
    public void Matches_and_DisplayName_read_the_wildcards()
    {
        Assert.True(Items.Matches("@planks", "birch_planks"));
        Assert.False(Items.Matches("@planks", "oak_log"));
        Assert.True(Items.Matches("@log", "pine_log"));
        Assert.False(Items.Matches("@log", "pine_planks"));
        Assert.True(Items.Matches("coal", "coal"));
        Assert.False(Items.Matches("coal", null));
        Assert.Equal("Planks", Items.DisplayName("@planks"));
        Assert.Equal("Log", Items.DisplayName("@log"));
        Assert.Equal("Stick", Items.DisplayName("stick"));
        // Unknown ids are shown as they are.
        Assert.Equal("mystery", Items.DisplayName("mystery"));
    }

    [Fact]
    public void Add_tops_up_stacks_before_filling_empty_slots_and_returns_the_rest()
    {
        var inv = new Inventory();
        inv.Slots[5] = new Stack("bucket", 10);
        // The existing stack is topped up to 16 first, and the other 14 go into the first empty
        // slot.
        Assert.Equal(0, inv.Add("bucket", 20));
        Assert.Equal(16, inv.Slots[5].Count);
        Assert.Equal(new Stack("bucket", 14), inv.Slots[0]);
        // Unknown items are returned in full, and a negative count is returned as it is.
        Assert.Equal(3, inv.Add("no_such_item", 3));
        Assert.Equal(-1, inv.Add("stone", -1));
        for (int i = 0; i < Inventory.Main; i++) inv.Slots[i] = new Stack("bucket", 15);
        // 36 main slots with 15 each leave one space apiece, so Room is 36 and adding 40 returns
        // 4.
        Assert.Equal(36, inv.Room("bucket"));
        Assert.Equal(4, inv.Add("bucket", 40));
        Assert.Equal(0, inv.Room("bucket"));
        Assert.Equal(0, inv.Room("no_such_item"));
    }

    [Fact]
    public void Take_is_all_or_nothing_and_spends_the_hotbar_last()
    {
        var inv = new Inventory();
        inv.Slots[0] = new Stack("coal", 5);
        inv.Slots[20] = new Stack("coal", 3);
        // Armour slots are not counted, so Count sees 5 + 3 = 8.
        inv.Slots[Inventory.ArmourStart] = new Stack("coal", 50);
        Assert.Equal(8, inv.Count("coal"));
        // Asking for more than is present takes nothing.
        Assert.False(inv.Take("coal", 9));
        Assert.Equal(8, inv.Count("coal"));
        Assert.True(inv.Take("coal", 4));
        // Taking 4 empties slot 20 (3) first, then takes 1 from hotbar slot 0.
        Assert.True(inv.Slots[20].Empty);
        Assert.Equal(4, inv.Slots[0].Count);
    }

    [Fact]
    public void Craft_rolls_back_when_the_output_does_not_fit()
    {
        var inv = new Inventory();
        inv.Slots[0] = new Stack("oak_planks", 64);
        for (int i = 1; i < Inventory.Main; i++) inv.Slots[i] = new Stack("cobble", 64);
        // Every slot is full, so the sticks cannot fit. The planks spent on them are restored.
        Assert.False(inv.Craft(Making("stick")));
        Assert.Equal(64, inv.Count("oak_planks"));
        Assert.Equal(0, inv.Count("stick"));
    }

    [Fact]
    public void WearHeld_breaks_a_tool_on_its_last_use()
    {
        var inv = new Inventory { Selected = 2 };
        inv.Slots[2] = new Stack("wood_pickaxe", 1);
        // A wooden pickaxe survives 59 uses, and the 60th breaks it and empties the slot.
        for (int i = 1; i < 60; i++) Assert.False(inv.WearHeld());
        Assert.Equal(59, inv.Held.Wear);
        Assert.True(inv.WearHeld());
        Assert.True(inv.Held.Empty);
        inv.Slots[2] = new Stack("stone", 1);
        // Items that are not tools do not wear.
        Assert.False(inv.WearHeld());
        Assert.Equal(0, inv.Held.Wear);
    }

    [Fact]
    public void Worn_armour_adds_points_enchants_and_wears_out()
    {
        var inv = new Inventory();
        // Slots 36..39 hold worn armour.
        inv.Slots[36] = new Stack("iron_cap@p2", 1);
        inv.Slots[37] = new Stack("iron_coat@p3", 1);
        inv.Slots[38] = new Stack("iron_leggings", 1);
        inv.Slots[39] = new Stack("iron_boots@g3", 1) { Wear = 259 };
        Assert.Equal(15, inv.ArmourPoints);
        // Warding sums the p levels (2 + 3) and SoftLanding reads the boots' g level.
        Assert.Equal(5, inv.Warding);
        Assert.Equal(3, inv.SoftLanding);
        // The boots are one use from breaking. WearArmour returns the broken piece's name and adds
        // one wear to the others.
        Assert.Equal("Iron Boots (Soft Landing III)", inv.WearArmour());
        Assert.True(inv.Slots[39].Empty);
        Assert.Equal(1, inv.Slots[36].Wear);
        // When nothing breaks, WearArmour returns null.
        Assert.Null(inv.WearArmour());
        Assert.Equal(0, inv.SoftLanding);
    }
}
