using System;
using System.Collections.Generic;

namespace Stratum.Core {
	/// <summary>
	/// Cellular automaton for still water and lava.  Level 0 is a full source, level 7
	/// is the thinnest (3 for lava).  A level-0 block never dies, so flowing sheets can
	/// reach their neighbours and fill enclosed basins.
	/// Cheap out of the box: it only ever touches cells that something put on the
	/// worklist, and it caps the number of checks per step.
	/// </summary>
	public sealed class Water {
		private static readonly int[] DX = { 1, -1, 0, 0 }, DZ = { 0, 0, 1, -1 };
		private readonly Func<int, int, int, byte> _get;
		private readonly Action<int, int, int, byte> _set;
		private const float WaterEvery = 0.25f;
		private const int Budget = 600;
		public float LavaEvery = 1.5f;

		/// <summary>
		/// One worklist and one dedup set per fluid: index 0 is water (Fluid 1), index 1 is lava
		/// (Fluid 2).
		/// </summary>
		private readonly List<(int x, int y, int z)>[] _next = { new(), new() };
		private readonly HashSet<long>[] _queued = { new(), new() };
		private readonly List<(int x, int y, int z)> _work = new();
		private readonly float[] _timer = new float[2];
		public Func<int, int, bool> Loaded;

		public Water(Func<int, int, int, byte> get, Action<int, int, int, byte> set) { _get = get; _set = set; }
		public bool Busy => _next[0].Count > 0 || _next[1].Count > 0;

		/// <summary>
		/// Packs 26 bits of x, 26 of z and 12 of y into one long; coordinates beyond ±2^25 wrap and
		/// can share a key with another cell.
		/// </summary>
		static long Key(int x, int y, int z) => ((long)(x & 0x3ffffff) << 38) | ((long)(z & 0x3ffffff) << 12) | (uint)(y & 0xfff);

		void Queue(int x, int y, int z) {
			if ((uint)y >= Chunk.Height) return;
			var b = Blocks.Get(_get(x, y, z)); if (b.Fluid == 0) return;
			int i = b.Fluid - 1;
			// The set keeps a cell from being listed twice while it waits; Tick removes the key
			// when the cell is taken off the list.
			if (_queued[i].Add(Key(x, y, z))) _next[i].Add((x, y, z));
		}
		public void Wake(int x, int y, int z) {
			Queue(x, y, z); Queue(x + 1, y, z); Queue(x - 1, y, z);
			Queue(x, y + 1, z); Queue(x, y - 1, z); Queue(x, y, z + 1); Queue(x, y, z - 1);
		}
		public void Tick(float dt) {
			for (int i = 0; i < 2; i++) {
				// An empty list resets the timer, so the first cell queued after a quiet spell is
				// handled on the very next Tick.
				if (_next[i].Count == 0) { _timer[i] = 0; continue; }
				_timer[i] -= dt;
				if (_timer[i] > 0) continue;
				_timer[i] = i == 0 ? WaterEvery : LavaEvery;
				// drain a batch first, so cells woken during the updates wait for the next step
				_work.Clear(); int k = Math.Min(_next[i].Count, Budget);
				for (int j = 0; j < k; j++) _work.Add(_next[i][j]);
				_next[i].RemoveRange(0, k); foreach (var w in _work) _queued[i].Remove(Key(w.x, w.y, w.z));
				foreach (var w in _work) Update(w.x, w.y, w.z);
			}
		}
		/// <summary>
		/// Every write wakes the cell and its six neighbours, which is how changes keep spreading.
		/// </summary>
		void Set(int x, int y, int z, byte id) { _set(x, y, z, id); Wake(x, y, z); }
		bool Here(int x, int z) => Loaded == null || Loaded(x, z);
		/// <summary>
		/// Water may wash away a torch, lava may not; fluid cells are never open, so meeting fluids
		/// go through the mixing rules instead.
		/// </summary>
		static bool Open(int f, byte id) => id == 0 || (Blocks.Get(id).Fluid == 0 && (Blocks.Get(id).Replaceable || (f == 1 && Blocks.Get(id).Shape == Shape.Torch)));
		bool Falls(int f, int x, int y, int z) {
			if (y <= 0) return false;
			var id = _get(x, y - 1, z); var b = Blocks.Get(id);
			return Open(f, id) || (b.Fluid == f && b.Level > 0);
		}

