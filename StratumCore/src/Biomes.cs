/*
 * Builds terrain one column at a time and fills chunks with blocks, using thirteen noise fields
 * seeded from consecutive offsets of one seed. Sample turns a world x,z into a Column: a height
 * from continentalness, erosion-masked ridges, hills and detail, lowered in river valleys, plus a
 * temperature and humidity that BiomeOf maps to a Biome. Generate samples a padded grid of columns
 * into a per-thread buffer. It layers each column's blocks, water and tint, then runs Caves, Ores,
 * Trees, Flora and Villages in that order before marking the chunk ready. Chunks that Ember claims
 * skip all of this and go to Ember.Generate instead.
 */
using System;

namespace Stratum.Core;

/// <summary>
/// Cellular climate: temperature & humidity → biome, plus a terrain pipeline:
/// continentalness curve → erosion (flattens land) → mountain ridges, with
/// rivers carving valleys toward sea level.
/// </summary>
public enum Biome : byte
{
    /// <summary>
    /// Values are stored as bytes in Chunk.Biome and share their order with BiomeNames, so
    /// inserting or reordering members shifts both.
    /// </summary>
    Ocean, River, Beach, Plains, Forest, BirchWood, Taiga, Tundra, Desert, Peaks
}

public sealed class WorldGen
{
    public readonly int Seed;
    private readonly Noise _cont, _eros, _peak, _hill, _detail, _river;
    private readonly Noise _temp, _humid, _cave1, _cave2, _cheese, _strata, _patch;
    public readonly Villages Villages;
    /// <summary>
    /// River is the 0..1 valley weight and Mountain the 0..1 erosion peak mask, both carried so
    /// BiomeOf can use River without resampling.
    /// </summary>
    public struct Column { public float Height, Temp, Humid, River, Mountain; }

    /// <summary>
    /// W is the 16-column chunk width plus M columns on each side, so neighbour lookups for slopes
    /// and overhanging trees stay inside the buffer.
    /// </summary>
    private const int M = 4, W = 24; // chunk ±M margin for blends & trees

    /// <summary>
    /// Display names follow Biome's order, so Plains shows as "Meadow" and Forest as "Oakwood".
    /// </summary>
    public static readonly string[] BiomeNames = {
        "Ocean", "River", "Beach", "Meadow", "Oakwood", "Birch Grove",
        "Pinewood", "Frostland", "Dunes", "High Peaks" };

    // Continentalness → base land level (sea level 63)
    private static readonly float[] ContX = { -1f, -0.45f, -0.2f, -0.08f, 0f, 0.25f, 0.6f, 1f };
    private static readonly float[] ContY = { 28f, 42f, 56f, 62f, 66f, 71f, 82f, 94f };

    public WorldGen(int seed)
    {
        Villages = new Villages(this, seed);
        Seed = seed;
        _cont = new Noise(seed);
        _eros = new Noise(seed + 1);
        _peak = new Noise(seed + 2);
        _hill = new Noise(seed + 3);
        _detail = new Noise(seed + 4);
        _river = new Noise(seed + 5);
        _temp = new Noise(seed + 6);
        _humid = new Noise(seed + 7);
        _cave1 = new Noise(seed + 8);
        _cave2 = new Noise(seed + 9);
        _cheese = new Noise(seed + 10);
        _strata = new Noise(seed + 11);
        _patch = new Noise(seed + 12);
    }

    static float Clamp(float v, float a, float b) => v < a ? a : (v > b ? b : v);
    /// <summary>
    /// Smoothstep over [e0,e1]; with e0 &gt; e1 it falls instead of rising, which the river valley
    /// test relies on.
    /// </summary>
    static float Smooth(float e0, float e1, float x) { float t = Clamp((x - e0) / (e1 - e0), 0, 1); return t * t * (3 - 2 * t); }
    static float Lerp(float a, float b, float t) => a + (b - a) * t;
    /// <summary>
    /// Interpolates between knots with smoothstep easing and holds the end values beyond them; xs
    /// must be ascending. Example: x = 0.1 lies between 0 (66) and 0.25 (71), so t = 0.4, eased to
    /// 0.352, giving 67.76.
    /// </summary>
    static float Spline(float[] xs, float[] ys, float x)
    {
        if (x <= xs[0]) return ys[0];
        for (int i = 1; i < xs.Length; i++)
            if (x <= xs[i]) { float t = (x - xs[i - 1]) / (xs[i] - xs[i - 1]); t = t * t * (3 - 2 * t); return Lerp(ys[i - 1], ys[i], t); }
        return ys[^1];
    }

