using System;
using System.Collections.Generic;

namespace Stratum.Core
{
    // The animal. Enough behaviour for a world that does not feel empty: passive
    // animals graze where the grass is and run from you if you hurt one; hostile
    // mobs come to dark, exposed ground around the player, stay out of light, burn
    // in the sun, claw their way up walls. Drops go through the same loot model as
    // blocks. Spawning is local — it never walks the whole world.
    public enum MobKind : byte
    {
        Cow,
        Pig,
        Sheep,
        Chicken,
        Ghoul,
        BoneArcher,
        Crawler,
        Arrow,
        EmberImp,
        Colossus,
        Villager,
        Boat,
        Cart,
    }

    public sealed class MobDef
    {
        public MobKind Kind;
        public string Name;
        public float Health;
        public float Speed;
        public float HalfW, Height;
        public bool Floats;
        public bool Burns;          // takes fire damage in daylight under open sky
        public bool Hostile;
        public bool Climbs;
        public bool Ranged;
        public bool Boss;
        public bool Fireproof;
        public bool Vehicle;
        public float Damage, Reach, AttackEvery;
        public float Sight;
        public (string Item, int Min, int Max, float Chance)[] Drops =
            Array.Empty<(string, int, int, float)>();
        public int Xp;
    }

    public sealed class Mob
    {
        public int Id;
        public MobKind Kind;
        public MobDef Def;
        public float X, Y, Z;      // feet, world metres
        public float VX, VY, VZ;
        public float Yaw;
        public float Pitch;
        public float Health;

        // behaviour
        public float Think;        // seconds until the next wander decision
        public float GoalX, GoalZ;
        public bool HasGoal;
        public float Flee;         // still running from where it was hurt
        public float FromX, FromZ;
        public float Cool;         // attack / shot cooldown
        public float Hurt;         // knockback lock-in, drawn as a flash
        public float Age;
        public bool OnGround;
        public bool InWater, InLava;
        public float Burn;
        public int Target = -1;    // player id
        public bool Angry;         // attacked: hunts until it can't see its attacker
        public float Windup;       // hostile melee pauses and winds up before the swing lands
        public int Owner;          // for arrows: who fired, negative = a mob
        public float ArrowDamage;
        public bool Stuck;

        // Ordinary animals. A fed cow does not disappear: it stays a few more
        // minutes, takes a partner of its kind, and a third life walks beside it.
        public bool Kept;          // fed, or a newborn; survives despawn and saves
        public float Baby;         // seconds until it grows up (newborn)
        public float BreedCool;    // seconds until it can breed again
        public float Love;         // seconds left looking for a partner
        public bool Sheared;       // sheep: no wool until it grows back
        public float Regrow;

        // A person at their trade. Home is where their village stands.
        public byte Job;
        public float HomeX, HomeZ;
        public float Dead;         // seconds of death animation left
    }

    // What spawning and AI need to know about where a player is.
    public readonly record struct Seen(int Id, float X, float Y, float Z, bool Sneaking,
        bool Creative, bool Alive, string Held);


    // The whole of the world's job talking to mobs. One tick per world tick.
    // Owns nothing about threads, rendering or the network; the caller listens
    // to the events to rule damage and sound.
    public sealed class MobSim
    {
        public static readonly MobDef[] Defs = new MobDef[13];

        private readonly Func<int, int, int, byte> _get;
        private readonly Random _r;
        private float _spawnTimer;

        public Func<int, int, Biome> BiomeAt;
        public int Weather;
        public const float GrowUp = 1200f;
        public const float LoveFor = 30f;
        public const float BreedRest = 300f;
        public int Seed;

        /// <summary>Who hit whom. The sim does not knock anybody down; it says so
        /// and the caller decides.</summary>
        public event Action<int, float, float, float, Mob> HitPlayer; // player, damage, fromX, fromZ, mob
        public event Action<Mob, int> Died;                                  // mob, killer (0 environment, <0 a mob)
        public event Action<Mob, string> Sound;                              // mob, what: "hurt" "die" "say" "eat" "stick" "shoot"

        public readonly List<Mob> All = new List<Mob>();
        private readonly Dictionary<int, Mob> _byId = new Dictionary<int, Mob>();
        private int _nextId = 1;

        public Func<int, int, bool> Loaded = (_, _) => true;     // is this column streamed in
        public int Difficulty = 2;
        public float Time01 = 0.3f;
        public bool Spawning = true;
        public string Dimension = "";
        public int PassiveCap = 9, HostileCap = 7;

        public MobSim(Func<int, int, int, byte> get, int seed)
        {
            _get = get; _r = new Random(seed);
        }

        public bool TryGet(int id, out Mob m) => _byId.TryGetValue(id, out m);

        public bool IsDay => Time01 > 0.27f && Time01 < 0.73f;

        private float Rand() => (float)_r.NextDouble();

        private static void D(MobDef d) => Defs[(int)d.Kind] = d;

        static MobSim()
        {
            D(new MobDef { Kind = MobKind.Cow, Name = "Cow", Health = 10, Speed = 1.3f,
                HalfW = 0.45f, Height = 1.4f, Xp = 2,
                Drops = new[] { ("raw_beef", 1, 3, 1f), ("hide", 0, 2, 1f) } });
            D(new MobDef { Kind = MobKind.Pig, Name = "Pig", Health = 10, Speed = 1.3f,
                HalfW = 0.45f, Height = 0.9f, Xp = 2,
                Drops = new[] { ("raw_pork", 1, 3, 1f) } });
            D(new MobDef { Kind = MobKind.Sheep, Name = "Sheep", Health = 8, Speed = 1.25f,
                HalfW = 0.45f, Height = 1.3f, Xp = 2,
                Drops = new[] { ("raw_mutton", 1, 2, 1f) } });
            D(new MobDef { Kind = MobKind.Chicken, Name = "Chicken", Health = 4, Speed = 1.2f,
                HalfW = 0.25f, Height = 0.7f, Floats = true, Xp = 1,
                Drops = new[] { ("raw_chicken", 1, 1, 1f), ("feather", 0, 2, 1f) } });

            D(new MobDef { Kind = MobKind.Ghoul, Name = "Ghoul", Health = 20, Speed = 2.3f,
                HalfW = 0.3f, Height = 1.85f, Hostile = true, Burns = true,
                Damage = 3, Reach = 1.7f, AttackEvery = 1.0f, Sight = 24, Xp = 5,
                Drops = new[] { ("coal", 0, 2, 1f), ("bone", 0, 1, 1f),
                    ("iron_ingot", 1, 1, 0.04f), ("copper_ingot", 1, 1, 0.06f) } });
            D(new MobDef { Kind = MobKind.BoneArcher, Name = "Bone Archer", Health = 20, Speed = 2.2f,
                HalfW = 0.3f, Height = 1.9f, Hostile = true, Burns = true, Ranged = true,
                Damage = 3, Reach = 14, AttackEvery = 2.4f, Sight = 22, Xp = 5,
                Drops = new[] { ("bone", 0, 2, 1f), ("arrow", 0, 3, 1f), ("bow", 1, 1, 0.06f) } });
            D(new MobDef { Kind = MobKind.Crawler, Name = "Crawler", Health = 16, Speed = 3.6f,
                HalfW = 0.6f, Height = 0.8f, Hostile = true, Climbs = true,
                Damage = 2, Reach = 1.9f, AttackEvery = 0.9f, Sight = 18, Xp = 5,
                Drops = new[] { ("thread", 0, 2, 1f) } });
            D(new MobDef { Kind = MobKind.Arrow, Name = "Arrow", Health = 1, HalfW = 0.1f, Height = 0.2f });

            D(new MobDef { Kind = MobKind.EmberImp, Name = "Ember Imp", Health = 16, Speed = 2.6f,
                HalfW = 0.35f, Height = 1.5f, Hostile = true, Ranged = true, Fireproof = true,
                Damage = 4, Reach = 16, AttackEvery = 2.2f, Sight = 26, Xp = 8,
                Drops = new[] { ("ember", 1, 2, 1f), ("sunstone_shard", 0, 1, 0.5f) } });
            D(new MobDef { Kind = MobKind.Colossus, Name = "Cinder Colossus", Health = 300, Speed = 2.4f,
                HalfW = 1.3f, Height = 4.6f, Hostile = true, Boss = true, Fireproof = true,
                Damage = 9, Reach = 3.4f, AttackEvery = 1.6f, Sight = 48, Xp = 200,
                Drops = new[] { ("colossus_heart", 1, 1, 1f), ("gold_ingot", 6, 12, 1f),
                    ("ember", 6, 10, 1f) } });

            D(new MobDef { Kind = MobKind.Villager, Name = "Villager", Health = 20, Speed = 1.1f,
                HalfW = 0.3f, Height = 1.9f });

            D(new MobDef { Kind = MobKind.Boat, Name = "Boat", Health = 4, HalfW = 0.7f, Height = 0.6f,
                Vehicle = true,
                Drops = new[] { ("boat", 1, 1, 1f) } });
            D(new MobDef { Kind = MobKind.Cart, Name = "Minecart", Health = 4, HalfW = 0.5f, Height = 0.8f,
                Vehicle = true,
                Drops = new[] { ("minecart", 1, 1, 1f) } });
        }

