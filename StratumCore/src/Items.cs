/*
 * Builds the game's item registry and recipe list once, in the static constructor, before any
 * member is first used. Items come first from the creative blocks, then from hand-written entries
 * and generated tool, sword, hoe and armour sets, and are appended to both Defs and Order. Recipes
 * only hold string ids, and wildcard inputs such as "@planks" are resolved later through Matches.
 * Get looks up base ids directly. Ids containing '@' that are not base ids are handed to
 * Enchants.Derive, and the result is cached under a lock.
 */
using System.Collections.Generic;

namespace Stratum.Core;

/// <summary>
/// Item definitions and the crafting and furnace recipes that produce them.
/// </summary>
public static class Items
{
    /// <summary>Every base item, by id.</summary>
    public static readonly Dictionary<string, ItemDef> Defs = new();

    /// <summary>Items in declaration order: the creative blocks first, then the extras.</summary>
    public static readonly List<ItemDef> Order = new();

    /// <summary>Crafting and furnace recipes.</summary>
    public static readonly List<Recipe> Recipes = new();

    /// <summary>Computed defs for ids with an '@' suffix; cached so each id resolves to one def.</summary>
    private static readonly Dictionary<string, ItemDef> Derived = new();

    /// <summary>
    /// Defs is keyed by id, so a repeated id replaces the earlier dictionary entry, while Order
    /// still keeps both defs. Add returns the def so a caller can keep adjusting it.
    /// </summary>
    private static ItemDef Add(ItemDef d)
    { Defs[d.Id] = d; Order.Add(d); return d; }

    /// <summary>
    /// All three tools of a material share tier, durability and mining speed. Their Damage is
    /// filled in afterwards by the sword loop, which indexes Defs by these ids, so each ToolSet
    /// call must come before that loop.
    /// </summary>
    static void ToolSet(string mat, string matName, int tier, int dur, float speed)
    {
        Add(new ItemDef { Id = mat + "_pickaxe", Name = matName + " Pickaxe", MaxStack = 1, Tool = Tool.Pickaxe, Tier = tier, Durability = dur, Speed = speed });
        Add(new ItemDef { Id = mat + "_axe", Name = matName + " Axe", MaxStack = 1, Tool = Tool.Axe, Tier = tier, Durability = dur, Speed = speed });
        Add(new ItemDef { Id = mat + "_shovel", Name = matName + " Shovel", MaxStack = 1, Tool = Tool.Shovel, Tier = tier, Durability = dur, Speed = speed });
    }

    /// <summary>Adds a food item with its hunger and saturation values.</summary>
    internal static void AddFood(string id, string name, int food, float sat)
    { Add(new ItemDef { Id = id, Name = name, Food = food, Saturation = sat }); }

    /// <summary>
    /// Station is stored as given: "workbench", "furnace" or null. The params array becomes the
    /// recipe's In list, which Inventory.CanCraft and Craft walk in order.
    /// </summary>
    private static void R(string output, int count, string station, params (string id, int n)[] inputs)
    { Recipes.Add(new Recipe { Out = output, Count = count, In = inputs, Station = station }); }

