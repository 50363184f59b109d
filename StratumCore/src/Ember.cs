using System.Collections.Generic;

namespace Stratum.Core
{
    /// <summary>
    /// Every member is static and stateless; generation is a pure function of chunk coordinates and
    /// seed, so chunks can be built in any order.
    /// </summary>
    public static class Ember
    {
        // sub-world: the strip of x in [X0,X1), reached through portals at 1:Scale.
        // all done at GENERATION time: terrain, ore and keeps are written straight into the chunk.
        public const int X0 = 56000, X1 = 64000;
        /// <summary>
        /// Mid is the strip centre, so overworld x=0 maps to 60000; LavaTop is the highest y that
        /// lava fills, Roof the first all-bedrock layer.
        /// </summary>
        public const int Mid = 60000, Scale = 8, LavaTop = 31, Roof = 128;
        public static bool In(float x) { return x >= X0 && x < X1; }
        /// <summary>
        /// Tests only the chunk's west column, so a chunk is in the strip exactly when its origin
        /// is; X0 and X1 are multiples of 16, so no chunk straddles an edge.
        /// </summary>
        public static bool InChunk(int cx) { return cx * Chunk.Size >= X0 && cx * Chunk.Size < X1; }
        /// <summary>
        /// Clamping to ±3900 keeps the result within [56100, 63900], 100 blocks inside the bedrock
        /// edges. Example: overworld x=800 gives 60100; x=80000 clamps to 63900.
        /// </summary>
        public static (float, float) ToEmber(float x, float z) { return (Mid + System.Math.Clamp(x / Scale, -3900f, 3900f), z / Scale); }
        /// <summary>
        /// Inverse of ToEmber for unclamped values: 60100 maps back to 800. Clamped arrivals do not
        /// round-trip.
        /// </summary>
        public static (float, float) ToOverworld(float x, float z) { return ((x - Mid) * Scale, z * Scale); }
        public static void Generate(Chunk ch, Noise caves, Noise detail, int seed)
        {
            var b = ch.Blocks;
            int bx = ch.X * Chunk.Size, bz = ch.Z * Chunk.Size;
            // materials: cinderstone + lava lakes. the strip's edges are sealed with bedrock.
            for (int lz = 0; lz < Chunk.Size; lz++)
            {
                for (int lx = 0; lx < Chunk.Size; lx++)
                {
                    // Both outermost columns of the strip are bedrock for the full height, so
                    // caves and lava never open onto the edge.
                    int ax = bx + lx, az = bz + lz; bool edge = ax == X0 || ax == X1 - 1;
                    // Fills y0..Roof+1 only; everything above stays as the chunk already held it.
                    for (int y = 0; y <= Roof + 1; y++)
                    {
                        byte k; uint h = Noise.Hash(ax, y, az, seed);
                        // floor: solid below y2, ragged at y2; roof: ragged at y127, solid from Roof up
                        if (y < 2 || (y == 2 && (h & 1) == 0) || (y == 127 && (h & 1) == 0) || y >= Roof || edge)
                        {
                            k = Blocks.Bedrock;
                        }
                        else
                        {
                            // long thin caverns: strongly squashed vertically, offset from land features
                            float cav = caves.Fbm3(ax * 0.016f, y * 0.028f, az * 0.016f, 3);
                            float d = detail.Fbm3(ax * 0.05f + 3.3f, y * 0.06f, az * 0.05f + 1.7f, 2) * 0.25f;
                            // dep is 0 at y70 and reaches 1 at y128; squared, it adds up to 0.95
                            // density near the roof and about 0.52 near the floor.
                            float dep = (y - 70) / 58f;   // denser away from y70
                            // The extra 0.08 below y35 thickens the ground around the lava level.
                            float dens = cav + d + dep * dep * 0.95f - 0.30f + (y < 35 ? 0.08f : 0f);
                            // Air cells at or below y31 become lava, so lava lakes fill every open
                            // space up to LavaTop.
                            k = dens > 0 ? Blocks.Cinderstone : (y <= LavaTop ? Blocks.Lava : Blocks.Air);
                        }
                        // Index layout is x | z<<4 | y<<8: 16x16 columns with 256 entries per
                        // layer.
                        b[lx | (lz << 4) | (y << 8)] = k;
                    }
                }
            }
            // biomes: in ash patches, cinderstone with open air above becomes ash, two deep;
            // elsewhere the odd cavern ceiling grows a sunstone column hanging down.
            for (int lz = 0; lz < Chunk.Size; lz++)
            {
                for (int lx = 0; lx < Chunk.Size; lx++)
                {
                    int ax = bx + lx, az = bz + lz;
                    // Ash patches depend only on x and z, so a column is either all ash-eligible
                    // or not.
                    bool ashHere = detail.Fbm2(ax * 0.03f + 11.1f, az * 0.03f + 7.7f, 2) > 0.18f;
                    // Starting at 32 and stopping below 126 keeps i-256 and i+256 inside the
                    // generated range and clear of lava and the ragged roof.
                    for (int y = 32; y < 126; y++)
                    {
                        int i = lx | (lz << 4) | (y << 8);
                        if (b[i] != Blocks.Cinderstone) continue;
                        // openBelow means the cell below is air, i.e. this block is a cavern
                        // ceiling.
                        bool opentop = b[i + 256] == 0, openBelow = b[i - 256] == 0;
                        if (opentop && ashHere)
                        {
                            b[i] = Blocks.Ash;             // crust → ash soil top
                            // The second ash layer only replaces cinderstone, so ash never
                            // overwrites lava, air or sunstone.
                            if (b[i - 256] == Blocks.Cinderstone) b[i - 256] = Blocks.Ash;
                        }
                        else if (openBelow && y > 70 && Noise.Hash01(ax, y, az, seed + 9) < 0.02f)
                        { // sunstone column hanging from the ceiling, up to four long
                            // The y-s>33 bound stops a column before it reaches y33, above the
                            // lava.
                            for (int s = 0; s < 4 && y - s > 33; s++)
                            {
                                int j = i - s * 256;
                                // The first cell is the ceiling block itself; later cells only
                                // grow into air.
                                if (s > 0 && b[j] != 0) break;          // blocked: stop growing
                                // s==0 always places; each lower cell has a 70% chance, so a
                                // column can have gaps but stops at the first non-air.
                                if (Noise.Hash01(ax + s, y, az, seed + 10) < 0.7f || s == 0)
                                    b[j] = Blocks.Sunstone;
                            }
                        }
                    }
                }
            }
            // ore clusters
            var r = new Rng(Noise.Hash(ch.X, 77, ch.Z, seed));
            for (int n = 0; n < 12; n++)
            {
                // Range upper bounds appear exclusive, so x and z stay within 0..15 before the
                // jitter.
                int x = r.Range(0, Chunk.Size), y = r.Range(31, 124), z = r.Range(0, Chunk.Size);
                for (int t = 0; t < 5; t++)
                {
                    // Jitter of -1..1 per axis can push a cell out of the chunk; the bounds test
                    // below drops those instead of wrapping.
                    int X = x + r.Range(-1, 2), Y = y + r.Range(-1, 2), Z = z + r.Range(-1, 2);
                    // Only cinderstone turns to ore, so clusters never replace air, lava or
                    // bedrock.
                    if (X >= 0 && X < Chunk.Size && Z >= 0 && Z < Chunk.Size && Y >= 0 && Y < Chunk.Height && b[X | (Z << 4) | (Y << 8)] == Blocks.Cinderstone)
                        b[X | (Z << 4) | (Y << 8)] = Blocks.EmberOre;
                }
            }
            // Keeps are drawn last so they cut through terrain, ash, sunstone and ore.
            DrawKeeps(ch, seed);
        }
        // --- the keeps: one fortress per KeepCell x KeepCell cell, placed by hash, so every
        // chunk computes the identical position for it.
        public const int KeepCell = 448, KeepY = 50;   // y=50: above the lava
        public const int KeepR = 13;
        /// <summary>
        /// Centre offset 80 + (0..287) keeps each keep at least 80 blocks from its cell's low edge
        /// and at most 367, so keeps in adjacent cells never come closer than 80+81 blocks apart.
        /// </summary>
        public static (int x, int y, int z) KeepAt(int cx, int cz, int seed)
        {
            var h = Noise.Hash(cx, 919, cz, seed);
            // Low bits pick x and bits from 12 up pick z, so the two offsets come from different
            // parts of one hash.
            return (cx * KeepCell + 80 + (int)(h % 288), KeepY, cz * KeepCell + 80 + (int)((h >> 12) % 288));
        }
        /// <summary>
        /// Checks only the 3x3 block of cells around the point; because reach is compared to the
        /// keep centre, a reach larger than a cell could still miss keeps further out.
        /// </summary>
        public static (int x, int y, int z)? KeepNear(float px, float pz, int reach, int seed)
        {
            if (!In(px)) return null;
            var cs = (int)System.Math.Floor(px / KeepCell); var ds = (int)System.Math.Floor(pz / KeepCell);
            for (int j = -1; j <= 1; j++) for (int i = -1; i <= 1; i++)
            {
                var (x, y, z) = KeepAt(cs + i, ds + j, seed);
                // A keep counts only if its whole 60-block reach on x lies inside the strip;
                // DrawKeeps uses the same test, so every keep reported here is one that was
                // actually drawn.
                if (In(x - 60) && In(x + 60) && (x - px) * (x - px) + (z - pz) * (z - pz) <= reach * reach)
                    return (x, y, z);
            }
            return null;
        }
        // which keeps intersect this chunk → write the portions that fall inside it
        static void DrawKeeps(Chunk ch, int seed)
        {
            int bx = ch.X * Chunk.Size, bz = ch.Z * Chunk.Size;
            // The range -64..+80 around the chunk covers any keep whose 60-block reach touches it,
            // with margin; extra cells are rejected by the overlap test below.
            int c0 = (int)System.Math.Floor((bx - 64) / (double)KeepCell),
                c1 = (int)System.Math.Floor((bx + 80) / (double)KeepCell),
                d0 = (int)System.Math.Floor((bz - 64) / (double)KeepCell),
                d1 = (int)System.Math.Floor((bz + 80) / (double)KeepCell);
            for (int d = d0; d <= d1; d++)
                for (int c = c0; c <= c1; c++)
                {
                    var (x, y, z) = KeepAt(c, d, seed);
                    // Causeways reach R+46 = 59 from the centre, so 60 bounds the whole keep.
                    if (In(x - 60) && In(x + 60) && x + 60 >= bx && x - 60 <= bx + 15 && z + 60 >= bz && z - 60 <= bz + 15)
                        Keep(ch, bx, bz, x, y, z);
                }
        }
        /// <summary>
        /// Writes only cells inside this chunk and 0..255 in height; everything else is silently
        /// skipped, which lets Keep draw the full structure from any chunk.
        /// </summary>
        static void Put(Chunk ch, int bx, int bz, int x, int y, int z, byte id)
        {
            int lx = x - bx, lz = z - bz;
            if (lx < 0 || lx >= Chunk.Size || lz < 0 || lz >= Chunk.Size || y < 0 || y >= Chunk.Height) return;
            ch.Blocks[lx | (lz << 4) | (y << 8)] = id;
        }
        // hollow square keep with corner towers, and four causeways leading out from its sides
        static void Keep(Chunk ch, int bx, int bz, int kx, int ky, int kz)
        {
            int R = KeepR;
            for (int z = bz; z < bz + Chunk.Size; z++)
                for (int x = bx; x < bx + Chunk.Size; x++)
                {
                    int dx = x - kx, dz = z - kz;
                    // inKeep covers the whole 27x27 square, not just its edge; the hollow, parapet
                    // and towers are cut from it below.
                    bool inKeep = System.Math.Abs(dx) <= R && System.Math.Abs(dz) <= R;                  // solid keep
                    // causeway is the 3-wide cross running from the square's edge out to
                    // R+46 on each axis.
                    bool causeway = (System.Math.Abs(dx) <= 1 && System.Math.Abs(dz) > R && System.Math.Abs(dz) <= R + 46) ||
                                 (System.Math.Abs(dz) <= 1 && System.Math.Abs(dx) > R && System.Math.Abs(dx) <= R + 46);
                    if (inKeep)
                    {
                        Put(ch, bx, bz, x, ky - 1, z, Blocks.CinderBricks);       // floor
                        Put(ch, bx, bz, x, ky - 2, z, Blocks.CinderBricks);       // sub-floor
                        for (int y = ky; y < ky + 14; y++) Put(ch, bx, bz, x, y, z, Blocks.Air);      // hollow
                        // The parapet, three high, replaces the hollow's air on the outer ring
                        // only.
                        bool onRing = System.Math.Abs(dx) == R || System.Math.Abs(dz) == R;            // outer square
                        // Three-wide gap in the middle of each side, lining up with the causeways.
                        bool arch = onRing && (System.Math.Abs(dx) <= 1 || System.Math.Abs(dz) <= 1);  // doorway mid-side
                        if (onRing && !arch)
                            for (int y = ky; y < ky + 3; y++) Put(ch, bx, bz, x, y, z, Blocks.CinderBricks); // parapet
                        // Corner 2x2 cells rise to ky+9 with a sunstone cap.
                        if (System.Math.Abs(dx) >= R - 1 && System.Math.Abs(dz) >= R - 1)               // the four tower cells
                        {
                            for (int y = ky; y < ky + 9; y++) Put(ch, bx, bz, x, y, z, Blocks.CinderBricks);
                            Put(ch, bx, bz, x, ky + 9, z, Blocks.Sunstone);       // beacon cap
                        }
                        // support columns every 6 blocks, down to y27
                        if (dx % 6 == 0 && dz % 6 == 0)
                            for (int y = 27; y < ky - 2; y++) Put(ch, bx, bz, x, y, z, Blocks.CinderBricks);
                        int d2 = dx * dx + dz * dz;                                      // sunstone ring in the floor
                        // d2 between 30 and 36 draws a ring of radius about 5.5 to 6 in the floor.
                        if (d2 >= 30 && d2 <= 36) Put(ch, bx, bz, x, ky - 1, z, Blocks.Sunstone);
                    }
                    else if (causeway)
                    {
                        // a causeway at floor level
                        Put(ch, bx, bz, x, ky - 1, z, Blocks.CinderBricks);
                        for (int y = ky; y < ky + 4; y++) Put(ch, bx, bz, x, y, z, Blocks.Air);      // headroom above it
                        // Outer cells of each 3-wide causeway get a one-high rail; the middle
                        // stays walkable.
                        if ((System.Math.Abs(dx) == 1 && System.Math.Abs(dz) > R) || (System.Math.Abs(dz) == 1 && System.Math.Abs(dx) > R))
                            Put(ch, bx, bz, x, ky, z, Blocks.CinderBricks);                            // rails along both sides
                        // a support pole every 8 blocks, grounding the span
                        if ((System.Math.Abs(dx) + System.Math.Abs(dz)) % 8 == 0)
                            for (int y = 27; y < ky - 1; y++) Put(ch, bx, bz, x, y, z, Blocks.CinderBricks);
                    }
                }
        }

