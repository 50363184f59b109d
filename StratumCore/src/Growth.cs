/*
 * Runs periodic random block updates around players: wheat and sugar cane growth, saplings growing
 * into trees, farmland wetting and drying, and grass spreading or dying. The public Tick runs one
 * batch every 0.25 seconds. It gathers the chunks within a disc around each player, samples
 * PerChunk random positions per chunk, and passes each non-air block to the private Tick, which
 * dispatches on block type. All world access goes through the get and set delegates, and one
 * random generator is shared by ticks, bone meal and tree growth.
 */
using System;
using System.Collections.Generic;

namespace Stratum.Core {
    public sealed class Growth {
        // Mutation area per player: a disc of Radius chunks
        public int Radius = 4;
        // Random ticks per mutated chunk per 0.25s
        public int PerChunk = 192;

        private readonly Func<int, int, int, byte> _get;
        private readonly Action<int, int, int, byte> _set;
        private Rng _rng;
        /// <summary>
        /// Accumulates elapsed time; a batch runs when it reaches Step.
        /// </summary>
        private float _timer;
        private const float Step = 0.25f;
        /// <summary>
        /// Reused and cleared each batch, so a chunk covered by several players is updated only
        /// once.
        /// </summary>
        private readonly HashSet<long> _chunks = new HashSet<long>();
        // Optional filter: only chunks for which this returns true are grown
        public Func<int, int, bool> Loaded;

        public Growth(Func<int, int, int, byte> get, Action<int, int, int, byte> set, uint seed) {
            // OR-ing in 1 makes the seed odd, so it is never zero.
            _get = get; _set = set; _rng = new Rng(seed | 1);
        }

        // positions: player (x,z)
        public void Tick(float dt, System.Collections.Generic.IEnumerable<(float x, float z)> players) {
            _timer += dt;
            // At most one batch runs per call; if more than a full step is still owed after
            // subtracting, that backlog is dropped.
            if (_timer < Step) return;
            _timer -= Step;
            if (_timer > Step) _timer = 0;
            _chunks.Clear();
            foreach (var p in players) {
                int cx = (int)Math.Floor(p.x / Chunk.Size), cz = (int)Math.Floor(p.z / Chunk.Size);
                // Adding 1 to Radius² widens the disc slightly: with Radius 4 the limit is 17, so
                // offset (4,1) is included but (4,2), at 20, is not.
                for (int dz = -Radius; dz <= Radius; dz++)
                    for (int dx = -Radius; dx <= Radius; dx++)
                        if (dx * dx + dz * dz <= Radius * Radius + 1)
                            _chunks.Add(Chunk.Key(cx + dx, cz + dz));
            }
            foreach (long key in _chunks) {
                // Reads cx from the high 32 bits and cz from the low 32 bits of the key.
                int cx = (int)(key >> 32), cz = (int)key;
                int ox = cx * Chunk.Size, oz = cz * Chunk.Size;
                // Loaded receives the chunk origin in block coordinates.
                if (Loaded != null && !Loaded(ox, oz)) continue;
                for (int i = 0; i < PerChunk; i++) {
                    uint r = _rng.Next();
                    // Bits 0-3 and 4-7 of one random number give x and z offsets 0-15.
                    int x = ox + (int)(r & 15), z = oz + (int)((r >> 4) & 15);
                    // y ranges from 1 to 254, so the y-1 and y+1 reads in the private Tick stay
                    // within 0-255.
                    int y = 1 + (int)((r >> 8) % 254);
                    byte b = _get(x, y, z);
                    if (b != Blocks.Air) Tick(x, y, z, b);
                }
            }
        }

        private void Tick(int x, int y, int z, byte id) {
            var d = Blocks.Get(id);
            if (d.BaseId == Blocks.Wheat) {
                var soil = Blocks.Get(_get(x, y - 1, z));
                if (soil.BaseId != Blocks.Farmland) { _set(x, y, z, Blocks.Air); return; }
                // Wheat not on farmland is removed; otherwise it advances one stage up to 3, with
                // chance 0.34 on wet farmland and 0.15 on dry.
                if (d.Variant < 3 && _rng.Value() < (soil.Id == Blocks.FarmlandWet ? 0.34f : 0.15f))
                    _set(x, y, z, (byte)(Blocks.Wheat + d.Variant + 1));
            } else if (d.Grows == 2) {
                if (_rng.Value() < 0.14f) GrowTree(x, y, z, id);
            } else if (id == Blocks.SugarCane) {
                if (_get(x, y + 1, z) != Blocks.Air) return;
                // h counts the cane column including this block, and growth needs h below 3, so
                // columns stop at three blocks.
                int h = 1; while (h < 4 && _get(x, y - h, z) == Blocks.SugarCane) h++;
                if (h < 3 && _rng.Value() < Step) _set(x, y + 1, z, Blocks.SugarCane);
            } else if (d.BaseId == Blocks.Farmland) {
                bool wet = NearWater(x, y, z);
                var above = Blocks.Get(_get(x, y + 1, z));
                // A solid block above turns farmland to dirt before moisture is checked; then the
                // wet or dry id is synced, and only dry farmland without wheat above reverts, with
                // chance 0.3.
                if (above.Solid) _set(x, y, z, Blocks.Dirt);
                else if (wet && id != Blocks.FarmlandWet) _set(x, y, z, Blocks.FarmlandWet);
                else if (!wet && id == Blocks.FarmlandWet) _set(x, y, z, Blocks.Farmland);
                else if (!wet && above.BaseId != Blocks.Wheat && _rng.Value() < 0.3f) _set(x, y, z, Blocks.Dirt);
            } else if (id == Blocks.Dirt) {
                var above = Blocks.Get(_get(x, y + 1, z));
                if (above.Opaque || above.Fluid != 0) return;
                // Samples four random neighbours in the 3x3x3 cube around the dirt, with offsets
                // -1 to 1 on each axis, and turns the dirt to grass if any of them is grass.
                for (int i = 0; i < 4; i++) {
                    uint r = _rng.Next();
                    int nx = x + (int)(r % 3) - 1, ny = y + (int)((r >> 4) % 3) - 1, nz = z + (int)((r >> 8) % 3) - 1;
                    if (_get(nx, ny, nz) == Blocks.Grass) { _set(x, y, z, Blocks.Grass); return; }
                }
            } else if (id == Blocks.Grass) {
                var above = Blocks.Get(_get(x, y + 1, z));
                if (above.Opaque && above.Shape == Shape.Cube) _set(x, y, z, Blocks.Dirt);
            }
        }

