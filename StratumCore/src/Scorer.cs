/*
 * Tracks tiles cleared, spendable power, depth and lifetime power; power earned from matches
 * depends on group size and cascade level.
 */
using System.Collections.Generic;

namespace Stratum.Core;

public class Scorer
{
    public int TilesCleared { get; set; }
    public int PowerScore { get; set; }
    public int DepthScore { get; set; }
    /// <summary>
    /// SpendPower lowers only PowerScore, so this total never drops between resets.
    /// </summary>
    public int TotalPowerAcquired { get; set; }

    public void Reset()
    {
        TilesCleared = 0;
        PowerScore = 0;
        DepthScore = 0;
        TotalPowerAcquired = 0;
    }

    // Match Scoring
    public void ScoreMatches(List<HashSet<(int, int)>> matchGroups, int cascadeLevel)
    {
        foreach (var group in matchGroups)
        {
            int size = group.Count;
            TilesCleared += size;
            int power = CalcMatchPower(size, cascadeLevel);
            PowerScore += power;
            TotalPowerAcquired += power;
        }
    }

    // Add Power
    public void AddPower(int amount)
    {
        PowerScore += amount;
        TotalPowerAcquired += amount;
    }

    // Spend Power
    public void SpendPower(int amount) => PowerScore -= amount;

    public void RecordClears(int count) => TilesCleared += count;

    public void AddDepth(int rowsInjected) => DepthScore += rowsInjected;

    /// <summary>
    /// Each tile is worth 10, plus 10 per tile beyond three, all times the cascade level: a
    /// five-tile group at level 2 gives (50 + 20) × 2 = 140.
    /// </summary>
    public static int CalcMatchPower(int size, int cascadeLevel)
    {
        int basePower = size * 10;
        int bonus = size > 3
            ? 10 * (size - 3) : 0;
        return (basePower + bonus) * cascadeLevel;
    }
}