        public static MobDef Def(MobKind k) => Defs[(int)k];

        public Mob Spawn(MobKind k, float x, float y, float z)
        {
            MobDef d = Def(k);
            var m = new Mob { Id = _nextId++, Kind = k, Def = d, X = x, Y = y, Z = z,
                Health = d.Health, Yaw = Rand() * 360f, Think = Rand() * 2f };
            All.Add(m);
            _byId[m.Id] = m;
            return m;
        }

        private void Remove(Mob m)
        {
            All.Remove(m);
            _byId.Remove(m.Id);
        }

        public void Clear() { All.Clear(); _byId.Clear(); }

        /// <summary>Take a boat or cart out of the world for a player within reach.
        /// Its kind and where it stood come back so the caller knows which one they took.</summary>
        public MobKind? Mount(int id, float px, float py, float pz,
            out float x, out float y, out float z, out float yaw)
        {
            x = y = z = yaw = 0;
            if (!_byId.TryGetValue(id, out Mob m) || m.Dead > 0 || !m.Def.Vehicle) return null;
            float dx = m.X - px, dy = m.Y - py, dz = m.Z - pz;
            // Squared distance against 7 m, with no square root.
            if (dx * dx + dy * dy + dz * dz > 7 * 7) return null;
            x = m.X; y = m.Y; z = m.Z; yaw = m.Yaw;
            // Removed, not killed: no Died event and no loot. The caller holds the vehicle until
            // Park puts it back.
            Remove(m);
            return m.Kind;
        }

        // Put a vehicle back into the world.
        public Mob Park(MobKind kind, float x, float y, float z, float yaw)
        {
            if (!Def(kind).Vehicle) return null;
            var m = Spawn(kind, x, y, z);
            // A parked vehicle is Kept, so it never despawns and is saved with the herd.
            m.Yaw = yaw; m.Kept = true; return m;
        }

        /// <summary>A swing that landed, as the player judged it. Rejected outright
        /// if the mob is not there any more, or the aim was wild. Returns whether
        /// it connected.</summary>
        public bool Strike(int id, int player, float damage, float px, float py, float pz)
        {
            if (!_byId.TryGetValue(id, out Mob m) || m.Dead > 0 || m.Kind == MobKind.Arrow) return false;
            // The player's eye is taken as 1.4 m above their feet, measured to the middle of the
            // mob's height.
            float dx = m.X - px, dy = (m.Y + m.Def.Height / 2) - (py + 1.4f), dz = m.Z - pz;
            // Reach grows with the target's width, e.g. a Colossus (HalfW 1.3) can be struck from
            // 5.9 m.
            float d = 4.6f + m.Def.HalfW;
            if (dx * dx + dy * dy + dz * dz > d * d) return false;
            Hurt(m, damage, px, pz, player, 1);
            return true;
        }

        private void Hurt(Mob m, float damage, float fromX, float fromZ, int player, float knock)
        {
            // The 0.35 gate lets nothing land for the first 0.15 s of the 0.5 s lock. Burning and
            // lava, which wait for Hurt to reach 0, hit about once every 0.5 s.
            if (m.Dead > 0 || m.Hurt > 0.35f) return;
            m.Health -= damage; m.Hurt = 0.5f;
            m.FromX = fromX; m.FromZ = fromZ;
            float dx = m.X - fromX, dz = m.Z - fromZ;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            // The boss takes damage but is never knocked back. A hit from exactly on top of the
            // mob has no direction and also gives no push.
            if (dist > 0.01f && !m.Def.Boss)
            {
                m.VX += dx / dist * 6f * knock; m.VZ += dz / dist * 6f * knock;
                if (m.OnGround) m.VY = 4.5f * knock;
            }
            // Passive mobs run for 5 s. Hostile ones turn on the hitter only when a player did it
            // (player > 0), never on fall, fire or another mob.
            if (!m.Def.Hostile) m.Flee = 5f;
            else if (player > 0) { m.Target = player; m.Angry = true; }
            // Vehicles ignore knockback and flee, so a hit only wears them down.
            if (m.Def.Vehicle) { m.VX = m.VZ = m.VY = 0; m.Flee = 0; }

            if (m.Health <= 0)
            {
                // A vehicle's Dead is short so it leaves almost at once; anything else plays a
                // one-second death.
                m.Health = 0; m.Dead = m.Def.Vehicle ? 0.05f : 1f;
                Sound?.Invoke(m, "die");
                if (m.Kind == MobKind.Colossus)
                    _bossBack[((int)m.HomeX, (int)m.HomeZ)] = _clock + 1200;
                Died?.Invoke(m, player);
            }
            else Sound?.Invoke(m, "hurt");
        }

        /// <summary>Fire an arrow. Damage is what the bow in the shooter's hand deals. Returned
        /// so the reply can tell its owner where it lives.</summary>
        public Mob Shoot(int owner, float x, float y, float z, float vx, float vy, float vz, float damage)
        {
            // The owner's sign picks the side: positive is a player and hits mobs, negative is
            // minus a mob id and hits players.
            var a = Spawn(MobKind.Arrow, x, y, z);
            a.VX = vx; a.VY = vy; a.VZ = vz;
            a.Owner = owner; a.ArrowDamage = damage;
            AimArrow(a);
            return a;
        }

