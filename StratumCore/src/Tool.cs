namespace Stratum.Core;

/// <summary>What hand it wants.</summary>
public enum Tool : byte { None, Pickaxe, Axe, Shovel, Sword, Hoe, Shears }
