/*
 * Builds a seeded permutation of 0 to 255 and stores it doubled to 512 entries, so that sums such
 * as ii + 1 + _perm[jj + 1] never pass 511 and need no wrap. S2 and S3 sum a falloff kernel from
 * each corner of the simplex cell around a point, and Fbm2, Ridge2 and Fbm3 add several octaves of
 * S2 or S3 at rising frequency. Hash, Hash01 and Rng need no instance and do not touch the table.
 */
namespace Stratum.Core;

/// <summary>
/// Coherent noise, from scratch. Simplex in two and three dimensions, fractal
/// sums over it, and stateless hashes.
/// </summary>
public sealed class Noise
{
    // Skew factors for the simplex grids, in two and three dimensions.
    private const float F2 = 0.36602542f;
    private const float G2 = 0.21132487f;
    private const float F3 = 1f / 3f;
    private const float G3 = 1f / 6f;

    private readonly short[] _perm = new short[512];
    private readonly short[] _perm12 = new short[512];

    public Noise(int seed)
    {
        // Fisher-Yates from a seeded xorshift; the table is part of the world,
        // so it must come out the same on every machine.
        var p = new short[256];
        for (short i = 0; i < 256; i++) p[i] = i;
        // A xorshift state of zero stays zero forever; the added constant keeps seed 0 from
        // starting there.
        uint s = unchecked((uint)seed * 0x9E3779B1u + 0x9E3779B9u);
        for (int i = 255; i > 0; i--)
        {
            s ^= s << 13; s ^= s >> 17; s ^= s << 5;
            // j falls in 0..i, so each slot swaps with itself or an earlier one.
            int j = (int)(s % (uint)(i + 1));
            (p[i], p[j]) = (p[j], p[i]);
        }
        for (int i = 0; i < 512; i++)
        {
            _perm[i] = p[i & 255];
            // Gradient index into Grad3, precomputed so each corner costs one lookup.
            _perm12[i] = (short)(_perm[i] % 12);
        }
    }

    // The twelve edge gradients of a cube, shared by 2D and 3D.
    private static readonly float[] Grad3 =
    {
        1,1,0, -1,1,0, 1,-1,0, -1,-1,0, 1,0,1, -1,0,1, 1,0,-1, -1,0,-1, 0,1,1, 0,-1,1, 0,1,-1, 0,-1,-1
    };

    /// <summary>2D simplex. Roughly [-1,1].</summary>
    public float S2(float x, float y)
    {
        float s = (x + y) * F2;
        // Skewing maps the triangle grid onto squares. For (1, 0): s = 0.366, i = 1, j = 0, t =
        // 0.211, and x0 = y0 = 0.211.
        int i = FastFloor(x + s), j = FastFloor(y + s);
        float t = (i + j) * G2;
        float x0 = x - (i - t), y0 = y - (j - t);
        // x0 > y0 means the lower triangle, stepping in x first. A tie, as in the (1, 0) example,
        // steps in y first.
        int i1 = x0 > y0 ? 1 : 0, j1 = x0 > y0 ? 0 : 1;
        float x1 = x0 - i1 + G2, y1 = y0 - j1 + G2;
        float x2 = x0 - 1 + 2 * G2, y2 = y0 - 1 + 2 * G2;
        int ii = i & 255, jj = j & 255;
        float n = 0;

        // A corner counts only within radius sqrt(0.5) of the point. Its weight r^4 fades smoothly
        // to zero at that edge and multiplies the gradient's dot product with the offset.
        float r = 0.5f - x0 * x0 - y0 * y0;
        if (r > 0) { int g = _perm12[ii + _perm[jj]] * 3; r *= r; n += r * r * (Grad3[g] * x0 + Grad3[g + 1] * y0); }
        float r1 = 0.5f - x1 * x1 - y1 * y1;
        if (r1 > 0) { int g = _perm12[ii + i1 + _perm[jj + j1]] * 3; r1 *= r1; n += r1 * r1 * (Grad3[g] * x1 + Grad3[g + 1] * y1); }
        float r2 = 0.5f - x2 * x2 - y2 * y2;
        if (r2 > 0) { int g = _perm12[ii + 1 + _perm[jj + 1]] * 3; r2 *= r2; n += r2 * r2 * (Grad3[g] * x2 + Grad3[g + 1] * y2); }

        // The factor 70 stretches the small raw sum toward the [-1, 1] range.
        return 70f * n;
    }