    public Column Sample(int x, int z)
    {
        // Samples at the block centre so noise is read at half-integer coordinates.
        float fx = x + 0.5f, fz = z + 0.5f;
        // Noise is stretched by 1.7 and clamped so continentalness spends more of its range at the
        // -1 and 1 ends of the height curve.
        float cont = Clamp(_cont.Fbm2(fx / 1100, fz / 1100, 4, 2f, 0.5f) * 1.7f, -1, 1);
        // Erosion is remapped from [-1,1] to [0,1]; low erosion is what later lets peaks rise.
        float eros = Clamp(_eros.Fbm2(fx / 700, fz / 700, 3, 2f, 0.5f) * 1.7f, -1, 1) * 0.5f + 0.5f;
        // land is 0 at continentalness -0.12 or below (sea floor) and 1 at 0.15 or above, scaling
        // everything that should only happen on land.
        float land = Smooth(-0.12f, 0.15f, cont);
        // Erosion masks where the peaks form.
        float mask = Smooth(0.25f, 0.85f, 1 - eros) * land;
        float peaks = _peak.Ridge2(fx / 420, fz / 420, 4);
        float h = Spline(ContX, ContY, cont);
        // Mountains: ridged rise off the land.
        h += mask * (float)Math.Pow(peaks, 1.5) * 115f;
        // Hill amplitude grows from 4 blocks over ocean to 16 on full land, and is halved where
        // the peak mask is full.
        h += _hill.Fbm2(fx / 150, fz / 150, 4, 2f, 0.5f) * (4f + 12f * land) * (1f - mask * 0.5f);
        h += _detail.Fbm2(fx / 37, fz / 37, 2, 2f, 0.5f) * 2.2f;
        // Rivers: narrow channels pull the land down toward sea level.
        float riv = Math.Abs(_river.Fbm2(fx / 650, fz / 650, 3, 2f, 0.5f));
        // The edges are reversed, so valley is 1 when riv ≤ 0.012 and 0 when riv ≥ 0.045, giving
        // thin channels along the noise's zero lines, only on land and away from peaks.
        float valley = Smooth(0.045f, 0.012f, riv) * land * (1 - mask);
        // Only ever lowers h: columns already under 58 stay as they are, and a full valley drops
        // the rest to 58, below sea level, where BiomeOf reads River > 0.4 as River.
        h = Lerp(h, Math.Min(h, 58f), valley);
        // Temperature cools with height and latitude-ish noise
        float temp = Clamp(_temp.Fbm2(fx / 1500 + 31.3f, fz / 1500 - 12.7f, 3, 2f, 0.5f) * 1.8f, -1, 1);
        // Cools by one unit per 90 blocks above 95, e.g. h = 185 lowers temp by 1. The result is
        // not re-clamped, and it uses h before the final height clamp.
        temp -= Math.Max(0, h - 95) / 90f; // higher up is colder
        float hum = Clamp(_humid.Fbm2(fx / 1100 - 70.1f, fz / 1100 + 44.9f, 3, 2f, 0.5f) * 1.8f, -1, 1);
        // Height is clamped to 6..245, which keeps room for bedrock below and trees above in later
        // block loops.
        return new Column { Height = Clamp(h, 6, 245), Temp = temp, Humid = hum, River = valley, Mountain = mask };
    }

    public static Biome BiomeOf(in Column col)
    {
        // Height is truncated, and checks run in order, so the first match wins: sea level, peaks,
        // beach, desert, cold bands, then humidity.
        int h = (int)col.Height;
        if (h < Chunk.SeaLevel) return col.River > 0.4f ? Biome.River : Biome.Ocean;
        if (h > 150) return Biome.Peaks;
        // A shore band at most two blocks above sea level becomes Beach unless it is a river
        // valley or cold enough for Tundra; e.g. height 64, River 0.1, Temp 0 gives Beach.
        if (h <= 65 && col.River < 0.3f && col.Temp > -0.45f) return Biome.Beach;
        // Desert is tested before the cold bands, but its Temp > 0.4 requirement means the two
        // never overlap.
        if (col.Temp > 0.4f && col.Humid < 0.05f) return Biome.Desert;
        if (col.Temp < -0.45f) return Biome.Tundra;
        if (col.Temp < -0.12f) return Biome.Taiga;
        if (col.Humid > 0.45f && col.Temp < 0.35f) return Biome.BirchWood;
        if (col.Humid > 0.15f) return Biome.Forest;
        return Biome.Plains;
    }

    /// <summary>
    /// Each call resamples every climate and terrain noise; nothing is cached.
    /// </summary>
    public Biome BiomeAt(int x, int z) { var c = Sample(x, z); return BiomeOf(in c); }

    public int HeightAt(int x, int z) => (int)Sample(x, z).Height;

