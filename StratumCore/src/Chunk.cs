namespace Stratum.Core;

using System;
using System.IO;
using System.IO.Compression;

// The in-memory 16x256x16 block volume of a chunk, with the raw load/save frame.
public sealed class Chunk
{
  /// <summary>
  /// Volume equals Size * Size * Height (16*16*256).
  /// </summary>
  public const int Size = 16, Height = 256, Volume = 65536, SeaLevel = 63;

  public readonly int X, Z;          // chunk coordinates
  public readonly byte[] Blocks = new byte[Volume];
  public int MaxY;          // tallest non-air cell, kept up by Set
  public bool Modified;     // dirty since last save
  public volatile bool Ready; // filled and ready
  // Maps kept beside the blocks: tint and biome per column.
  public readonly byte[] Tint = new byte[1024], Biome = new byte[Size * Size];

  public Chunk(int x, int z) => (X, Z) = (x, z);

  /// <summary>
  /// For (3, 10, 5) the index is 3 + 5*16 + 10*256 = 2643. x and z must already be within 0..15,
  /// because they are neither masked nor checked here.
  /// </summary>
  public static int Index(int x, int y, int z) => x | z << 4 | y << 8; // x fastest, then z, then y: each row y is a 16x16 slice
  /// <summary>
  /// Above or below the world reads as air (0) instead of throwing.
  /// </summary>
  public byte Get(int x, int y, int z) => (uint)y >= Height ? (byte)0 : Blocks[Index(x, y, z)];
  public void Set(int x, int y, int z, byte id)
  {
    if ((uint)y >= Height) return;
    Blocks[Index(x, y, z)] = id;
    // MaxY only grows here. Clearing the top block leaves it high until RecalcMaxY runs.
    if (id != 0 && y > MaxY) MaxY = y;
  }

  public void RecalcMaxY()
  {
    for (int y = Height - 1; y >= 0; y--)
    {
      int i = y << 8; // x fastest, then z: a row is Size*Size contiguous bytes
      for (int k = 0; k < Size * Size; k++) if (Blocks[i + k] != 0) { MaxY = y; return; }
    }
    // An all-air volume reports 0, the same as one whose only block sits in the bottom row.
    MaxY = 0;
  }

  // The raw block volume, deflated.
  public void Write(Stream s)
  { using var d = new DeflateStream(s, CompressionLevel.Fastest, leaveOpen: true); d.Write(Blocks); }
  public void Read(Stream s)
  {
    using var d = new DeflateStream(s, CompressionMode.Decompress, leaveOpen: true);
    int at = 0;
    // Deflate may return fewer bytes than asked for, so the read loops. A stream that ends before
    // all 65536 bytes leaves the volume part-filled and throws.
    while (at < Blocks.Length) { var n = d.Read(Blocks, at, Blocks.Length - at); if (n <= 0) throw new EndOfStreamException("chunk data cut short"); at += n; }
    RecalcMaxY();
  }

  /// <summary>
  /// z is widened through uint so its sign bits do not overwrite x in the high half.
  /// </summary>
  public static long Key(int x, int z) => (long)x << 32 | (uint)z; // the chunk's identity
}

