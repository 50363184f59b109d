using System;

namespace Stratum.Core;

/// <summary>Block-breaking rules.</summary>
public static class Mining
{
    /// <summary>Seconds to break. A matching tool divides it by its speed; an
    /// unharvestable block takes 3.3× as long.</summary>
    public static float Time(BlockDef b, ItemDef held, bool creative)
    {
        // Creative breaks take a fixed time whatever the hardness, even for blocks that are
        // otherwise unbreakable.
        if (creative) return 0.12f;
        // Negative hardness marks a block that can never be broken.
        if (b.Hardness < 0) return float.PositiveInfinity;
        if (b.Hardness == 0) return 0.05f;
        // Hardness 3 gives 4.5 s; a matching tool of speed 4 makes it 1.125 s, and an
        // unharvestable block makes it 3.7125 s.
        var t = b.Hardness * 1.5f;
        // The nonzero check stops a toolless item from matching a block that needs no tool.
        if (held != null && held.Tool != 0 && held.Tool == b.Tool) t /= held.Speed;
        if (!Drops(b, held)) t *= 3.3f;
        return Math.Max(0.05f, t);
    }

    /// <summary>A block that demands a tier (ore) yields nothing to bare hands or the wrong pick.</summary>
    public static bool Drops(BlockDef b, ItemDef held)
        => b.TierNeeded <= 0 || b.Tool != Tool.Pickaxe
        || (held != null && held.Tool == Tool.Pickaxe && held.Tier >= b.TierNeeded);

    /// <summary>A rolled bonus yield, drawn from the given source.</summary>
    public static string Bonus(BlockDef b, Random r)
        => b.Bonus != null && r.NextDouble() < b.BonusChance ? b.Bonus : null;

    /// <summary>A second bonus roll with its own chance.</summary>
    public static string Bonus2(BlockDef b, Random r)
        => b.Bonus2 != null && r.NextDouble() < b.Bonus2Chance ? b.Bonus2 : null;

    /// <summary>What a broken block pays out — fortune multiplies pickaxe drops only.</summary>
    public static int Bounty(BlockDef b, ItemDef held, Random r, int count)
    {
        int f = held?.Ench('f') ?? 0;
        // The multiplier is 1 to f+1. With f=3, r.Next(5) gives 0..4, so the multiplier is 1, 1,
        // 2, 3 or 4. An empty DropItem means nothing drops, so there is nothing to multiply.
        return f <= 0 || b.DropItem == null || b.DropItem == ""
            || b.Tool != Tool.Pickaxe
            ? count
            : count * (1 + Math.Max(0, r.Next(f + 2) - 1));
    }

    /// <summary>The experience an ore frees as it crumbles — 0 where nothing does.</summary>
    public static int XpFor(BlockDef b, Random r) => b.Id switch
    {
        var id when id == Blocks.CoalOre => r.Next(0, 3),
        var id when id == Blocks.SunstoneOre => r.Next(2, 6),
        var id when id == Blocks.JadeOre => r.Next(3, 8),
        var id when id == Blocks.EmberOre => r.Next(2, 6),
        var id when id == Blocks.SparkOre => r.Next(1, 6),
        _ => 0,
    };

    /// <summary>What a broken block empties into the breaker's hand.</summary>
    public static (string Key, int Count) Drop(BlockDef b)
        => b.DropItem == "" ? (null, 0) : (b.DropItem ?? Blocks.Keys[b.BaseId], b.DropCount);
}