    public void Generate(Chunk ch)
    {
        // Ember chunks bypass terrain, caves, ores, trees and villages entirely.
        if (Ember.InChunk(ch.X)) // The Ember: one endless cave realm west of the world
        {
            Ember.Generate(ch, _cave1, _cave2, Seed);
            ch.RecalcMaxY(); ch.Ready = true; return;
        }
        int wx = ch.X * Chunk.Size, wz = ch.Z * Chunk.Size;
        // The column buffer is allocated once per thread and overwritten for every chunk.
        var cols = (_cols ?? (_cols = new Column[W * W]));
        // Samples the chunk plus M columns of margin on every side, so edge slopes and neighbour
        // trees see the true heights.
        for (int cz = 0; cz < W; cz++)
            for (int cx = 0; cx < W; cx++)
                cols[cx + cz * W] = Sample(wx + cx - M, wz + cz - M);
        var b = ch.Blocks;
        // Only solids and water are written below, so clearing leaves everything else as air,
        // assuming Air is id 0.
        Array.Clear(b, 0, b.Length);
        int maxY = 0;
        for (int lz = 0; lz < Chunk.Size; lz++)
            for (int lx = 0; lx < Chunk.Size; lx++)
            {
                // Column buffer indices are offset by M to skip the margin.
                ref var col = ref cols[lx + M + (lz + M) * W];
                int surf = (int)col.Height;
                if (surf > maxY) maxY = surf;
                var biome = BiomeOf(in col);
                ch.Biome[lx + lz * Chunk.Size] = (byte)biome;
                WriteTint(ch, lx, lz, in col, biome);
                // Slope used for material choice (cliffs → stone)
                float gx = cols[lx + 1 + M + (lz + M) * W].Height - cols[lx - 1 + M + (lz + M) * W].Height;
                float gz = cols[lx + M + (lz + 1 + M) * W].Height - cols[lx + M + (lz - 1 + M) * W].Height;
                bool steep = gx * gx + gz * gz > 18f;
                int wx_ = wx + lx, wz_ = wz + lz;
                float sv = _strata.S2(wx_ / 60f, wz_ / 60f) * 4; // wavy strata bands
                // Slate and basalt ceilings wave with the strata noise around 46 and 18, with
                // basalt moving three quarters as far.
                int slateTop = 46 + (int)sv, basaltTop = 18 + (int)(sv * 0.75f);
                uint hh = Noise.Hash(wx_, 0, wz_, Seed);
                // Hash parity picks a 3 or 4 block soil depth, so neighbouring columns differ
                // slightly.
                byte top, filler; int depth = 3 + (int)(hh % 2u);
                switch (biome)
                {
                    case Biome.Desert: top = Blocks.Sand; filler = Blocks.Sand; depth = 4; break;
                    case Biome.Beach: top = Blocks.Sand; filler = Blocks.Sand; break;
                    case Biome.Tundra: top = Blocks.SnowyGrass; filler = Blocks.Dirt; break;
                    case Biome.Peaks: top = surf > 168 ? Blocks.Snow : Blocks.Stone; filler = Blocks.Stone; break;
                    case Biome.Ocean: case Biome.River:
                    {
                        float pp = _patch.S2(wx_ / 18f, wz_ / 18f);
                        // Patch noise picks clay, gravel or sand beds. Clay keeps clay beneath it,
                        // while gravel and sand sit on sand.
                        top = pp > 0.45f ? Blocks.Clay : pp < -0.4f ? Blocks.Gravel : Blocks.Sand;
                        filler = top == Blocks.Clay ? Blocks.Clay : Blocks.Sand; break;
                    }
                    default: top = Blocks.Grass; filler = Blocks.Dirt; break;
                }
                // Steep land turns to bare rock, snow-capped above 165, except in water and beach
                // columns.
                if (steep && biome != Biome.Ocean && biome != Biome.River && biome != Biome.Beach)
                { top = surf > 165 ? Blocks.Snow : Blocks.Stone; filler = Blocks.Stone; }
                if (biome == Biome.Taiga && surf > 120) top = Blocks.SnowyGrass;
                // Blocks are indexed x | z << 4 | y << 8, so each y layer holds 256 columns.
                int col_ = lx | (lz << 4);
                // y = 0 is always bedrock.
                b[col_] = Blocks.Bedrock;
                for (int y = 1; y <= surf; y++)
                {
                    byte id;
                    // Bedrock is checked first in the chain, so it can replace even the top block.
                    // Its chance is 3/4 at y = 1, 1/2 at y = 2 and 1/4 at y = 3, from the low two
                    // hash bits.
                    if (y <= 3 && (Noise.Hash(wx_, y, wz_, Seed) & 3u) < (uint)(4 - y)) id = Blocks.Bedrock;
                    else if (y == surf) id = top;
                    else if (y > surf - depth) id = filler;
                    else if (biome == Biome.Desert && y > surf - depth - 4) id = Blocks.Sandstone;
                    else if (y <= basaltTop) id = Blocks.Basalt;
                    else if (y <= slateTop) id = Blocks.Slate;
                    else id = Blocks.Stone;
                    b[col_ | (y << 8)] = id;
                }
                // Fills from just above the surface up to and including sea level; only the top
                // water layer of Tundra columns freezes.
                for (int y = surf + 1; y <= Chunk.SeaLevel; y++)
                    b[col_ | (y << 8)] = (y == Chunk.SeaLevel && biome == Biome.Tundra) ? Blocks.Ice : Blocks.Water;
            }
        // Caves reads MaxY to bound its noise grid, so this must be set before Caves runs.
        ch.MaxY = Math.Max(maxY, Chunk.SeaLevel);
        // Order matters: caves carve first, ores only replace stone left behind, trees test the
        // ground blocks, and Flora needs air above the surface after trees.
        Caves(ch, cols);
        Ores(ch);
        Trees(ch, cols);
        Flora(ch, cols);
        {
            int bx = wx, bz = wz; var c = cols;
            // Lets villages read cached heights for world coordinates; this is only valid within
            // the chunk plus its M margin.
            Villages.Stamp(ch, (x, z) => (int)c[x - bx + M + (z - bz + M) * W].Height);
        }
        // Trees and villages can place blocks above the terrain MaxY, so it is recomputed.
        ch.RecalcMaxY();
        ch.Ready = true;
    }

