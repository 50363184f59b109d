/*
 * Checks that seeded noise fields repeat for the same seed and differ for another. It also checks
 * that the fractal sums stay in range yet still vary, and that the integer hash and Rng cover
 * their ranges evenly.
 */
using System.Linq;
using Xunit;

namespace Stratum.Core.Tests;

public class NoiseTests
{
    [Fact]
    public void The_same_seed_gives_the_same_field()
    {
        Noise a = new(42), b = new(42), c = new(43);
        var pts = Enumerable.Range(0, 50).Select(i => (x: i * 0.37f - 9f, y: i * 0.61f + 3f)).ToList();
        Assert.All(pts, p => Assert.Equal(a.S2(p.x, p.y), b.S2(p.x, p.y)));
        Assert.All(pts, p => Assert.Equal(a.Fbm3(p.x, p.y, p.x - p.y, 4), b.Fbm3(p.x, p.y, p.x - p.y, 4)));
        // One differing sample is enough to show that the seed reaches both S2 and S3.
        Assert.Contains(pts, p => a.S2(p.x, p.y) != c.S2(p.x, p.y));
        Assert.Contains(pts, p => a.S3(p.x, p.y, 0.5f) != c.S3(p.x, p.y, 0.5f));
    }

    [Fact]
    public void Fbm_and_Ridge_stay_in_range_and_vary()
    {
        var n = new Noise(7);
        var fbm = new float[2000]; var ridge = new float[2000]; var fbm3 = new float[2000];
        for (int i = 0; i < 2000; i++)
        {
            float x = (i % 50) * 0.173f - 4f, y = (i / 50) * 0.219f + 11f;
            fbm[i] = n.Fbm2(x, y, 5);
            ridge[i] = n.Ridge2(x, y, 4);
            fbm3[i] = n.Fbm3(x, y, x * 0.5f, 3);
        }
        // Fbm sums stay within -1 to 1 and Ridge within 0 to 1. Over 2000 samples, each must still
        // swing past the thresholds checked below.
        Assert.All(fbm, v => Assert.InRange(v, -1f, 1f));
        Assert.All(fbm3, v => Assert.InRange(v, -1f, 1f));
        Assert.All(ridge, v => Assert.InRange(v, 0f, 1f));
        Assert.True(fbm.Min() < -0.2f && fbm.Max() > 0.2f);
        Assert.True(fbm3.Min() < -0.2f && fbm3.Max() > 0.2f);
        Assert.True(ridge.Min() < 0.5f && ridge.Max() > 0.8f);
    }

    [Fact]
    public void Hash_is_stable_and_spreads_every_input()
    {
        uint h = Noise.Hash(1, 2, 3, 4);
        Assert.Equal(h, Noise.Hash(1, 2, 3, 4));
        // Changing any one of the four inputs must give a hash unlike h and unlike the other
        // three.
        Assert.Equal(4, new[] { Noise.Hash(2, 2, 3, 4), Noise.Hash(1, 3, 3, 4), Noise.Hash(1, 2, 4, 4), Noise.Hash(1, 2, 3, 5) }.Distinct().Count(v => v != h));
        var u = Enumerable.Range(-500, 1000).Select(i => Noise.Hash01(i, 7, -i, 9)).ToList();
        // 0.99999995 is the largest float below 1, so Hash01 lies in [0, 1), and its mean must
        // land near 0.5.
        Assert.All(u, v => Assert.InRange(v, 0f, 0.99999995f));
        Assert.InRange(u.Average(), 0.45, 0.55);
    }

    [Fact]
    public void Rng_Range_covers_min_to_below_max()
    {
        var r = new Rng(0);
        // 500 draws of Range(-2, 3) must hit every value from -2 to 2 and never 3.
        var seen = Enumerable.Range(0, 500).Select(_ => r.Range(-2, 3)).Distinct().OrderBy(v => v);
        Assert.Equal(new[] { -2, -1, 0, 1, 2 }, seen);
        Assert.All(Enumerable.Range(0, 500), _ => Assert.InRange(r.Value(), 0f, 0.99999995f));
        Assert.Equal(new Rng(5).Next(), new Rng(5).Next());
    }
}
