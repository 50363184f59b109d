using System.Runtime.InteropServices;

namespace Stratum.Core;

/// <summary>
/// What a mesher hands the GPU.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Vertex
{
    /// <summary>
    /// Sequential layout keeps these fields in declared order, which the GPU vertex format must
    /// match.
    /// </summary>
    public float X, Y, Z;
    public float NX, NY, NZ;
    public uint Light;
    public float U, V, Layer;
    public uint Tint;
}
