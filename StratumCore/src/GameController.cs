/*
 * Runs one game over a board, a scorer and an ability system. A swap is kept only if it creates a
 * match. Each accepted swap or ability then resolves a cascade: find matches, score and remove
 * them, apply gravity, inject rows, and repeat with a higher cascade level until nothing matches.
 * After that, game over is checked. The *ForAnimation and *NoResolve methods change the board but
 * skip resolution, so the caller must drive ResolveOneStep, RunGravityAndInject and CheckGameOver
 * itself. Events fire at each stage for display code.
 */
using System;
using System.Collections.Generic;

namespace Stratum.Core;

public class GameController
{
    /// <summary>
    /// Position in GameConfig.TileExpansionDepths of the next depth threshold not yet reached; it
    /// is reset to 0 together with ActiveTileTypes back to 5 so the two stay in step.
    /// </summary>
    private int _expansionIndex;

    public Board Board { get; private set; }
    public Scorer Scorer { get; }
    public AbilitySystem AbilitySystem { get; }
    /// <summary>
    /// First tile of a pending swap; null when nothing is selected.
    /// </summary>
    public (int Row, int Col)? Selected { get; private set; }

    public void Deselect() => Selected = null;
    public bool IsGameOver { get; private set; }
    /// <summary>
    /// Number of tile types passed to RowInjectionCycle; it starts at 5 and only CheckTileExpansion
    /// raises it.
    /// </summary>
    public int ActiveTileTypes { get; set; }

    // Events
    public event Action<List<HashSet<(int, int)>>, int>? OnMatchesCleared;
    public event Action<int>? OnRowInjected;
    public event Action? OnGravityApplied;
    public event Action<AbilityResult>? OnAbilityExecuted;
    public event Action? OnGameOver;

    public GameController() : this(new Random()) { }

    /// <summary>
    /// Restart builds its new board from Board.Rng, so a seeded Random passed here keeps later
    /// boards reproducible too.
    /// </summary>
    public GameController(Random rng)
    {
        Board = new Board(rng);
        Scorer = new Scorer();
        AbilitySystem = new AbilitySystem(Scorer);
        ActiveTileTypes = 5;
        _expansionIndex = 0;
        InitBoard();
    }

    /// <summary>
    /// Refills until Match.HasAnyMatch is false, so play never starts with a ready-made cascade.
    /// </summary>
    private void InitBoard()
    {
        do
        {
            Board.FillRandom();
        } while (Match.HasAnyMatch(Board));
    }

    public void Restart()
    {
        // Reuses the old board's Random instead of creating one, keeping a seeded game
        // deterministic across restarts.
        Board = new Board(Board.Rng);
        Scorer.Reset();
        Selected = null;
        IsGameOver = false;
        AbilitySystem.Disarm();
        AbilitySystem.ResetUseCounts();
        ActiveTileTypes = 5;
        _expansionIndex = 0;
        InitBoard();
    }

    // Swap Logic — select, adjacency, do swap, check match or revert
    public void Select(int row, int col)
    {
        if (IsGameOver) return;

        // Tapping an empty cell cancels any selection rather than selecting it.
        if (Board.Get(row, col) == TileType.Empty)
        {
            Selected = null;
            return;
        }

        if (Selected == null)
        {
            Selected = (row, col);
            return;
        }

        var (r1, c1) = Selected.Value;
        // Manhattan distance 1 means an orthogonal neighbour: from (2,3), tapping (2,4) gives
        // 0+1=1 and swaps, while (3,4) gives 2, so the tap becomes the new selection instead.
        if (Math.Abs(r1 - row) + Math.Abs(c1 - col) == 1)
        {
            TrySwap(r1, c1, row, col);
            return;
        }
        Selected = (row, col);
    }

