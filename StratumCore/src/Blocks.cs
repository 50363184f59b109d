/*
 * Builds the game's whole block table in the static constructor. Each block gets a byte id in
 * registration order, a BlockDef in Defs, a key in ByKey and Keys, and a slot in the creative
 * Palette unless it is removed again. Variant families take consecutive ids that share a BaseId:
 * facings, open and closed states, on and off pairs, slab halves, fluid levels and crop stages.
 * That layout lets Flip and Facing move between members by offset arithmetic. ConnectBoxes, Joins
 * and ShapeAt turn a connecting block and its four horizontal neighbours into the box list used
 * for fences, walls, panes and wire, and reuse cached lists per kind and mask.
 */
using System;
using System.Collections.Generic;

namespace Stratum.Core
{
    public static class Blocks
    {
        /// <summary>
        /// Air is id 0. The static constructor writes it straight into Defs rather than through
        /// Add, so it has no ByKey entry and no Palette slot, and Id and Get fall back to it.
        /// </summary>
        public const byte Air = 0;
        /// <summary>
        /// Indexed directly by byte id, so the 256 slots cover every possible id. Unregistered
        /// slots stay null, which is why Get and the fluid checks guard against null. Because _next
        /// is a byte, at most 255 blocks besides Air can be registered.
        /// </summary>
        public static readonly BlockDef[] Defs = new BlockDef[256];
        /// <summary>
        /// Maps every key registered through Add to its id, including variant keys such as
        /// "furnace_2" or "water_3"; Id reads it with Air as the fallback.
        /// </summary>
        public static readonly Dictionary<string, byte> ByKey =
            new Dictionary<string, byte>();
        /// <summary>
        /// Ids for the creative inventory, in registration order. Add appends every id, and hidden
        /// variants are taken out again with Palette.Remove, so usually only the first id of a
        /// family stays listed.
        /// </summary>
        public static readonly List<byte> Palette = new List<byte>();

        /// <summary>
        /// Each field holds the id assigned in the static constructor. For a family it is the first
        /// (base) id, and other members are reached as offsets from it.
        /// </summary>
        public static byte
            Bedrock, Stone, Slate, Basalt, Dirt, Grass, Sand, Gravel, Sandstone,
            Snow, SnowyGrass, Ice, Water, Clay, OakLog, OakLeaves, BirchLog, BirchLeaves,
            PineLog, PineNeedles, Cactus, OakPlanks, BirchPlanks, PinePlanks,
            Cobble, MossyCobble, StoneBricks, Glass, CoalOre, CopperOre, IronOre,
            GoldOre, SunstoneOre, Sunstone, Torch, TallGrass, RedFlower, YellowFlower,
            BlueFlower, DeadBush, Fern, Workbench, Furnace, CopperBlock, IronBlock,
            GoldBlock, ClayBricks, SlateTiles, Chest, Bed, Satchel, Lava, Obsidian,
            OakDoor, Trapdoor, Ladder, OakFence, FenceGate, CobbleWall, GlassPane, IronBars, Sign,
            WallSign, EnchantingTable, Anvil, JadeOre, JadeBlock, Rail, BoosterRail,
            SparkOre, SparkWire, Lever, Button, PressurePlate, SparkTorch, SparkLamp,
            Repeater, Portal, Cinderstone, Ash, CinderBricks, EmberOre, Farmland,
            FarmlandWet, Wheat, SaplingOak, SaplingBirch, SaplingPine, SugarCane,
            HayBale;

        /// <summary>
        /// Wheat takes this many consecutive ids, stages 0 to 3; only the last stage drops wheat.
        /// </summary>
        public const int WheatStages = 4;

        /// <summary>
        /// Filled near the end of the constructor. It has WaterReach + 1 slots, so the highest
        /// flowing level, 7, is a valid index.
        /// </summary>
        public static readonly byte[] WaterAt = new byte[8];   // 1..7, 0 is the source
        /// <summary>
        /// Same layout as WaterAt, with LavaReach + 1 slots: slot 0 is Lava and slots 1 to 3 its
        /// flowing ids.
        /// </summary>
        public static readonly byte[] LavaAt = new byte[4];    // 1..3
        public const int WaterReach = 7;
        public const int LavaReach = 3;

        /// <summary>
        /// The bottom-half id of each slab material; the matching top half is always that id plus
        /// one.
        /// </summary>
        public static readonly List<byte> Slabs = new List<byte>();
        /// <summary>
        /// First id of each four-facing stair family.
        /// </summary>
        public static readonly List<byte> Stairs = new List<byte>();

        /// <summary>
        /// Wool ids in the same order as WoolColours, so Wool[4] is the id of "red_wool".
        /// </summary>
        public static readonly byte[] Wool = new byte[8];
        public static readonly string[] WoolColours =
        {
            "white", "grey", "black", "brown", "red", "yellow", "green", "blue"
        };

        /// <summary>
        /// Next id to hand out. It starts at 1 because 0 is Air, and Count reads it.
        /// </summary>
        private static byte _next = 1;

        /// <summary>
        /// Reverse of ByKey, from id to key. Twin uses it to make the second member of an on/off
        /// pair drop its first member's key.
        /// </summary>
        public static readonly string[] Keys = new string[256];

        // Connected box lists, cached per connection kind and adjacency mask.
        private static readonly Box[][][] _connect = new Box[5][][];
        /// <summary>
        /// Horizontal neighbour offsets for sides 0 to 3: side 0 is +z, 1 is +x, 2 is -z and 3 is
        /// -x. Bit n of an adjacency mask and facing n both follow this order.
        /// </summary>
        private static readonly int[] DX = { 0, 1, 0, -1 };
        private static readonly int[] DZ = { 1, 0, -1, 0 };

        /// <summary>
        /// Shorthand for a block with one texture on all three face kinds.
        /// </summary>
        private static BlockDef Add(string key, string name, Tex all)
        {
            return Add(key, name, all, all, all);
        }

        /// <summary>
        /// Registers a new block and makes it its own BaseId. It takes the next id and records the
        /// def in Defs, ByKey, Keys and Palette. Every helper and family builder goes through here,
        /// so call order alone decides ids: moving a call renumbers every block registered after
        /// it.
        /// </summary>
        private static BlockDef Add(string key, string name, Tex top, Tex side, Tex bottom)
        {
            var d = new BlockDef { Id = _next++, Name = name, Top = top, Side = side, Bottom = bottom };
            d.BaseId = d.Id;
            Defs[d.Id] = d;
            ByKey[key] = d.Id;
            Palette.Add(d.Id);
            Keys[d.Id] = key;
            return d;
        }

        /// <summary>
        /// A cross-shaped, non-solid, see-through decoration that breaks at hardness 0 and can be
        /// overwritten by placement. Crops and saplings reuse it and then turn Replaceable off
        /// again.
        /// </summary>
        private static BlockDef Plant(string key, string name, Tex t, Sound s = Sound.Grass)
        {
            var b = Add(key, name, t);
            b.Shape = Shape.Cross; b.Solid = false; b.Opaque = false; b.Opacity = 0;
            b.Cutout = true; b.Sway = true; b.Hardness = 0; b.Sound = s; b.Replaceable = true;
            return b;
        }

        /// <summary>
        /// Swaying cutout foliage with an empty DropItem, so it drops no block of its own. Apples
        /// and saplings are attached later as bonus drops.
        /// </summary>
        private static BlockDef Leaves(string key, string name, Tex t)
        {
            var d = Add(key, name, t);
            d.Opaque = false; d.Opacity = 1; d.Cutout = true; d.Sway = true;
            d.Hardness = 0.3f; d.Sound = Sound.Leaves; d.DropItem = "";
            return d;
        }

