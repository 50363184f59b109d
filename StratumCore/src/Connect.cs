namespace Stratum.Core;

/// <summary>How a block joins its neighbours when meshed.</summary>
public enum Connect : byte { None, Fence, Wall, Pane, Wire }
