namespace Stratum.Core;

/// <summary>
/// The arithmetic of rails, kept in one place: which ways a rail joins, how a
/// rail is shaped from the rails beside it, and where a cart rides along one.
/// </summary>
public static class Rails
{
    // Which way a neighbour along the horizontal lies.
    public static readonly int[] DX = { 0, 1, 0, -1 };
    public static readonly int[] DZ = { 1, 0, -1, 0 };

    // No rail beside a block in that direction.
    private const int NONE = 99;

    public static bool Is(byte id)
    {
        if (id == 0) return false;
        int b = Blocks.Get(id).BaseId;
        return b == Blocks.Rail || b == Blocks.BoosterRail;
    }

    public static bool Booster(byte id) => id != 0 && Blocks.Get(id).BaseId == Blocks.BoosterRail;

    /// <summary>The two directions a rail joins, and which way a half-rise leans.</summary>
    public static (int A, int B, int Up) Ends(byte id)
    {
        var d = Blocks.Get(id);
        // Shape variants follow the base id; k picks a variant: 0-1 straight, 2-5 corner, 6-9
        // rising.
        int k = id - d.BaseId;
        if (d.BaseId == Blocks.BoosterRail)
        {
            // Boosters have only straights (0-1) and rises (2-5); there are no corners.
            if (k < 2) return (k, k + 2, -1);
            int a = k - 2;
            return (a, (a + 2) & 3, a);
        }
        if (k < 2) return (k, k + 2, -1);
        // Corner k joins direction k-2 to the next one clockwise: k = 3 joins 1 and 2.
        if (k < 6) return (k - 2, (k - 2 + 1) & 3, -1);
        int up = k - 6;
        return (up, (up + 2) & 3, up);
    }

    public static bool Joins(byte id, int dir)
    {
        var (a, b, _) = Ends(id);
        return a == dir || b == dir;
    }

    // The id whose ends are a and b; boosters have no corners.
    private static byte Make(byte baseId, int a, int b, int up)
    {
        bool boost = baseId == Blocks.BoosterRail;
        if (up >= 0) return (byte)(baseId + (boost ? 2 : 6) + up);
        // A straight is stored by its axis, so a = 2 (toward -z) gives the same id as a = 0.
        if ((a + 2 & 3) == b || boost) return (byte)(baseId + (a & 1));
        // The corner is named by whichever end is followed by the other; for ends 3 and 0 that is
        // 3.
        int lo = ((a + 1) & 3) == b ? a : b;
        return (byte)(baseId + 2 + lo);
    }

    // Where a rail lies beside the block in a direction: level 0, a step up 1,
    // a step down -1, or NONE.
    private static int Beside(System.Func<int, int, int, byte> get, int x, int y, int z, int dir)
    {
        int nx = x + DX[dir], nz = z + DZ[dir];
        // Level is checked before up and down, so a rail at both heights counts as level.
        if (Is(get(nx, y, nz))) return 0;
        if (Is(get(nx, y + 1, nz))) return 1;
        if (Is(get(nx, y - 1, nz))) return -1;
        return NONE;
    }

    public static byte Shape(System.Func<int, int, int, byte> get, int x, int y, int z, byte baseId, int lookDir)
    {
        var rel = new int[4];
        int count = 0;
        for (int i = 0; i < 4; i++)
        {
            rel[i] = Beside(get, x, y, z, i);
            if (rel[i] != NONE) count++;
        }
        // a rail a step up beside it: rise toward that face
        for (int i = 0; i < 4; i++)
            if (rel[i] == 1) return Make(baseId, i, (i + 2) & 3, i);
        // nothing beside it: laid along the way it was placed
        if (count == 0) return Make(baseId, lookDir, (lookDir + 2) & 3, -1);
        // straight through two opposite neighbours before anything else
        for (int a = 0; a < 2; a++)
            if (rel[a] != NONE && rel[a + 2] != NONE) return Make(baseId, a, a + 2, -1);
        // then a corner between two adjacent neighbours, for plain rails only
        if (count >= 2 && baseId == Blocks.Rail)
            for (int i = 0; i < 4; i++)
                if (rel[i] != NONE && rel[(i + 1) & 3] != NONE)
                    return Make(baseId, i, (i + 1) & 3, -1);
        // else straight toward the first neighbour
        for (int i = 0; i < 4; i++)
            if (rel[i] != NONE) return Make(baseId, i, (i + 2) & 3, -1);
        return Make(baseId, lookDir, (lookDir + 2) & 3, -1);
    }