        // A bolt's nose points where it is going.
        private static void AimArrow(Mob a)
        {
            float h = (float)Math.Sqrt(a.VX * a.VX + a.VZ * a.VZ);
            // Yaw and pitch in degrees from the velocity; atan2(x, z) makes yaw 0 point along +Z.
            a.Yaw = (float)(Math.Atan2(a.VX, a.VZ) * 180 / Math.PI);
            a.Pitch = -(float)(Math.Atan2(a.VY, h) * 180 / Math.PI);
        }

        // ------------------------------------------------------------------
        // Ordinary life. A fed animal or a newborn is kept.
        // ------------------------------------------------------------------

        /// <summary>What an animal will eat from your hand.</summary>
        public static string FoodOf(MobKind k) => k switch
        {
            MobKind.Cow => "wheat", MobKind.Sheep => "wheat",
            MobKind.Pig => "berries", MobKind.Chicken => "seeds",
            _ => null,
        };

        public bool WouldEat(int id, string item)
        {
            if (!_byId.TryGetValue(id, out Mob m) || m.Dead > 0 || item == null
                || FoodOf(m.Kind) != item) return false;
            // Same test as the feeding branch in Use. Food offered to an animal already in love or
            // resting is not eaten.
            return m.Baby > 0 || (m.Love <= 0 && m.BreedCool <= 0); // already taken would do nothing: hold it back
        }

        /// <summary>Feed or shear one. Returns what comes off it, so the others
        /// need not be told a second way.</summary>
        public (string item, int count)? Use(int id, string item, float px, float pz)
        {
            if (!_byId.TryGetValue(id, out Mob m) || m.Dead > 0) return null;
            float dx = m.X - px, dz = m.Z - pz;
            // Horizontal reach only, 6 m; height is not checked.
            if (dx * dx + dz * dz > 6f * 6f) return null;

            if (item != null && item == FoodOf(m.Kind))
            {
                m.Kept = true;
                // 120 s off a 1200 s childhood, so ten feedings grow a baby up at once.
                if (m.Baby > 0) m.Baby = Math.Max(0, m.Baby - 120); // patted along: takes a tenth off
                else if (m.Love <= 0 && m.BreedCool <= 0) m.Love = LoveFor;
                Sound?.Invoke(m, "eat");
                return null;
            }
            if (item == "shears" && m.Kind == MobKind.Sheep && !m.Sheared)
            {
                // Wool comes back after between 240 and 480 s.
                m.Sheared = true; m.Regrow = 240 + (float)_r.NextDouble() * 240;
                Sound?.Invoke(m, "say");
                return ("white_wool", 1 + _r.Next(3));
            }
            return null;
        }

        /// <summary>Write to a file, the same way a world saves: a crash
        /// mid-write must not leave the animals in what was meant to replace them.</summary>
        public void SaveFile(string path)
        {
            string tmp = path + ".tmp";
            // The whole herd goes to the temp file first. The real file is replaced only after the
            // writer is closed.
            using (var w = new System.IO.BinaryWriter(System.IO.File.Create(tmp))) Write(w);
            // File.Move overwrites the old file in one step, so a crash leaves either the old file
            // or the new one.
            System.IO.File.Move(tmp, path, true);
        }

        public void LoadFile(string path)
        {
            // A missing file means no saved animals, not an error.
            if (!System.IO.File.Exists(path)) return;
            using var r = new System.IO.BinaryReader(System.IO.File.OpenRead(path));
            Read(r);
        }

        /// <summary>What a kill leaves.</summary>
        public System.Collections.Generic.List<(string item, int count)> Loot(Mob m)
        {
            var o = new System.Collections.Generic.List<(string, int)>();
            // A baby drops neither items nor xp.
            if (m.Baby > 0) return o; // young ones leave nothing
            foreach (var (it, min, max, chance) in m.Def.Drops)
            {
                if (Rand() > chance) continue;
                // Inclusive count, e.g. hide (0, 2) gives 0, 1 or 2; a zero roll adds nothing.
                int n = min + _r.Next(max - min + 1);
                if (n > 0) o.Add((it, n));
            }
            // A sheared sheep's coat does not fall off a second time.
            if (m.Kind == MobKind.Sheep && !m.Sheared) o.Add(("white_wool", 1));
            // Xp is doubled at most, e.g. Xp 5 gives 5 to 10.
            if (m.Def.Xp > 0) o.Add(("xp", m.Def.Xp + _r.Next(m.Def.Xp + 1)));
            return o;
        }

        public void Tick(float dt, List<Seen> players)
        {
            if (dt <= 0) return;
            // Clamped to 0.1 s. A long stall then plays out as slower motion instead of one big
            // step that could carry a mob through a wall or across a gap.
            if (dt > 0.1f) dt = 0.1f; // a stall does not get to run one mob a whole door in one step
            _clock += dt;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                Mob m = All[i];
                // A mob in an unloaded column is frozen whole: no ageing, timers, physics or
                // despawn until its column streams back in.
                if (!Loaded((int)Math.Floor(m.X), (int)Math.Floor(m.Z))) continue;
                m.Age += dt;
                if (m.Kind == MobKind.Arrow) { Arrow(m, dt, players); continue; }
                if (m.Def.Vehicle)
                {
                    m.Hurt = Math.Max(0, m.Hurt - dt);
                    // A broken vehicle lingers only its short 0.05 s Dead time, and gets no
                    // physics, thinking or despawn.
                    if (m.Dead > 0 && (m.Dead -= dt) <= 0) Remove(m);
                    continue;
                }
                if (m.Dead > 0)
                {
                    m.Dead -= dt; m.VX *= 0.9f; m.VZ *= 0.9f;
                    Physics(m, dt);
                    if (m.Dead <= 0) Remove(m);
                    continue;
                }
                // Hurt counts down here, and Hurt() ignores new damage while it is above 0.35.
                // After a hit there is a 0.15 s window with no further damage.
                m.Hurt = Math.Max(0, m.Hurt - dt);
                m.Cool = Math.Max(0, m.Cool - dt);
                if (m.Sheared) { m.Regrow -= dt; if (m.Regrow <= 0) m.Sheared = false; }
                if (m.Baby > 0) m.Baby = Math.Max(0, m.Baby - dt);
                if (m.BreedCool > 0) m.BreedCool = Math.Max(0, m.BreedCool - dt);
                if (m.Love > 0)
                {
                    m.Love = Math.Max(0, m.Love - dt);
                    Mate(m);
                }
                Think(m, dt, players);
                Physics(m, dt);
                Hazards(m, dt);
                // Despawn runs after physics and hazards, so a mob killed this tick is still
                // removed through the Dead countdown and not straight away.
                if (Despawn(m, players)) { Remove(m); continue; }
            }

            if (VillageNear != null)
            {
                if ((_villageTimer -= dt) <= 0)
                {
                    _villageTimer = 5;
                    // The Inner Reach has no villages at all; where one would have
                    // stood, the Keeper walks instead.
                    foreach (var p in players)
                        if (Ember.In(p.X)) Keeper(p); else Villagers(p);
                }
            }

            if (Spawning && players.Count > 0 && (_spawnTimer -= dt) <= 0)
            {
                _spawnTimer = 1.5f;
                // One attempt per player per pass, not a world-wide count.
                foreach (var p in players)
                {
                    if (!p.Alive) continue;
                    TrySpawn(p, players);
                }
            }
        }


