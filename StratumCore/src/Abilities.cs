using System.Collections.Generic;

namespace Stratum.Core;

/// <summary>
/// What each ability does to the board. Each result lists the cells it changed; any random
/// choice comes from the board's Rng.
/// </summary>
public static class Abilities
{
    // The tile and its eight neighbours.
    public static AbilityResult Dynamite(Board board, int row, int col)
    {
        var cells = new List<(int, int)>();
        for (int r = row - 1; r <= row + 1; r++)
            for (int c = col - 1; c <= col + 1; c++)
                AddIfTile(board, r, c, cells);
        board.RemoveTiles(cells);
        return new AbilityResult(cells, true, 0);
    }

    // The whole column.
    public static AbilityResult Drill(Board board, int col)
    {
        var cells = new List<(int, int)>();
        for (int r = 0; r < GameConfig.GridRows; r++) AddIfTile(board, r, col, cells);
        board.RemoveTiles(cells);
        return new AbilityResult(cells, true, 0);
    }

    // The whole row.
    public static AbilityResult Fracking(Board board, int row)
    {
        var cells = new List<(int, int)>();
        for (int c = 0; c < GameConfig.GridCols; c++) AddIfTile(board, row, c, cells);
        board.RemoveTiles(cells);
        return new AbilityResult(cells, true, 0);
    }

    // Each column's top tile with an empty cell beside it, as the board stood, rolls one column
    // that way and falls to the lowest empty cell below. A roll whose side cell has been filled
    // by an earlier roll does not happen.
    public static AbilityResult Tremor(Board board)
    {
        var rollers = new List<(int Row, int Col, bool Left, bool Right)>();
        for (int c = 0; c < GameConfig.GridCols; c++)
        {
            int row = TopTile(board, c);
            if (row < 0) continue;
            bool left = c > 0 && board.Get(row, c - 1) == TileType.Empty;
            bool right = c + 1 < GameConfig.GridCols && board.Get(row, c + 1) == TileType.Empty;
            if (left || right) rollers.Add((row, c, left, right));
        }

        var result = new AbilityResult(new List<(int, int)>(), true, 0);
        foreach (var (row, c, canLeft, canRight) in rollers)
        {
            bool left = canLeft && board.Get(row, c - 1) == TileType.Empty;
            bool right = canRight && board.Get(row, c + 1) == TileType.Empty;
            if (!left && !right) continue;
            // With room on both sides the direction is a coin toss.
            bool goLeft = left && (!right || board.Rng.Next(2) == 0);
            int toCol = goLeft ? c - 1 : c + 1;
            int toRow = row;
            while (toRow + 1 < GameConfig.GridRows && board.Get(toRow + 1, toCol) == TileType.Empty) toRow++;

            var type = board.Get(row, c);
            board.Set(row, c, TileType.Empty);
            board.Set(toRow, toCol, type);
            result.AffectedCells.Add((row, c));
            result.AffectedCells.Add((toRow, toCol));
            result.TremorMoves.Add(new TremorMove
            {
                FromRow = row, FromCol = c, ToRow = toRow, ToCol = toCol,
                TileType = type, DirectionLeft = goLeft
            });
        }
        return result;
    }

    // Every cell's content is shuffled across the whole board; the quake also adds depth.
    public static AbilityResult Earthquake(Board board)
    {
        int rows = GameConfig.GridRows, cols = GameConfig.GridCols;
        var before = new TileType[rows * cols];
        for (int i = 0; i < before.Length; i++) before[i] = board.Get(i / cols, i % cols);
        var after = (TileType[])before.Clone();
        for (int i = after.Length - 1; i > 0; i--)
        {
            int j = board.Rng.Next(i + 1);
            (after[i], after[j]) = (after[j], after[i]);
        }
        var cells = new List<(int, int)>();
        for (int i = 0; i < after.Length; i++)
        {
            board.Set(i / cols, i % cols, after[i]);
            if (after[i] != before[i]) cells.Add((i / cols, i % cols));
        }
        return new AbilityResult(cells, true, GameConfig.EarthquakeDepth);
    }

    // Swaps two tiles anywhere, match or not; refused when either cell is empty.
    public static bool LuckyStrike(Board board, int r1, int c1, int r2, int c2)
    {
        if (board.Get(r1, c1) == TileType.Empty || board.Get(r2, c2) == TileType.Empty) return false;
        board.Swap(r1, c1, r2, c2);
        return true;
    }

    // Every tile of kind `from` becomes `to`.
    public static AbilityResult Metamorphism(Board board, TileType from, TileType to)
    {
        var cells = new List<(int, int)>();
        for (int r = 0; r < GameConfig.GridRows; r++)
            for (int c = 0; c < GameConfig.GridCols; c++)
                if (board.Get(r, c) == from)
                {
                    board.Set(r, c, to);
                    cells.Add((r, c));
                }
        return new AbilityResult(cells, true, 0);
    }

    private static void AddIfTile(Board board, int r, int c, List<(int, int)> cells)
    {
        if (r < 0 || r >= GameConfig.GridRows || c < 0 || c >= GameConfig.GridCols) return;
        if (board.Get(r, c) != TileType.Empty) cells.Add((r, c));
    }

    private static int TopTile(Board board, int col)
    {
        for (int r = 0; r < GameConfig.GridRows; r++)
            if (board.Get(r, col) != TileType.Empty) return r;
        return -1;
    }
}