    /// <summary>3D simplex. Roughly [-1,1].</summary>
    public float S3(float x, float y, float z)
    {
        float s = (x + y + z) * F3;
        int i = FastFloor(x + s), j = FastFloor(y + s), k = FastFloor(z + s);
        float t = (i + j + k) * G3;
        float x0 = x - (i - t), y0 = y - (j - t), z0 = z - (k - t);

        int i1, j1, k1, i2, j2, k2;
        // The order of x0, y0 and z0 picks one of six tetrahedra. Corner 1 steps along the largest
        // offset, and corner 2 along the two largest.
        if (x0 >= y0)
        {
            if (y0 >= z0)      { i1=1;j1=0;k1=0;i2=1;j2=1;k2=0; }
            else if (x0 >= z0) { i1=1;j1=0;k1=0;i2=1;j2=0;k2=1; }
            else               { i1=0;j1=0;k1=1;i2=1;j2=0;k2=1; }
        }
        else
        {
            if (y0 < z0)      { i1=0;j1=0;k1=1;i2=0;j2=1;k2=1; }
            else if (x0 < z0) { i1=0;j1=1;k1=0;i2=0;j2=1;k2=1; }
            else              { i1=0;j1=1;k1=0;i2=1;j2=1;k2=0; }
        }

        float x1 = x0 - i1 + G3, y1 = y0 - j1 + G3, z1 = z0 - k1 + G3;
        // Each unit of index step moves the unskewed offset by G3, so two steps move it by 2·G3 =
        // F3 and three by 3·G3 = 0.5.
        float x2 = x0 - i2 + F3, y2 = y0 - j2 + F3, z2 = z0 - k2 + F3;
        float x3 = x0 - 1 + 0.5f, y3 = y0 - 1 + 0.5f, z3 = z0 - 1 + 0.5f;

        int ii = i & 255, jj = j & 255, kk = k & 255;
        float n = 0;

        float a = 0.6f - x0 * x0 - y0 * y0 - z0 * z0;
        if (a > 0) { int g = _perm12[ii + _perm[jj + _perm[kk]]] * 3; a *= a; n += a * a * (Grad3[g] * x0 + Grad3[g + 1] * y0 + Grad3[g + 2] * z0); }
        float b = 0.6f - x1 * x1 - y1 * y1 - z1 * z1;
        if (b > 0) { int g = _perm12[ii + i1 + _perm[jj + j1 + _perm[kk + k1]]] * 3; b *= b; n += b * b * (Grad3[g] * x1 + Grad3[g + 1] * y1 + Grad3[g + 2] * z1); }
        float c = 0.6f - x2 * x2 - y2 * y2 - z2 * z2;
        if (c > 0) { int g = _perm12[ii + i2 + _perm[jj + j2 + _perm[kk + k2]]] * 3; c *= c; n += c * c * (Grad3[g] * x2 + Grad3[g + 1] * y2 + Grad3[g + 2] * z2); }
        float d = 0.6f - x3 * x3 - y3 * y3 - z3 * z3;
        if (d > 0) { int g = _perm12[ii + 1 + _perm[jj + 1 + _perm[kk + 1]]] * 3; d *= d; n += d * d * (Grad3[g] * x3 + Grad3[g + 1] * y3 + Grad3[g + 2] * z3); }

        return 32f * n;
    }