    /// <summary>
    /// Each thread has its own buffers, so chunks can be generated on several threads without
    /// sharing them.
    /// </summary>
    [ThreadStatic] static Column[]? _cols;
    [ThreadStatic] static float[]? _cA, _cB, _cC;

    /// <summary>Per-column grass/foliage tint from climate: RGB plus a strength byte.</summary>
    private void WriteTint(Chunk ch, int x, int z, in Column col, Biome biome)
    {
        // Temp can leave [-1,1] after height cooling, so it is clamped before blending.
        float t = Clamp(col.Temp, -1, 1), hu = Clamp(col.Humid, -1, 1);
        float r = 0.4f, g = 0.66f, bl = 0.24f; // temperate green
        // Example: Temp 0.5, Humid 0 gives dry = 0.45, moving red from 0.4 to 0.553, with strength
        // 0.85 - 0.0675 = 0.7825.
        float dry = Clamp(t * 0.9f - hu * 0.6f, 0, 1); // hot & dry → yellowed
        r = Lerp(r, 0.74f, dry); g = Lerp(g, 0.7f, dry); bl = Lerp(bl, 0.3f, dry);
        float cold = Clamp(-t, 0, 1); // cold → blue-grey
        r = Lerp(r, 0.38f, cold); g = Lerp(g, 0.58f, cold); bl = Lerp(bl, 0.44f, cold);
        float wet = Clamp(hu, 0, 1) * 0.35f; // humid → deeper green
        r = Lerp(r, 0.28f, wet); g = Lerp(g, 0.58f, wet); bl = Lerp(bl, 0.18f, wet);
        // Four bytes per column: red, green, blue and tint strength.
        int i = (x + z * Chunk.Size) * 4;
        ch.Tint[i] = (byte)(r * 255);
        ch.Tint[i + 1] = (byte)(g * 255);
        ch.Tint[i + 2] = (byte)(bl * 255);
        ch.Tint[i + 3] = (byte)(Clamp(0.85f - dry * 0.15f + wet * 0.2f, 0, 1) * 255);
    }

    /// <summary>Cheap tint+biome-only pass for chunks that already have blocks (no terrain change).</summary>
    public void TintOnly(Chunk ch)
    {
        int wx = ch.X * Chunk.Size, wz = ch.Z * Chunk.Size;
        for (int lz = 0; lz < Chunk.Size; lz++)
            for (int lx = 0; lx < Chunk.Size; lx++)
            {
                // No margin or slopes are needed here, so each column is sampled directly.
                var col = Sample(wx + lx, wz + lz);
                var biome = BiomeOf(in col);
                ch.Biome[lx + lz * Chunk.Size] = (byte)biome;
                WriteTint(ch, lx, lz, in col, biome);
            }
    }

    private void Caves(Chunk ch, Column[] cols)
    {
        // Worm caves where two independent noises are both near zero, plus cheese
        // pockets below y 64. Noise is sampled on a coarse 4-block grid and
        // interpolated; low-lying columns keep a solid roof of 6 blocks.
        int margin = 2, top = Math.Min(ch.MaxY + 1, 250), yMax = top / 4 + margin;
        // Each y layer of the grid has 5×5 corners, spaced 4 blocks apart, covering the 16-block
        // chunk inclusive. The two extra layers cover the cy + 1 reads in Tri at the top. Example:
        // MaxY 100 gives top 101 and yMax 27.
        int need = 25 * yMax;
        // Reuses the thread's grid if it is large enough, and otherwise replaces it with a bigger
        // one.
        float[] gA = _cA != null && _cA.Length >= need ? _cA : _cA = new float[need];
        float[] gB = _cB != null && _cB.Length >= need ? _cB : _cB = new float[need];
        float[] gC = _cC != null && _cC.Length >= need ? _cC : _cC = new float[need];
        int wx = ch.X * Chunk.Size, wz = ch.Z * Chunk.Size;
        for (int y = 0; y < yMax; y++)
            for (int cz = 0; cz < 5; cz++)
                for (int cx = 0; cx < 5; cx++)
                {
                    float x = wx + cx * 4 + 0.37f, ty = y * 4 + 0.21f, tz = wz + cz * 4 + 0.63f;
                    int g = (cx + cz * 5) + y * 25;
                    gA[g] = _cave1.S3(x / 52f, ty / 30f, tz / 52f);
                    gB[g] = _cave2.S3(x / 52f, ty / 30f, tz / 52f);
                    // Cheese noise is only sampled below 70; above that, -1 means it can never
                    // pass the pocket threshold.
                    gC[g] = ty < 70f ? _cheese.Fbm3(x / 80f, ty / 44f, tz / 80f, 2) : -1f;
                }
        var b = ch.Blocks;
        for (int lz = 0; lz < Chunk.Size; lz++)
            for (int lx = 0; lx < Chunk.Size; lx++)
            {
                int surf = (int)cols[lx + M + (lz + M) * W].Height;
                // Columns at or below height 64 stop carving 6 blocks under the surface, keeping a
                // roof under shallow ground.
                int maxY = surf <= 64 ? surf - 6 : surf;
                int cx0 = lx >> 2, cz0 = lz >> 2;
                float fx = (lx & 3) / 4f, fz = (lz & 3) / 4f;
                // Starts at y = 5, so the bedrock floor layers are never carved.
                for (int y = 5; y <= maxY && y < top; y++)
                {
                    int cy = y >> 2; float fy = (y & 3) / 4f;
                    float n1 = Tri(gA, cx0, cy, cz0, fx, fy, fz), n2 = Tri(gB, cx0, cy, cz0, fx, fy, fz);
                    float w = 0.0028f + (y < 40 ? 0.0016f : 0f); // wider tunnels low down
                    if (y > surf - 4) w *= 0.55f; // narrower just under the surface
                    // A tunnel forms where both noises are near zero together. Example: n1 = 0.04,
                    // n2 = 0.03 gives 0.0025 < 0.0028, which carves.
                    bool cave = n1 * n1 + n2 * n2 < w;
                    // The pocket threshold eases with depth: at y = 20 it is 0.58 - 44 × 0.0015 =
                    // 0.514.
                    if (!cave && y < 64) cave = Tri(gC, cx0, cy, cz0, fx, fy, fz) > 0.58f - (64 - y) * 0.0015f; // cheese pockets
                    if (!cave) continue;
                    int idx = lx | (lz << 4) | (y << 8);
                    byte id = b[idx];
                    // Bedrock, water and ice are kept, so caves never drain the sea or pierce the
                    // floor.
                    if (id == Blocks.Bedrock || id == Blocks.Water || id == Blocks.Ice) continue;
                    b[idx] = Blocks.Air;
                    // Dirt newly exposed by a cave near the surface becomes grass.
                    if (y > 1 && b[idx - (1 << 8)] == Blocks.Dirt && y >= surf - 4) b[idx - (1 << 8)] = Blocks.Grass;
                }
            }
    }

