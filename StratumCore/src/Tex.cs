/*
 * Names each tile texture as a byte-sized enum whose implicit values run from zero in declaration
 * order, so each member's value is its position in the list.
 */
namespace Stratum.Core;

/// <summary>
/// Tile artwork, by atlas layer.
/// </summary>
public enum Tex : byte
{
    /// <summary>
    /// Values are implicit, so inserting or reordering a member renumbers every entry after it,
    /// while appending just before Count keeps existing values.
    /// </summary>
    Stone, Slate, Basalt, Bedrock, Dirt, GrassTop, GrassSide, Sand, Gravel,
    SandstoneSide, SandstoneTop, Snow, SnowSide, Ice, Water, Clay,
    OakLog, OakLogTop, OakLeaves, BirchLog, BirchLogTop, BirchLeaves, PineLog, PineLogTop, PineNeedles,
    CactusSide, CactusTop,
    OakPlanks, BirchPlanks, PinePlanks, Cobble, MossyCobble, StoneBricks, Glass,
    CoalOre, CopperOre, IronOre, GoldOre, SunstoneOre, Sunstone, Torch,
    TallGrass, RedFlower, YellowFlower, BlueFlower, DeadBush, Fern,
    BenchTop, BenchSide, FurnaceFront, FurnaceSide, FurnaceTop,
    CopperBlock, IronBlock, GoldBlock, ClayBricks, SlateTiles,
    ChestFront, ChestSide, ChestTop,
    BedHead, BedFoot, BedSide, BedEnd,
    WoolWhite, WoolGrey, WoolBlack, WoolBrown, WoolRed, WoolYellow, WoolGreen, WoolBlue,
    Lava, Obsidian,
    DoorLower, DoorUpper, Trapdoor, Ladder, IronBars, EnchantTop, EnchantSide,
    AnvilTop, AnvilSide,
    JadeOre, JadeBlock, Rail, RailCurve, BoosterRail,
    SparkOre, WireOff, WireOn, Lever, SparkTorchOn, SparkTorchOff, LampOff, LampOn, RepeaterOff, RepeaterOn,
    Portal, Cinderstone, Ash, CinderBricks, EmberOre,
    FarmlandDry, FarmlandWet, Wheat0, Wheat1, Wheat2, Wheat3,
    SaplingOak, SaplingBirch, SaplingPine, SugarCane, HayTop, HaySide,
    Satchel, EnchantBottom,
    /// <summary>
    /// Count stays last, so its value equals the number of textures above it; with a byte base it
    /// cannot exceed 255.
    /// </summary>
    Count,
}
