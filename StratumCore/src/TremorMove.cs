/*
 * One tile's move between cells, with its type and a leftward flag.
 */
namespace Stratum.Core;

public struct TremorMove
{
    public int FromRow, FromCol, ToRow, ToCol;
    public TileType TileType;
    public bool DirectionLeft;
}
