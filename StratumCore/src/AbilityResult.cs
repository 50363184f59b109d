using System.Collections.Generic;

namespace Stratum.Core;

/// <summary>
/// What an ability did: the cells it changed, whether it went through, the depth it added, and
/// for Tremor the tiles it rolled.
/// </summary>
public class AbilityResult
{
    public List<(int Row, int Col)> AffectedCells { get; }
    public bool Success { get; }
    public int DepthDelta { get; }
    public List<TremorMove> TremorMoves { get; } = new();

    public AbilityResult(List<(int, int)> affectedCells, bool success, int depthDelta)
    {
        AffectedCells = affectedCells;
        Success = success;
        DepthDelta = depthDelta;
    }
}
