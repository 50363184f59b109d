namespace Stratum.Core;

/// <summary>Flag bits (on a base block id), for the shader + meshing.</summary>
public static class Flag
{
    public const int Tint = 1;      // grass: biome-tinted
    public const int TintMask = 2;  // leaves: biome-tinted + transparent
    /// <summary>
    /// Deep grass is drawn as a clamped carpet, clipped to the tops of the blocks.
    /// </summary>
    public const int Clip = 4;      // deep-grass: carpet clamp, clipped to tops
    public const int Sway = 8;      // wind
    public const int Glow = 16;     // emits light
    /// <summary>
    /// These glow only through transparent leaves.
    /// </summary>
    public const int GlowMask = 32; // glows only through transparent leaves
    public const int Plant = 64;    // overhang: face covers the cap, eats the AO
}