		void Update(int x, int y, int z) {
			var b = Blocks.Get(_get(x, y, z)); int f = b.Fluid; if (f == 0) return;
			int maxL = f == 1 ? Blocks.WaterReach : Blocks.LavaReach; var tab = f == 1 ? Blocks.WaterAt : Blocks.LavaAt;

			if (f == 2) {
				// Lava touching water above or beside it hardens: a source into obsidian, flowing
				// lava into cobble.
				bool water = Blocks.IsWater(_get(x, y + 1, z));
				for (int i = 0; i < 4 && !water; i++) water = Blocks.IsWater(_get(x + DX[i], y, z + DZ[i]));
				if (water) { Set(x, y, z, b.Level == 0 ? Blocks.Obsidian : Blocks.Cobble); return; }
			}

			int L = b.Level;
			if (L > 0) {
				int want, nbSources = 0;
				// Fluid of the same kind directly above keeps this cell at level 1, the thickest
				// flowing level.
				if (Blocks.Get(_get(x, y + 1, z)).Fluid == f) want = 1;
				else {
					want = 99;
					for (int i = 0; i < 4; i++) {
						int nx = x + DX[i], nz = z + DZ[i]; var nb = Blocks.Get(_get(nx, y, nz));
						if (nb.Fluid != f) continue;
						if (nb.Level == 0) nbSources++;
						// a level-0 neighbour pours into us even when falling: free water.  A
						// falling neighbour pours straight down, that's not how a sheet spreads
						if (nb.Level == 0 || !Falls(f, nx, y, nz)) want = Math.Min(want, nb.Level + 1);
					}
					// Two sources beside a water cell resting on a solid block or on a source make
					// it a new source.
					if (f == 1 && nbSources >= 2) {            // classic infinite water source
						var u = Blocks.Get(_get(x, y - 1, z));
						if (u.Solid || (u.Fluid == 1 && u.Level == 0)) want = 0;
					}
				}
				// want stays 99 when nothing feeds the cell, so it is always above maxL and the
				// cell is cleared.
				if (want > maxL) { Set(x, y, z, 0); return; }      // dried up
				if (want != L) { Set(x, y, z, tab[want]); L = want; }
			}

			// pour down first; a solid floor or a flowing sheet stops the push-ahead case
			bool blocked = false;
			if (y > 0) {
				byte id = _get(x, y - 1, z); var nb = Blocks.Get(id);
				// Lava sitting on water turns that water block into stone.
				if (f == 2 && nb.Fluid == 1) Set(x, y - 1, z, Blocks.Stone);        // lava sinks, water makes rock
				else if (f == 1 && nb.Fluid == 2) Set(x, y - 1, z, nb.Level == 0 ? Blocks.Obsidian : Blocks.Cobble);
				else if (Open(f, id) || (nb.Fluid == f && nb.Level > 1)) { Set(x, y - 1, z, tab[1]); blocked = true; }
				else if (nb.Fluid == f && nb.Level > 0) blocked = true;
			}
			// A flowing cell that pours or rests on a flowing sheet does not spread sideways; a
			// source still does.
			if (blocked && L > 0) return;

			// Level maxL (7 for water, 3 for lava) is the thinnest and does not spread further.
			if (L >= maxL) return;
			int want2 = L + 1;
			for (int i = 0; i < 4; i++) {
				int nx = x + DX[i], nz = z + DZ[i]; if (!Here(nx, nz)) continue;
				byte id = _get(nx, y, nz); var nb = Blocks.Get(id);
				if (f == 1 && nb.Fluid == 2) Set(nx, y, nz, nb.Level == 0 ? Blocks.Obsidian : Blocks.Cobble);
				else if (Open(f, id) || (nb.Fluid == f && nb.Level > want2)) Set(nx, y, nz, tab[want2]);
			}
		}
	}

	public sealed class WeatherSim {
		public const int Clear = 0, Rain = 1, Thunder = 2;
		public int State;
		public float Left = 900;
		public event Action<int> Changed;
		readonly Random _r;
		public WeatherSim(int seed) { _r = new Random(seed); }
		public void Tick(float dt) {
			Left -= dt; if (Left > 0) return;
			// After clear weather, 30% thunder else rain, lasting 300 to 720 seconds; clear spells
			// last 600 to 1800.
			if (State == Clear) Set(_r.NextDouble() < 0.3 ? Thunder : Rain, 300 + (float)_r.NextDouble() * 420);
			else Set(Clear, 600 + (float)_r.NextDouble() * 1200);
		}
		/// <summary>
		/// changed is tested before the clamp, so an out-of-range state equal to nothing current
		/// still fires with the clamped value.
		/// </summary>
		public void Set(int state, float seconds) { bool changed = state != State; State = Math.Clamp(state, Clear, Thunder); Left = seconds; if (changed) Changed?.Invoke(State); }
		public static string Name(int s) => s == Thunder ? "thunderstorm" : s == Rain ? "rain" : "clear";
		/// <summary>
		/// Unknown names return -1; Set would clamp that to Clear.
		/// </summary>
		public static int Parse(string s) => s == "rain" ? Rain : s == "thunder" || s == "storm" ? Thunder : s == "clear" || s == "sun" ? Clear : -1;
	}
}