        // light a portal: flood the air enclosed by obsidian in either vertical plane;
        // a filled rectangle at least 2 wide and 3 tall turns into portal blocks.
        public static bool Light(System.Func<int, int, int, byte> get, System.Action<int, int, int, byte> set, int x, int y, int z)
        {
            // Tries the x-y plane first, then the z-y plane; the first plane that forms a valid
            // rectangle wins.
            for (int axi = 0; axi < 2; axi++)
            {
                var shape = new List<(int, int, int)>(); var seen = new HashSet<(int, int, int)>(); var q = new Queue<(int, int, int)>();
                // The start cell must be air in either plane, so this test does not depend on axi.
                if (get(x, y, z) != Blocks.Air) return false;
                q.Enqueue((x, y, z)); seen.Add((x, y, z));
                bool ok = true; int amin = int.MaxValue, amax = int.MinValue, bmin = int.MaxValue, bmax = int.MinValue;
                while (q.Count > 0 && ok)
                {
                    var (a, b, c) = q.Dequeue(); shape.Add((a, b, c));
                    int ax = axi == 0 ? a : c;
                    amin = System.Math.Min(amin, ax); amax = System.Math.Max(amax, ax);
                    bmin = System.Math.Min(bmin, b); bmax = System.Math.Max(bmax, b);
                    // The limits cap the flood at 21x21; a hole leading into open air fails here
                    // instead of scanning on.
                    if (shape.Count > 441 || (amax - amin) > 20 || (bmax - bmin) > 20) { ok = false; break; }
                    foreach (var (da, db) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                    {
                        var n = axi == 0 ? (a + da, b + db, c) : (a, b + db, c + da); if (seen.Contains(n)) continue;
                        byte id = get(n.Item1, n.Item2, n.Item3);
                        // Obsidian bounds the flood; any other non-air block means the frame is
                        // not sealed.
                        if (id == Blocks.Obsidian) continue; if (id != Blocks.Air) { ok = false; break; }
                        seen.Add(n); q.Enqueue(n);
                    }
                }
                if (!ok) continue;
                int w = amax - amin + 1, h = bmax - bmin + 1;
                // Only a fully filled rectangle counts: the cell count must equal w*h, so L-shapes
                // and notches are rejected.
                if (w < 2 || h < 3 || shape.Count != w * h) continue;
                // Portal is for frames along x and Portal+1 for frames along z; Arrive reads the
                // same offset back.
                byte id2 = (byte)(Blocks.Portal + axi);
                foreach (var (a, b, c) in shape) set(a, b, c, id2);
                return true;
            }
            return false;
        }

        // collapse one portal frame. called on every portal block broken, so the whole
        // quad collapses no matter which block the player hits. flood-fills 6-connected
        // portal blocks (capped) and clears them.
        public static void Collapse(System.Func<int, int, int, byte> get, System.Action<int, int, int, byte> set,
                                    int x, int y, int z)
        {
            var q = new Queue<(int, int, int)>();
            var seen = new HashSet<(int, int, int)>();
            void Try(int a, int b, int c)
            {
                // The 600 cap bounds the work on huge or joined portal fields, so very large ones
                // may be left partly standing.
                if (seen.Count >= 600) return;                        // cap runaway
                // Every probed cell is recorded, including non-portal ones, so the cap counts
                // probes rather than cleared blocks.
                if (!seen.Add((a, b, c))) return;
                if (IsPortal(get(a, b, c))) q.Enqueue((a, b, c));
            }
            Try(x, y, z);
            foreach (var d in new[] { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) })
                Try(x + d.Item1, y + d.Item2, z + d.Item3);
            while (q.Count > 0)
            {
                var (a, b, c) = q.Dequeue();
                set(a, b, c, Blocks.Air);
                foreach (var d in new[] { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) })
                    Try(a + d.Item1, b + d.Item2, c + d.Item3);
            }
        }
        /// <summary>
        /// Matches both orientation ids through BaseId; air is tested first so Blocks.Get is never
        /// asked for id 0.
        /// </summary>
        public static bool IsPortal(byte id)
        {
            return id != Blocks.Air && Blocks.Get(id).BaseId == Blocks.Portal;
        }
        // where a player lands after crossing. if a portal frame is already near the
        // target, land on it (the return trip lines up with where you came from).
        // otherwise find a spot near (tx, tz), clear it, and build a fresh portal frame;
        // return a standing position in front of it.
        public static (float, float, float) Arrive(System.Func<int, int, int, byte> get, System.Action<int, int, int, byte> set,
                                                   int tx, int tz, bool toEmber, int surfaceY)
        {
            // Search radius: 20 blocks in the sub-world, 40 in the overworld, matching the 1:Scale
            // compression.
            int R = toEmber ? 20 : 40;

            // existing portal near the target: pick the nearest
            (int x, int y, int z)? hit = null; long best = long.MaxValue;
            // Sub-world scan skips the lava band and the ragged roof.
            int scanLo = toEmber ? LavaTop : 1, scanHi = toEmber ? 126 : 250;
            for (int dz = -R; dz <= R; dz++)
                for (int dx = -R; dx <= R; dx++)
                    for (int y = scanLo; y < scanHi; y++)
                        if (IsPortal(get(tx + dx, y, tz + dz)) && !IsPortal(get(tx + dx, y - 1, tz + dz)))
                        {
                            // Distance uses only the horizontal plane; with equal distances, the
                            // first found (lowest dz, dx, y) wins.
                            long d = (long)dx * dx + (long)dz * dz;
                            if (d < best) { best = d; hit = (tx + dx, y, tz + dz); }
                        }
            if (hit.HasValue)
            {
                // step out beside the portal's bottom block on whichever side is clear
                var (hx, hy, hz) = hit.Value;
                // The axis offset decides which sides are in front of and behind the frame.
                int k = get(hx, hy, hz) - Blocks.Portal;           // 0: frame along x, 1: frame along z
                foreach (int s in new[] { -1, 1 })
                {
                    int ox = k == 0 ? hx : hx + s, oz = k == 0 ? hz + s : hz;
                    if (!Blocks.Get(get(ox, hy, oz)).Solid && !Blocks.Get(get(ox, hy + 1, oz)).Solid)
                        return (ox + 0.5f, hy, oz + 0.5f);
                }
                // If both sides are blocked, the player is placed inside the portal itself.
                return (hx + 0.5f, (float)hy, hz + 0.5f);
            }

            int cx = tx, cz = tz, py;
            if (toEmber)
            {
                // find a cavern floor with 4x4 of air above it: sweep outward in rings and
                // upward in each column; fall back to y64.
                int floorY = -1;
                // Rings at radius 0, 2 … 10, eight sample points each; radius 0 repeats the same
                // point eight times.
                for (int rad = 0; rad <= 10 && floorY < 0; rad += 2)
                    for (int a = 0; a < 8 && floorY < 0; a++)
                    {
                        int cx2 = tx + (int)System.Math.Round(System.Math.Cos(a * System.Math.PI / 4) * rad);
                        int cz2 = tz + (int)System.Math.Round(System.Math.Sin(a * System.Math.PI / 4) * rad);
                        for (int y0 = 34; y0 < 120; y0++)
                        {
                            // Floor is checked only at the first and last column of the 4-wide
                            // strip.
                            bool floor = Blocks.Get(get(cx2, y0 - 1, cz2)).Solid && Blocks.Get(get(cx2 + 3, y0 - 1, cz2)).Solid;
                            bool air = true;
                            for (int dx = 0; dx < 4 && air; dx++)
                                for (int y = y0; y < y0 + 4 && air; y++)
                                    if (get(cx2 + dx, y, cz2) != Blocks.Air) air = false;
                            if (floor && air) { floorY = y0; cx = cx2; cz = cz2; break; }
                        }
                    }
                // Fallback y64 is used with the pad below clearing space, even inside solid rock.
                if (floorY < 0) floorY = 64;
                py = floorY;
            }
            else py = System.Math.Max(surfaceY + 1, 2);            // overworld: stand on the surface
            // pad: clear a 6x5 area five high and floor it, then build a 4x5 obsidian frame
            // along x with a 2x3 portal inside.
            for (int dz = -2; dz <= 2; dz++)
                for (int dx = -1; dx <= 4; dx++)
                {
                    // The pad is 6 deep along x and 5 wide along z.
                    for (int y = py; y < py + 5; y++) set(cx + dx, y, cz + dz, Blocks.Air);
                    // In the sub-world the central 3-wide strip always gets obsidian, so the
                    // landing does not rest on ash or ore.
                    if (!Blocks.Get(get(cx + dx, py - 1, cz + dz)).Solid || (toEmber && System.Math.Abs(dz) <= 1))
                        set(cx + dx, py - 1, cz + dz, Blocks.Obsidian);
                }
            // Frame runs along x from cx to cx+3 with sill at py-1 and lintel at py+3, giving a
            // 2x3 inside.
            for (int dx = 0; dx < 4; dx++) { set(cx + dx, py - 1, cz, Blocks.Obsidian); set(cx + dx, py + 3, cz, Blocks.Obsidian); }
            for (int k = py; k < py + 3; k++) { set(cx, k, cz, Blocks.Obsidian); set(cx + 3, k, cz, Blocks.Obsidian); }
            for (int dx = 1; dx <= 2; dx++)
                for (int k = py; k < py + 3; k++) set(cx + dx, k, cz, Blocks.Portal);
            // Standing spot is half a block before the frame's z face, centred on the opening.
            return (cx + 1.5f, (float)py, cz - 0.5f);
        }
    }
}