    static float Tri(float[] g, int x, int y, int z, float fx, float fy, float fz)
    {
        // Trilinear interpolation: +1 steps in x, +5 in z and +25 in y; fy blends the y pairs and
        // fz the z pairs.
        int i = x + z * 5 + y * 25; // 5×5 corner grid
        float c0 = g[i], c1 = g[i + 1], c2 = g[i + 25], c3 = g[i + 26];
        float c4 = g[i + 5], c5 = g[i + 6], c6 = g[i + 30], c7 = g[i + 31];
        float a = c0 + (c1 - c0) * fx, c = c2 + (c3 - c2) * fx;
        float e = c4 + (c5 - c4) * fx, f = c6 + (c7 - c6) * fx;
        float wy0 = a + (c - a) * fy, wy1 = e + (f - e) * fy;
        return wy0 + (wy1 - wy0) * fz;
    }

    private void Ores(Chunk ch)
    {
        // The RNG is seeded per chunk, so ores are repeatable. Each Vein draws from it in turn, so
        // reordering or adding calls shifts every later vein.
        var rng = new Rng(Noise.Hash(ch.X, 7, ch.Z, Seed));
        // count, [minY,maxY), blob size
        Vein(ch, ref rng, Blocks.CoalOre, 18, 5, 140, 9);
        Vein(ch, ref rng, Blocks.CopperOre, 10, 16, 100, 7);
        Vein(ch, ref rng, Blocks.IronOre, 8, 5, 64, 6);
        Vein(ch, ref rng, Blocks.GoldOre, 3, 5, 34, 5);
        Vein(ch, ref rng, Blocks.SunstoneOre, 2, 5, 22, 4);
        if (rng.Value() < 0.5f) Vein(ch, ref rng, Blocks.JadeOre, 1, 8, 110, 3);
        Vein(ch, ref rng, Blocks.SparkOre, 5, 4, 18, 6);
        Vein(ch, ref rng, Blocks.Gravel, 5, 5, 90, 14);
    }

    private static void Vein(Chunk ch, ref Rng rng, byte ore, int count, int minY, int maxY, int size)
    {
        for (int n = 0; n < count; n++)
        {
            // Following the [minY,maxY) note, the start point lies anywhere in the chunk within
            // the vertical band.
            float x = rng.Range(0, Chunk.Size), y = rng.Range(minY, maxY), z = rng.Range(0, Chunk.Size);
            int blob = rng.Range(size / 2, size + 1);
            for (int i = 0; i < blob; i++)
            {
                int bx = (int)x, by = (int)y, bz = (int)z;
                // The uint casts test both bounds at once; wander steps that leave the chunk place
                // nothing.
                if ((uint)bx < Chunk.Size && (uint)bz < Chunk.Size && (uint)by < Chunk.Height)
                {
                    int idx = bx | (bz << 4) | (by << 8);
                    byte c = ch.Blocks[idx];
                    // Only stone, slate and basalt are replaced, so veins never fill cave air or
                    // overwrite soil.
                    if (c == Blocks.Stone || c == Blocks.Slate || c == Blocks.Basalt) ch.Blocks[idx] = ore;
                }
                // Each step moves the point by -1..1 in x and z, with vertical steps shrunk to
                // 0.6.
                x += rng.Range(-1, 2); y += rng.Range(-1, 2) * 0.6f; z += rng.Range(-1, 2);
            }
        }
    }

