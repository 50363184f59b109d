using System;
using System.Collections.Generic;

namespace Stratum.Core
{
    // ═══════════════════════════════════════════════════════════════════════
    //  The signal is a GRAPH problem, and wave-propagation solves it by
    //  throwing work away. Break a contact and the wires downstream of it
    //  must FORGET — but a wave only knows what arrives, not what is gone, so
    //  it keeps shouting. Walk the graph instead: collect the component,
    //  forget it, seed it from the blocks that power it, and let
    //  level = max(neighbour) - 1 fall out of one BFS.
    //
    //  The classic power level: 15 at a source, minus 1 per wire; a block
    //  takes the strongest neighbour minus 1; nothing below 1.
    //
    //  Cost is the component, not the map.
    // ═══════════════════════════════════════════════════════════════════════
    public sealed class Signal
    {
        // How long a torch or a repeater takes to follow its input.
        public const float Delay = 0.1f;

        // The button held for one second.
        public const float ButtonFor = 1f;

        // The pressure plate holds while something STANDS on it, and lets go
        // 0.6 seconds after the last step. Not "for" anything — it has no
        // length, only presence.
        public const float PlateFor = 0.6f;

        private readonly Func<int, int, int, byte> _get;
        private readonly Action<int, int, int, byte> _set;
        public Func<int, int, bool> Loaded;
        private readonly HashSet<(int, int, int)> _dirty = new HashSet<(int, int, int)>();

        // The bound. A component that would go wider than this is cut rather
        // than allowed to, and the cap is what keeps one wire out of another
        // wire's tick.
        private const int MaxCells = 6000;
        private float _time;
        private readonly HashSet<(int, int, int)> _heldOpen = new HashSet<(int, int, int)>();                 // doors the signal holds open
        private readonly Dictionary<(int, int, int), (float at, byte to)> _later
            = new Dictionary<(int, int, int), (float, byte)>();                    // pending changes, due times
        private readonly Dictionary<(int, int, int), float> _plates
            = new Dictionary<(int, int, int), float>();                            // plates being stood on → when

        public Signal(Func<int, int, int, byte> get, Action<int, int, int, byte> set)
        {
            _get = get;
            _set = set;
        }

        // ─── classification ────────────────────────────────────────────────
        private static int Base(byte id)
        {
            // Id 0 is treated as nothing, so it has no base.
            return id == 0 ? 0 : Blocks.Get(id).BaseId;
        }

        public static bool IsWire(byte id)
        {
            return id != 0 && Base(id) == Blocks.SparkWire;
        }

        private static bool IsLever(byte id)
        {
            return id != 0 && Base(id) == Blocks.Lever;
        }

        private static bool IsButton(byte id)
        {
            return id != 0 && Base(id) == Blocks.Button;
        }

        private static bool IsPlate(byte id)
        {
            return id != 0 && Base(id) == Blocks.PressurePlate;
        }

        private static bool IsTorch(byte id)
        {
            return id != 0 && Base(id) == Blocks.SparkTorch;
        }

        private static bool IsLamp(byte id)
        {
            return id != 0 && Base(id) == Blocks.SparkLamp;
        }

        private static bool IsRepeater(byte id)
        {
            return id != 0 && Base(id) == Blocks.Repeater;
        }

        private static bool Opens(byte id)
        {
            return id != 0 && Blocks.Get(id).Opens;
        }

        private static int V(byte id)
        {
            // The variant is the offset of the byte from its base id.
            return id - Blocks.Get(id).BaseId;
        }

        // Torches are the odd ones. Lit is the BASE state here.
        private static bool On(byte id)
        {
            if (IsLever(id) || IsButton(id) || IsRepeater(id))
            {
                return (V(id) & 1) == 1;
            }

            if (IsPlate(id) || IsWire(id) || IsLamp(id))
            {
                return V(id) == 1;
            }

            if (IsTorch(id))
            {
                // A torch's unlit state is the variant, so variant 0 reads as lit.
                return V(id) == 0;
            }

            return false;
        }

