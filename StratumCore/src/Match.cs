/*
 * Finds clearable groups on the board. Each row and column is scanned for runs of three or more
 * identical non-empty tiles, and runs that share a cell are merged with union-find, so L and T
 * shapes become one group. The result is a list of cell sets, empty when nothing matches.
 */
using System.Collections.Generic;

namespace Stratum.Core;

/// <summary>
/// 가로/세로 행 단위 매칭 전담 클래스.
/// GameController에서 분리됨.
/// </summary>
public static class Match
{
    public static List<HashSet<(int, int)>> FindMatches(Board board)
    {
        var runs = FindAllRuns(board);
        if (runs.Count == 0) return new List<HashSet<(int, int)>>();
        return MergeRuns(runs);
    }

    /// <summary>
    /// Builds the full merged groups only to test whether any exist.
    /// </summary>
    public static bool HasAnyMatch(Board board)
        => FindMatches(board).Count > 0;

    private static List<(TileType Type, HashSet<(int, int)> Cells)> FindAllRuns(Board board)
    {
        var allRuns = new List<(TileType Type, HashSet<(int, int)> Cells)>();
        int rows = GameConfig.GridRows, cols = GameConfig.GridCols;

        for (int r = 0; r < rows; r++)
        {
            int start = 0;
            while (start < cols)
            {
                var t = board.Get(r, start);
                // Empty cells never start a run.
                if (t == TileType.Empty) { start++; continue; }
                int len = 1;
                while (start + len < cols)
                {
                    var nt = board.Get(r, start + len);
                    // An empty cell or a different type ends the current run.
                    if (nt == TileType.Empty || nt != t) break;
                    len++;
                }
                if (len >= 3)
                {
                    var cells = new HashSet<(int, int)>();
                    for (int i = 0; i < len; i++) cells.Add((r, start + i));
                    allRuns.Add((t, cells));
                }
                // Scanning jumps past the whole run, so each cell belongs to at most one
                // horizontal run and one vertical run.
                start += len;
            }
        }

        for (int c = 0; c < cols; c++)
        {
            int start = 0;
            while (start < rows)
            {
                var t = board.Get(start, c);
                if (t == TileType.Empty) { start++; continue; }
                int len = 1;
                while (start + len < rows)
                {
                    var nt = board.Get(start + len, c);
                    if (nt == TileType.Empty || nt != t) break;
                    len++;
                }
                if (len >= 3)
                {
                    var cells = new HashSet<(int, int)>();
                    for (int i = 0; i < len; i++) cells.Add((start + i, c));
                    allRuns.Add((t, cells));
                }
                start += len;
            }
        }

        return allRuns;
    }

    private static List<HashSet<(int, int)>> MergeRuns(
        List<(TileType Type, HashSet<(int, int)> Cells)> runs)
    {
        int n = runs.Count;
        var parent = new int[n];
        for (int i = 0; i < n; i++) parent[i] = i;

        int Find(int x)
        {
            // Path halving: each step points a node at its grandparent, keeping later lookups
            // short.
            while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
            return x;
        }
        void Union(int a, int b)
        {
            a = Find(a); b = Find(b);
            if (a != b) parent[a] = b;
        }

        var cellToRuns = new Dictionary<(int, int), List<int>>();
        for (int i = 0; i < n; i++)
            foreach (var cell in runs[i].Cells)
            {
                if (!cellToRuns.ContainsKey(cell)) cellToRuns[cell] = new List<int>();
                cellToRuns[cell].Add(i);
            }

        foreach (var kvp in cellToRuns)
        {
            var ids = kvp.Value;
            // Every run covering a cell is joined to the first run listed for it. For example, row
            // run (2,1)-(2,3) and column run (1,3)-(3,3) share (2,3) and merge into one five-cell
            // group.
            for (int k = 1; k < ids.Count; k++)
                if (runs[ids[0]].Type == runs[ids[k]].Type)
                    Union(ids[0], ids[k]);
        }

        // Runs are grouped by their root, and their cells are unioned, so a shared cell is counted
        // once.
        var merged = new Dictionary<int, HashSet<(int, int)>>();
        for (int i = 0; i < n; i++)
        {
            int r = Find(i);
            if (!merged.ContainsKey(r)) merged[r] = new HashSet<(int, int)>();
            merged[r].UnionWith(runs[i].Cells);
        }
        return new List<HashSet<(int, int)>>(merged.Values);
    }
}