    // Reshape the rails around a block that just changed: in each direction the
    // lowest rail found, unless it already joins back or is joined at both ends.
    public static void Settle(System.Func<int, int, int, byte> get, System.Action<int, int, int, byte> set, int x, int y, int z)
    {
        for (int i = 0; i < 4; i++)
            for (int s = -1; s <= 1; s++)
            {
                int nx = x + DX[i], ny = y + s, nz = z + DZ[i];
                byte o = get(nx, ny, nz);
                if (!Is(o)) continue;
                int look = (i + 2) & 3;
                // The loop stops at the first rail in the column, lowest first, whether or not it
                // gets reshaped.
                if (Joins(o, look)) break;
                var (p0, p1, _) = Ends(o);
                // A rail with rails at both of its ends is left as it is.
                if (!(Beside(get, nx, ny, nz, p0) == NONE) && !(Beside(get, nx, ny, nz, p1) == NONE)) break;
                byte u = Shape(get, nx, ny, nz, Blocks.Get(o).BaseId, look);
                if (u != o) set(nx, ny, nz, u);
                break;
            }
    }

    // Where a cart stands within the block, entered from `from` and t of the
    // way along: (x, height, z).
    public static (float, float, float) Along(byte id, int from, float t)
    {
        var (a, b, up) = Ends(id);
        int to = from == a ? b : a;
        // Entry point at the middle of the face: from = 1 (+x) gives (1, 0.5).
        float fx = 0.5f + DX[from] * 0.5f, fz = 0.5f + DZ[from] * 0.5f;
        float tx = 0.5f + DX[to] * 0.5f, tz = 0.5f + DZ[to] * 0.5f;
        float px, pz;
        if ((from + 2 & 3) == to)
        {
            px = fx + (tx - fx) * t;
            pz = fz + (tz - fz) * t;
        }
        else
        {
            // a corner: a quarter circle of half a block about the block
            // corner it bends round
            float cx = 0.5f + (DX[from] + DX[to]) * 0.5f, cz = 0.5f + (DZ[from] + DZ[to]) * 0.5f;
            double start = System.Math.Atan2(fz - cz, fx - cx);
            double sweep = System.Math.Atan2(tz - cz, tx - cx) - start;
            while (sweep > System.Math.PI) sweep -= 2 * System.Math.PI;
            while (sweep < -System.Math.PI) sweep += 2 * System.Math.PI;
            double angle = start + sweep * t;
            px = cx + (float)System.Math.Cos(angle) * 0.5f;
            pz = cz + (float)System.Math.Sin(angle) * 0.5f;
        }
        // Carts ride a sixteenth of a block above the floor; a rise adds up to one more block
        // toward its high end.
        float height = 0.0625f;
        if (up >= 0) height += to == up ? t : 1 - t;
        return (px, height, pz);
    }

    // How far a cart travels across a rail: a rise's diagonal, a corner's
    // quarter arc, or one block
    public static float Length(byte id)
    {
        var (a, b, up) = Ends(id);
        if (up >= 0) return 1.414f;
        // 0.785 is about pi/4, a quarter arc of radius one half; 1.414 is the diagonal of a
        // one-block rise.
        if ((a + 2 & 3) != b) return 0.785f;
        return 1f;
    }
}