        public static bool IsPart(byte id)
        {
            return IsWire(id) || IsLever(id) || IsButton(id) || IsPlate(id)
                   || IsTorch(id) || IsLamp(id) || IsRepeater(id)
                   || Opens(id) || Rails.Booster(id);
        }

        // The parts that need a block under them.
        public static bool NeedsFloor(byte id)
        {
            return IsWire(id) || IsLever(id) || IsPlate(id) || IsRepeater(id);
        }

        // The conductor is any solid full cube. Wires stand on it.
        private static bool Conductor(byte id)
        {
            if (id == 0)
            {
                return false;
            }

            var d = Blocks.Get(id);
            return d.Solid && d.Opaque && d.Shape == Shape.Cube;
        }

        // Does a wire connect, in direction `dir`, to the block beside it on
        // its own level? Every source does; a repeater only along its axis.
        public static bool WireJoins(byte other, int dir)
        {
            if (IsWire(other) || IsLever(other) || IsButton(other) || IsPlate(other) || IsTorch(other))
            {
                return true;
            }

            if (IsRepeater(other))
            {
                int f = Blocks.Get(other).Facing;
                // The mask (f + 2) & 3 gives the opposite horizontal direction, because DX/DZ list
                // the four sides in turn: +z, +x, -z, -x. A repeater joins a wire at either end of
                // its axis.
                return f == dir || (f + 2 & 3) == dir;
            }

            return false;
        }

        // Bit d is set where a wire here connects in direction d: on the same
        // level, up a step when nothing solid is above it, or down a step
        // when nothing solid stands beside it.
        public static int WireMask(Func<int, int, int, byte> get, int x, int y, int z)
        {
            int m = 0;
            // Same rule as in the level walk: a wire connects upward only when no conductor sits
            // on top of it.
            bool rise = !Conductor(get(x,     y + 1, z));
            for (int d = 0; d < 4; d++)
            {
                int nx = x + DX[d], nz = z + DZ[d];
                byte b = get(nx, y, nz);
                if (WireJoins(b, d)) { m |= 1 << d; continue; }
                if (rise  && IsWire(get(nx, y + 1, nz))) { m |= 1 << d; continue; }
                if (!Conductor(b) && IsWire(get(nx, y - 1, nz))) { m |= 1 << d; }
            }
            return m;
        }

        // ─── the edits this class makes itself must not come back as events ──
        public void Wake(int x, int y, int z)
        {
            if (_applying)
            {
                return;
            }

            _dirty.Add((x, y, z));
        }

        // ─── where things are FELT ──────────────────────────────────────────
        //
        // A plate stays pressed for `PlateFor` after the last step on it, and
        // is pressed from the SAME tick that finds a body on it.
        public void Tick(float dt, IEnumerable<(float x, float y, float z)> bodies)
        {
            _time += dt;

            // Who is standing where. The small lift reads a plate from the
            // block the foot is IN.
            if (bodies != null)
                foreach (var (bx, by, bz) in bodies)
            {
                int x = (int)Math.Floor(bx);
                // The 0.05 lift means a foot resting exactly on a plate's top face, or sinking
                // slightly into it, is read in the plate's own cell rather than the one below.
                int y = (int)Math.Floor(by + 0.05f);
                int z = (int)Math.Floor(bz);
                byte id = _get(x, y, z);
                if (!IsPlate(id))
                {
                    continue;
                }

                // Each tick a body is found here refreshes the timestamp, so a plate stood on
                // without a break never reaches the release test below.
                _plates[(x, y, z)] = _time;
                if (!On(id))
                {
                    Put(x, y, z, (byte)(Blocks.PressurePlate + 1));
                }
            }

            if (_plates.Count > 0)
            {
                List<(int, int, int)> gone = null;
                foreach (var kv in _plates)
                {
                    // The comparison is strict: with PlateFor 0.6, a plate last stepped on at time
                    // 2.0 is still held at 2.6 and released on the first tick after that.
                    if (_time - kv.Value > PlateFor)
                    {
                        (gone ?? (gone = new List<(int, int, int)>())).Add(kv.Key);
                    }
                }

                if (gone != null)
                    foreach (var (px, py, pz) in gone)
                    {
                        _plates.Remove((px, py, pz));
                        if (IsPlate(_get(px, py, pz)) && On(_get(px, py, pz)))
                        {
                            Put(px, py, pz, Blocks.PressurePlate);
                        }
                    }
            }

            // Buttons, torches and repeaters whose turn it is.
            if (_later.Count > 0)
            {
                List<(int, int, int)> due = null;
                foreach (var kv in _later)
                {
                    if (kv.Value.at <= _time)
                    {
                        (due ?? (due = new List<(int, int, int)>())).Add(kv.Key);
                    }
                }

                if (due != null)
                    foreach (var k in due)
                    {
                        var to = _later[k].to;
                        _later.Remove(k);
                        int x = k.Item1, y = k.Item2, z = k.Item3;
                        byte id = _get(x, y, z);

                        // Only if this is still the block that was waiting and
                        // has not been broken since.
                        if (id != 0 && Base(id) == Base(to) && id != to)
                        {
                            Put(x, y, z, to);
                        }
                    }
            }

            if (_dirty.Count == 0)
            {
                return;
            }

            // Seeds are copied before the clear. Wakes that arrive while Update runs then land in
            // a fresh set and are handled next tick.
            var seeds = new List<(int, int, int)>(_dirty);
            _dirty.Clear();
            Update(seeds);
        }