        /// <summary>
        /// A block that needs a pickaxe of at least the given tier; the sound defaults to stone.
        /// </summary>
        private static BlockDef Rock(string key, string name, Tex t, float hard, int tier,
                                     Sound s = Sound.Stone)
        {
            var d = Add(key, name, t);
            d.Hardness = hard; d.Tool = Tool.Pickaxe; d.TierNeeded = tier; d.Sound = s;
            return d;
        }

        /// <summary>
        /// Runs top to bottom, and later steps read ids stored by earlier ones. Slabs and stairs
        /// copy hardness and tool from their whole block's def, and twins read their first member.
        /// So a block must be registered before anything refers to it.
        /// </summary>
        static Blocks()
        {
            // Built by hand: non-solid, replaceable and kept out of creative, with only its key
            // written to Keys.
            Defs[0] = new BlockDef { Id = 0, Name = "Air", Solid = false, Opaque = false, Opacity = 0, Replaceable = true, Creative = false };
            Keys[0] = "air";

            var d = Add("bedrock", "Bedrock", Tex.Bedrock);
            // Bedrock and the fluids are the only blocks given Hardness -1.
            d.Hardness = -1; d.Creative = true; Bedrock = d.Id;
            // Breaking stone yields the "cobble" key rather than stone itself.
            d = Rock("stone", "Stone", Tex.Stone, 1.5f, 1); d.DropItem = "cobble"; Stone = d.Id;
            Slate = Rock("slate", "Slate", Tex.Slate, 2.2f, 1).Id;
            Basalt = Rock("basalt", "Basalt", Tex.Basalt, 3f, 1).Id;
            d = Add("dirt", "Dirt", Tex.Dirt); d.Hardness = 0.5f; d.Tool = Tool.Shovel; d.Sound = Sound.Dirt; Dirt = d.Id;
            // Top, side and bottom textures differ. The block breaks into dirt, like snowy grass
            // below.
            d = Add("grass", "Grass", Tex.GrassTop, Tex.GrassSide, Tex.Dirt); d.Hardness = 0.6f; d.Tool = Tool.Shovel; d.Sound = Sound.Grass; d.DropItem = "dirt"; Grass = d.Id;
            d = Add("snowy_grass", "Snowy Grass", Tex.Snow, Tex.SnowSide, Tex.Dirt); d.Hardness = 0.6f; d.Tool = Tool.Shovel; d.Sound = Sound.Snow; d.DropItem = "dirt"; SnowyGrass = d.Id;
            d = Add("sand", "Sand", Tex.Sand); d.Hardness = 0.5f; d.Tool = Tool.Shovel; d.Sound = Sound.Sand; Sand = d.Id;
            // Gravel drops itself and has a 0.1 chance of flint as a bonus drop.
            d = Add("gravel", "Gravel", Tex.Gravel); d.Hardness = 0.6f; d.Tool = Tool.Shovel; d.Sound = Sound.Sand; d.Bonus = "flint"; d.BonusChance = 0.1f; Gravel = d.Id;
            d = Add("sandstone", "Sandstone", Tex.SandstoneTop, Tex.SandstoneSide, Tex.SandstoneTop); d.Hardness = 0.8f; d.Tool = Tool.Pickaxe; d.TierNeeded = 1; Sandstone = d.Id;
            d = Add("snow", "Snow", Tex.Snow); d.Hardness = 0.3f; d.Tool = Tool.Shovel; d.Sound = Sound.Snow; Snow = d.Id;
            // An empty DropItem, as on ice, glass and leaves, is kept as empty. Facings fills in
            // the family key only when DropItem is null.
            d = Add("ice", "Ice", Tex.Ice); d.Hardness = 0.5f; d.Tool = Tool.Pickaxe; d.Opaque = false; d.Opacity = 2; d.Sound = Sound.Glass; d.DropItem = ""; Ice = d.Id;
            // The water source. Its Fluid code is set further down, and it is the last id taken
            // out of the Palette.
            d = Add("water", "Water", Tex.Water); d.Shape = Shape.Liquid; d.Solid = false; d.Opaque = false; d.Opacity = 2; d.Hardness = -1; d.Replaceable = true; d.Creative = false; Water = d.Id;
            d = Add("clay", "Clay", Tex.Clay); d.Hardness = 0.6f; d.Tool = Tool.Shovel; d.Sound = Sound.Dirt; Clay = d.Id;
            d = Add("oak_log", "Oak Log", Tex.OakLogTop, Tex.OakLog, Tex.OakLogTop); d.Hardness = 2f; d.Tool = Tool.Axe; d.Sound = Sound.Wood; OakLog = d.Id;
            OakLeaves = Leaves("oak_leaves", "Oak Leaves", Tex.OakLeaves).Id;
                // OakLeaves keeps this apple bonus; the farming region later adds a sapling as its
                // second bonus.
                Defs[OakLeaves].Bonus = "apple"; Defs[OakLeaves].BonusChance = 0.06f;
            d = Add("birch_log", "Birch Log", Tex.BirchLogTop, Tex.BirchLog, Tex.BirchLogTop); d.Hardness = 2f; d.Tool = Tool.Axe; d.Sound = Sound.Wood; BirchLog = d.Id;
            BirchLeaves = Leaves("birch_leaves", "Birch Leaves", Tex.BirchLeaves).Id;
            d = Add("pine_log", "Pine Log", Tex.PineLogTop, Tex.PineLog, Tex.PineLogTop); d.Hardness = 2f; d.Tool = Tool.Axe; d.Sound = Sound.Wood; PineLog = d.Id;
            PineNeedles = Leaves("pine_needles", "Pine Needles", Tex.PineNeedles).Id;
            // Cactus sets no tool and is a non-opaque cutout block.
            d = Add("cactus", "Cactus", Tex.CactusTop, Tex.CactusSide, Tex.CactusTop); d.Hardness = 0.4f; d.Sound = Sound.Cloth; d.Opaque = false; d.Opacity = 1; d.Cutout = true; Cactus = d.Id;
            d = Add("oak_planks", "Oak Planks", Tex.OakPlanks); d.Hardness = 1.5f; d.Tool = Tool.Axe; d.Sound = Sound.Wood; OakPlanks = d.Id;
            d = Add("birch_planks", "Birch Planks", Tex.BirchPlanks); d.Hardness = 1.5f; d.Tool = Tool.Axe; d.Sound = Sound.Wood; BirchPlanks = d.Id;
            d = Add("pine_planks", "Pine Planks", Tex.PinePlanks); d.Hardness = 1.5f; d.Tool = Tool.Axe; d.Sound = Sound.Wood; PinePlanks = d.Id;
            Cobble = Rock("cobble", "Cobblestone", Tex.Cobble, 2f, 1, Sound.Stone).Id;
            MossyCobble = Rock("mossy_cobble", "Mossy Cobblestone", Tex.MossyCobble, 2f, 1, Sound.Stone).Id;
            StoneBricks = Rock("stone_bricks", "Stone Bricks", Tex.StoneBricks, 1.8f, 1, Sound.Stone).Id;
            ClayBricks = Rock("clay_bricks", "Clay Bricks", Tex.ClayBricks, 2f, 1, Sound.Stone).Id;
            SlateTiles = Rock("slate_tiles", "Slate Tiles", Tex.SlateTiles, 2f, 1, Sound.Stone).Id;
            d = Add("glass", "Glass", Tex.Glass); d.Hardness = 0.3f; d.Opaque = false; d.Opacity = 0; d.Cutout = true; d.Sound = Sound.Glass; d.DropItem = ""; Glass = d.Id;
            d = Rock("coal_ore", "Coal Ore", Tex.CoalOre, 3f, 1); d.DropItem = "coal"; CoalOre = d.Id;
            CopperOre = Rock("copper_ore", "Copper Ore", Tex.CopperOre, 3f, 2).Id;
            IronOre = Rock("iron_ore", "Iron Ore", Tex.IronOre, 3.5f, 3).Id;
            GoldOre = Rock("gold_ore", "Gold Ore", Tex.GoldOre, 3.5f, 4).Id;
            // Sunstone ore gives off light level 7 in the world and drops two shards instead of
            // itself.
            d = Rock("sunstone_ore", "Sunstone Ore", Tex.SunstoneOre, 4f, 4);
            d.Emit = 7;
            d.DropItem = "sunstone_shard"; d.DropCount = 2; SunstoneOre = d.Id;
            d = Add("sunstone", "Sunstone Lamp", Tex.Sunstone); d.Emit = 15; d.Hardness = 0.5f; d.Sound = Sound.Glass; Sunstone = d.Id;
            // A torch-shaped, non-solid light source at emit level 14.
            d = Add("torch", "Torch", Tex.Torch); d.Shape = Shape.Torch;
            d.Solid = false; d.Opaque = false; d.Opacity = 0; d.Emit = 14; d.Hardness = 0; d.Cutout = true;
            d.Sound = Sound.Wood; Torch = d.Id;
            TallGrass = Plant("tall_grass", "Tall Grass", Tex.TallGrass).Id;
                // These bonus values are overwritten in the farming region. Tall grass ends with
                // seeds at 0.125 as its Bonus and berries at 0.05 as Bonus2.
                Defs[TallGrass].DropItem = ""; Defs[TallGrass].Bonus = "berries"; Defs[TallGrass].BonusChance = 0.05f;
            RedFlower = Plant("red_flower", "Poppy", Tex.RedFlower).Id;
            YellowFlower = Plant("yellow_flower", "Buttercup", Tex.YellowFlower).Id;
            BlueFlower = Plant("blue_flower", "Cornflower", Tex.BlueFlower).Id;
            DeadBush = Plant("dead_bush", "Dry Shrub", Tex.DeadBush, Sound.Wood).Id;
                Defs[DeadBush].DropItem = "stick";
            Fern = Plant("fern", "Fern", Tex.Fern).Id;
                Defs[Fern].DropItem = "";
            d = Add("workbench", "Workbench", Tex.BenchTop, Tex.BenchSide, Tex.OakPlanks); d.Hardness = 2f; d.Tool = Tool.Axe; d.Sound = Sound.Wood; Workbench = d.Id;

            // One id per facing; the first keeps the family key.
            byte famFurnace = 0;
            // Four ids in a row, one per facing f. The first, keyed plain "furnace", is the only
            // one left in the Palette; the others drop it. famFurnace is set on the first pass
            // before BaseId is assigned, so all four share it, and furnace facing f is famFurnace
            // + f.
            for (byte f = 0; f < 4; f++)
            {
                // Keys run "furnace", "furnace_1", "furnace_2", "furnace_3".
                d = Add(f == 0 ? "furnace" : "furnace_" + f, "Furnace",
                        Tex.FurnaceTop, Tex.FurnaceSide, Tex.FurnaceTop);
                d.Front = Tex.FurnaceFront; d.HasFront = true; d.Facing = f;
                d.Hardness = 3f; d.Tool = Tool.Pickaxe; d.TierNeeded = 1;
                if (f == 0) famFurnace = d.Id;
                else
                {
                    d.Creative = false; Palette.Remove(d.Id);
                    d.DropItem = "furnace";
                }
                d.BaseId = famFurnace;
            }
            Furnace = famFurnace;
            CopperBlock = Rock("copper_block", "Block of Copper", Tex.CopperBlock, 4f, 2, Sound.Metal).Id;
            IronBlock = Rock("iron_block", "Block of Iron", Tex.IronBlock, 4f, 3, Sound.Metal).Id;
            GoldBlock = Rock("gold_block", "Block of Gold", Tex.GoldBlock, 4f, 3, Sound.Metal).Id;
            // Four facings with facing equal to the offset. HasFront lets Facing pick the one
            // turned toward the player. The single box is inset one pixel at each side and is 14
            // pixels high.
            Chest = Facings("chest", "Chest", 4, (dd, i) =>
            {
                dd.Shape = Shape.Boxes; dd.Opaque = false; dd.Opacity = 1; dd.Hardness = 2.5f;
                dd.Tool = Tool.Axe; dd.Sound = Sound.Wood; dd.Container = true;
                dd.Top = dd.Bottom = Tex.ChestTop; dd.Side = Tex.ChestSide;
                dd.Front = Tex.ChestFront; dd.HasFront = true;
                dd.Boxes = new[] { Box.Px(1, 0, 1, 15, 14, 15) };
            });

            // A bed is two halves, foot and head, in each of four facings.
            Bed = Facings("bed", "Bed", 8, (dd, i) =>
            {
                // Offset i = 2 × facing + half, with Variant 0 the foot and 1 the head. For
                // example, offset 5 is the head facing 2, and Flip(id, 1) swaps to the other half
                // of the same facing.
                int face = i / 2;
                dd.Variant = i % 2; dd.Facing = (byte)face;
                dd.Shape = Shape.Boxes; dd.Opaque = false; dd.Opacity = 1; dd.Hardness = 0.4f;
                dd.Sound = Sound.Cloth; dd.DropItem = "bed";
                dd.Top = dd.Variant == 1 ? Tex.BedHead : Tex.BedFoot;
                dd.Bottom = Tex.OakPlanks; dd.Side = Tex.BedSide;
                // Only the head carries the front texture, so Facing returns a foot id unchanged.
                dd.Front = Tex.BedEnd; dd.HasFront = dd.Variant == 1;
                // A mattress from 3 to 9 pixels high, plus four 2-pixel legs in the corners.
                dd.Boxes = new[] { Box.Px(0, 3, 0, 16, 9, 16), Box.Px(1, 0, 1, 3, 3, 3),
                                   Box.Px(13, 0, 1, 15, 3, 3), Box.Px(1, 0, 13, 3, 3, 15),
                                   Box.Px(13, 0, 13, 15, 3, 15) };
            }, i => i / 2);

            // Eight wool blocks whose textures are consecutive Tex values starting at WoolWhite.
            // The name capitalises the colour's first letter, so "red" becomes "Red Wool".
            for (int i = 0; i < 8; i++)
            {
                d = Add(WoolColours[i] + "_wool",
                        char.ToUpper(WoolColours[i][0]) + WoolColours[i].Substring(1) + " Wool",
                        (Tex)((int)Tex.WoolWhite + i));
                d.Hardness = 0.8f; d.Tool = Tool.Shears; d.Sound = Sound.Cloth; Wool[i] = d.Id;
            }

            // A container registered outside the creative inventory that drops nothing. It is
            // drawn as three stacked, narrowing boxes.
            d = Add("satchel", "Lost Satchel", Tex.Satchel);
            d.Shape = Shape.Boxes; d.Opaque = false; d.Opacity = 0; d.Hardness = 0.2f;
            d.Sound = Sound.Cloth; d.Container = true; d.Creative = false; d.DropItem = "";
            Palette.Remove(d.Id);
            d.Boxes = new[] { Box.Px(3, 0, 3, 13, 8, 13), Box.Px(5, 8, 5, 11, 10, 11),
                              Box.Px(6, 10, 6, 10, 12, 10) };
            Satchel = d.Id;

            // The lava source: light level 15, Opacity 1, hidden from the Palette.
            d = Add("lava", "Lava", Tex.Lava); d.Shape = Shape.Liquid; d.Solid = false;
            d.Opaque = false; d.Opacity = 1; d.Emit = 15; d.Hardness = -1; d.Replaceable = true; d.Creative = false;
            Palette.Remove(d.Id);
            Lava = d.Id;
            // Hardness 18 and tier 4 make obsidian the hardest breakable block registered here.
            d = Rock("obsidian", "Obsidian", Tex.Obsidian, 18f, 4); Obsidian = d.Id;
            // Each tuple gives the key prefix, display name, texture and the whole block's id. The
            // slab copies that block's hardness, tool, tier and sound.
            foreach (var f in new[] { ("oak", "Oak", Tex.OakPlanks, OakPlanks), ("birch", "Birch", Tex.BirchPlanks, BirchPlanks),
                     ("pine", "Pine", Tex.PinePlanks, PinePlanks), ("cobble", "Cobblestone", Tex.Cobble, Cobble),
                     ("stone", "Stone", Tex.Stone, Stone), ("stone_brick", "Stone Brick", Tex.StoneBricks, StoneBricks) })
            {
                var whole = Defs[f.Item4];
                // Two ids per material. Half 0 is the bottom slab: it is its own base, stays in
                // the Palette and is listed in Slabs. Half 1, the top slab, is registered right
                // after it, so its BaseId is its id minus 1 and it drops the bottom key, for
                // example "oak_slab_top" drops "oak_slab". Pair holds the whole block's id.
                for (int half = 0; half < 2; half++)
                {
                    d = Add(f.Item1 + (half == 0 ? "_slab" : "_slab_top"), f.Item2 + " Slab", f.Item3);
                    d.Shape = Shape.Boxes; d.Opaque = false; d.Opacity = 15;
                    d.Variant = half; d.Pair = f.Item4;
                    d.Hardness = whole.Hardness; d.Tool = whole.Tool; d.TierNeeded = whole.TierNeeded; d.Sound = whole.Sound;
                    d.Boxes = new[] { half == 0 ? Box.Px(0, 0, 0, 16, 8, 16) : Box.Px(0, 8, 0, 16, 16, 16) };
                    if (half == 0) { Slabs.Add(d.Id); d.BaseId = d.Id; }
                    else { d.BaseId = (byte)(d.Id - 1); d.DropItem = f.Item1 + "_slab"; d.Creative = false; Palette.Remove(d.Id); }
                }
            }

            // Stairs for five materials; plain stone gets none. Facings turns the two boxes, a
            // bottom slab and an upper back half from z 8 to 16, to each of four facings. Stairs
            // keeps the first id of each family.
            foreach (var f in new[] { ("oak", "Oak", Tex.OakPlanks, OakPlanks), ("birch", "Birch", Tex.BirchPlanks, BirchPlanks),
                     ("pine", "Pine", Tex.PinePlanks, PinePlanks), ("cobble", "Cobblestone", Tex.Cobble, Cobble),
                     ("stone_brick", "Stone Brick", Tex.StoneBricks, StoneBricks) })
            {
                var whole = Defs[f.Item4];
                Stairs.Add(Facings(f.Item1 + "_stairs", f.Item2 + " Stairs", 4, (dd, i) =>
                {
                    dd.Shape = Shape.Boxes; dd.Opaque = false; dd.Opacity = 15; dd.Top = dd.Side = dd.Bottom = f.Item3;
                    dd.Hardness = whole.Hardness; dd.Tool = whole.Tool; dd.TierNeeded = whole.TierNeeded; dd.Sound = whole.Sound;
                    dd.Boxes = new[] { Box.Px(0, 0, 0, 16, 8, 16), Box.Px(0, 8, 8, 16, 16, 16) };
                }));
            }
            // Sixteen ids, with facing = i / 4. Within a facing, bit 0 picks the upper or lower
            // texture and bit 1 picks whether the 3-pixel panel is thin in x or in z before
            // rotation. For example, offset 7 is facing 1, upper half, panel thin in x; Flip(id,
            // 2) switches the panel axis.
            OakDoor = Facings("oak_door", "Oak Door", 16, (dd, i) =>
            {
                bool ns = (i / 2) % 2 == 1;
                bool upper = i % 2 == 1;
                dd.Variant = i % 4;
                dd.Opens = true;
                dd.Shape = Shape.Boxes; dd.Opaque = false; dd.Opacity = 0; dd.Cutout = true;
                dd.Hardness = 3f; dd.Tool = Tool.Axe; dd.Sound = Sound.Wood;
                dd.Side = upper ? Tex.DoorUpper : Tex.DoorLower; dd.Top = dd.Bottom = Tex.OakPlanks;
                dd.FlatIcon = true;
                dd.Boxes = new[] { ns ? Box.Px(0, 0, 0, 3, 16, 16) : Box.Px(0, 0, 0, 16, 16, 3) };
            }, i => i / 4);
            // Facing is i / 2 and bit 0 is open. Open stands as a 3-pixel panel at the back (z 13
            // to 16); closed lies flat, 3 pixels high.
            Trapdoor = Facings("trapdoor", "Trapdoor", 8, (dd, i) =>
            {
                bool open = i % 2 == 1;
                dd.Variant = i % 2;
                dd.Opens = true;
                dd.Shape = Shape.Boxes; dd.Opaque = false; dd.Opacity = 0; dd.Cutout = true;
                dd.Hardness = 3f; dd.Tool = Tool.Axe; dd.Sound = Sound.Wood;
                dd.Top = dd.Bottom = dd.Side = Tex.Trapdoor;
                dd.Boxes = new[] { open ? Box.Px(0, 0, 13, 16, 16, 16) : Box.Px(0, 0, 0, 16, 3, 16) };
            }, i => i / 2);
            // A non-solid, climbable 2-pixel panel at the back of the cell, turned by facing.
            Ladder = Facings("ladder", "Ladder", 4, (dd, i) =>
            {
                dd.Shape = Shape.Boxes; dd.Solid = false; dd.Opaque = false; dd.Opacity = 0; dd.Cutout = true;
                dd.Climb = true; dd.FlatIcon = true;
                dd.Hardness = 0.4f; dd.Tool = Tool.Axe; dd.Sound = Sound.Wood;
                dd.Top = dd.Bottom = dd.Side = Tex.Ladder;
                dd.Boxes = new[] { Box.Px(0, 0, 14, 16, 16, 16) };
            });
            // Posts connect to their neighbours, so the box lists are per adjacency
            // mask — generated once and cached.
            d = Add("oak_fence", "Oak Fence", Tex.OakPlanks);
            // The stored box list is mask 0, a bare post. ShapeAt replaces it at run time
            // according to the neighbours.
            d.Shape = Shape.Boxes; d.Opaque = false; d.Opacity = 0; d.Connect = Connect.Fence;
            d.Tall = true;
            d.Hardness = 2f; d.Tool = Tool.Axe; d.Sound = Sound.Wood;
            d.Boxes = ConnectBoxes(Connect.Fence, 0);
            OakFence = d.Id;
            // Facing is i / 2 and bit 0 is open. Closed, the gate is two end posts, two rails and
            // a centre piece. Open, it keeps the posts and swings the rails to z 9 to 15, and Tall
            // is turned off.
            FenceGate = Facings("oak_fence_gate", "Oak Fence Gate", 8, (dd, i) =>
            {
                bool open = i % 2 == 1;
                dd.Variant = i % 2;
                dd.Opens = true;
                dd.Tall = !open;
                dd.Shape = Shape.Boxes; dd.Opaque = false; dd.Opacity = 0;
                dd.Hardness = 2f; dd.Tool = Tool.Axe; dd.Sound = Sound.Wood;
                dd.Side = dd.Top = dd.Bottom = Tex.OakPlanks;
                dd.Boxes = open ? new[] { Box.Px(0, 5, 7, 2, 16, 9), Box.Px(14, 5, 7, 16, 16, 9),
                                        Box.Px(0, 6, 9, 2, 15, 15), Box.Px(14, 6, 9, 16, 15, 15) }
                              : new[] { Box.Px(0, 5, 7, 2, 16, 9), Box.Px(14, 5, 7, 16, 16, 9),
                                        Box.Px(2, 6, 7, 14, 9, 9), Box.Px(2, 12, 7, 14, 15, 9),
                                        Box.Px(7, 9, 7, 9, 12, 9) };
            }, i => i / 2);
            // Walls use the Wall connection kind: a wider post with one lower, thicker arm per
            // joined side.
            d = Rock("cobble_wall", "Cobblestone Wall", Tex.Cobble, 2f, 1, Sound.Stone);
            d.Shape = Shape.Boxes; d.Opaque = false; d.Opacity = 0; d.Connect = Connect.Wall;
            d.Tall = true;
            d.Boxes = ConnectBoxes(Connect.Wall, 0);
            CobbleWall = d.Id;
            // Glass panes and iron bars share the Pane box lists, so they join each other through
            // the shared kind.
            d = Add("glass_pane", "Glass Pane", Tex.Glass);
            d.Shape = Shape.Boxes; d.Opaque = false; d.Opacity = 0; d.Cutout = true;
            d.Connect = Connect.Pane; d.Hardness = 0.3f; d.Sound = Sound.Glass; d.DropItem = "";
            d.Boxes = ConnectBoxes(Connect.Pane, 0);
            GlassPane = d.Id;
            d = Rock("iron_bars", "Iron Bars", Tex.IronBars, 3f, 1, Sound.Metal);
            d.Shape = Shape.Boxes; d.Opaque = false; d.Opacity = 0; d.Cutout = true;
            d.Connect = Connect.Pane;
            d.Boxes = ConnectBoxes(Connect.Pane, 0);
            IronBars = d.Id;

            // A sign on a post, or one nailed flat against a wall.
            Sign = Facings("sign", "Sign", 4, (dd, i) =>
            {
                // Post sign: a 2-pixel post up to 8 pixels high with a full-width board above it.
                dd.Shape = Shape.Boxes; dd.Solid = false; dd.Opaque = false; dd.Opacity = 0;
                dd.Hardness = 1f; dd.Tool = Tool.Axe; dd.Sound = Sound.Wood; dd.FlatIcon = true;
                dd.Top = dd.Bottom = dd.Side = Tex.OakPlanks;
                dd.Boxes = new[] { Box.Px(7, 0, 7, 9, 8, 9), Box.Px(0, 8, 7, 16, 16, 9) };
            });
            // Wall sign: one board against the back of the cell. It stays out of creative and
            // drops "sign", so breaking it gives the post sign's item.
            WallSign = Facings("wall_sign", "Sign", 4, (dd, i) =>
            {
                dd.Shape = Shape.Boxes; dd.Solid = false; dd.Opaque = false; dd.Opacity = 0;
                dd.Hardness = 1f; dd.Tool = Tool.Axe; dd.Sound = Sound.Wood; dd.DropItem = "sign";
                dd.Top = dd.Bottom = dd.Side = Tex.OakPlanks;
                dd.Boxes = new[] { Box.Px(0, 4, 14, 16, 12, 16) };
            });
            Defs[WallSign].Creative = false;
            Palette.Remove(WallSign);

            // Fluid 1 marks water and 2 marks lava for IsWater, IsLava and IsFluid. The sources
            // fill slot 0 of the level arrays.
            Defs[Water].Fluid = 1; WaterAt[0] = Water;
            Defs[Lava].Fluid = 2; LavaAt[0] = Lava;
            // Seven flowing water ids, "water_1" to "water_7", with Level 1 to 7. Each has BaseId
            // Water, so any water id maps back to its source.
            for (byte li = 1; li <= WaterReach; li++)
            {
                d = Add("water_" + li, "Water", Tex.Water);
                d.Shape = Shape.Liquid; d.Solid = false; d.Opaque = false; d.Opacity = 2;
                d.Hardness = -1; d.Replaceable = true; d.Creative = false;
                d.Fluid = 1; d.Level = li; d.BaseId = Water;
                Palette.Remove(d.Id);
                WaterAt[li] = d.Id;
            }
            // Three flowing lava ids, "lava_1" to "lava_3", with Level 1 to 3, all based on Lava
            // and emitting 15.
            for (byte li = 1; li <= LavaReach; li++)
            {
                d = Add("lava_" + li, "Lava", Tex.Lava);
                d.Shape = Shape.Liquid; d.Solid = false; d.Opaque = false; d.Opacity = 1;
                d.Emit = 15; d.Hardness = -1; d.Replaceable = true; d.Creative = false;
                d.Fluid = 2; d.Level = li; d.BaseId = Lava;
                Palette.Remove(d.Id);
                LavaAt[li] = d.Id;
            }

            #region Farming

            // Farmland: dry and wet, two ids.
            for (int v = 0; v < 2; v++)
            {
                // Two ids: dry farmland is the base and wet farmland points its BaseId at it. Both
                // are 15 pixels high and hidden from creative.
                d = Add(v == 0 ? "farmland" : "farmland_wet", "Farmland",
                        v == 0 ? Tex.FarmlandDry : Tex.FarmlandWet, Tex.Dirt, Tex.Dirt);
                d.Shape = Shape.Boxes; d.Opaque = false; d.Opacity = 15;
                d.Hardness = 0.6f; d.Tool = Tool.Shovel; d.Sound = Sound.Dirt;
                d.DropItem = "dirt";            // a broken plot reverts
                d.Boxes = new[] { Box.Px(0, 0, 0, 16, 15, 16) };
                d.Variant = v;
                d.Creative = false; Palette.Remove(d.Id);
                if (v == 0) Farmland = d.Id; else { FarmlandWet = d.Id; d.BaseId = Farmland; }
            }

            // Wheat stages 0-3.
            for (int st = 0; st < WheatStages; st++)
            {
                // Stage textures are consecutive Tex values from Wheat0. Stage 0 does not sway,
                // and every stage is marked Grows 1 and cannot be overwritten by placement.
                d = Plant("wheat_" + st, "Wheat", (Tex)((int)Tex.Wheat0 + st));
                d.Replaceable = false; d.Sway = st > 0; d.Grows = 1; d.Variant = st;
                d.Creative = false; Palette.Remove(d.Id);
                // Stages 0 to 2 drop seeds. Stage 3 drops wheat, one seed for certain, and a
                // second seed with chance 0.5.
                if (st < 3) d.DropItem = "seeds";       // green stalks drop seed
                else
                {
                    d.DropItem = "wheat"; d.Bonus = "seeds"; d.BonusChance = 1f;
                    d.Bonus2 = "seeds"; d.Bonus2Chance = 0.5f;
                }
                // Wheat is stage 0 and later stages point their BaseId at it, so stage n is Wheat
                // + n.
                if (st == 0) Wheat = d.Id; else d.BaseId = Wheat;
            }

            // Saplings are plants that are then made non-replaceable and given Grows 2; sugar cane
            // below gets Grows 3 and does not sway.
            SaplingOak = Plant("oak_sapling", "Oak Sapling", Tex.SaplingOak).Id;
            SaplingBirch = Plant("birch_sapling", "Birch Sapling", Tex.SaplingBirch).Id;
            SaplingPine = Plant("pine_sapling", "Pine Sapling", Tex.SaplingPine).Id;
            foreach (byte sap in new[] { SaplingOak, SaplingBirch, SaplingPine })
            { Defs[sap].Replaceable = false; Defs[sap].Grows = 2; }

            d = Plant("sugar_cane", "Sugar Cane", Tex.SugarCane);
            d.Replaceable = false; d.Sway = false; d.Grows = 3;
            SugarCane = d.Id;

            d = Add("hay_bale", "Hay Bale", Tex.HayTop, Tex.HaySide, Tex.HayTop);
            d.Hardness = 0.5f; d.Sound = Sound.Grass;
            HayBale = d.Id;

            // These replace the tall grass bonuses set earlier. The leaf blocks also gain a 0.05
            // chance of their own sapling as a second bonus.
            Defs[TallGrass].Bonus = "seeds"; Defs[TallGrass].BonusChance = 0.125f;   // 1 in 8
            Defs[TallGrass].Bonus2 = "berries"; Defs[TallGrass].Bonus2Chance = 0.05f;
            Defs[OakLeaves].Bonus2 = "oak_sapling"; Defs[OakLeaves].Bonus2Chance = 0.05f;
            Defs[BirchLeaves].Bonus2 = "birch_sapling"; Defs[BirchLeaves].Bonus2Chance = 0.05f;
            Defs[PineNeedles].Bonus2 = "pine_sapling"; Defs[PineNeedles].Bonus2Chance = 0.05f;
            #endregion Farming

            // Registered through Rock with tier 4, then lowered to tier 3; it drops "jade".
            d = Rock("jade_ore", "Jade Ore", Tex.JadeOre, 3.5f, 4, Sound.Stone);
            d.TierNeeded = 3; d.DropItem = "jade"; JadeOre = d.Id;
            d = Add("jade_block", "Block of Jade", Tex.JadeBlock);
            d.Hardness = 5; d.Tool = Tool.Pickaxe; d.TierNeeded = 1; d.Sound = Sound.Stone; JadeBlock = d.Id;

            #region Redstone

            // Rails: 0-1 straight, 2-5 the corners, 6-9 the slopes; boosters have
            // no corners.
            Rail = Facings("rail", "Rail", 10, (dd, i) => MakeRail(dd, i, false),
                           i => i < 2 ? i : (i < 6 ? i - 2 : i - 6));
            // Booster rails have six ids: offsets 0 and 1 are straight at facings 0 and 1, and
            // offsets 2 to 5 are slopes at facings 0 to 3.
            BoosterRail = Facings("booster_rail", "Booster Rail", 6,
                                  (dd, i) => MakeRail(dd, i, true),
                                  i => i < 2 ? i : i - 2);
            // Registers the second member of an on/off pair directly after its first, so its id is
            // first.Id + 1 and Flip(id, 1) moves between the two. It gets Variant 1, is hidden,
            // and drops the first member's key.
            BlockDef Twin(string key, string name, Tex all, BlockDef first)
            {
                var dd = Add(key, name, all);
                dd.BaseId = first.Id; dd.Variant = 1; dd.Creative = false; Palette.Remove(dd.Id);
                dd.DropItem = Keys[first.Id];
                return dd;
            }

            d = Rock("spark_ore", "Spark Ore", Tex.SparkOre, 3f, 3);
            d.DropItem = "spark"; d.DropCount = 4; d.Emit = 0; SparkOre = d.Id;
            // The false pass must run first. That sets SparkWire before Get(SparkWire) is read for
            // the twin; otherwise Get would return Air and the twin would be based on id 0.
            foreach (bool on in new[] { false, true })
            {
                d = on ? Twin("spark_wire_on", "Spark Wire", Tex.WireOn, Get(SparkWire))
                         : Add("spark_wire", "Spark Wire", Tex.WireOff);
                d.Shape = Shape.Boxes; d.Connect = Connect.Wire; d.Solid = false; d.Opaque = false; d.Opacity = 0;
                d.Cutout = true; d.Hardness = 0; d.Sound = Sound.Stone; d.DropItem = "spark";
                d.Creative = false; Palette.Remove(d.Id);
                d.FlatIcon = true;
                // A flat box 1/16 of a block high covering the whole cell.
                d.Boxes = new[] { new Box(0, 0, 0, 1, 0.0625f, 1f) };
                if (!on) SparkWire = d.Id;
            }
            // Four ids, but i / 2 yields facings 0 and 1 only. Bit 0 moves the handle box from z
            // 5–7 to z 9–11 above the shared foot.
            Lever = Facings("lever", "Lever", 4, (dd, i) =>
            {
                dd.Variant = i & 1;
                dd.Shape = Shape.Boxes; dd.Solid = false; dd.Opaque = false; dd.Opacity = 0;
                dd.Hardness = 0.5f; dd.Sound = Sound.Wood; dd.FlatIcon = true;
                dd.Top = dd.Side = dd.Bottom = Tex.Lever;
                dd.Boxes = new[] { Box.Px(5, 0, 4, 11, 3, 12),   // the foot
                                   (i & 1) == 1 ? Box.Px(7, 3, 9, 9, 11, 11)
                                                : Box.Px(7, 3, 5, 9, 11, 7) };
            }, i => i / 2);
            // Facings 0 to 3 come from i / 2. The Variant 1 box is one pixel shallower (z 15 to 16
            // instead of 14 to 16).
            Button = Facings("button", "Button", 8, (dd, i) =>
            {
                dd.Variant = i & 1;
                dd.Shape = Shape.Boxes; dd.Solid = false; dd.Opaque = false; dd.Opacity = 0;
                dd.Hardness = 0.5f; dd.Tool = Tool.Pickaxe; dd.Sound = Sound.Stone; dd.FlatIcon = true;
                dd.Top = dd.Side = dd.Bottom = Tex.Stone;
                dd.Boxes = new[] { (i & 1) == 1 ? Box.Px(5, 6, 15, 11, 10, 16)
                                                : Box.Px(5, 6, 14, 11, 10, 16) };
            }, i => i / 2);
            // The off plate is registered first. Its twin is half as tall, 1/32 of a block instead
            // of 1/16.
            foreach (bool on in new[] { false, true })
            {
                d = on ? Twin("pressure_plate_on", "Pressure Plate", Tex.Stone, Get(PressurePlate))
                       : Add("pressure_plate", "Pressure Plate", Tex.Stone);
                d.Shape = Shape.Boxes; d.Solid = false; d.Opaque = false; d.Opacity = 0;
                d.Hardness = 0.5f; d.Tool = Tool.Pickaxe; d.Sound = Sound.Stone;
                d.Boxes = new[] { new Box(0.0625f, 0, 0.0625f, 0.9375f, on ? 0.03125f : 0.0625f, 0.9375f) };
                if (!on) PressurePlate = d.Id;
            }
            // The lit torch comes first here, so SparkTorch is the lit id (emit 7) and SparkTorch
            // + 1 is the unlit twin (emit 0).
            foreach (bool lit in new[] { true, false })
            {
                d = lit ? Add("spark_torch", "Spark Torch", Tex.SparkTorchOn)
                        : Twin("spark_torch_off", "Spark Torch", Tex.SparkTorchOff, Get(SparkTorch));
                d.Shape = Shape.Torch; d.Solid = false; d.Opaque = false; d.Opacity = 0;
                d.Emit = (byte)(lit ? 7 : 0); d.Hardness = 0; d.Cutout = true; d.Sound = Sound.Wood;
                if (lit) SparkTorch = d.Id;
            }
            // The off lamp is the base. Its twin, SparkLamp + 1, emits 15.
            foreach (bool on in new[] { false, true })
            {
                d = on ? Twin("spark_lamp_on", "Spark Lamp", Tex.LampOn, Get(SparkLamp))
                       : Add("spark_lamp", "Spark Lamp", Tex.LampOff);
                d.Hardness = 0.3f; d.Sound = Sound.Glass; d.Emit = (byte)(on ? 15 : 0);
                if (!on) SparkLamp = d.Id;
            }
            // Facing is i / 2 and bit 0 switches to the on texture and a light level of 4. The box
            // list is a 2-pixel base with two small pegs.
            Repeater = Facings("repeater", "Repeater", 8, (dd, i) =>
            {
                dd.Variant = i & 1;
                dd.Shape = Shape.Boxes; dd.Solid = false; dd.Opaque = false; dd.Opacity = 0;
                dd.Hardness = 0; dd.Sound = Sound.Stone; dd.FlatIcon = true;
                dd.Top = (i & 1) == 1 ? Tex.RepeaterOn : Tex.RepeaterOff;
                dd.Bottom = dd.Side = Tex.Stone;
                dd.Boxes = new[] { Box.Px(0, 0, 0, 16, 2, 16), Box.Px(7, 2, 3, 9, 6, 5), Box.Px(7, 2, 9, 9, 6, 11) };
                if ((i & 1) == 1) dd.Emit = 4;
            }, i => i / 2);
            #endregion Redstone

            // Two ids: with no facing function the facings are 0 and 1, turning the 4-pixel-thick
            // panel (z 6 to 10) onto the other axis.
            Portal = Facings("ember_portal", "Ember Portal", 2, (dd, i) =>
            {
                dd.Shape = Shape.Boxes; dd.Solid = false; dd.Opaque = false; dd.Opacity = 0;
                dd.Emit = 11; dd.Hardness = 0; dd.Sound = Sound.Glass;
                dd.Top = dd.Side = dd.Bottom = Tex.Portal;
                dd.Creative = false; dd.DropItem = "";
                dd.FlatIcon = true;      // a thin panel, not a cube
                dd.Boxes = new[] { Box.Px(0, 0, 6, 16, 16, 10) };
            }, null);
            // Facings keeps the first member in the Palette, so the portal's first id is removed
            // here by hand.
            Palette.Remove(Portal);
            Defs[Portal].DropItem = "";

            d = Rock("cinderstone", "Cinderstone", Tex.Cinderstone, 0.5f, 1, Sound.Stone);
            Cinderstone = d.Id;
            d = Add("ash", "Ash", Tex.Ash); d.Hardness = 0.5f; d.Tool = Tool.Shovel; d.Sound = Sound.Sand;
            Ash = d.Id;
            d = Rock("cinder_bricks", "Cinder Bricks", Tex.CinderBricks, 2f, 1, Sound.Stone);
            CinderBricks = d.Id;
            // Ember ore breaks easily for a tier-1 pickaxe, glows at level 5 and drops two
            // "ember".
            d = Rock("ember_ore", "Ember Ore", Tex.EmberOre, 3f, 1, Sound.Stone);
            d.DropItem = "ember"; d.DropCount = 2; d.Emit = 5; EmberOre = d.Id;

            // Top, side and bottom textures differ. The block is 12 pixels high and emits light
            // level 7.
            d = Add("enchanting_table", "Enchanting Table", Tex.EnchantTop, Tex.EnchantSide, Tex.EnchantBottom);
            d.Shape = Shape.Boxes; d.Opaque = false; d.Opacity = 0;
            d.Hardness = 5f; d.Tool = Tool.Pickaxe; d.TierNeeded = 1; d.Sound = Sound.Stone;
            d.Emit = 7;
            d.Boxes = new[] { Box.Px(0, 0, 0, 16, 12, 16) };
            EnchantingTable = d.Id;
            // A base, a narrower waist and a full-length top, all turned per facing.
            Anvil = Facings("anvil", "Anvil", 4, (dd, i) =>
            {
                dd.Shape = Shape.Boxes; dd.Opaque = false; dd.Opacity = 1;
                dd.Hardness = 5f; dd.Tool = Tool.Pickaxe; dd.TierNeeded = 1; dd.Sound = Sound.Metal;
                dd.Top = Tex.AnvilTop; dd.Bottom = dd.Side = Tex.AnvilSide;
                dd.Boxes = new[] { Box.Px(2, 0, 2, 14, 4, 14), Box.Px(4, 4, 5, 12, 10, 11),
                                   Box.Px(0, 10, 3, 16, 16, 13) };
            });
            // Done last, after every fluid id is registered; from here the Palette holds no fluid
            // id.
            Palette.Remove(Water);
        }