    private void Trees(Chunk ch, Column[] cols)
    {
        int wx = ch.X * Chunk.Size, wz = ch.Z * Chunk.Size;
        // one jittered candidate per 4×4 cell; cells in the margin let neighbours' trees overhang
        int gx0 = (int)Math.Floor((wx - M) / 4f), gx1 = (int)Math.Floor((wx + Chunk.Size + M) / 4f);
        int gz0 = (int)Math.Floor((wz - M) / 4f), gz1 = (int)Math.Floor((wz + Chunk.Size + M) / 4f);
        for (int gz = gz0; gz <= gz1; gz++)
            for (int gx = gx0; gx <= gx1; gx++)
            {
                // The hash depends only on the cell, so every chunk touching a cell picks the same
                // jittered spot and the same yes/no.
                uint h = Noise.Hash(gx, 91, gz, Seed);
                int tx = gx * 4 + (int)(h % 4u), tz = gz * 4 + (int)((h >> 4) % 4u);
                int mx = tx - wx + M, mz = tz - wz + M;
                if ((uint)mx >= W || (uint)mz >= W) continue;
                ref var col = ref cols[mx + mz * W];
                var biome = BiomeOf(in col);
                float density = biome switch
                {
                    Biome.Forest => 0.62f, Biome.BirchWood => 0.58f, Biome.Taiga => 0.55f,
                    Biome.Plains => 0.035f, Biome.Tundra => 0.06f, Biome.Desert => 0.05f,
                    _ => 0f
                };
                if (biome == Biome.Forest || biome == Biome.BirchWood || biome == Biome.Taiga)
                    density *= Smooth(-0.35f, 0.15f, _patch.S2(tx / 45f, tz / 45f)); // clearings
                // Bits 8..23 of the hash form a 0..1 fraction; e.g. Forest density 0.62 keeps the
                // tree when that fraction is under 0.62.
                if ((h >> 8 & 0xFFFFu) / 65536f >= density) continue;
                int surf = (int)col.Height;
                if (surf <= Chunk.SeaLevel || surf > 200) continue;
                // Candidates on the buffer's outer ring have no neighbours to compare, so the
                // slope check is skipped for them.
                if (mx > 0 && mz > 0 && mx < W - 1 && mz < W - 1)
                {
                    float sx = cols[mx + 1 + mz * W].Height - cols[mx - 1 + mz * W].Height;
                    float sz = cols[mx + (mz + 1) * W].Height - cols[mx + (mz - 1) * W].Height;
                    if (sx * sx + sz * sz > 18f) continue; // no trees on cliffs
                }
                // Seeding from the position and surface height gives the same tree shape in every
                // chunk that draws it, so overhanging parts match across borders.
                var rng = new Rng(Noise.Hash(tx, surf, tz, Seed + 5));
                // Local coordinates may fall outside 0..15 for neighbour trees; Put clips them.
                int lx = tx - wx, lz = tz - wz;
                switch (biome)
                {
                    case Biome.Desert: Cactus(ch, lx, surf + 1, lz, ref rng); break;
                    case Biome.Taiga: case Biome.Tundra: Pine(ch, lx, surf + 1, lz, ref rng); break;
                    case Biome.BirchWood:
                        if (rng.Value() < 0.75f) Broadleaf(ch, lx, surf + 1, lz, ref rng, Blocks.BirchLog, Blocks.BirchLeaves, 5, 8);
                        else Broadleaf(ch, lx, surf + 1, lz, ref rng, Blocks.OakLog, Blocks.OakLeaves, 4, 6);
                        break;
                    default:
                        if (rng.Value() < 0.12f) BigOak(ch, lx, surf + 1, lz, ref rng);
                        else if (rng.Value() < 0.2f) Broadleaf(ch, lx, surf + 1, lz, ref rng, Blocks.BirchLog, Blocks.BirchLeaves, 5, 7);
                        else Broadleaf(ch, lx, surf + 1, lz, ref rng, Blocks.OakLog, Blocks.OakLeaves, 4, 6);
                        break;
                }
            }
    }

    static void Put(Chunk ch, int x, int y, int z, byte id, bool force)
    {
        // Writes outside this chunk are dropped, which is how cross-border trees keep only their
        // local part.
        if ((uint)x >= Chunk.Size || (uint)z >= Chunk.Size || (uint)y >= Chunk.Height) return;
        int i = x | (z << 4) | (y << 8);
        byte e = ch.Blocks[i];
        // Unforced writes take air, or a replaceable block that is not water; a swaying block
        // gives way to a non-swaying one.
        if (force || e == Blocks.Air || (Blocks.Get(e).Replaceable && e != Blocks.Water)) ch.Blocks[i] = id;
        else if (Blocks.Get(e).Sway && !Blocks.Get(id).Sway) ch.Blocks[i] = id; // trunk beats leaves
    }
    static bool BaseOk(Chunk ch, int x, int y, int z, bool sand)
    {
        // The ground under an out-of-chunk trunk can't be read here, so it is accepted.
        if ((uint)x >= Chunk.Size || (uint)z >= Chunk.Size) return true;
        var b = ch.Get(x, y - 1, z);
        return sand ? b == Blocks.Sand : (b == Blocks.Grass || b == Blocks.SnowyGrass || b == Blocks.Dirt);
    }