        // Who a peaceful animal turns toward right now: a partner, someone holding
        // its food, or for a young one a grown animal of its kind.
        private bool Lure(Mob m, List<Seen> players, out float x, out float z)
        {
            x = z = 0;
            if (m.Love > 0)
            {
                float best = 8 * 8;
                foreach (var o in All)
                {
                    if (ReferenceEquals(o, m) || o.Kind != m.Kind || o.Love <= 0
                        || o.Baby > 0 || o.Dead > 0) continue;
                    float ddx = o.X - m.X, ddz = o.Z - m.Z;
                    float d = ddx * ddx + ddz * ddz;
                    if (d < best) { best = d; x = o.X; z = o.Z; }
                }
                if (best < 64) return true;
            }
            string food = FoodOf(m.Kind);
            if (food != null)
            {
                float best = 10 * 10; bool any = false;
                foreach (var p in players)
                {
                    if (!p.Alive || p.Held != food) continue;
                    float d = Dist2(m, p);
                    if (d < best) { best = d; x = p.X; z = p.Z; any = true; }
                }
                if (any) return true;
            }
            if (m.Baby > 0)
            {
                float best = 16 * 16; float min = 3;
                bool any = false;
                foreach (var o in All)
                {
                    if (ReferenceEquals(o, m) || o.Kind != m.Kind || o.Baby > 0 || o.Dead > 0) continue;
                    float ddx = o.X - m.X, ddz = o.Z - m.Z;
                    float d = ddx * ddx + ddz * ddz;
                    if (d < best) { best = d; x = o.X; z = o.Z; any = true; }
                }
                if (any && best > min * min) return true;
            }
            return false;
        }

        private static float Dist2(Mob m, Seen p)
        {
            float dx = m.X - p.X, dz = m.Z - p.Z, dy = m.Y - p.Y;
            return dx * dx + dy * dy + dz * dz;
        }

        // Two animals together a while give way to a third, a baby, at their feet.
        private void Mate(Mob m)
        {
            foreach (var o in All)
            {
                if (ReferenceEquals(o, m) || o.Kind != m.Kind || o.Love <= 0 || o.Dead > 0 || o.Baby > 0) continue;
                float ddx = o.X - m.X, ddz = o.Z - m.Z;
                if (ddx * ddx + ddz * ddz > 1.6f * 1.6f) continue;
                m.Love = o.Love = 0; m.BreedCool = o.BreedCool = BreedRest;
                var b = Spawn(m.Kind, (m.X + o.X) / 2, Math.Max(m.Y, o.Y), (m.Z + o.Z) / 2);
                b.Baby = GrowUp; b.Kept = true; b.Yaw = m.Yaw;
                Sound?.Invoke(b, "say");
                Born?.Invoke(b);
                return;
            }
        }

        public event Action<Mob> Born;

        /// <summary>The kept animals and villagers, for the file.</summary>
        public void Write(System.IO.BinaryWriter w)
        {
            // Version 2 added Job and the home cell. Read still accepts version 1, which lacks
            // them.
            w.Write(2);
            int n = 0;
            // Counted first because the count is written ahead of the records; both loops must use
            // the same filter.
            foreach (var m in All) if (m.Kept && m.Dead <= 0) n++;
            w.Write(n);
            foreach (var m in All)
            {
                if (!m.Kept || m.Dead > 0) continue;
                w.Write((byte)m.Kind); w.Write(m.X); w.Write(m.Y); w.Write(m.Z); w.Write(m.Yaw);
                w.Write(m.Health); w.Write(m.Baby); w.Write(m.BreedCool);
                w.Write(m.Sheared); w.Write(m.Regrow);
                w.Write(m.Job); w.Write(m.HomeX); w.Write(m.HomeZ);
            }
        }