        private void Put(int x, int y, int z, byte id)
        {
            // _applying is raised around the write so any Wake that the world's set callback
            // triggers is ignored. The cell is then added to _dirty explicitly, so the change
            // spreads on the next tick instead of recursing into this one.
            _applying = true;
            try { _set(x, y, z, id); }
            finally { _applying = false; }
            _dirty.Add((x, y, z));
        }

        // Is this booster rail powered, directly or through the boosters
        // along its axis?
        public static bool BoosterPowered(Func<int, int, int, byte> get, int x, int y, int z)
        {
            byte self = get(x, y, z);
            if (!Rails.Booster(self))
            {
                return false;
            }

            if (Fed(get, x, y, z))
            {
                return true;
            }

            // Powered along its axis only: walk both ends until a section is
            // fed. A fed booster up to eight blocks away still powers this one.
            var (a, b, _) = Rails.Ends(self);
            foreach (int dir in new[] { a, b })
            {
                int px = x, py = y, pz = z;
                // Each end is searched at most eight blocks, and every booster passed is tested
                // with Fed.
                for (int i = 0; i < 8; i++)
                {
                    px += Rails.DX[dir]; pz += Rails.DZ[dir];
                    byte r = get(px, py, pz);
                    if (!Rails.Booster(r))
                    {
                        // When the next cell is not a booster, the walk climbs a slope first and
                        // only then tries a step down. If neither holds, that direction ends.
                        bool slope = Rails.Booster(get(px, py + 1, pz));
                        bool stepDown = Rails.Booster(get(px, py - 1, pz));
                        if (slope) { py += 1; }
                        else if (stepDown) { py -= 1; }
                        else break;
                    }
                    if (Fed(get, px, py, pz)) { return true; }
                }
            }

            return false;
        }

        private static bool Fed(Func<int, int, int, byte> get, int x, int y, int z)
        {
            for (int d = 0; d < 6; d++)
            {
                int nx = x + DX[d], ny = y + DY[d], nz = z + DZ[d];
                byte id = get(nx, ny, nz);

                // A source or a wire right beside the rail.
                if (IsWire(id) || IsLever(id) || IsButton(id) || IsPlate(id) || IsTorch(id))
                {
                    if (On(id))
                    {
                        return true;
                    }

                    continue;
                }

                // A repeater facing the rail.
                if (IsRepeater(id) && On(id) && Blocks.Get(id).Facing == (d + 2 & 3) && d < 4)
                {
                    return true;
                }

                // A conductor beside it carries what is attached to it — a
                // lever, button or plate that is on, or a lit wire on top.
                if (Conductor(id))
                {
                    for (int e = 0; e < 6; e++)
                    {
                        byte outer = get(nx + DX[e], ny + DY[e], nz + DZ[e]);
                        if ((IsLever(outer) || IsButton(outer) || IsPlate(outer)) && On(outer)) { return true; }
                        // Through a conductor, only a lit wire lying on top of it (e == 4) feeds
                        // the rail. A lever, button or plate that is on feeds it from any side.
                        if (IsWire(outer) && On(outer) && e == 4) { return true; }
                    }
                }
            }

            return false;
        }

