using System.Collections.Generic;

namespace Stratum.Core;

/// <summary>
/// Fixed settings for the match-3 rules: grid size, ability targets and costs, and the depths at
/// which new tile kinds join play.
/// </summary>
public static class GameConfig
{
    public const int GridRows = 8;
    public const int GridCols = 8;

    public static readonly Dictionary<AbilityType, TargetMode> AbilityTargets = new()
    {
        { AbilityType.Dynamite,     TargetMode.Tile },
        { AbilityType.Drill,        TargetMode.Tile },
        { AbilityType.Fracking,     TargetMode.Tile },
        { AbilityType.Tremor,       TargetMode.None },
        { AbilityType.LuckyStrike,  TargetMode.TwoTiles },
        { AbilityType.Earthquake,   TargetMode.None },
        { AbilityType.Metamorphism, TargetMode.TwoTiles },
    };

    // Power each ability costs before any use this game; AbilitySystem raises it per use.
    public static readonly Dictionary<AbilityType, int> AbilityBaseCosts = new()
    {
        { AbilityType.Dynamite,     60 },
        { AbilityType.Drill,        80 },
        { AbilityType.Fracking,     80 },
        { AbilityType.Tremor,       40 },
        { AbilityType.LuckyStrike,  50 },
        { AbilityType.Earthquake,   120 },
        { AbilityType.Metamorphism, 150 },
    };

    // Rows of depth an Earthquake adds.
    public const int EarthquakeDepth = 3;

    // Each depth reached unlocks one more tile kind, Type5 then Type6.
    public static readonly bool TileExpansionEnabled = true;
    public static readonly int[] TileExpansionDepths = { 10, 25 };

    public static readonly bool AllowSwapWithBlank = true;
}
