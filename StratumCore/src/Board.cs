using System;
using System.Collections.Generic;

namespace Stratum.Core;

/// <summary>
/// The 8x8 grid of tiles, row 0 at the top, with the moves that change it: swap, removal,
/// gravity and row injection.
/// </summary>
public class Board
{
    private readonly TileType[,] _cells = new TileType[GameConfig.GridRows, GameConfig.GridCols];

    public Random Rng { get; }

    public Board(Random rng)
    {
        Rng = rng;
        for (int r = 0; r < GameConfig.GridRows; r++)
            for (int c = 0; c < GameConfig.GridCols; c++)
                _cells[r, c] = TileType.Empty;
    }

    public TileType Get(int row, int col) => _cells[row, col];

    internal void Set(int row, int col, TileType type) => _cells[row, col] = type;

    // Play starts with the five kinds Type0 to Type4.
    public void FillRandom()
    {
        for (int r = 0; r < GameConfig.GridRows; r++)
            for (int c = 0; c < GameConfig.GridCols; c++)
                _cells[r, c] = (TileType)Rng.Next(5);
    }

    public void Swap(int r1, int c1, int r2, int c2)
        => (_cells[r1, c1], _cells[r2, c2]) = (_cells[r2, c2], _cells[r1, c1]);

    public void RemoveTiles(IEnumerable<(int, int)> cells)
    {
        foreach (var (r, c) in cells) _cells[r, c] = TileType.Empty;
    }

    // Tiles fall to the bottom of their column in the same order, so empty cells gather at the
    // top.
    public void ApplyGravity()
    {
        for (int c = 0; c < GameConfig.GridCols; c++)
        {
            int write = GameConfig.GridRows - 1;
            for (int r = GameConfig.GridRows - 1; r >= 0; r--)
                if (_cells[r, c] != TileType.Empty)
                    _cells[write--, c] = _cells[r, c];
            while (write >= 0) _cells[write--, c] = TileType.Empty;
        }
    }

    // While the top row is wholly empty, every row moves up one and a new bottom row of random
    // active kinds comes in. Returns how many rows came in.
    public int RowInjectionCycle(int activeTypes)
    {
        int injected = 0;
        while (RowEmpty(0))
        {
            for (int r = 0; r < GameConfig.GridRows - 1; r++)
                for (int c = 0; c < GameConfig.GridCols; c++)
                    _cells[r, c] = _cells[r + 1, c];
            for (int c = 0; c < GameConfig.GridCols; c++)
                _cells[GameConfig.GridRows - 1, c] = (TileType)Rng.Next(activeTypes);
            injected++;
        }
        return injected;
    }

    // True when a swap of two orthogonal neighbours would make a match; every trial swap is put
    // back.
    public bool HasValidMoves(Func<Board, List<HashSet<(int, int)>>> findMatches)
    {
        for (int r = 0; r < GameConfig.GridRows; r++)
            for (int c = 0; c < GameConfig.GridCols; c++)
            {
                if (c + 1 < GameConfig.GridCols && SwapMatches(r, c, r, c + 1, findMatches)) return true;
                if (r + 1 < GameConfig.GridRows && SwapMatches(r, c, r + 1, c, findMatches)) return true;
            }
        return false;
    }

    private bool SwapMatches(int r1, int c1, int r2, int c2, Func<Board, List<HashSet<(int, int)>>> findMatches)
    {
        bool e1 = _cells[r1, c1] == TileType.Empty, e2 = _cells[r2, c2] == TileType.Empty;
        if (e1 && e2) return false;
        if ((e1 || e2) && !GameConfig.AllowSwapWithBlank) return false;
        Swap(r1, c1, r2, c2);
        bool matches = findMatches(this).Count > 0;
        Swap(r1, c1, r2, c2);
        return matches;
    }

    private bool RowEmpty(int row)
    {
        for (int c = 0; c < GameConfig.GridCols; c++)
            if (_cells[row, c] != TileType.Empty) return false;
        return true;
    }
}