        private readonly HashSet<(int, int, int)> _cells = new HashSet<(int, int, int)>();
        private readonly Queue<(int, int, int)> _q = new Queue<(int, int, int)>();
        private readonly Dictionary<(int, int, int), int> _level = new Dictionary<(int, int, int), int>();

        // Blocks a source powers directly.
        private readonly HashSet<(int, int, int)> _strong = new HashSet<(int, int, int)>();

        // Blocks a lit wire powers: the one under it and the ones its arms
        // point into.
        private readonly HashSet<(int, int, int)> _weak = new HashSet<(int, int, int)>();

        private static readonly int[] DX = { 0, 1, 0, -1, 0, 0 };
        private static readonly int[] DY = { 0, 0, 0, 0, 1, -1 };
        private static readonly int[] DZ = { 1, 0, -1, 0, 0, 0 };

        // Guards the edits this class makes INSIDE an update.
        private bool _applying;

        // ─── the walk ──────────────────────────────────────────────────────
        private void Update(List<(int x, int y, int z)> seeds)
        {
            // The seeds and all six neighbours of each seed are visited, so a part that was just
            // removed still leads the walk to what it used to touch.
            _cells.Clear();
            _q.Clear();
            foreach (var (x, y, z) in seeds)
            {
                Visit(x, y, z);
                for (int i = 0; i < 6; i++)
                {
                    Visit(x + DX[i], y + DY[i], z + DZ[i]);
                }
            }

            while (_q.Count > 0)
            {
                var (x, y, z) = _q.Dequeue();
                byte self = _get(x, y, z);
                bool part = IsPart(self);
                for (int i = 0; i < 6; i++)
                {
                    int nx = x + DX[i], ny = y + DY[i], nz = z + DZ[i];
                    byte n = _get(nx, ny, nz);
                    // A part spreads into parts and conductors, but a conductor spreads only into
                    // parts. The walk can step through one solid block to reach what it touches,
                    // but never crawls through connected terrain.
                    if (part ? (IsPart(n) || Conductor(n)) : IsPart(n))
                    {
                        Visit(nx, ny, nz);
                    }
                }

                // A wire can step up or down a block to its neighbour, so the
                // component is NOT contiguous face to face. Connect wires one
                // step up and one step down beside each wire.
                if (IsWire(self))
                {
                    // Wires one step up or down are joined into the same component here, even
                    // where no face touches.
                    for (int i = 0; i < 4; i++)
                        for (int s = -1; s <= 1; s += 2)
                            if (IsWire(_get(x + DX[i], y + s, z + DZ[i])))
                            {
                                Visit(x + DX[i], y + s, z + DZ[i]);
                            }
                }
            }

            _strong.Clear();
            _weak.Clear();
            _level.Clear();

            // Everything that EMITS, by looking AT it. Their state is in their
            // byte.
            foreach (var (x, y, z) in _cells)
            {
                byte id = _get(x, y, z);
                if (!On(id))
                {
                    continue;
                }

                var d = Blocks.Get(id);
                if (IsLever(id) || IsPlate(id))
                {
                    // A lever or plate powers the block it stands on, a torch the block above it,
                    // and a button or repeater the block it faces.
                    _strong.Add((x, y - 1, z));
                }
                else if (IsButton(id))
                {
                    _strong.Add((x + DX[d.Facing], y, z + DZ[d.Facing]));
                }
                else if (IsTorch(id))
                {
                    _strong.Add((x, y + 1, z));
                }
                else if (IsRepeater(id))
                {
                    _strong.Add((x + DX[d.Facing], y, z + DZ[d.Facing]));
                }
            }

            // 1. Wires touching a live source start at 15; each step along
            //    the wire loses one.
            var byLevel = new List<(int, int, int)>[16];
            for (int i = 0; i < 16; i++)
            {
                byLevel[i] = new List<(int, int, int)>();
            }

            foreach (var c in _cells)
            {
                if (!IsWire(_get(c.Item1, c.Item2, c.Item3)))
                {
                    continue;
                }

                bool weak = false;
                for (int i = 0; i < 6 && !weak; i++)
                {
                    int x = c.Item1 + DX[i], y = c.Item2 + DY[i], z = c.Item3 + DZ[i];
                    byte n = _get(x, y, z);
                    if ((IsLever(n) || IsButton(n) || IsPlate(n) || IsTorch(n)) && On(n)) { weak = true; continue; }

                    // A repeater straight ahead
                    if (IsRepeater(n) && On(n) && i < 4 && Blocks.Get(n).Facing == (i + 2 & 3)) { weak = true; continue; }

                    // Powered THROUGH a conductor a source powers.
                    if (_strong.Contains((x, y, z)) && Conductor(n)) { weak = true; continue; }
                }

                if (weak)
                {
                    _level[c] = 15;
                    byLevel[15].Add(c);
                }
            }

            // Levels are settled from 15 downward, one bucket each. Once a level is taken, only
            // lower levels can follow, so each wire's first assignment is its strongest. Example:
            // a wire touching a source is 15, the wire five steps along is 10, and the fifteenth
            // step would be 0, so it is not lit.
            for (int lvl = 15; lvl >= 1; lvl--)
            {
                foreach (var c in byLevel[lvl])
                {
                    // Skips an entry whose stored level no longer matches this bucket.
                    if (_level[c] != lvl)
                    {
                        continue;
                    }

                    int x = c.Item1, y = c.Item2, z = c.Item3;
                    // A level steps to a wire on its own level, one up when
                    // nothing solid is above, or one down when nothing solid
                    // stands beside.
                    bool rise = !Conductor(_get(x, y + 1, z));
                    for (int i = 0; i < 4; i++)
                    {
                        int nx = x + DX[i], nz = z + DZ[i];
                        (int, int, int) p;
                        if (IsWire(_get(nx, y, nz)))
                        {
                            p = (nx, y, nz);
                        }
                        // Up a step only across an AIR gap — not a wall.
                        else if (rise && IsWire(_get(nx, y + 1, nz)))
                        {
                            p = (nx, y + 1, nz);
                        }
                        // Down only when there is nothing solid at the far
                        // end on this level.
                        else if (!Conductor(_get(nx, y, nz)) && IsWire(_get(nx, y - 1, nz)))
                        {
                            p = (nx, y - 1, nz);
                        }
                        else
                        {
                            continue;
                        }

                        int prev;
                        // A wire is only ever raised, never lowered. The lvl - 1 > 0 test keeps
                        // level 1 from passing anything on.
                        if (!_level.TryGetValue(p, out prev) || prev < lvl - 1)
                        {
                            if (lvl - 1 > 0)
                            {
                                _level[p] = lvl - 1;
                                byLevel[lvl - 1].Add(p);
                            }
                        }
                    }
                }
            }

            // 2. A lit wire powers the block under it and the blocks its arms
            //    point into.
            foreach (var kv in _level)
            {
                var c = kv.Key;
                // A lit wire always powers the block beneath it, plus the side blocks its arms
                // point into.
                _weak.Add((c.Item1, c.Item2 - 1, c.Item3));
                foreach (int i in Points(c.Item1, c.Item2, c.Item3))
                {
                    _weak.Add((c.Item1 + DX[i], c.Item2, c.Item3 + DZ[i]));
                }
            }

            // 3. The byte IS the state. Compare-then-write, with wakes
            //    suppressed while writing.
            _applying = true;
            try
            {
                foreach (var c in _cells)
                {
                    int x = c.Item1, y = c.Item2, z = c.Item3;
                    byte b = _get(x, y, z);
                    if (b == 0)
                    {
                        // A cell that turned to air forgets any door state, so a door placed there
                        // later starts closed in memory.
                        _heldOpen.Remove(c);
                        continue;
                    }
                    var def = Blocks.Get(b);

                    // The dust shows whether it carries a level.
                    if (IsWire(b))
                    {
                        // The wire byte records only lit or unlit. Levels live in _level and are
                        // rebuilt from the sources on every walk.
                        byte want = (byte)(Blocks.SparkWire + (_level.ContainsKey(c) ? 1 : 0));
                        if (want != b) { _set(x, y, z, want); }
                        continue;
                    }

                    if (IsLamp(b))
                    {
                        byte want = (byte)(Blocks.SparkLamp + (Powered(c, x, y, z) ? 1 : 0));
                        if (want != b) { _set(x, y, z, want); }
                        continue;
                    }

                    if (IsTorch(b))
                    {
                        // A torch goes out, after Delay, when the block it
                        // stands on is powered.
                        bool want = !BlockPowered((x, y - 1, z));
                        byte nv = (byte)(Blocks.SparkTorch + (want ? 0 : 1));
                        // A torch never switches in the same update; its new byte is applied after
                        // Delay by Tick.
                        if (nv != b) { Later(c, nv); }
                        continue;
                    }

                    // A repeater follows the input behind it, after Delay.
                    if (IsRepeater(b))
                    {
                        int f = def.Facing;
                        int back = f + 2 & 3;
                        bool input = InputAt(x + DX[back], y, z + DZ[back], f);
                        // Repeater byte layout: base + facing * 2 + on bit. This matches On, which
                        // reads bit 0 of the variant for repeaters.
                        byte want = (byte)(Blocks.Repeater + f * 2 + (input ? 1 : 0));
                        if (want != b) { Later(c, want); }
                        continue;
                    }

                    // A pressed button schedules its own release once. b - 1 clears the on bit,
                    // and the ContainsKey test stops later walks from pushing the release further
                    // away.
                    if (IsButton(b) && On(b) && !_later.ContainsKey(c))
                    {
                        _later[c] = (_time + ButtonFor, (byte)(b - 1));
                        continue;
                    }

                    // A DOOR swings with the signal: it opens when power
                    // arrives and closes when it goes.
                    if (!Opens(b))
                    {
                        continue;
                    }

                    bool powered = Powered(c, x, y, z);
                    bool dbl = def.BaseId == Blocks.OakDoor;

                    // A two-block door is powered through either half.
                    if (dbl)
                    {
                        // For a two-block door, variant bit 0 set means the other half lies one
                        // block below; otherwise it lies one block above.
                        var pr = (def.Variant & 1) == 1 ? (x, y - 1, z) : (x, y + 1, z);
                        powered |= Powered(pr, pr.Item1, pr.Item2, pr.Item3);
                    }

                    // _heldOpen remembers what the signal last did to this door. A door only swings
                    // when power changes, so one opened or shut by hand is left alone while the
                    // power stays as it was.
                    bool opened = _heldOpen.Contains(c);

                    if (powered == opened)
                    {
                        continue;
                    }
                    if (powered) { _heldOpen.Add(c); } else { _heldOpen.Remove(c); }

                    // A two-block door keeps its open state in bit 1, leaving bit 0 for the half
                    // marker. Other opening blocks use bit 0.
                    int bit = dbl ? 2 : 1;

                    bool bitNow = (def.Variant & bit) != 0;
                    if (bitNow == powered)
                    {
                        continue;
                    }

                    _set(x, y, z, Blocks.Flip(b, bit));
                    if (!dbl)
                    {
                        continue;
                    }

                    // The other half swings with it.
                    var other = (def.Variant & 1) == 1 ? (x, y - 1, z) : (x, y + 1, z);
                    byte ob = _get(other.Item1, other.Item2, other.Item3);
                    // The partner is flipped only if it is still a door half whose open bit
                    // disagrees with the new power. Its _heldOpen entry is kept in step, so the
                    // partner's own turn in this loop sees no edge and does not flip it back.
                    if (Blocks.Get(ob).BaseId == Blocks.OakDoor && ((Blocks.Get(ob).Variant & 2) != 0) != powered)
                    {
                        _set(other.Item1, other.Item2, other.Item3, Blocks.Flip(ob, 2));
                        if (powered) { _heldOpen.Add(other); } else { _heldOpen.Remove(other); }
                    }
                }
            }
            finally
            {
                _applying = false;
            }
        }