    /// <summary>
    /// Declaration order is kept in Order, so the block items added first are listed ahead of every
    /// extra item.
    /// </summary>
    static Items()
    {
        // Every creative block is also an item.
        for (int i = 1; i < Blocks.Count; i++)
        {
            // Index 0 is skipped and null defs are ignored. The item id is the block's key at the
            // same index, and Block stores that index so the item can be traced back to its block.
            var b = Blocks.Defs[i];
            if (b != null && b.Creative) Add(new ItemDef { Id = Blocks.Keys[i], Name = b.Name, Block = (byte)i });
        }

        Add(new ItemDef { Id = "stick", Name = "Stick" });
        Add(new ItemDef { Id = "coal", Name = "Coal" });
        Add(new ItemDef { Id = "copper_ingot", Name = "Copper Ingot" });
        Add(new ItemDef { Id = "iron_ingot", Name = "Iron Ingot" });
        Add(new ItemDef { Id = "gold_ingot", Name = "Gold Ingot" });
        Add(new ItemDef { Id = "sunstone_shard", Name = "Sunstone Shard" });

        // data: material, name, tier, durability, miningSpeed.
        ToolSet("wood", "Wooden", 1, 60, 2.0f);
        // Tier rises by one per material, and durability and speed rise with it.
        ToolSet("stone", "Stone", 2, 130, 3.5f);
        ToolSet("copper", "Copper", 3, 220, 5.0f);
        ToolSet("iron", "Iron", 4, 400, 7.0f);

        // data: material, name, tier, durability, swordDamage.
        foreach (var (mat, matName, tier, dur, dmg) in new[] {
            ("wood", "Wooden", 1, 60, 4f), ("stone", "Stone", 2, 130, 5f),
            ("copper", "Copper", 3, 220, 6f), ("iron", "Iron", 4, 400, 7f) })
        {
            // Tool damage is derived from the sword's. For iron the sword gets 7, the axe 6, the
            // pickaxe 5 and the shovel 4.5. Every sword uses the same speed of 1.5, whatever its
            // material.
            Add(new ItemDef { Id = mat + "_sword", Name = matName + " Sword", MaxStack = 1, Tool = Tool.Sword, Tier = tier, Durability = dur, Speed = 1.5f, Damage = dmg });
            Defs[mat + "_axe"].Damage = dmg - 1f;
            Defs[mat + "_pickaxe"].Damage = dmg - 2f;
            Defs[mat + "_shovel"].Damage = dmg - 2.5f;
        }

        // The bow has no Tool kind and is flagged Ranged instead, and it still wears out, having a
        // durability of 300.
        Add(new ItemDef { Id = "bow", Name = "Bow", MaxStack = 1, Durability = 300, Ranged = true });
        Add(new ItemDef { Id = "arrow", Name = "Arrow" });
        Add(new ItemDef { Id = "shears", Name = "Shears", MaxStack = 1, Tool = Tool.Shears, Tier = 1, Durability = 200, Speed = 5.0f });

        AddFood("apple", "Apple", 4, 2.4f);
        AddFood("bread", "Bread", 5, 6f);
        AddFood("raw_beef", "Raw Beef", 3, 1.8f);
        AddFood("steak", "Steak", 8, 12.8f);
        AddFood("raw_pork", "Raw Pork", 3, 1.8f);
        AddFood("roast_pork", "Roast Pork", 8, 12.8f);
        AddFood("raw_mutton", "Raw Mutton", 2, 1.2f);
        AddFood("roast_mutton", "Roast Mutton", 6, 9.6f);
        AddFood("raw_chicken", "Raw Chicken", 2, 1.2f);
        AddFood("roast_chicken", "Roast Chicken", 6, 7.2f);
        AddFood("berries", "Wild Berries", 2, 0.4f);

        // Seeds carry the Wheat block, and spark dust carries the SparkWire block.
        Add(new ItemDef { Id = "seeds", Name = "Wheat Seeds", Block = Blocks.Wheat });
        Add(new ItemDef { Id = "wheat", Name = "Wheat" });
        Add(new ItemDef { Id = "bone_meal", Name = "Bone Meal" });
        Add(new ItemDef { Id = "paper", Name = "Paper" });
        Add(new ItemDef { Id = "book", Name = "Book" });

        foreach (var (mat, matName, tier, dur) in new[] {
            ("wood", "Wooden", 1, 60), ("stone", "Stone", 2, 130), ("copper", "Copper", 3, 220), ("iron", "Iron", 4, 400) })
        {
            // Hoes reuse the tool tiers and durabilities, but with a fixed speed and damage of 1.
            Add(new ItemDef { Id = mat + "_hoe", Name = matName + " Hoe", MaxStack = 1, Tool = Tool.Hoe, Tier = tier, Durability = dur, Speed = 1f, Damage = 1f });
        }
        Add(new ItemDef { Id = "bucket", Name = "Bucket", MaxStack = 16 });
        Add(new ItemDef { Id = "jade", Name = "Jade" });
        Add(new ItemDef { Id = "spark", Name = "Spark Dust", Block = Blocks.SparkWire });
        Add(new ItemDef { Id = "flint", Name = "Flint" });
        Add(new ItemDef { Id = "fire_striker", Name = "Fire Striker", MaxStack = 1, Durability = 64 });
        Add(new ItemDef { Id = "boat", Name = "Boat", MaxStack = 1 });
        Add(new ItemDef { Id = "minecart", Name = "Minecart", MaxStack = 1 });
        Add(new ItemDef { Id = "compass", Name = "Compass", MaxStack = 1 });
        Add(new ItemDef { Id = "clock", Name = "Clock", MaxStack = 1 });
        Add(new ItemDef { Id = "map", Name = "Map", MaxStack = 1 });
        // Experience is kept out of the creative list and may stack up to 1000 in a single slot.
        Add(new ItemDef { Id = "xp", Name = "Experience", MaxStack = 1000, Creative = false });
        Add(new ItemDef { Id = "water_bucket", Name = "Water Bucket", MaxStack = 1 });
        Add(new ItemDef { Id = "lava_bucket", Name = "Lava Bucket", MaxStack = 1 });
        // The milk bucket is the only entry here marked Drink, and it gives 1 food and 1
        // saturation.
        Add(new ItemDef { Id = "milk_bucket", Name = "Milk Bucket", MaxStack = 1, Drink = true, Food = 1, Saturation = 1f });
        Add(new ItemDef { Id = "hide", Name = "Hide" });
        Add(new ItemDef { Id = "feather", Name = "Feather" });
        Add(new ItemDef { Id = "bone", Name = "Bone" });
        Add(new ItemDef { Id = "thread", Name = "Thread" });
        Add(new ItemDef { Id = "ember", Name = "Ember Shard" });
        Add(new ItemDef { Id = "colossus_heart", Name = "Heart of Cinder", MaxStack = 16 });

        // These three arrays are indexed in parallel by piece, and index i becomes the piece's
        // ArmourSlot. Boots are index 3, which matches Inventory's last armour slot (39).
        var parts = new[] { "cap", "coat", "leggings", "boots" };
        var partNames = new[] { "Cap", "Coat", "Leggings", "Boots" };
        var costs = new[] { 5, 8, 7, 4 };   // ingots per piece
        // Each tuple gives the material prefix, the display name, the ingredient paid per piece,
        // the armour points per piece and the shared durability. Hide uses "hide" as both the
        // prefix and the ingredient.
        foreach (var (m, mName, ingot, points, dur) in new (string, string, string, int[], int)[] {
            // data: id, name, ingot, armour points per piece (cap, coat, leggings, boots), durability
            ("hide", "Hide", "hide", new[] { 1, 3, 2, 1 }, 80),
            ("copper", "Copper", "copper_ingot", new[] { 2, 5, 4, 1 }, 180),
            ("iron", "Iron", "iron_ingot", new[] { 2, 6, 5, 2 }, 260)
        })
        {
            for (int i = 0; i < 4; i++)
            {
                // For example, iron with i = 1 yields "iron_coat", named "Iron Coat", with 6
                // armour points and durability 260. The recipe on the next line charges costs[1] =
                // 8 iron_ingot at a workbench.
                Add(new ItemDef { Id = m + "_" + parts[i], Name = mName + " " + partNames[i], MaxStack = 1, ArmourSlot = i, Armour = points[i], Durability = dur });
                R(m + "_" + parts[i], 1, "workbench", (ingot, costs[i]));
            }
        }

        // One log of a given species gives 4 planks of the same species.
        R("oak_planks", 4, null, ("oak_log", 1));
        R("birch_planks", 4, null, ("birch_log", 1));
        R("pine_planks", 4, null, ("pine_log", 1));
        // "@planks" is not an item id. Matches accepts any id ending in "_planks", so mixed
        // species can pay together.
        R("stick", 4, null, ("@planks", 2));
        R("workbench", 1, null, ("@planks", 4));
        R("torch", 4, null, ("stick", 1), ("coal", 1));
        // The pickaxe and axe cost 3 of the head material and the shovel costs 1, each plus 2
        // sticks. Wood tools take any planks.
        foreach (var (m, w, n) in new (string, string, int)[] {
            ("wood", "@planks", 3), ("stone", "cobble", 3), ("copper", "copper_ingot", 3), ("iron", "iron_ingot", 3) })
        {
            R(m + "_pickaxe", 1, "workbench", (w, n), ("stick", 2));
            R(m + "_axe", 1, "workbench", (w, n), ("stick", 2));
            R(m + "_shovel", 1, "workbench", (w, 1), ("stick", 2));
        }
        R("furnace", 1, "workbench", ("cobble", 8));
        R("stone_bricks", 4, "workbench", ("stone", 4));
        R("slate_tiles", 4, "workbench", ("slate", 4));
        R("sandstone", 1, "workbench", ("sand", 4));
        R("sunstone", 1, "workbench", ("sunstone_shard", 4));
        R("copper_block", 1, "workbench", ("copper_ingot", 9));
        R("iron_block", 1, "workbench", ("iron_ingot", 9));
        R("gold_block", 1, "workbench", ("gold_ingot", 9));
        R("mossy_cobble", 2, "workbench", ("cobble", 2), ("tall_grass", 1));
        foreach (var (m, w) in new (string, string)[] {
            ("wood", "@planks"), ("stone", "cobble"), ("copper", "copper_ingot"), ("iron", "iron_ingot") })
        {
            R(m + "_sword", 1, "workbench", (w, 2), ("stick", 1));
        }
        R("bow", 1, "workbench", ("stick", 3), ("thread", 3));
        R("arrow", 4, "workbench", ("stick", 1), ("feather", 1), ("cobble", 1));
        R("shears", 1, "workbench", ("copper_ingot", 2));
        R("chest", 1, "workbench", ("@planks", 8));
        R("bed", 1, "workbench", ("white_wool", 3), ("@planks", 3));
        R("white_wool", 1, null, ("thread", 4));
        // Slabs turn 3 blocks into 6, and stairs turn 6 blocks into 4. Stone is in the slab list
        // but not in the stairs list.
        foreach (var (m, w) in new (string, string)[] { ("oak", "oak_planks"), ("birch", "birch_planks"), ("pine", "pine_planks"), ("cobble", "cobble"), ("stone", "stone"), ("stone_brick", "stone_bricks") })
        { R(m + "_slab", 6, "workbench", (w, 3)); }
        foreach (var (m, w) in new (string, string)[] { ("oak", "oak_planks"), ("birch", "birch_planks"), ("pine", "pine_planks"), ("cobble", "cobble"), ("stone_brick", "stone_bricks") })
        { R(m + "_stairs", 4, "workbench", (w, 6)); }
        R("oak_door", 3, "workbench", ("@planks", 6));
        R("trapdoor", 2, "workbench", ("@planks", 6));
        R("ladder", 3, "workbench", ("stick", 7));
        R("oak_fence", 3, "workbench", ("@planks", 4), ("stick", 2));
        R("oak_fence_gate", 1, "workbench", ("stick", 4), ("@planks", 2));
        R("cobble_wall", 6, "workbench", ("cobble", 6));
        R("glass_pane", 16, "workbench", ("glass", 6));
        R("iron_bars", 16, "workbench", ("iron_ingot", 6));
        R("sign", 3, "workbench", ("@planks", 6), ("stick", 1));
        R("bucket", 1, "workbench", ("iron_ingot", 3));
        // Unlike most plank recipes, the boat asks for oak_planks by name, so other plank species
        // do not count toward it.
        R("boat", 1, "workbench", ("oak_planks", 5));
        R("minecart", 1, "workbench", ("iron_ingot", 5));
        R("rail", 16, "workbench", ("iron_ingot", 6), ("stick", 1));
        R("booster_rail", 6, "workbench", ("gold_ingot", 6), ("stick", 1), ("spark", 1));
        R("spark_torch", 1, null, ("spark", 1), ("stick", 1));
        R("fire_striker", 1, null, ("iron_ingot", 1), ("flint", 1));
        // Cinder bricks are made at the furnace, not the workbench.
        R("cinder_bricks", 1, "furnace", ("cinderstone", 2));
        R("lever", 1, null, ("cobble", 1), ("stick", 1));
        R("button", 1, null, ("stone", 1));
        R("pressure_plate", 1, "workbench", ("stone", 2));
        R("spark_lamp", 1, "workbench", ("spark", 4), ("sunstone_shard", 1));
        R("repeater", 1, "workbench", ("spark", 1), ("spark_torch", 2), ("stone", 3));
        R("jade_block", 1, "workbench", ("jade", 9));
        // Jade and jade blocks convert both ways at 9 to 1, and wheat and hay bales do the same.
        R("jade", 9, null, ("jade_block", 1));
        R("compass", 1, "workbench", ("iron_ingot", 4), ("sunstone_shard", 1));
        R("clock", 1, "workbench", ("gold_ingot", 4), ("sunstone_shard", 1));
        R("map", 1, "workbench", ("paper", 8), ("compass", 1));
        R("enchanting_table", 1, "workbench", ("book", 1), ("sunstone_shard", 2), ("obsidian", 4));
        R("anvil", 1, "workbench", ("iron_block", 3), ("iron_ingot", 4));
        R("bread", 1, "workbench", ("wheat", 3));
        R("hay_bale", 1, "workbench", ("wheat", 9));
        R("wheat", 9, null, ("hay_bale", 1));
        R("bone_meal", 3, null, ("bone", 1));
        R("paper", 3, "workbench", ("sugar_cane", 3));
        R("book", 1, "workbench", ("paper", 3), ("hide", 1));
        R("wood_hoe", 1, "workbench", ("@planks", 2), ("stick", 2));
        R("stone_hoe", 1, "workbench", ("cobble", 2), ("stick", 2));
        R("copper_hoe", 1, "workbench", ("copper_ingot", 2), ("stick", 2));
        R("iron_hoe", 1, "workbench", ("iron_ingot", 2), ("stick", 2));
        R("red_wool", 1, null, ("white_wool", 1), ("red_flower", 1));
        R("yellow_wool", 1, null, ("white_wool", 1), ("yellow_flower", 1));
        R("blue_wool", 1, null, ("white_wool", 1), ("blue_flower", 1));
        R("green_wool", 1, null, ("white_wool", 1), ("cactus", 1));
        R("black_wool", 1, null, ("white_wool", 1), ("coal", 1));
        // Grey wool takes 2 white wool and 1 coal and yields 2, while the other dyes convert one
        // wool at a time.
        R("grey_wool", 2, null, ("white_wool", 2), ("coal", 1));
        R("brown_wool", 1, null, ("white_wool", 1), ("dirt", 1));
        R("steak", 1, "furnace", ("raw_beef", 1));
        R("roast_pork", 1, "furnace", ("raw_pork", 1));
        R("roast_mutton", 1, "furnace", ("raw_mutton", 1));
        R("roast_chicken", 1, "furnace", ("raw_chicken", 1));
        R("stone", 1, "furnace", ("cobble", 1));
        R("glass", 1, "furnace", ("sand", 1));
        R("clay_bricks", 1, "furnace", ("clay", 1));
        // Smelting ore also consumes 1 coal, whereas cooked food, stone, glass and clay bricks
        // need only their input.
        R("copper_ingot", 1, "furnace", ("copper_ore", 1), ("coal", 1));
        R("iron_ingot", 1, "furnace", ("iron_ore", 1), ("coal", 1));
        R("gold_ingot", 1, "furnace", ("gold_ore", 1), ("coal", 1));
        // Coal is made from any log through the "@log" wildcard.
        R("coal", 1, "furnace", ("@log", 1));
    }

