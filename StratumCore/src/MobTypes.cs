namespace Stratum.Core;

/// <summary>
/// This is a snapshot of a player as seen by mobs.
/// </summary>
public struct Seen {
    public int Id; public float X, Y, Z; public bool Sneaking, Creative, Alive, Sleeping; public string? Held;
}

/// <summary>Passive beasts, Crawlers (ground), and the chilling Ghouls.</summary>
public enum MobKind : byte { Cow, Pig, Sheep, Chicken, Ghoul, BoneArcher, Crawler, Arrow, EmberImp, Colossus, Villager, Boat, Cart, Count }