        /// <summary>
        /// True for the source and all seven flowing ids, since each has Fluid 1. A null def,
        /// meaning an unregistered id, gives false.
        /// </summary>
        public static bool IsWater(byte id)
        {
            return Defs[id] != null && Defs[id].Fluid == 1;
        }

        public static bool IsLava(byte id)
        {
            return Defs[id] != null && Defs[id].Fluid == 2;
        }

        /// <summary>
        /// True for any water or lava id, and false for unregistered ids.
        /// </summary>
        public static bool IsFluid(byte id)
        {
            return Defs[id] != null && Defs[id].Fluid != 0;
        }

        // The boxes of a connecting block for one adjacency mask (bit n = side n).
        public static Box[] ConnectBoxes(Connect kind, int mask)
        {
            // Each connection kind gets its own 16-slot array, created on first use. Masking with
            // 15 keeps only the four side bits.
            int k = (int)kind;
            if (_connect[k] == null) _connect[k] = new Box[16][];
            // A cached array is handed to every caller with this kind and mask. Callers must not
            // change its elements, or every block sharing it changes too.
            var cached = _connect[k][mask & 15];
            if (cached != null) return cached;

            var boxes = new List<Box>();
            Box post, arm, rail = default(Box);
            bool hasRail = false;
            switch (kind)
            {
                case Connect.Fence:
                    post = Box.Px(6, 0, 6, 10, 16, 10);
                    arm = Box.Px(7, 6, 10, 9, 9, 16);
                    rail = Box.Px(7, 12, 10, 9, 15, 16);
                    hasRail = true;
                    break;
                case Connect.Wall:
                    post = Box.Px(4, 0, 4, 12, 16, 12);
                    arm = Box.Px(5, 0, 12, 11, 13, 16);
                    break;
                case Connect.Wire:
                    post = new Box(0.3125f, 0, 0.3125f, 0.6875f, 0.02f, 0.6875f);
                    arm = new Box(0.375f, 0, 0.6875f, 0.625f, 0.02f, 1f);
                    // A wire joined on one side runs straight through.
                    if ((mask & 15) == 1 || (mask & 15) == 4) mask |= 5;
                    if ((mask & 15) == 2 || (mask & 15) == 8) mask |= 10;
                    break;
                default:
                    post = Box.Px(7, 0, 7, 9, 16, 9);
                    arm = Box.Px(7, 0, 9, 9, 16, 16);
                    break;
            }
            boxes.Add(post);
            // One arm per set bit, turned from side 0 to that side; fences also add the upper
            // rail. A fence with mask 5 gets the post plus two arms and two rails, five boxes in
            // all.
            for (int side = 0; side < 4; side++)
            {
                if ((mask & (1 << side)) == 0) continue;
                boxes.Add(arm.Turn(side));
                if (hasRail) boxes.Add(rail.Turn(side));
            }
            // The result is stored under the mask after any wire widening.
            return _connect[k][mask & 15] = boxes.ToArray();
        }

