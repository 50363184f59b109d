/*
 * Empty is -1, so Type0 through Type6 take values 0 to 6.
 */
namespace Stratum.Core;

public enum TileType
{
    Empty = -1,
    Type0,
    Type1,
    Type2,
    Type3,
    Type4,
    Type5,
    Type6
}
