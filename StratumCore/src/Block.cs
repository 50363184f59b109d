/*
 * Holds the settings for one kind of block and picks the texture for each face. Box is a volume in
 * block units (0 to 1 on each axis) that can be built from 1/16 pixel steps and turned in quarter
 * steps.
 */
using Stratum.Core;

namespace Stratum.Core;

public sealed class BlockDef
{
    public byte Id;
    public string Name;
    public Shape Shape;
    public bool Solid = true;
    public bool Opaque = true;
    public byte Opacity = 15;
    public byte Emit;
    public bool Sway;
    public bool Cutout;
    public float Hardness = 1;
    public bool Creative = true;
    public Tool Tool;
    public int TierNeeded;
    public Sound Sound;
    public Tex Top, Bottom, Side, Front;
    public bool HasFront;
    public byte Facing;
    public byte BaseId;
    public bool Replaceable;
    public string DropItem;
    public int DropCount = 1;
    public Box[] Boxes;
    public int Variant;
    public string Bonus;
    public float BonusChance;
    public bool Container;
    public Connect Connect;
    public bool Tall;
    public bool Climb;
    public bool FlatIcon;
    public byte Fluid;
    public byte Level;
    public byte Pair;
    public bool Opens;
    public string Bonus2;
    public float Bonus2Chance;
    public byte Grows;

    public Tex Face(int face)
    {
        if (face == 2) { return Top; }
        if (face == 3) { return Bottom; }
        if (HasFront)
        {
            // Facing 0 puts the front on face 4, 1 on face 0, 2 on face 5, and any other value on
            // face 1.
            int toward = Facing == 0 ? 4 : Facing == 1 ? 0 : Facing == 2 ? 5 : 1;
            if (face == toward) { return Front; }
        }
        return Side;
    }
}

public struct Box
{
    public float X0, Y0, Z0, X1, Y1, Z1;
    public Box(float x0, float y0, float z0, float x1, float y1, float z1)
    { X0 = x0; Y0 = y0; Z0 = z0; X1 = x1; Y1 = y1; Z1 = z1; }
    /// <summary>
    /// Values are divided by 16, so 16 is one full block edge.
    /// </summary>
    public static Box Px(int x0, int y0, int z0, int x1, int y1, int z1)
        => new(x0 / 16f, y0 / 16f, z0 / 16f, x1 / 16f, y1 / 16f, z1 / 16f);
    /// <summary>
    /// Maps x to z and z to 1 - x, swapping the ends so each min stays below its max; x 0..0.5
    /// becomes z 0.5..1.
    /// </summary>
    public Box Turn() => new(Z0, Y0, 1 - X1, Z1, Y1, 1 - X0);
    /// <summary>
    /// The &amp; 3 gives 0 to 3 turns, so -1 gives 3.
    /// </summary>
    public Box Turn(int times) { Box b = this; for (int i = 0; i < (times & 3); i++) { b = b.Turn(); } return b; }
}