        /// <summary>
        /// Decides whether a connecting block reaches toward a neighbour. Air never joins. Any
        /// block of the same Connect kind joins, and a fence also joins every fence gate id through
        /// BaseId. Otherwise only solid, opaque, cube-shaped blocks join, so a fence beside glass
        /// stays unjoined because glass is not opaque.
        /// </summary>
        public static bool Joins(BlockDef self, byte other)
        {
            if (other == Air) return false;
            var o = Get(other);
            if (o.Connect == self.Connect) return true;
            if (self.Connect == Connect.Fence && o.BaseId == FenceGate) return true;
            if (self.Connect == Connect.Pane && o.Connect == Connect.Pane) return true;
            return o.Shape == Shape.Cube && o.Solid && o.Opaque;
        }

        /// <summary>
        /// The get callback returns the id at a world position. Only the four horizontal neighbours
        /// at the same y are checked, setting bit n for side n. For example, a fence with fences at
        /// x+1 and x-1 gets mask 10 and boxes running along x.
        /// </summary>
        public static Box[] ShapeAt(Func<int, int, int, byte> get, int x, int y, int z, BlockDef d)
        {
            if (d.Connect == Connect.None) return d.Boxes;
            // Wire always gets the same full flat box here, whatever its neighbours.
            if (d.Connect == Connect.Wire) return new[] { new Box(0, 0, 0, 1, 0.0625f, 1) };
            int mask = 0;
            for (int side = 0; side < 4; side++)
                if (Joins(d, get(x + DX[side], y, z + DZ[side])))
                    mask |= 1 << side;
            return ConnectBoxes(d.Connect, mask);
        }