    /// <summary>
    /// The swap is tentative: it stays only if it produces a match, otherwise the second Swap puts
    /// both tiles back; the selection is cleared either way.
    /// </summary>
    private void TrySwap(int r1, int c1, int r2, int c2)
    {
        Board.Swap(r1, c1, r2, c2);
        if (Match.HasAnyMatch(Board))
        {
            Selected = null;
            // The cascade starts at level 1, and game over is checked only after the board has
            // fully settled.
            Resolve(1);  // cascade 1
            CheckGameOver();
        }
        else
        {
            Board.Swap(r1, c1, r2, c2);
            Selected = null;
        }
    }

    // For animation - returns whether swap was valid and would match
    public bool TrySwapForAnimation(int r1, int c1, int r2, int c2)
    {
        // Leaves the board swapped with its matches still in place; on true the caller must run
        // ResolveOneStep in a loop and then CheckGameOver.
        Board.Swap(r1, c1, r2, c2);
        if (Match.HasAnyMatch(Board))
        {
            Selected = null;
            // Don't resolve yet - keep both swapped for animation
            return true;
        }
        else
        {
            // Revert
            Board.Swap(r1, c1, r2, c2);
            Selected = null;
            return false;
        }
    }

    // Allow swapping when one tile is empty (space) for certain abilities
    public bool TrySwapWithBlankForAnimation(int r1, int c1, int r2, int c2)
    {
        // If both cells or neither cell is empty (t1Empty == t2Empty), the method returns false
        // without touching the board or the selection.
        bool t1Empty = Board.Get(r1, c1) == TileType.Empty;
        bool t2Empty = Board.Get(r2, c2) == TileType.Empty;

        // Only allow one empty
        if (t1Empty == t2Empty) return false;

        Board.Swap(r1, c1, r2, c2);
        if (Match.HasAnyMatch(Board))
        {
            Selected = null;
            return true;
        }
        Board.Swap(r1, c1, r2, c2);
        Selected = null;
        return false;
    }

    // Match Detection — delegated to Match class
    public List<HashSet<(int, int)>> FindCurrentMatches() => Match.FindMatches(Board);

    // Clear Matches — score and remove tiles
    public void ClearMatches(List<HashSet<(int, int)>> matches, int cascadeLevel)
    {
        // Scoring reads the match groups before removal; the groups are then flattened into one
        // set so RemoveTiles runs once.
        Scorer.ScoreMatches(matches, cascadeLevel);
        var all = new HashSet<(int, int)>();
        foreach (var m in matches) all.UnionWith(m);
        // Raised before RemoveTiles, so handlers still see the matched tiles on the board.
        OnMatchesCleared?.Invoke(matches, cascadeLevel);
        Board.RemoveTiles(all);
    }