// Per-block contents kept beside the chunks: chest stacks and sign text.
public sealed class Containers
{
  public const int ChestSlots = 27, SignChars = 99; // a chest's slot count, and a sign's whole text budget (four 24-character lines)
  const int Version = 2;
  public static (int x, int y, int z) Unkey(long k)
  { int x = (int)(k >> 38), z = (int)(k >> 12 & 0x3FFFFFF), y = (int)(k & 0xFFF); return (x << 6 >> 6, y, z << 6 >> 6); }
  public static string CleanSign(string t) // what a sign keeps of a text: at most four lines of 24 characters, capped at SignChars
  { if (t == null) return ""; var ls = t.Replace("\r", "").Split('\n'); var v = new System.Collections.Generic.List<string>(); for (int i = 0; i < ls.Length && i < 4; i++) v.Add(ls[i].Length > 24 ? ls[i][..24] : ls[i]); var r = string.Join("\n", v); return r.Length > SignChars ? r[..SignChars] : r; }
  // The sign at a block — its text, or cleared when blank.
  public void SetSign(int x, int y, int z, string text) { text = CleanSign(text); if (text.Trim().Length == 0) Signs.Remove(Key(x, y, z)); else Signs[Key(x, y, z)] = text; Dirty = true; }
  /// <summary>
  /// Coordinates outside 26 bits (±33554432) or y outside 0..4095 wrap and share a key with another
  /// position.
  /// </summary>
  public static long Key(int x, int y, int z) => (long)(x & 0x3FFFFFF) << 38 | (long)(z & 0x3FFFFFF) << 12 | (y & 0xFFF); // 26 bits of x, 26 of z, 12 of y
  public int Count => _boxes.Count; // how many boxes exist
  public bool Dirty; // set by every mutation, read and cleared by the save
  public readonly System.Collections.Generic.Dictionary<long, string> Signs = new(); // every sign's text
  readonly System.Collections.Generic.Dictionary<long, Stack[]> _boxes = new();
  // The box's stacks, created on first touch and grown to at least size.
  public Stack[] At(int x, int y, int z, int size = ChestSlots)
  { if (!_boxes.TryGetValue(Key(x, y, z), out var a)) _boxes[Key(x, y, z)] = a = new Stack[size]; else if (a.Length < size) { Array.Resize(ref a, size); _boxes[Key(x, y, z)] = a; } return a; }
  public bool Has(int x, int y, int z) => _boxes.ContainsKey(Key(x, y, z));
  public bool IsEmpty(int x, int y, int z) { if (!_boxes.TryGetValue(Key(x, y, z), out var a)) return true; foreach (var s in a) if (!s.Empty) return false; return true; }
  public void Set(int x, int y, int z, int slot, Stack s)
  { var a = At(x, y, z, Math.Max(ChestSlots, slot + 1)); if ((uint)slot >= (uint)a.Length) return; a[slot] = s.Empty ? Stack.None : s; Dirty = true; }
  public Stack[] Remove(int x, int y, int z)
  { if (!_boxes.TryGetValue(Key(x, y, z), out var a)) return Array.Empty<Stack>(); _boxes.Remove(Key(x, y, z)); Dirty = true; return a; }
  public void Put(int x, int y, int z, Stack[] stacks) // replaces the box with the known, non-empty stacks, packed to the front
  {
    var a = new Stack[Math.Max(ChestSlots, stacks.Length)]; int n = 0;
    // Unknown items and empty stacks are dropped. Anything past the array's length is silently
    // lost, which only happens when stacks is shorter than ChestSlots.
    foreach (var s in stacks) if (!s.Empty && Items.Get(s.Item) != null && n < a.Length) a[n++] = s;
    _boxes[Key(x, y, z)] = a; Dirty = true;
  }
  public void Load(string file)
  {
    // Boxes are cleared even when the file is missing, but signs are kept then. Signs are cleared
    // only once the file opens.
    _boxes.Clear();
    if (!File.Exists(file)) return;
    using var f = new BinaryReader(File.OpenRead(file));
    Signs.Clear();
    int v = f.ReadInt32();
    // Version 1 files have no sign section. Both versions are read.
    if (v is not (1 or 2)) throw new InvalidDataException("containers file version " + v);
    int n = f.ReadInt32();
    for (int i = 0; i < n; i++)
    {
      long k = f.ReadInt64(); int rows = f.ReadUInt16();
      var s = new Stack[rows];
      // Every row is read even when dropped, to keep the stream aligned. Dropped rows stay as
      // default stacks, so the slot count is preserved.
      for (int j = 0; j < rows; j++) { var item = f.ReadString(); int count = f.ReadUInt16(), wear = f.ReadUInt16(); if (item.Length > 0 && count > 0 && Items.Get(item) != null) s[j] = new Stack(item, count) { Wear = wear }; }
      _boxes[k] = s;
    }
    if (v >= 2) { int m = f.ReadInt32(); for (int i = 0; i < m; i++) { long k = f.ReadInt64(); Signs[k] = CleanSign(f.ReadString()); } }
  }

  public void Save(string file)
  {
    var tmp = file + ".tmp"; // write then rename, and `using` disposes before the move so the file is really closed
    using (var f = new BinaryWriter(File.Create(tmp)))
    {
      f.Write(Version);
      int n = 0;
      // All-empty boxes are left out, and the count is taken first because it must precede the
      // entries.
      foreach (var (k, a) in _boxes) if (!Empty(a)) n++;
      f.Write(n);
      foreach (var (k, a) in _boxes)
        if (!Empty(a))
        {
          f.Write(k); f.Write((ushort)a.Length); // the box's own slot count
          foreach (var s in a) { f.Write(s.Empty ? "" : s.Item); f.Write((ushort)(s.Empty ? 0 : Math.Min(s.Count, 65535))); f.Write((ushort)Math.Clamp(s.Wear, 0, 65535)); }
        }
      f.Write(Signs.Count);
      foreach (var (k, s) in Signs) { f.Write(k); f.Write(s); }
    }
    // The move overwrites the old file in one step, so a crash leaves either the old file or the new one.
    File.Move(tmp, file, true);
    Dirty = false;
  }

  static bool Empty(Stack[] a) { foreach (var s in a) if (!s.Empty) return false; return true; }

  // The nearest free cell with solid ground below around (x,y,z): outward in rings up to 3, each trying heights
  // up then down by 0..4; the start itself if none is found.
  public static (int, int, int) SpotFor(Func<int, int, int, byte> get, int x, int y, int z)
  {
    // The start is clamped so that both the cell and the ground below it stay inside the world.
    y = Math.Clamp(y, 1, Chunk.Height - 2);
    for (int ring = 0; ring <= 3; ring++)
      for (int step = 0; step <= 4; step++)
        foreach (int sign in new[] { 1, -1 })
          for (int dz = -ring; dz <= ring; dz++)
            for (int dx = -ring; dx <= ring; dx++)
            {
              // Only the outline of each square ring is tried. Ring 0 is the start column alone.
              if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
              int tx = x + dx, ty = y + step * sign, tz = z + dz;
              if (ty < 1 || ty >= Chunk.Height - 1) continue;
              var here = Blocks.Get(get(tx, ty, tz));
              // A cell is free when it is air or a replaceable block with no fluid.
              if (here.Id != Blocks.Air && !(here.Replaceable && here.Fluid == 0)) continue;
              if (Blocks.Get(get(tx, ty - 1, tz)).Solid) return (tx, ty, tz);
            }
    return (x, y, z);
  }
}
