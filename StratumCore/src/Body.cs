namespace Stratum.Core;

using System;

// Collision and ray tests of bodies against the block world.
public static class Body
{
  /// <summary>
  /// Every floor and overlap test is nudged inward by this much, so a box resting exactly on a
  /// block face or touching a neighbour's side does not count as inside it.
  /// </summary>
  const float Eps = 0.0005f;
  // Whether the box (x0,y0,z0)-(x1,y1,z1) overlaps anything solid: whole blocks by their cell, blocks with boxes by their own shape.
  // Tall blocks in the layer below the feet count too, with their raised shape.
  public static bool Blocked(Func<int, int, int, byte> get, float x0, float y0, float z0, float x1, float y1, float z1)
  {
    int x0b = (int)Math.Floor(x0 + Eps), x1b = (int)Math.Floor(x1 - Eps), y0b = (int)Math.Floor(y0 + Eps);
    int y1b = (int)Math.Floor(y1 - Eps), z0b = (int)Math.Floor(z0 + Eps), z1b = (int)Math.Floor(z1 - Eps);
    // The scan starts one layer below the feet, so a raised tall block there can still reach up
    // into the box.
    for (int wy = y0b - 1; wy <= y1b; wy++)
      for (int wz = z0b; wz <= z1b; wz++)
        for (int wx = x0b; wx <= x1b; wx++)
        {
          BlockDef d = Blocks.Get(get(wx, wy, wz));
          if (!d.Solid || wy < y0b && !d.Tall) continue; // non-solid, or below the feet and not tall
          // A whole block is solid only inside the box's own layers; the layer below the feet never blocks without boxes.
          if (d.Shape != Shape.Boxes || d.Boxes == null) { if (wy >= y0b) return true; continue; }
          foreach (var b in Blocks.ShapeAt(get, wx, wy, wz, d))
          {
            // A tall block's boxes that reach its top are stretched to 1.5, so a body cannot step
            // up onto them from a whole block's height.
            var r = d.Tall ? Raise(b) : b;
            if (wx + r.X1 > x0 + Eps && wx + r.X0 < x1 - Eps && wy + r.Y1 > y0 + Eps && wy + r.Y0 < y1 - Eps && wz + r.Z1 > z0 + Eps && wz + r.Z0 < z1 - Eps) return true;
          }
        }
    return false;
  }
  // A body hw wide on each side of its position and h tall from the feet.
  public static bool Blocked(Func<int, int, int, byte> get, float fx, float fy, float fz, float hw, float h) => Blocked(get, fx - hw, fy, fz - hw, fx + hw, fy + h, fz + hw);
  // How far the body can move along one axis (0 x, 1 y, 2 z) by d before it meets a solid box: every block in the swept band is tested
  // box by box, and the move stops a millimetre short of the nearest box ahead.
  public static float Sweep(Func<int, int, int, byte> get, float fx, float fy, float fz, float hw, float h, int axis, float d)
  {
    if (d == 0) return 0;
    // l and r hold the body's current bounds, and sl and sr hold the band that also covers the
    // travel. Only the band picks the cells; the bounds decide what lies ahead.
    Span<float> l = stackalloc float[3] { fx - hw, fy, fz - hw }, r = stackalloc float[3] { fx + hw, fy + h, fz + hw }, sl = stackalloc float[3], sr = stackalloc float[3];
    l.CopyTo(sl); r.CopyTo(sr);
    if (d > 0) sr[axis] += d; else sl[axis] += d; // the band reaches over the travel
    int x0 = (int)Math.Floor(sl[0] + Eps), x1 = (int)Math.Floor(sr[0] - Eps), z0 = (int)Math.Floor(sl[2] + Eps), z1 = (int)Math.Floor(sr[2] - Eps);
    int y0 = (int)Math.Floor(sl[1] + Eps), y1 = (int)Math.Floor(sr[1] - Eps);
    float nd = d;
    Span<float> boxLo = stackalloc float[3], boxHi = stackalloc float[3];
    for (int wy = y0 - 1; wy <= y1; wy++)
      for (int wz = z0; wz <= z1; wz++)
        for (int wx = x0; wx <= x1; wx++)
        {
          BlockDef b = Blocks.Get(get(wx, wy, wz));
          if (!b.Solid || wy < y0 && !b.Tall) continue;
          var shape = b.Shape == Shape.Boxes && b.Boxes != null ? Blocks.ShapeAt(get, wx, wy, wz, b) : null;
          int count = shape != null ? shape.Length : 1;
          for (int s = 0; s < count; s++)
          {
            // A block without boxes is tested as one unit cube. A tall block's boxes are raised as
            // they are in Blocked.
            Box box = shape != null ? (b.Tall ? Raise(shape[s]) : shape[s]) : whole;
            boxLo[0] = wx + box.X0; boxLo[1] = wy + box.Y0; boxLo[2] = wz + box.Z0;
            boxHi[0] = wx + box.X1; boxHi[1] = wy + box.Y1; boxHi[2] = wz + box.Z1;
            bool lateral = true;
            for (int a = 0; a < 3 && lateral; a++)
              if (a != axis && !(boxHi[a] > l[a] + Eps && boxLo[a] < r[a] - Eps)) lateral = false; // no overlap across the travel: not in the way
            if (!lateral) continue;
            if (d > 0)
            {
              if (boxLo[axis] < r[axis] - Eps) continue; // begins before the high bound: not ahead
              float gap = boxLo[axis] - r[axis] - 0.001f; // stops a millimetre short of whatever it meets
              // nd only ever shrinks toward zero and never changes sign. A box already closer than
              // the millimetre margin yields 0, not a backward push.
              if (gap < nd) nd = Math.Max(0, gap);
            }
            else
            {
              if (boxHi[axis] > l[axis] + Eps) continue; // ends after the low bound: not ahead
              float gap = boxHi[axis] - l[axis] + 0.001f;
              // This mirrors the positive case. For d = -2 with a box top 0.5 below the body, nd
              // becomes -0.499.
              if (gap > nd) nd = Math.Min(0, gap);
            }
          }
        }
    return nd;
  }
  /// <summary>
  /// Only a box whose top is at least 0.99 is raised. A low part of a tall block keeps its own
  /// height.
  /// </summary>
  static Box Raise(Box b) => b.Y1 >= 0.99f ? new Box(b.X0, b.Y0, b.Z0, b.X1, 1.5f, b.Z1) : b;
  // The height of the block's top at the local point (lx, lz): -1 where nothing solid stands there, 1 for a whole block.
  public static float TopAt(byte id, float lx, float lz)
  {
    var d = Blocks.Get(id);
    if (!d.Solid) return -1;
    if (d.Shape != Shape.Boxes || d.Boxes == null) return 1;
    var top = -1f;
    // The tightest top over every box covering the point wins. A point covered by no box gives -1,
    // as for air.
    foreach (var b in d.Boxes) if (lx >= b.X0 && lx <= b.X1 && lz >= b.Z0 && lz <= b.Z1) top = Math.Max(top, b.Y1);
    return top;
  }
  public static float Ray(byte id, float ox, float oy, float oz, float dx, float dy, float dz, Box[] shape = null) // first parametric hit along the ray; negative if missed: whole blocks by slab, boxed blocks by their shape (`shape` overrides the block's own boxes)
  { var d = Blocks.Get(id); if (d.Shape != Shape.Boxes || d.Boxes == null) return RayBox(whole, ox, oy, oz, dx, dy, dz); var best = -1f; foreach (var box in shape ?? d.Boxes) { var t = RayBox(box, ox, oy, oz, dx, dy, dz); if (t >= 0 && (best < 0 || t < best)) best = t; } return best; }
  public static float RayBox(Box b, float ox, float oy, float oz, float dx, float dy, float dz) => RayBox(b, ox, oy, oz, dx, dy, dz, out _);
  // The hit and the face it was found on: two faces per axis, 0/1 on x, 2/3 on y, 4/5 on z.
  public static float RayBox(Box b, float ox, float oy, float oz, float dx, float dy, float dz, out int face)
  {
    // t0 starts at 0, so a ray that begins inside the box hits at 0 and face stays -1. t1 stands
    // in for an unbounded exit.
    var t0 = 0f; var t1 = 1e9f; face = -1;
    if (!Slab(b.X0, b.X1, ox, dx, 0, ref t0, ref t1, ref face) || !Slab(b.Y0, b.Y1, oy, dy, 2, ref t0, ref t1, ref face) || !Slab(b.Z0, b.Z1, oz, dz, 4, ref t0, ref t1, ref face)) return -1;
    return t0;
  }
  public static float RayHit(Box[] shape, float ox, float oy, float oz, float dx, float dy, float dz, out int face)
  { var best = -1f; face = -1; foreach (var b in shape) { var t = RayBox(b, ox, oy, oz, dx, dy, dz, out var f); if (t >= 0 && (best < 0 || t < best)) { best = t; face = f; } } return best; }
  // One slab [lo,hi] on the axis at local origin o with direction d: narrows the entry/exit interval and remembers the entry's face,
  // which lies on this axis (axisFace or axisFace + 1, by the direction of travel).
  static bool Slab(float lo, float hi, float o, float d, int axisFace, ref float t0, ref float t1, ref int face)
  {
    // A ray parallel to this axis can only hit when its origin already lies within the slab.
    if (Math.Abs(d) < 1e-9f) return o >= lo && o <= hi;
    var a = (lo - o) / d; var b = (hi - o) / d;
    // The face is tied to the direction, not to which bound was hit. Travelling +x enters through
    // face 1, and travelling -x through face 0.
    var f = d > 0 ? axisFace + 1 : axisFace;
    if (a > b) (a, b) = (b, a);
    if (a > t0) { t0 = a; face = f; }
    if (b < t1) t1 = b;
    return t0 <= t1;
  }
  static readonly Box whole = new Box(0, 0, 0, 1, 1, 1);
}