        private bool NearWater(int x, int y, int z) {
            // Searches a 9x9 area at the block's level and one above.
            for (int dy = 0; dy <= 1; dy++)
                for (int dz = -4; dz <= 4; dz++)
                    for (int dx = -4; dx <= 4; dx++)
                        if (Blocks.IsWater(_get(x + dx, y + dy, z + dz))) return true;
            return false;
        }

        // Player interactions
        public bool BoneMeal(int x, int y, int z) {
            byte b = _get(x, y, z);
            var d = Blocks.Get(b);
            if (d.BaseId == Blocks.Wheat) {
                if (d.Variant >= 3) return false;
                // Adds one stage plus a random Range(0,2) bonus, capped at stage 3.
                int step = Math.Min(3, d.Variant + 1 + _rng.Range(0, 2));
                _set(x, y, z, (byte)(Blocks.Wheat + step));
                return true;
            }
            // Returns true even when the 0.45 roll fails.
            if (d.Grows == 2) { if (_rng.Value() < 0.45f) GrowTree(x, y, z, b); return true; }
            if (b == Blocks.Grass) {
                // Sprout a small patch
                for (int i = 0; i < 40; i++) {
                    // Each of the 40 tries lands within 3 blocks horizontally and 1 vertically;
                    // only grass with air above sprouts.
                    int nx = x + _rng.Range(-3, 4), nz = z + _rng.Range(-3, 4);
                    int ny = y + _rng.Range(-1, 2);
                    if (_get(nx, ny, nz) != Blocks.Grass || _get(nx, ny + 1, nz) != Blocks.Air) continue;
                    float r = _rng.Value();
                    // Chances: red flower 8%, yellow 8%, blue 4%, tall grass 80%.
                    _set(nx, ny + 1, nz,
                        r < 0.08f ? Blocks.RedFlower :
                        r < 0.16f ? Blocks.YellowFlower :
                        r < 0.20f ? Blocks.BlueFlower : Blocks.TallGrass);
                }
                return true;
            }
            return false;
        }

        public bool GrowTree(int x, int y, int z, byte sapling) {
            bool pine = sapling == Blocks.SaplingPine, birch = sapling == Blocks.SaplingBirch;
            int h = pine ? _rng.Range(7, 11) : birch ? _rng.Range(5, 8) : _rng.Range(4, 7);
            // Checks from y+1 to one block above the crown; a solid non-swaying block, or reaching
            // y 255, aborts before anything changes.
            for (int i = 1; i <= h + 1; i++) {
                var c = Blocks.Get(_get(x, y + i, z));
                if (c.Solid && !c.Sway) return false; // sway (tall grass / flowers) get cleared
                if (y + i >= 255) return false;
            }
            byte log = pine ? Blocks.PineLog : birch ? Blocks.BirchLog : Blocks.OakLog;
            byte leaves = pine ? Blocks.PineNeedles : birch ? Blocks.BirchLeaves : Blocks.OakLeaves;
            int top = y + h;
            if (pine) {
                for (int i = top + 1; i >= y + 2; i--) {
                    int layer = top + 1 - i;
                    // Pine radius by layer from the top: 0, then 1, then even layers use min(3,
                    // 1+layer/3) and odd layers max(1, min(3, layer/3)), so layers 4-7 give 2, 1,
                    // 3, 2.
                    int r = layer == 0 ? 0 : layer == 1 ? 1 : layer % 2 == 0 ? Math.Min(3, 1 + layer / 3) : Math.Max(1, Math.Min(3, layer / 3));
                    for (int dz = -r; dz <= r; dz++)
                        for (int dx = -r; dx <= r; dx++)
                            if (dx * dx + dz * dz <= r * r + 1) Leaf(x + dx, i, z + dz, leaves);
                }
            } else {
                for (int i = top - 3; i <= top + 1; i++) {
                    int r = i >= top ? 1 : 2;
                    for (int dz = -r; dz <= r; dz++)
                        for (int dx = -r; dx <= r; dx++)
                            if (!(Math.Abs(dx) == r && Math.Abs(dz) == r) || i != top + 1 && _rng.Value() >= 0.6f) Leaf(x + dx, i, z + dz, leaves);
                }
            }
            // Logs are written after the leaves, so they overwrite leaves in the trunk column, and
            // the sapling at y becomes the bottom log.
            for (int i = y; i < top; i++) _set(x, i, z, log);
            if (_get(x, y - 1, z) == Blocks.Grass) _set(x, y - 1, z, Blocks.Dirt);
            return true;
        }

        private void Leaf(int x, int y, int z, byte leaves) {
            byte b = _get(x, y, z);
            // Leaves fill only air or replaceable non-fluid blocks.
            if (b == Blocks.Air || (Blocks.Get(b).Replaceable && Blocks.Get(b).Fluid == 0)) _set(x, y, z, leaves);
        }
    }
}