    /// <summary>Id to def. Ids carrying an '@' suffix are derived through Enchants and cached;
    /// any other unknown id gives null.</summary>
    public static ItemDef Get(string id)
    {
        // A null id, such as the Item of an empty stack, resolves to no def.
        if (id == null) return null;
        // Base ids are found here without taking the lock.
        if (Defs.TryGetValue(id, out var d)) return d;
        // An unknown id with no '@' is simply unknown, and nothing is cached for it.
        if (id.IndexOf('@') < 0) return null;
        // Derived is a plain Dictionary. The lock makes each check-then-insert atomic, so
        // concurrent callers asking for one id all receive the same cached def.
        lock (Derived)
        {
            if (Derived.TryGetValue(id, out d)) return d;
            // Whatever Derive returns is stored, including null, so a later lookup of the same id
            // returns the cached value without calling Derive again.
            return Derived[id] = Enchants.Derive(id);
        }
    }

    /// <summary>Whether an item satisfies a craft ingredient ("@planks" and "@log" match any kind).</summary>
    public static bool Matches(string want, string have) => have != null && (want == "@planks"
        ? have.EndsWith("_planks", System.StringComparison.Ordinal)
        : want == "@log" ? have.EndsWith("_log", System.StringComparison.Ordinal) : want == have);

    /// <summary>Display name for a recipe line: "@planks" reads as "Planks"; otherwise
    /// the item's own name, or the raw string if neither.</summary>
    public static string DisplayName(string want) =>
        want == "@planks" ? "Planks" : want == "@log" ? "Log" : Get(want)?.Name ?? want;
}