    /// <summary>Fractal Brownian motion. Gain decides how noisy it is, lacunarity how far apart.</summary>
    public float Fbm2(float x, float y, int octaves, float lacunarity = 2f, float gain = 0.5f)
    {
        // Dividing by norm keeps the result on the scale of one octave. With 3 octaves and gain
        // 0.5, norm = 1 + 0.5 + 0.25 = 1.75. Octaves must be at least one, or norm stays zero.
        float sum = 0, amp = 1, norm = 0;
        for (int o = 0; o < octaves; o++)
        {
            sum += S2(x, y) * amp;
            norm += amp;
            // The offsets keep the octaves' lattice origins from lining up at the same spot.
            x = x * lacunarity + 17.31f;
            y = y * lacunarity - 9.77f;
            amp *= gain;
        }
        return sum / norm;
    }

    /// <summary>Ridged: sharp crests where the noise crosses zero. Mountains.</summary>
    public float Ridge2(float x, float y, int octaves)
    {
        float sum = 0, amp = 1, norm = 0;
        for (int o = 0; o < octaves; o++)
        {
            // 1 - |n| reaches 1 where the noise crosses zero, and squaring it narrows those
            // crests.
            float n = 1f - System.Math.Abs(S2(x, y));
            sum += n * n * amp;
            norm += amp;
            x = x * 2.03f + 5.1f;
            y = y * 2.03f + 3.3f;
            amp *= 0.5f;
        }
        return sum / norm;
    }

    /// <summary>3D fbm.</summary>
    public float Fbm3(float x, float y, float z, int octaves)
    {
        float sum = 0, amp = 1, norm = 0;
        for (int o = 0; o < octaves; o++)
        {
            sum += S3(x, y, z) * amp;
            norm += amp;
            x = x * 2f + 3.7f;
            y = y * 2f + 1.3f;
            z = z * 2f - 4.1f;
            amp *= 0.5f;
        }
        return sum / norm;
    }

    private static int FastFloor(float x)
    {
        // A cast truncates toward zero, so negatives step down one. For -1.5 the cast gives -1,
        // and since -1.5 < -1 the result is -2.
        int i = (int)x;
        return x < i ? i - 1 : i;
    }

    /// <summary>Stateless integer hash. Same inputs, same output, everywhere. Used for decoration placement, where two chunks must agree.</summary>
    public static uint Hash(int x, int y, int z, int seed)
    {
        unchecked
        {
            // Each coordinate is multiplied in and rotated, then a final round of shifts and
            // multiplies spreads every input bit across the output.
            uint h = (uint)seed * 0x27D4EB2Du;
            h ^= (uint)x * 0x85EBCA6Bu; h = (h << 13) | (h >> 19);
            h ^= (uint)y * 0xC2B2AE35u; h = (h << 17) | (h >> 15);
            h ^= (uint)z * 0x165667B1u;
            h ^= h >> 16; h *= 0x7FEB352Du; h ^= h >> 15; h *= 0x846CA68Bu; h ^= h >> 16;
            return h;
        }
    }

    /// <summary>
    /// The low 24 bits over 2^24 give [0, 1) in steps a float holds exactly.
    /// </summary>
    public static float Hash01(int x, int y, int z, int seed) => (Hash(x, y, z, seed) & 0xFFFFFF) / 16777216f;
}

/// <summary>xorshift32. Deterministic, fast, good enough.</summary>
public struct Rng
{
    private uint _s;
    /// <summary>
    /// A zero seed would leave xorshift stuck at zero, so it gets a fixed nonzero state instead.
    /// </summary>
    public Rng(uint seed) { _s = seed == 0 ? 0x9E3779B9u : seed; }
    public uint Next() { _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5; return _s; }
    /// <summary>
    /// maxExclusive must exceed min. If they are equal, the modulo is by zero and throws.
    /// </summary>
    public int Range(int min, int maxExclusive) => min + (int)(Next() % (uint)(maxExclusive - min));
    public float Value() => (Next() & 0xFFFFFF) / 16777216f;
}
