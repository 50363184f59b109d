namespace Stratum.Core;

/// <summary>How a block is drawn.</summary>
public enum Shape : byte { Cube, Cross, Torch, Liquid, Boxes }

/// <summary>SFX material class, picked by the client for each block.</summary>
public enum Sound : byte { Stone, Dirt, Grass, Sand, Wood, Leaves, Glass, Snow, Metal, Cloth }