        // A block's own power: put in it by a source, or by a lit wire when
        // the block is a conductor.
        private bool BlockPowered((int, int, int) c)
        {
            // && binds tighter than ||. Strong power counts for any block, while power from a lit
            // wire counts only when the block is a conductor.
            return _strong.Contains(c) || _weak.Contains(c) && Conductor(_get(c.Item1, c.Item2, c.Item3));
        }

        private void Later((int, int, int) c, byte id)
        {
            // Asking again for the byte already pending keeps the original due time. Constant
            // re-updates then cannot postpone a change forever, while a different target restarts
            // the wait.
            if (_later.TryGetValue(c, out var pend) && pend.to == id)
            {
                return;
            }

            _later[c] = (_time + Delay, id);
        }

        // Where a wire standing here points: all four ways when it connects
        // to nothing, along one axis when its connections lie on that axis
        // only, and nowhere sideways when it turns or branches.
        private IEnumerable<int> Points(int x, int y, int z)
        {
            int m = WireMask(_get, x, y, z);
            if (m == 0)
            {
                for (int i = 0; i < 4; i++) { yield return i; }
                yield break;
            }
            // Bits 0 and 2 lie on one axis and bits 1 and 3 on the other. A wire with arms on both
            // axes yields nothing, so a turn or branch powers no side block.
            bool alongZ = (m & 0b0101) != 0, alongX = (m & 0b1010) != 0;
            if (alongZ && !alongX) { yield return 0; yield return 2; }
            else if (alongX && !alongZ) { yield return 1; yield return 3; }
        }