    private static void Broadleaf(Chunk ch, int x, int y, int z, ref Rng rng, byte log, byte leaves, int minH, int maxH)
    {
        if (!BaseOk(ch, x, y, z, false)) return;
        int h = rng.Range(minH, maxH + 1), top = y + h;
        // bushy canopy, radius 2 base tapering to 1
        for (int yy = top - 3; yy <= top + 1; yy++)
        {
            // The canopy runs from top - 3 to top + 1, with radius 2 below the top and 1 from the
            // top upward.
            int r = yy >= top ? 1 : 2;
            for (int dz = -r; dz <= r; dz++)
                for (int dx = -r; dx <= r; dx++)
                {
                    // Corners are always cut on the top layer and cut with 60% odds elsewhere; the
                    // top layer draws no random value.
                    if (Math.Abs(dx) == r && Math.Abs(dz) == r && (yy == top + 1 || rng.Value() < 0.6f)) continue;
                    Put(ch, x + dx, yy, z + dz, leaves, false);
                }
        }
        // The trunk is placed after the leaves and forced, so it replaces the leaves in its
        // column.
        for (int yy = y; yy < top; yy++) Put(ch, x, yy, z, log, true);
        if ((uint)x < Chunk.Size && (uint)z < Chunk.Size && ch.Get(x, y - 1, z) == Blocks.Grass) ch.Set(x, y - 1, z, Blocks.Dirt);
    }

    /// <summary>Big spreading oak: the trunk forks into several limbs, each
    /// ending in its own ball of canopy around a larger central crown, with
    /// root blocks flaring out at the base.</summary>
    private static void BigOak(Chunk ch, int x, int y, int z, ref Rng rng)
    {
        if (!BaseOk(ch, x, y, z, false)) return;
        // The trunk is 7 to 9 blocks tall and the tree has 3 to 4 limbs, assuming Range excludes
        // its upper bound as the ore note suggests.
        int trunk = rng.Range(7, 10), top = y + trunk;
        // forks: the main stem (branch 0) plus limbs that climb diagonally and
        // end in their own canopy balls
        int limbs = rng.Range(3, 5);
        for (int b = 0; b <= limbs; b++)
        {
            int bx = x, by = top, bz = z;
            if (b > 0)
            {
                // A limb ends up to 2 blocks away in x and z and 0..2 below the top. Its logs run
                // diagonally from by - 2, rising one block every two steps.
                bx += rng.Range(-2, 3); bz += rng.Range(-2, 3); by = top - rng.Range(0, 3);
                int sx = Math.Sign(bx - x), sz = Math.Sign(bz - z);
                for (int s = 1; s <= Math.Max(Math.Abs(bx - x), Math.Abs(bz - z)); s++)
                    Put(ch, x + sx * Math.Min(s, Math.Abs(bx - x)), by - 2 + s / 2, z + sz * Math.Min(s, Math.Abs(bz - z)),
                        Blocks.OakLog, true);
            }
            float r = b == 0 ? 3.2f : 2.4f;
            int span = (int)MathF.Ceiling(r);
            for (int yy = -2; yy <= 2; yy++)
                for (int zz = -span; zz <= span; zz++)
                    for (int xx = -span; xx <= span; xx++)
                    {
                        // Vertical distance is weighted by 2.2. Example: a limb ball of radius 2.4
                        // allows 5.76 plus up to 1.5 of jitter, but yy = ±2 costs 8.8, so limb
                        // balls are three layers tall.
                        float d = xx * xx + zz * zz + yy * yy * 2.2f; // flattened ball
                        if (d > r * r + rng.Value() * 1.5f) continue;
                        Put(ch, bx + xx, by + yy, bz + zz, Blocks.OakLeaves, false);
                    }
        }
        for (int yy = y; yy < top; yy++) Put(ch, x, yy, z, Blocks.OakLog, true);
        // Adds two root logs on opposite sides of the base, along x 60% of the time and otherwise
        // along z.
        if (rng.Value() < 0.6f) { Put(ch, x + 1, y, z, Blocks.OakLog, true); Put(ch, x - 1, y, z, Blocks.OakLog, true); }
        else { Put(ch, x, y, z + 1, Blocks.OakLog, true); Put(ch, x, y, z - 1, Blocks.OakLog, true); }
    }

    private static void Pine(Chunk ch, int x, int y, int z, ref Rng rng)
    {
        if (!BaseOk(ch, x, y, z, false)) return;
        int h = rng.Range(8, 13), top = y + h;
        // The lowest 2 or 3 trunk blocks stay bare of needles.
        int slim = rng.Range(2, 4);
        for (int yy = top + 1; yy >= y + slim; yy--)
        {
            int rel = top + 1 - yy;
            // Radius by layer below the tip: rel 0 → 0, 1 → 1, 2 → 1, 3 → 1, 4 → 2, 5 → 1, 6 → 3,
            // 7 → 2, 8+ → 3. This alternates wide and narrow tiers.
            int r = rel == 0 ? 0 : rel == 1 ? 1 : (rel % 2 == 0 ? 1 + rel / 3 : Math.Max(1, Math.Min(3, rel / 3)));
            r = Math.Min(3, r);
            for (int dz = -r; dz <= r; dz++)
                for (int dx = -r; dx <= r; dx++)
                    if (dx * dx + dz * dz <= r * r + 1) Put(ch, x + dx, yy, z + dz, Blocks.PineNeedles, false);
        }
        for (int yy = y; yy < top; yy++) Put(ch, x, yy, z, Blocks.PineLog, true);
    }