        // Registers `count` consecutive ids for one block family; the first keeps the
        // key and the creative slot, the rest drop the family unless told otherwise.
        private static byte Facings(string key, string name, int count, Action<BlockDef, int> make,
                                    Func<int, int> facingOf = null)
        {
            // Every member starts with oak planks on all faces; make sets the real textures.
            byte first = 0;
            for (int i = 0; i < count; i++)
            {
                var d = Add(i == 0 ? key : key + "_" + i, name, Tex.OakPlanks);
                if (i == 0) first = d.Id;
                else
                {
                    d.Creative = false; Palette.Remove(d.Id);
                    // The family key is set as a default drop before make runs, so a callback can
                    // replace it. It is checked again afterwards in case make left it null. An
                    // empty string is kept as set.
                    if (d.DropItem == null) d.DropItem = key;
                }
                d.BaseId = first;
                // Without facingOf the facing is the offset itself. Masking with 3 keeps any
                // result in 0 to 3.
                int facing = facingOf != null ? facingOf(i) : i;
                d.Facing = (byte)(facing & 3);
                make(d, i);
                if (i != 0 && d.DropItem == null) d.DropItem = key;
                // Boxes are authored for facing 0 and turned in place by this member's facing
                // after make. Every callback builds a fresh array, so no other member is touched.
                if (d.Boxes != null)
                    for (int b = 0; b < d.Boxes.Length; b++)
                        d.Boxes[b] = d.Boxes[b].Turn(d.Facing);
            }
            return first;
        }