        private bool Powered((int, int, int) c, int x, int y, int z)
        {
            for (int i = 0; i < 6; i++)
            {
                int nx = x + DX[i], ny = y + DY[i], nz = z + DZ[i];
                byte n = _get(nx, ny, nz);
                if ((IsLever(n) || IsButton(n) || IsPlate(n) || IsTorch(n)) && On(n))
                {
                    // A torch ABOVE does not count.
                    if (IsTorch(n) && i == 4) { continue; }
                    return true;
                }

                // A repeater facing the block
                if (IsRepeater(n) && On(n) && i < 4 && Blocks.Get(n).Facing == (i + 2 & 3))
                {
                    return true;
                }

                // A lit wire delivers from above, or sideways through the
                // arms its Points name.
                if (IsWire(n) && _level.ContainsKey((nx, ny, nz)))
                {
                    // Only a lit wire directly above powers a block. From the side, the wire must
                    // point into it, and a wire below gives nothing.
                    if (i == 4) { return true; }
                    if (i < 4)
                        foreach (int p in Points(nx, ny, nz))
                        {
                            if (p == (i + 2 & 3)) { return true; }
                        }

                    continue;
                }

                // A conductor beside it that holds power.
                if (Conductor(n) && BlockPowered((nx, ny, nz)))
                {
                    return true;
                }
            }

            return false;
        }

        // What a repeater hears behind it: a lit wire, a source that is on,
        // a repeater facing the same way that is on, or a powered conductor.
        private bool InputAt(int x, int y, int z, int facing)
        {
            byte n = _get(x, y, z);
            if (IsWire(n))
            {
                return _level.ContainsKey((x, y, z));
            }
            if ((IsLever(n) || IsButton(n) || IsPlate(n) || IsTorch(n)) && On(n))
            {
                return true;
            }
            if (IsRepeater(n) && On(n) && Blocks.Get(n).Facing == facing)
            {
                return true;
            }
            return Conductor(n) && BlockPowered((x, y, z));
        }

        private void Visit(int x, int y, int z)
        {
            // The cap is a test HERE, before the add.
            if (_cells.Count >= MaxCells || !_cells.Add((x, y, z)))
            {
                return;
            }

            // A cell in an unloaded column is still recorded in _cells but is not queued, so the
            // walk never expands past it.
            if (Loaded != null && !Loaded(x, z))
            {
                return;
            }

            if (IsWire(_get(x, y, z)) || IsPart(_get(x, y, z)) || Conductor(_get(x, y, z)))
            {
                _q.Enqueue((x, y, z));
            }
        }
    }
}