    private static void Cactus(Chunk ch, int x, int y, int z, ref Rng rng)
    {
        // Cacti are only placed when their base column is inside this chunk.
        if ((uint)x >= Chunk.Size || (uint)z >= Chunk.Size) return;
        if (!BaseOk(ch, x, y, z, true)) return;
        int h = rng.Range(1, 4);
        for (int i = 0; i < h; i++) Put(ch, x, y + i, z, Blocks.Cactus, false);
    }

    private void Flora(Chunk ch, Column[] cols)
    {
        int wx = ch.X * Chunk.Size, wz = ch.Z * Chunk.Size;
        for (int lz = 0; lz < Chunk.Size; lz++)
            for (int lx = 0; lx < Chunk.Size; lx++)
            {
                int surf = (int)cols[lx + M + (lz + M) * W].Height;
                // Skips columns whose space above the surface would be out of bounds.
                if (surf + 1 >= Chunk.Height) continue;
                var ground = ch.Get(lx, surf, lz);
                // Needs air right above the surface, so columns with tree trunks or cave openings
                // stay bare.
                if (ch.Get(lx, surf + 1, lz) != Blocks.Air) continue;
                // Reads the biome stored during Generate's column pass, so Flora must run after
                // it.
                var biome = (Biome)ch.Biome[lx + lz * Chunk.Size];
                float r = Noise.Hash01(wx + lx, 3, wz + lz, Seed);
                float area = _patch.S2((wx + lx) / 9f, (wz + lz) / 9f) * 0.5f + 0.5f;
                byte plant = 0;
                if (ground == Blocks.Grass)
                {
                    float gd = biome switch { Biome.Plains => 0.38f, Biome.Forest or Biome.BirchWood => 0.16f, _ => 0.12f };
                    // Area scales grass density from 0.4× to 1.6×. Example: Plains with area 0.5
                    // gives 0.38, so r < 0.03 yields a flower and r < 0.41 yields grass.
                    gd *= 0.4f + area * 1.2f;
                    float fl = biome == Biome.Plains ? 0.03f : 0.012f;
                    if (r < fl)
                    {
                        float f = _patch.S2((wx + lx) / 30f + 50, (wz + lz) / 30f);
                        plant = f > 0.25f ? Blocks.YellowFlower : (f < -0.25f ? Blocks.BlueFlower : Blocks.RedFlower);
                    }
                    else if (r < fl + gd) plant = biome == Biome.Taiga ? Blocks.Fern : Blocks.TallGrass;
                }
                else if (ground == Blocks.SnowyGrass && r < 0.04f) plant = Blocks.Fern;
                else if (ground == Blocks.Sand && biome == Biome.Desert && r < 0.012f) plant = Blocks.DeadBush;
                if (ground == Blocks.Grass || ground == Blocks.Sand)
                {
                    // Sugar cane grows at the waterline, next to water inside this chunk.
                    if (surf == Chunk.SeaLevel && lx > 0 && lx < 15 && lz > 0 && lz < 15
                        && Noise.Hash01(wx + lx, 17, wz + lz, Seed) < 0.1f
                        && (ch.Get(lx + 1, surf, lz) == Blocks.Water || ch.Get(lx - 1, surf, lz) == Blocks.Water
                         || ch.Get(lx, surf, lz + 1) == Blocks.Water || ch.Get(lx, surf, lz - 1) == Blocks.Water))
                    {
                        // Cane height is 1 to 3 blocks; the continue below skips the plant chosen
                        // above.
                        int hh = 1 + (int)(Noise.Hash01(wx + lx, 19, wz + lz, Seed) * 3);
                        for (int i = 1; i <= hh && surf + i < Chunk.Height; i++) ch.Set(lx, surf + i, lz, Blocks.SugarCane);
                        continue;
                    }
                }
                if (plant != 0) ch.Set(lx, surf + 1, lz, plant);
            }
    }

    /// <summary>A walkable spawn: the first suitable land column on widening rings around the origin.</summary>
    public (int X, int Y, int Z) FindSpawn()
    {
        // Searches rings every 16 blocks out to 4080, 16 directions 22.5° apart. Radius 0 checks
        // the origin 16 times.
        for (int rad = 0; rad < 4096; rad += 16)
            for (int i = 0; i < 16; i++)
            {
                double a = i * Math.PI / 8;
                int x = (int)(Math.Cos(a) * rad), z = (int)(Math.Sin(a) * rad);
                var c = Sample(x, z); var biome = BiomeOf(in c);
                if (c.Height > 64f && c.Height < 110 && biome != Biome.Desert && biome != Biome.Peaks && biome != Biome.Beach)
                    return (x, (int)c.Height + 1, z);
            }
        // If no ring qualifies, this fixed fallback is returned without checking the terrain
        // there.
        return (0, 100, 0);
    }
}