    // Gravity & Inject — apply gravity, update depth, check expansion, return injection positions for animation
    public List<(int Row, int Col)> RunGravityAndInject()
    {
        // Gravity runs before injection. Depth grows by the number of rows injected, and expansion
        // is checked afterwards, so a newly unlocked tile type first appears in the next
        // injection.
        Board.ApplyGravity();
        OnGravityApplied?.Invoke();
        var injections = Board.RowInjectionCycle(ActiveTileTypes);
        Scorer.AddDepth(injections);
        CheckTileExpansion();
        var injectedPositions = new List<(int Row, int Col)>();
        if (injections > 0)
        {
            int rows = GameConfig.GridRows, cols = GameConfig.GridCols;
            // The injected rows are taken to be the bottom `injections` rows: with 10 rows and 2
            // injections, rows 8 and 9 are scanned and their non-empty cells are returned.
            for (int r = rows - injections; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    if (Board.Get(r, c) != TileType.Empty)
                        injectedPositions.Add((r, c));
            OnRowInjected?.Invoke(injections);
        }
        return injectedPositions;
    }

    // Resolve Loop — step by step cascade
    // Returns true if matches were cleared in this step
    public bool ResolveOneStep(int cascadeLevel)
    {
        // With no matches it returns false and leaves the board unchanged, which ends the loop in
        // Resolve.
        var matches = FindCurrentMatches();
        if (matches.Count == 0) return false;
        ClearMatches(matches, cascadeLevel);
        RunGravityAndInject();
        return true;
    }

    // Process entire cascade without animation
    public void Resolve(int cascadeLevel)
    {
        // The level rises by one per cleared step, and it multiplies power in
        // Scorer.CalcMatchPower: the first clear counts x1, the next x2, and so on.
        while (ResolveOneStep(cascadeLevel))
            cascadeLevel++;
    }

    // Arm / Fire
    public bool ArmAbility(AbilityType ability)
    {
        // Returns true only when an immediate ability has actually run; toggling off, failing to
        // afford, or arming a targeted ability all return false.
        if (IsGameOver) return false;
        // Choosing the ability that is already armed disarms it.
        if (AbilitySystem.ArmedAbility == ability)
        {
            AbilitySystem.Disarm();
            return false;
        }
        if (!AbilitySystem.CanAfford(ability)) return false;
        // Abilities with TargetMode.None run at once: cost is spent, the use is recorded and the
        // system is disarmed before the effect is applied.
        if (GameConfig.AbilityTargets[ability] == TargetMode.None)
        {
            // Immediate ability (tremor / earthquake)
            AbilitySystem.SpendCost(ability);
            AbilitySystem.RecordUse(ability);
            AbilitySystem.Disarm();
            Selected = null;
            AbilityResult result;
            if (ability == AbilityType.Tremor)
            {
                result = Abilities.Tremor(Board);
                Scorer.RecordClears(result.AffectedCells.Count);
            }
            else if (ability == AbilityType.Earthquake)
            {
                result = Abilities.Earthquake(Board);
                Scorer.RecordClears(result.AffectedCells.Count);
                // Only Earthquake adds its DepthDelta to the depth score.
                Scorer.AddDepth(result.DepthDelta);
            }
            else return false;
            OnAbilityExecuted?.Invoke(result);
            ResolveAfterAbility();
            return true;
        }
        // Targeted abilities are only stored here; a later FireAbilityAt call consumes them.
        AbilitySystem.Arm(ability);
        Selected = null;
        return false;
    }

    public void FireAbilityAt(int row, int col)
    {
        if (AbilitySystem.ArmedAbility == null) return;
        var type = AbilitySystem.ArmedAbility.Value;

        // Dynamite, Drill and Fracking share one sequence: pay, record, apply, count cleared
        // cells, disarm, notify, then ResolveAfterAbility. Drill uses only the column and Fracking
        // only the row.
        if (type == AbilityType.Dynamite)
        {
            AbilitySystem.SpendCost(type);
            AbilitySystem.RecordUse(type);
            var result = Abilities.Dynamite(Board, row, col);
            Scorer.RecordClears(result.AffectedCells.Count);
            AbilitySystem.Disarm();
            OnAbilityExecuted?.Invoke(result);
            ResolveAfterAbility();
        }
        else if (type == AbilityType.Drill)
        {
            AbilitySystem.SpendCost(type);
            AbilitySystem.RecordUse(type);
            var result = Abilities.Drill(Board, col);
            Scorer.RecordClears(result.AffectedCells.Count);
            AbilitySystem.Disarm();
            OnAbilityExecuted?.Invoke(result);
            ResolveAfterAbility();
        }
        else if (type == AbilityType.Fracking)
        {
            AbilitySystem.SpendCost(type);
            AbilitySystem.RecordUse(type);
            var result = Abilities.Fracking(Board, row);
            Scorer.RecordClears(result.AffectedCells.Count);
            AbilitySystem.Disarm();
            OnAbilityExecuted?.Invoke(result);
            ResolveAfterAbility();
        }
        else if (type == AbilityType.LuckyStrike)
        {
            // LuckyStrike takes two taps: the first stores a cell, the same cell again cancels it,
            // and a different cell attempts the swap. Cost is paid only when Abilities.LuckyStrike
            // returns true; otherwise the pick is cleared but the ability stays armed.
            if (AbilitySystem.LuckyStrikeFirst == null)
            {
                AbilitySystem.LuckyStrikeFirst = (row, col);
                return;
            }
            var (r1, c1) = AbilitySystem.LuckyStrikeFirst.Value;
            if (r1 == row && c1 == col)
            {
                AbilitySystem.LuckyStrikeFirst = null;
                return;
            }
            if (Abilities.LuckyStrike(Board, r1, c1, row, col))
            {
                AbilitySystem.SpendCost(type);
                AbilitySystem.RecordUse(type);
                AbilitySystem.Disarm();
                // Success goes straight to Resolve rather than ResolveAfterAbility, so no gravity
                // or injection runs first, and OnAbilityExecuted is not raised.
                Resolve(1);
                CheckGameOver();
            }
            else
            {
                AbilitySystem.LuckyStrikeFirst = null;
            }
        }
        else if (type == AbilityType.Metamorphism)
        {
            // Empty cells are ignored at both steps. The first tap records a source tile type, a
            // tap on the same type is ignored, and a tap on a different type executes the ability.
            var tile = Board.Get(row, col);
            if (tile == TileType.Empty) return;

            if (AbilitySystem.MetamorphismSourceType == null)
            {
                AbilitySystem.MetamorphismSourceType = tile;
                return;
            }
            if (tile == AbilitySystem.MetamorphismSourceType.Value) return;

            AbilitySystem.SpendCost(type);
            AbilitySystem.RecordUse(type);
            var result = Abilities.Metamorphism(Board, AbilitySystem.MetamorphismSourceType.Value, tile);
            Scorer.RecordClears(result.AffectedCells.Count);
            AbilitySystem.Disarm();
            OnAbilityExecuted?.Invoke(result);
            ResolveAfterAbility();
        }
    }

    // For animation - arm immediate abilities without ResolveAfterAbility
    // Returns ability result for animation, but doesn't trigger resolution
    public AbilityResult? ArmImmediateAbilityNoResolve(AbilityType ability)
    {
        // Unlike ArmAbility, this neither toggles nor arms targeted abilities. It returns null
        // instead, and the caller must apply gravity, injection, resolution and the game-over
        // check afterwards.
        if (IsGameOver) return null;
        if (!AbilitySystem.CanAfford(ability)) return null;
        if (GameConfig.AbilityTargets[ability] != TargetMode.None) return null;

        AbilitySystem.SpendCost(ability);
        AbilitySystem.RecordUse(ability);
        AbilitySystem.Disarm();
        Selected = null;
        AbilityResult result;
        if (ability == AbilityType.Tremor)
        {
            result = Abilities.Tremor(Board);
            Scorer.RecordClears(result.AffectedCells.Count);
        }
        else if (ability == AbilityType.Earthquake)
        {
            result = Abilities.Earthquake(Board);
            Scorer.RecordClears(result.AffectedCells.Count);
            Scorer.AddDepth(result.DepthDelta);
        }
        else return null;
        OnAbilityExecuted?.Invoke(result);
        return result;
    }

    // For animation - fire targeted ability and return result without resolving
    public AbilityResult? FireTargetedAbilityNoResolve(int row, int col)
    {
        // Mirrors FireAbilityAt but returns the result unresolved; it returns null on intermediate
        // taps, ignored taps and a failed LuckyStrike.
        if (AbilitySystem.ArmedAbility == null) return null;
        var type = AbilitySystem.ArmedAbility.Value;

        if (type == AbilityType.Dynamite)
        {
            AbilitySystem.SpendCost(type);
            AbilitySystem.RecordUse(type);
            var result = Abilities.Dynamite(Board, row, col);
            Scorer.RecordClears(result.AffectedCells.Count);
            AbilitySystem.Disarm();
            OnAbilityExecuted?.Invoke(result);
            return result;
        }
        else if (type == AbilityType.Drill)
        {
            AbilitySystem.SpendCost(type);
            AbilitySystem.RecordUse(type);
            var result = Abilities.Drill(Board, col);
            Scorer.RecordClears(result.AffectedCells.Count);
            AbilitySystem.Disarm();
            OnAbilityExecuted?.Invoke(result);
            return result;
        }
        else if (type == AbilityType.Fracking)
        {
            AbilitySystem.SpendCost(type);
            AbilitySystem.RecordUse(type);
            var result = Abilities.Fracking(Board, row);
            Scorer.RecordClears(result.AffectedCells.Count);
            AbilitySystem.Disarm();
            OnAbilityExecuted?.Invoke(result);
            return result;
        }
        else if (type == AbilityType.LuckyStrike)
        {
            if (AbilitySystem.LuckyStrikeFirst == null)
            {
                AbilitySystem.LuckyStrikeFirst = (row, col);
                return null;
            }
            var (r1, c1) = AbilitySystem.LuckyStrikeFirst.Value;
            if (r1 == row && c1 == col)
            {
                AbilitySystem.LuckyStrikeFirst = null;
                return null;
            }
            if (Abilities.LuckyStrike(Board, r1, c1, row, col))
            {
                AbilitySystem.SpendCost(type);
                AbilitySystem.RecordUse(type);
                AbilitySystem.Disarm();
                // Abilities.LuckyStrike yields only a bool, so the result is built here from the
                // two swapped cells; OnAbilityExecuted is not raised for this case.
                return new AbilityResult(new List<(int, int)> { (r1, c1), (row, col) }, true, 0);
            }
            else
            {
                AbilitySystem.LuckyStrikeFirst = null;
            }
        }
        else if (type == AbilityType.Metamorphism)
        {
            var tile = Board.Get(row, col);
            if (tile == TileType.Empty) return null;

            if (AbilitySystem.MetamorphismSourceType == null)
            {
                AbilitySystem.MetamorphismSourceType = tile;
                return null;
            }
            if (tile == AbilitySystem.MetamorphismSourceType.Value) return null;

            AbilitySystem.SpendCost(type);
            AbilitySystem.RecordUse(type);
            var result = Abilities.Metamorphism(Board, AbilitySystem.MetamorphismSourceType.Value, tile);
            Scorer.RecordClears(result.AffectedCells.Count);
            AbilitySystem.Disarm();
            OnAbilityExecuted?.Invoke(result);
            return result;
        }
        return null;
    }

    // Tile Expansion
    public void CheckTileExpansion()
    {
        if (!GameConfig.TileExpansionEnabled) return;
        var depths = GameConfig.TileExpansionDepths;
        // The while loop can pass several thresholds in one call. With depths {20, 50}, DepthScore
        // 55 and 5 types, the cap is min(7, 8) = 7, and both steps run, giving 7 types and index
        // 2.
        int allowed = Math.Min(5 + depths.Length, 8);
        while (_expansionIndex < depths.Length && Scorer.DepthScore >= depths[_expansionIndex] && ActiveTileTypes < allowed)
        {
            ActiveTileTypes++;
            _expansionIndex++;
        }
    }

    // Game Over Check
    public void CheckGameOver()
    {
        // The game ends only if the board has no valid move and no ability costs at most the
        // current PowerScore; Match.FindMatches is passed in as the board's match test.
        if (Board.HasValidMoves(Match.FindMatches)) return;
        foreach (AbilityType a in Enum.GetValues(typeof(AbilityType)))
        {
            if (AbilitySystem.GetCost(a) <= Scorer.PowerScore) return;
        }
        IsGameOver = true;
        OnGameOver?.Invoke();
    }

    // 장착 중인 어빌리티 취소
    public void DisarmAbility()
    {
        AbilitySystem.Disarm();
    }

    // Helpers
    private void ResolveAfterAbility()
    {
        // An ability can leave holes, so gravity and injection run before matching starts; unlike
        // RunGravityAndInject, this path does not raise OnGravityApplied.
        Board.ApplyGravity();
        var injections = Board.RowInjectionCycle(ActiveTileTypes);
        Scorer.AddDepth(injections);
        CheckTileExpansion();
        if (injections > 0) OnRowInjected?.Invoke(injections);
        Resolve(1);
        CheckGameOver();
    }
}