        /// <summary>
        /// Never returns null: unregistered ids read as the Air def.
        /// </summary>
        public static BlockDef Get(byte id)
        {
            return Defs[id] ?? Defs[Air];
        }

        /// <summary>
        /// XORs the id's offset within its family with bit. For example, for a trapdoor with base
        /// B, id B + 4 (facing 2, closed) gives 4 ^ 1 = 5, so B + 5, the open state. The result
        /// stays in the family only while the XORed offset is below the family's size.
        /// </summary>
        public static byte Flip(byte id, int bit)
        {
            int baseId = Get(id).BaseId;
            return (byte)(baseId + ((id - baseId) ^ bit));
        }

        /// <summary>
        /// Any key not registered with Add, "air" included, returns Air.
        /// </summary>
        public static byte Id(string key)
        {
            byte id;
            return ByKey.TryGetValue(key, out id) ? id : Air;
        }

        /// <summary>
        /// Ids 0 to _next − 1 are in use, so Count is the number of ids including Air.
        /// </summary>
        public static int Count
        {
            get { return _next; }
        }

        // The variant of a fronted block that faces back toward the viewer.
        public static byte Facing(byte id, float lookX, float lookZ)
        {
            // Blocks without a front come back unchanged. Otherwise the dominant look axis picks
            // the face pointing back at the viewer. For example, lookX 0.8 and lookZ −0.3 give
            // face 3 (−x), so the result is BaseId + 3. Equal magnitudes fall to the z branch.
            // This needs member BaseId + n to face n, as in the furnace and chest families.
            var d = Get(id);
            if (!d.HasFront) return id;
            int face;
            if (Math.Abs(lookX) > Math.Abs(lookZ)) face = lookX > 0 ? 3 : 1;
            else face = lookZ > 0 ? 2 : 0;
            return (byte)(d.BaseId + face);
        }

