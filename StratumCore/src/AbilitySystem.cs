using System.Collections.Generic;

namespace Stratum.Core;

/// <summary>
/// Holds the armed ability and the two-click abilities' first picks, and prices each ability:
/// its base cost, raised by one base cost for every use this game.
/// </summary>
public class AbilitySystem
{
    private readonly Scorer _scorer;
    private readonly Dictionary<AbilityType, int> _useCounts = new();

    public AbilityType? ArmedAbility { get; private set; }
    public (int Row, int Col)? LuckyStrikeFirst { get; set; }
    public TileType? MetamorphismSourceType { get; set; }

    public AbilitySystem(Scorer scorer)
    {
        _scorer = scorer;
    }

    public void Arm(AbilityType ability)
    {
        Disarm();
        ArmedAbility = ability;
    }

    public void Disarm()
    {
        ArmedAbility = null;
        LuckyStrikeFirst = null;
        MetamorphismSourceType = null;
    }

    public int GetCost(AbilityType ability)
    {
        int baseCost = GameConfig.AbilityBaseCosts[ability];
        _useCounts.TryGetValue(ability, out int uses);
        return baseCost * (1 + uses);
    }

    public bool CanAfford(AbilityType ability) => _scorer.PowerScore >= GetCost(ability);

    public void SpendCost(AbilityType ability) => _scorer.SpendPower(GetCost(ability));

    public void RecordUse(AbilityType ability)
    {
        _useCounts.TryGetValue(ability, out int uses);
        _useCounts[ability] = uses + 1;
    }

    public void ResetUseCounts() => _useCounts.Clear();
}