        public void Read(System.IO.BinaryReader r)
        {
            int ver = r.ReadInt32();
            // An unknown version is skipped silently and loads no mobs.
            if (ver != 1 && ver != 2) return;
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                var kind = (MobKind)r.ReadByte();
                float x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle();
                // Lifted 0.05 m so a mob saved standing on a block does not start inside it.
                var m = Spawn(kind, x, y + 0.05f, z);
                m.Yaw = r.ReadSingle(); m.Health = r.ReadSingle();
                m.Baby = r.ReadSingle(); m.BreedCool = r.ReadSingle();
                m.Sheared = r.ReadBoolean(); m.Regrow = r.ReadSingle();
                // Everything loaded is Kept, since only kept mobs were written.
                m.Kept = true;
                if (ver >= 2) { m.Job = r.ReadByte(); m.HomeX = r.ReadSingle(); m.HomeZ = r.ReadSingle(); }
            }
        }

        private bool Despawn(Mob m, List<Seen> players)
        {
            // Bosses, villagers and kept animals are never removed this way.
            if (m.Def.Boss || m.Kind == MobKind.Villager || m.Kept) return false;
            float near = float.MaxValue;
            foreach (var p in players) near = Math.Min(near, Dist2(m, p));
            // With nobody online, nothing despawns; near would otherwise still be MaxValue.
            if (players.Count == 0) return false;
            // Hostile mobs go beyond 72 m, passive ones beyond 110 m (compared squared).
            float keep = m.Def.Hostile ? 72 : 110;
            if (near > keep * keep) return true;
            // In daylight, far enough away, hostile ones that have lived a while may fade.
            if (m.Def.Hostile && !Ember.In(m.X) && IsDay && near > 32 * 32 && m.Age > 30 && _r.NextDouble() < 0.002) return true;
            // On peaceful every hostile mob leaves on its first tick.
            return Difficulty == 0 && m.Def.Hostile;
        }

        // ------------------------------------------------------------------
        // Behaviour
        // ------------------------------------------------------------------

        private void Think(Mob m, float dt, List<Seen> players)
        {
            MobDef d = m.Def;
            float speed = d.Speed;
            float tx = 0, tz = 0;
            bool fleeing = false;

            Seen? chase = default;
            // Angry mobs look for targets even when passive or on peaceful, so a struck mob keeps
            // chasing until it loses sight.
            if ((d.Hostile && Difficulty > 0) || m.Angry)
            {
                float best = float.MaxValue;
                foreach (var p in players)
                {
                    if (!p.Alive || p.Creative) continue;
                    // An angry mob, or one already on someone, sees them from further.
                    float range = d.Sight * (p.Sneaking ? 0.5f : 1f) * (m.Angry || m.Target == p.Id ? 1.6f : 1);
                    // By day a crawler leaves you alone unless provoked.
                    if (m.Kind == MobKind.Crawler && IsDay && !Ember.In(m.X) && !m.Angry) range = 0;
                    float pd = Dist2(m, p);
                    if (pd < range * range && pd < best)
                    {
                        // The current target is kept even out of line of sight; anyone new must be
                        // visible.
                        if (m.Target == p.Id || See(m, p)) { best = pd; chase = p; }
                    }
                }
                m.Target = chase.HasValue ? chase.Value.Id : -1;
                // With no one in range the mob calms down and forgets its grudge.
                if (!chase.HasValue) m.Angry = false;
            }

            if (chase.HasValue)
            {
                var p = chase.Value;
                float dx = p.X - m.X, dz = p.Z - m.Z;
                float flat = (float)Math.Sqrt(dx * dx + dz * dz);
                float dy = p.Y - m.Y;
                m.Yaw = (float)(Math.Atan2(dx, dz) * 180 / Math.PI);

                if (d.Ranged)
                {
                    // Keep between six and eleven metres away, circling in between.
                    if (flat > 11) { tx = dx; tz = dz; }
                    else if (flat < 6) { tx = -dx; tz = -dz; speed *= 0.8f; }
                    else { tx = -dz * 0.3f; tz = dx * 0.3f; speed *= 0.5f; }
                    if (m.Cool <= 0 && flat < d.Reach && See(m, p))
                    {
                        // The cooldown is jittered between 85% and 115% so a group of archers does
                        // not fire in step.
                        m.Cool = d.AttackEvery * (0.85f + (float)_r.NextDouble() * 0.3f);
                        float x = m.X, y = m.Y + d.Height * 0.8f, z = m.Z;
                        float ex = p.X - x, ez = p.Z - z;
                        // Aim for the body rather than the feet, with an error that
                        // shrinks as difficulty rises.
                        float eyes = p.Y + 1.3f;
                        {
                            float hDist = (float)Math.Sqrt(ex * ex + ez * ez);
                            // Imps shoot slower (18 m/s) than archers (24 m/s), so their shots arc
                            // more.
                            float speed2 = m.Kind == MobKind.EmberImp ? 18f : 24f;
                            float flight = hDist / speed2;
                            float ey = eyes - y;
                            // Climb enough to make up for the arrow's drop in flight.
                            float vyA = ey / Math.Max(0.1f, flight) + 10f * flight;
                            // The spread is 0.5 m/s on hard and 1 m/s on easy, random in either
                            // direction.
                            float err = (3 - Difficulty) * 0.5f;
                            Shoot(-m.Id, x, y, z,
                                ex / hDist * speed2 + (float)(_r.NextDouble() - 0.5) * err,
                                vyA,
                                ez / hDist * speed2 + (float)(_r.NextDouble() - 0.5) * err,
                                d.Damage * (Difficulty == 1 ? 0.6f : 1f));
                            Sound?.Invoke(m, "shoot");
                        }
                    }
                }
                else
                {
                    tx = dx; tz = dz;
                    // Crawlers pounce from a few metres out.
                    if (m.Kind == MobKind.Crawler && flat < 4.5f && flat > 2 && m.OnGround
                        && _r.NextDouble() < dt * 2) { m.VY = 6f; m.VX += dx / flat * 4; m.VZ += dz / flat * 4; }
                    // A swing starts inside reach + 0.3 and lands 0.3 s later only if the target
                    // is still inside reach + 0.6. Stepping back far enough in the windup dodges
                    // it.
                    if (flat < d.Reach + 0.3f && Math.Abs(dy) < 2.2f && m.Cool <= 0 && m.Windup <= 0)
                        m.Windup = 0.3f;
                    if (m.Windup > 0)
                    {
                        m.Windup -= dt;
                        if (m.Windup <= 0)
                        {
                            // The cooldown starts even when the swing misses.
                            m.Cool = d.AttackEvery;
                            if (flat < d.Reach + 0.6f && Math.Abs(dy) < 2.4f)
                            {
                                float dmg = d.Damage * (Difficulty == 1 ? 0.6f : 1f);
                                HitPlayer?.Invoke(p.Id, dmg, m.X, m.Z, m);
                            }
                        }
                    }
                    // Stops inside 0.9 m so the mob does not push into the player.
                    if (flat < 0.9f) { tx = 0; tz = 0; }
                }
                // Chasing speeds every kind up 25%, on top of the ranged adjustments above.
                speed *= 1.25f;
            }
            else if (m.Flee > 0)
            {
                m.Flee -= dt;
                tx = m.X - m.FromX; tz = m.Z - m.FromZ;
                speed *= 1.9f;
                fleeing = true;
            }
            else if (!d.Hostile && Lure(m, players, out float gx, out float gz))
            {
                tx = gx - m.X; tz = gz - m.Z;
                // Close enough: stand still and face it.
                if (tx * tx + tz * tz < (m.Love > 0 ? 0.6f : 4f))
                {
                    tx = 0; tz = 0;
                    m.Yaw = LerpAngle(m.Yaw, (float)(Math.Atan2(gx - m.X, gz - m.Z) * 180 / Math.PI),
                        Math.Min(1, dt * 4));
                }
                speed *= m.Love > 0 ? 0.8f : 0.9f;
                m.HasGoal = false;
            }
            else // wander
            {
                m.Think -= dt;
                if (m.Think <= 0)
                {
                    // The next decision comes in 2 to 8 s; 55% of decisions pick a goal 3 to 10 m
                    // away, the rest stand still.
                    m.Think = 2f + (float)_r.NextDouble() * 6f;
                    if (_r.NextDouble() < 0.55)
                    {
                        float a = Rand() * 6.283f;
                        float far = 3 + (float)_r.NextDouble() * 7;
                        m.GoalX = m.X + (float)Math.Cos(a) * far;
                        m.GoalZ = m.Z + (float)Math.Sin(a) * far;
                        m.HasGoal = true;
                        // People stay where their part of the village is.
                        if (m.Kind == MobKind.Villager && ((m.X - m.HomeX) * (m.X - m.HomeX)
                            + (m.Z - m.HomeZ) * (m.Z - m.HomeZ)) > 22 * 22)
                        { m.GoalX = m.HomeX + (Rand() - 0.5f) * 12; m.GoalZ = m.HomeZ + (Rand() - 0.5f) * 12; }
                    }
                    else m.HasGoal = false;
                    if (!d.Hostile && _r.NextDouble() < 0.25) Sound?.Invoke(m, "say");
                }
                if (m.HasGoal)
                {
                    tx = m.GoalX - m.X; tz = m.GoalZ - m.Z;
                    if (tx * tx + tz * tz < 0.5f) m.HasGoal = false;
                    speed *= 0.6f;
                }
                // Nothing wanders off edges or into lava.
                if (m.HasGoal && !SafeAhead(m, tx, tz)) { m.HasGoal = false; tx = tz = 0; }
            }

            float dist = (float)Math.Sqrt(tx * tx + tz * tz);
            float wx = 0, wz = 0;
            if (dist > 0.01f)
            {
                wx = tx / dist * speed; wz = tz / dist * speed;
                // While chasing, yaw was already set straight at the target; easing it here would
                // fight that.
                if (chase == null)
                    m.Yaw = LerpAngle(m.Yaw, (float)(Math.Atan2(tx, tz) * 180 / Math.PI),
                        Math.Min(1, dt * 6));
            }
            // Ease toward the wanted velocity rather than jumping to it, quickly
            // on the ground or in water, slowly in the air.
            float blend = (m.OnGround || m.InWater)
                ? 1 - (float)Math.Exp(-dt * 10f)   // about 0.18 s to full speed
                : 1 - (float)Math.Exp(-dt * 1.5f); // about 1.5 s in the air
            m.VX += (wx - m.VX) * blend;
            m.VZ += (wz - m.VZ) * blend;

            if (dist > 0.01f && (m.OnGround || d.Climbs || m.InWater))
            {
                // Probe just past the body edge in the direction of travel; wx / speed is the unit
                // direction.
                float ax = m.X + wx / speed * (d.HalfW + 0.35f);
                float az = m.Z + wz / speed * (d.HalfW + 0.35f);
                bool wall = Body.Blocked(_get, ax, m.Y + 0.1f, az, 0.05f, Math.Min(d.Height, 0.9f) - 0.1f);
                if (wall)
                {
                    // A step-up jump is tried only if there is headroom above the one-block
                    // obstacle.
                    bool overhead = Body.Blocked(_get, ax, m.Y + 1.05f, az, 0.05f, Math.Max(0.1f, d.Height - 0.95f));
                    if (d.Climbs) m.VY = 3.2f;     // up the wall
                    else if (!overhead && m.OnGround) m.VY = 7.6f; // a single block in the way
                }
                if (fleeing && m.OnGround && _r.NextDouble() < dt * 1.2) m.VY = 6.0f;
            }

            // Water pushes everything up at least 1 m/s; floaters get 1.5.
            if (m.InWater) m.VY = Math.Max(m.VY, d.Floats ? 1.5f : 1f);
        }

        private static float LerpAngle(float a, float b, float t)
        {
            // Shortest signed turn in −180..180. E.g. from 350 to 10: ((−340 % 360) + 540) % 360 −
            // 180 = 20, so it turns +20 and not −340.
            float d = (((b - a) % 360 + 540) % 360) - 180;
            return a + d * t;
        }

        /// <summary>Is walking forward from here more likely to be ground than a drop.</summary>
        private bool SafeAhead(Mob m, float wx, float wz)
        {
            float len = (float)Math.Sqrt(wx * wx + wz * wz);
            if (len < 0.01f) return true;
            // The cell 1.2 m ahead, starting one block below the feet.
            int fx = (int)Math.Floor(m.X + wx / len * 1.2f), fz = (int)Math.Floor(m.Z + wz / len * 1.2f);
            int fy = (int)Math.Floor(m.Y + 0.2f);
            // An unloaded column counts as unsafe.
            if (!Loaded(fx, fz)) return false;
            for (int dy = 0; dy <= 3; dy++)
            {
                byte b = _get(fx, fy - 1 - dy, fz);
                // Any fluid under the step stops the walk, except water for a chicken.
                if (Blocks.IsFluid(b)) return m.Kind == MobKind.Chicken && Blocks.IsWater(b);
                if (Blocks.Get(b).Solid) return true;
            }
            return false; // no ground within four blocks: a drop, and walking on it is the kill
        }

        /// <summary>Eyes to eyes, stepping through cells half a metre at a time.</summary>
        private bool See(Mob m, Seen p)
        {
            float ax = m.X, ay = m.Y + m.Def.Height * 0.85f, az = m.Z;
            float dx = p.X - ax, dy = (p.Y + 1.5f) - ay, dz = p.Z - az;
            // Each half-metre sample between eyes; the start and end cells are not tested, so a
            // mob standing in a block still sees out.
            int steps = (int)(Math.Sqrt(dx * dx + dy * dy + dz * dz) / 0.5f);
            for (int i = 1; i < steps; i++)
            {
                float t = (float)i / steps;
                if (Blocks.Get(_get((int)Math.Floor(ax + dx * t), (int)Math.Floor(ay + dy * t), (int)Math.Floor(az + dz * t))).Opaque)
                    return false;
            }
            return true;
        }

        // ------------------------------------------------------------------
        // Motion — the same swept box a player uses
        // ------------------------------------------------------------------

        private void Physics(Mob m, float dt)
        {
            MobDef d = m.Def;
            int bx = (int)Math.Floor(m.X), bz = (int)Math.Floor(m.Z);
            byte here = _get(bx, (int)Math.Floor(m.Y + 0.3f), bz);
            m.InWater = Blocks.IsWater(here); m.InLava = Blocks.IsLava(here);

            // Gravity is 26 m/s² in air, 8 in fluids, and 12 for a floater while it falls.
            float gravity = m.InWater || m.InLava ? 8 : (d.Floats && m.VY < 0 ? 12 : 26);
            m.VY -= gravity * dt;
            if (m.InWater || m.InLava)
            {
                m.VY = Math.Max(m.VY, -2.5f);
                m.VX *= 1 - dt * 2; m.VZ *= 1 - dt * 2;
            }
            if (d.Floats && m.VY < -3) m.VY = -3f;
            if (m.VY < -40) m.VY = -40;

            float hw = d.HalfW * 0.9f, h = d.Height * 0.95f;
            bool was = m.OnGround;
            m.OnGround = false;
            // Axes sweep in the order Y, X, Z. Landing is known before horizontal motion, and each
            // axis moves from the already updated position.
            float dy = Body.Sweep(_get, m.X, m.Y, m.Z, hw, h, 1, m.VY * dt);
            // A sweep cut short means contact; the tolerance keeps float noise from counting as a
            // hit.
            if (Math.Abs(dy) < Math.Abs(m.VY * dt) - 1e-5f)
            {
                if (m.VY < 0)
                {
                    m.OnGround = true;
                    // Fall damage only on the landing tick, from 16 m/s down, e.g. landing at 24
                    // m/s takes 4. It goes through Hurt with no attacker and no knockback.
                    if (!was && m.VY < -16 && !d.Floats) Hurt(m, (-m.VY - 16) * 0.5f, m.X, m.Z, 0, 0);
                }
                m.VY = 0;
            }
            m.Y += dy;
            float dx = Body.Sweep(_get, m.X, m.Y, m.Z, hw, h, 0, m.VX * dt);
            if (Math.Abs(dx) < Math.Abs(m.VX * dt) - 1e-5f) m.VX = 0;
            m.X += dx;
            float dz = Body.Sweep(_get, m.X, m.Y, m.Z, hw, h, 2, m.VZ * dt);
            if (Math.Abs(dz) < Math.Abs(m.VZ * dt) - 1e-5f) m.VZ = 0;
            m.Z += dz;

            // Catches standing still on a block, where a zero-length sweep would not report
            // ground.
            if (!m.OnGround && m.VY <= 0 &&
                Body.Blocked(_get, m.X - hw, m.Y - 0.04f, m.Z - hw, m.X + hw, m.Y, m.Z + hw))
                m.OnGround = true;
            // Stuck in a block (placed on top of it): lift out.
            if (Body.Blocked(_get, m.X, m.Y + 0.05f, m.Z, hw * 0.8f, h * 0.8f)) m.Y += 2f * dt;

            // Below −30 the mob dies without Hurt, so no Died event or sound is raised. Once dead it
            // is left to its countdown.
            if (m.Y < -30 && m.Dead <= 0) { m.Health = 0; m.Dead = 0.01f; }
        }

        private void Hazards(Mob m, float dt)
        {
            MobDef d = m.Def;
            bool burning = false;
            // Only in clear weather, outside the Reach, not in water, and with no opaque block
            // above the head.
            if (d.Burns && !Ember.In(m.X) && IsDay && Weather == 0 && !m.InWater)
            {
                int x = (int)Math.Floor(m.X), z = (int)Math.Floor(m.Z);
                int y = (int)Math.Floor(m.Y + d.Height);
                if (SkyOpen(x, y, z)) burning = true;
            }
            if (m.InLava && !d.Fireproof) burning = true;
            // Burning lasts 1.5 s after leaving the sun or lava.
            if (burning) m.Burn = 1.5f; else m.Burn = Math.Max(0, m.Burn - dt);
            if (m.Burn > 0 && !d.Fireproof && m.Hurt <= 0)
                Hurt(m, m.InLava ? 4 : 1, m.X + 0.01f, m.Z, 0, 0.1f);
            if (m.InWater && m.Kind == MobKind.EmberImp && m.Hurt <= 0)
                Hurt(m, 1f, m.X, m.Z, 0, 0.1f);
        }

        private bool SkyOpen(int x, int y, int z)
        {
            // Scanned up to 256; heights below 0 start at 0.
            for (int yy = Math.Max(y, 0); yy < Chunk.Height; yy++)
                if (Blocks.Get(_get(x, yy, z)).Opaque) return false;
            return true;
        }

        // ------------------------------------------------------------------
        // Arrows and spawning
        // ------------------------------------------------------------------

        /// <summary>One tick for an arrow: gravity, flight, and what it hit.</summary>
        private void Arrow(Mob a, float dt, List<Seen> players)
        {
            if (a.Stuck)
            {
                // After sticking, Age was reset to 0, so this is 20 s in the block.
                if (a.Age > 20) Remove(a); // gone after a while
                return;
            }
            // A flying arrow lasts at most 12 s.
            if (a.Age > 12) { Remove(a); return; }
            a.VY -= 20 * dt;
            float nx = a.X + a.VX * dt, ny = a.Y + a.VY * dt, nz = a.Z + a.VZ * dt;

            // March the path in small steps, checking mobs and blocks.
            float dx = nx - a.X, dy = ny - a.Y, dz = nz - a.Z;
            // Steps of at most 0.25 m, e.g. a 24 m/s arrow at dt 0.05 moves 1.2 m in 5 or 6 steps,
            // so it cannot pass a thin mob.
            int steps = Math.Max(1, (int)(Math.Sqrt(dx * dx + dy * dy + dz * dz) / 0.25) + 1);
            for (int i = 0; i < steps; i++)
            {
                a.X += dx / steps; a.Y += dy / steps; a.Z += dz / steps;
                byte b = _get((int)Math.Floor(a.X), (int)Math.Floor(a.Y), (int)Math.Floor(a.Z));
                // Both a solid cell and a real box overlap are required, for blocks that are solid
                // but not full cubes.
                if (Blocks.Get(b).Solid &&
                    Body.Blocked(_get, a.X - 0.02f, a.Y - 0.02f, a.Z - 0.02f, a.X + 0.02f, a.Y + 0.02f, a.Z + 0.02f))
                {
                    a.Stuck = true; a.Age = 0; a.VX = a.VY = a.VZ = 0;
                    Sound?.Invoke(a, "stick");
                    return;
                }
                // a player's arrow hits mobs, a mob's arrow hits players
                if (a.Owner > 0)
                {
                    foreach (var m in All)
                    {
                        if (m.Kind == MobKind.Arrow || m.Dead > 0) continue;
                        float hw = m.Def.HalfW + 0.1f;
                        if (a.X > m.X - hw && a.X < m.X + hw && a.Z > m.Z - hw && a.Z < m.Z + hw
                            && a.Y > m.Y && a.Y < m.Y + m.Def.Height + 0.1f)
                        {
                            // Knockback comes from one second back along the flight, i.e. the
                            // direction it came from.
                            Hurt(m, a.ArrowDamage, a.X - a.VX, a.Z - a.VZ, a.Owner, 0.6f);
                            Remove(a); return;
                        }
                    }
                }
                else
                {
                    foreach (var p in players)
                    {
                        if (!p.Alive || p.Creative) continue;
                        if (a.X > p.X - 0.4f && a.X < p.X + 0.4f && a.Z > p.Z - 0.4f && a.Z < p.Z + 0.4f
                            && a.Y > p.Y && a.Y < p.Y + 1.9f)
                        {
                            // If the shooter has gone, the arrow itself is reported as the mob.
                            _byId.TryGetValue(-a.Owner, out Mob shooter);
                            HitPlayer?.Invoke(p.Id, a.ArrowDamage, a.X - a.VX, a.Z - a.VZ, shooter ?? a);
                            Remove(a); return;
                        }
                    }
                }
            }
            AimArrow(a);
        }

        private void TrySpawn(Seen p, List<Seen> players)
        {
            int passive = 0, hostile = 0;
            foreach (var m in All)
            {
                if (m.Kind == MobKind.Arrow || m.Kind == MobKind.Villager || m.Def.Boss || m.Def.Vehicle) continue;
                float dx = m.X - p.X, dz = m.Z - p.Z;
                // Counted within 80 m horizontally; villagers, bosses, vehicles and arrows do not
                // count.
                if (dx * dx + dz * dz > 80 * 80) continue;
                if (m.Def.Hostile) hostile++; else passive++;
            }
            // Peaceful 0, easy HostileCap − 3, otherwise HostileCap.
            int hostileCap = Difficulty == 0 ? 0 : Difficulty == 1 ? HostileCap - 3 : HostileCap;
            if (Ember.In(p.X))
            {
                if (hostile < hostileCap) TrySpawnEmber(p, players);
                return; // no animals in the Inner Reach
            }
            // The passive spawn runs on 35% of passes even below the cap.
            if (passive < PassiveCap && _r.NextDouble() < 0.35) TrySpawnAnimals(p, players);
            if (hostile < hostileCap) TrySpawnMonster(p, players);
        }

        private bool FarFromAll(float x, float y, float z, List<Seen> players, float min)
        {
            foreach (var p in players)
            {
                float dx = p.X - x, dy = p.Y - y, dz = p.Z - z;
                if (dx * dx + dy * dy + dz * dz < min * min) return false;
            }
            return true;
        }

        /// <summary>Find standing room at or below fromY by scanning down.</summary>
        private int Ground(int x, int z, int fromY, int down, out byte floor)
        {
            floor = 0;
            // Capped at 253 so the two cells above stay in range. Returns the standing cell (one
            // above the floor), or int.MinValue if none has two free cells.
            for (int y = Math.Min(fromY, 253); y > Math.Max(1, fromY - down); y--)
            {
                byte b = _get(x, y, z);
                if (!Blocks.Get(b).Solid) continue;
                byte a = _get(x, y + 1, z), h = _get(x, y + 2, z);
                // Needs two non-solid cells with no fluid directly on the floor.
                if (Blocks.Get(a).Solid || Blocks.Get(h).Solid || Blocks.IsFluid(a)) continue;
                floor = b;
                return y + 1;
            }
            return int.MinValue;
        }

        private float _villageTimer = 3;

        // The village near a column, if any.
        public Func<int, int, Villages.Plan> VillageNear;

        private void Villagers(Seen p)
        {
            var plan = VillageNear((int)p.X, (int)p.Z);
            if (plan == null || !Loaded(plan.X, plan.Z)) return;
            // At least two villagers, else one per house plus one.
            int want = Math.Max(2, plan.Houses + 1);
            int have = 0;
            foreach (var m in All)
                if (m.Kind == MobKind.Villager && Math.Abs(m.HomeX - plan.X) < 1 && Math.Abs(m.HomeZ - plan.Z) < 1) have++;
            if (have >= want) return;
            for (int tries = 0; tries < 6; tries++)
            {
                int x = plan.X + _r.Next(-10, 11), z = plan.Z + _r.Next(-10, 11);
                if (!Loaded(x, z)) continue;
                int y = Ground(x, z, plan.Y + 12, 24, out byte fl);
                if (y == int.MinValue || Blocks.Get(fl).Fluid != 0) continue;
                var v = Spawn(MobKind.Villager, x + 0.5f, y, z + 0.5f);
                v.Kept = true; v.HomeX = plan.X; v.HomeZ = plan.Z;
                // Most of a small town do something.
                v.Job = (byte)((have + plan.X * 31 + plan.Z) % Trades.Jobs.Length & 7);
                if (v.Job >= Trades.Jobs.Length) v.Job = 0;
                return;
            }
        }

        private readonly Dictionary<(int, int), float> _bossBack = new();
        private float _clock;

        private void Keeper(Seen p)
        {
            if (Difficulty == 0) return; // not on peaceful
            // Keep position within 48 of the player, derived from Seed.
            var keep = Ember.KeepNear(p.X, p.Z, 48, Seed);
            if (keep == null) return;
            var (kx, ky, kz) = keep.Value;
            if (!Loaded(kx, kz)) return;
            foreach (var m in All)
                if (m.Kind == MobKind.Colossus && m.Dead <= 0 && Math.Abs(m.X - kx) < 90 && Math.Abs(m.Z - kz) < 90)
                    return; // there is one
            // A slain one comes back only after a while.
            if (_bossBack.TryGetValue((kx, kz), out float back) && back > _clock) return;
            var b = Spawn(MobKind.Colossus, kx + 0.5f, ky, kz + 0.5f);
            b.HomeX = kx; b.HomeZ = kz;
            Sound?.Invoke(b, "say");
        }

        private void TrySpawnAnimals(Seen p, List<Seen> players)
        {
            float a = Rand() * 6.283f;
            float dist = 24 + (float)_r.NextDouble() * 32;
            int x = (int)Math.Floor(p.X + Math.Cos(a) * dist);
            int z = (int)Math.Floor(p.Z + Math.Sin(a) * dist);
            if (!Loaded(x, z)) return;
            int y = Ground(x, z, (int)p.Y + 24, 48, out byte floor);
            if (y == int.MinValue || (floor != Blocks.Grass && floor != Blocks.SnowyGrass)) return;
            // Animals need open sky on grass and at least 22 m from every player.
            if (!SkyOpen(x, y, z) || !FarFromAll(x, y, z, players, 22)) return;

            // A small herd in one go, of one kind.
            Biome biome = BiomeAt?.Invoke(x, z) ?? Biome.Plains;
            MobKind kind;
            float roll = Rand();
            switch (biome) {
                case Biome.Taiga: case Biome.Tundra: kind = roll < 0.6f ? MobKind.Sheep : MobKind.Cow; break;
                case Biome.Forest: case Biome.BirchWood: kind = roll<0.4f? MobKind.Pig : roll<0.7f? MobKind.Chicken : MobKind.Cow; break;
                case Biome.Ocean: case Biome.Beach: case Biome.Desert: return;
                default: kind = roll < 0.3f ? MobKind.Cow : roll < 0.6f ? MobKind.Sheep
                                : roll < 0.8f ? MobKind.Pig : MobKind.Chicken; break;
            }
            int n = 2 + _r.Next(3);
            for (int i = 0; i < n; i++)
            {
                int x2 = x + _r.Next(-2, 3), z2 = z + _r.Next(-2, 3);
                int y2 = Ground(x2, z2, y + 3, 6, out byte f);
                if (y2 == int.MinValue || (f != Blocks.Grass && f != Blocks.SnowyGrass)) continue;
                Spawn(kind, x2 + 0.5f, y2, z2 + 0.5f);
            }
        }

        private void TrySpawnMonster(Seen p, List<Seen> players)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                float a = Rand() * 6.283f;
                float dist = 22 + (float)_r.NextDouble() * 26;
                int x = (int)Math.Floor(p.X + Math.Cos(a) * dist);
                int z = (int)Math.Floor(p.Z + Math.Sin(a) * dist);
                if (!Loaded(x, z)) continue;
                // Look for ground either above the player or around their height,
                // so a player underground still has monsters around them.
                int fromY = (int)p.Y + (_r.NextDouble() < 0.5 ? 10 : -6 + _r.Next(-10, 6));
                int y = Ground(x, z, fromY, 24, out byte floor);
                if (y == int.MinValue || floor == Blocks.Bedrock || floor == Blocks.OakLeaves
                    || floor == Blocks.BirchLeaves || floor == Blocks.PineNeedles
                    || Blocks.Get(floor).Container) continue;
                // Monsters skip open ground by day, but may appear under cover or at night.
                bool lit = SkyOpen(x, y, z) && IsDay;
                if (lit) continue;
                // Light above 3 blocks the spawn.
                if (BlockLight(x, y, z) > 3) continue; // a torch, a lamp, campfire
                if (!FarFromAll(x, y, z, players, 20)) continue;

                float roll = Rand();
                MobKind k = roll < 0.48f ? MobKind.Ghoul
                    : roll < 0.78f ? MobKind.BoneArcher
                    : MobKind.Crawler;
                // A crawler that does not fit its wide box becomes a ghoul, which is then tested
                // against its own size.
                if (k == MobKind.Crawler && Body.Blocked(_get, x + 0.5f, y, z + 0.5f, 0.6f, 0.9f)) k = MobKind.Ghoul;
                if (Body.Blocked(_get, x + 0.5f, y, z + 0.5f, Def(k).HalfW, Def(k).Height)) continue;
                Spawn(k, x + 0.5f, y, z + 0.5f);
                return;
            }
        }

        private void TrySpawnEmber(Seen p, List<Seen> players)
        {
            float a = Rand() * 6.283f;
            float dist = 18 + (float)_r.NextDouble() * 22;
            int x = (int)Math.Floor(p.X + Math.Cos(a) * dist), z = (int)Math.Floor(p.Z + Math.Sin(a) * dist);
            if (!Loaded(x, z)) return;
            int y = Ground(x, z, (int)p.Y + 12, 30, out _);
            if (y == int.MinValue || !FarFromAll(x, y, z, players, 16)) return;
            if (Body.Blocked(_get, x + 0.5f, y, z + 0.5f, 0.4f, 1.6f)) return;
            // One imp: the Reach is dangerous rather than crowded.
            Spawn(MobKind.EmberImp, x + 0.5f, y, z + 0.5f);
        }

        /// <summary>The brightest block light in a small box, falling off with
        /// distance — enough to keep a mob out of a lit kitchen without simulating
        /// how light spreads across the whole world.</summary>
        public int BlockLight(int x, int y, int z)
        {
            int best = 0;
            // A 15 × 13 × 15 box: 2925 block reads per call.
            for (int dy = -6; dy <= 6; dy++)
                for (int dx = -7; dx <= 7; dx++)
                    for (int dz = -7; dz <= 7; dz++)
                    {
                        int emit = Blocks.Get(_get(x + dx, y + dy, z + dz)).Emit;
                        if (emit == 0) continue;
                        // Light falls one level per block of Manhattan distance, e.g. emit 14 at
                        // offset (3, 1, 2) gives 8.
                        int left = emit - Math.Abs(dx) - Math.Abs(dy) - Math.Abs(dz);
                        if (left > best) best = left;
                    }
            return best;
        }

        public int Living(MobKind k) { int n = 0; foreach (var m in All) if (m.Kind == k && m.Dead <= 0) n++; return n; }
    }
}
