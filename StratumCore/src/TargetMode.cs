namespace Stratum.Core;

public enum TargetMode
{
    /// <summary>
    /// Abilities that run at once when armed, with no target.
    /// </summary>
    None,       // Tremor, Earthquake — immediate execution
    Tile,       // Dynamite — 1 tile target
    TwoTiles    // LuckyStrike — 2 tile target (swap)
}