        /// <summary>
        /// Shared builder for plain and booster rails. The offset i decides whether the rail is
        /// flat or sloped, and plain rails at offsets 2 to 5 use the curve texture.
        /// </summary>
        internal static void MakeRail(BlockDef d, int i, bool booster)
        {
            d.Shape = Shape.Boxes; d.Solid = false; d.Opaque = false; d.Opacity = 0;
            d.Cutout = true; d.FlatIcon = true;
            d.Hardness = 0.7f; d.Tool = Tool.Pickaxe; d.Sound = Sound.Metal;
            bool grade = booster ? i >= 2 : i >= 6;
            bool curve = !booster && i >= 2 && i < 6;
            d.Top = d.Bottom = d.Side = booster ? Tex.BoosterRail : (curve ? Tex.RailCurve : Tex.Rail);
            // Flat rails are a single 1-pixel plate.
            if (!grade)
            { d.Boxes = new[] { Box.Px(0, 0, 0, 16, 1, 16) }; return; }
            // Slopes are four 1-pixel treads, each a quarter block deep, rising 4 pixels per step
            // toward +z before Facings turns them.
            d.Boxes = new[] { Box.Px(0, 0, 0, 16, 1, 4), Box.Px(0, 4, 4, 16, 5, 8),
                              Box.Px(0, 8, 8, 16, 9, 12), Box.Px(0, 12, 12, 16, 13, 16) };
        }
    }
}
