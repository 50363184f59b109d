namespace Stratum.Core;

// A wandering animal. Plain in-order data.
public sealed class Mob
{
    public int Id;
    public MobKind Kind;
    public MobDef Def;
    public float X, Y, Z, VX, VY, VZ, Yaw, Pitch;
    public float Health;
    public bool OnGround;
    public bool InWater;
    public bool InLava;
    public float Think;             // internal steering clock accumulator
    public float Cool;              // attack cooldown
    public float Hurt;              // hurt-flash remaining
    public float Dead;              // death-pose remaining
    public float Age;
    public float Flee;              // fleeing timer
    public float Burn;              // >0 = on fire
    public float Windup;            // >0 = mid attack-telegraph
    public float Idle;
    public float GoalX, GoalZ;      // current wander point
    public bool HasGoal;
    public float FromX, FromZ;      // anti-stuck progress marker
    public bool Sheared;
    public float Regrow;
    // `more` bit0 = baby, bit1 = love; 3 bits job above them
    public const byte MBaby = 1, MLove = 2;
    // `flags` bit0 = just hurt, bit1 = dead, bit2 = attacking, bit3 = burning
    public const byte FHurt = 1, FDead = 2, FAttack = 4, FBurning = 8, FSheared = 16,
        FWater = 32, FAngry = 64, FStuck = 128;   // hurt, death, windup/cooldown, burning, sheared, in-water, angry, stuck
    public bool Angry;
    public float Phase;    // animation clock
    public float Baby;     // >0 = a baby. 0 = adult.
    public float Love;     // >0 = in love. 0 = not in love.
    public float BreedCool; // seconds until this one can breed again
    public bool Kept;
    public byte Job;       // a villager's profession (0 = none)
    public float HomeX, HomeZ;

    /// <summary>
    /// Job sits above the two state bits, so JobOf recovers it only for values 0 to 7. A baby in
    /// love with job 5 packs to 1 | 2 | 20 = 23, and JobOf(23) gives 5.
    /// </summary>
    public byte More => (byte)((Baby > 0 ? MBaby : 0) | (Love > 0 ? MLove : 0) | (Job << 2));
    public static int JobOf(byte more) => (more >> 2) & 7;
    /// <summary>
    /// Def must be set before this is read. The attack bit also stays on while Cool is within 0.25
    /// of Def.AttackEvery. With AttackEvery 1, that means while Cool is above 0.75.
    /// </summary>
    public byte Flags => (byte)((Hurt > 0 ? FHurt : 0) | (Dead > 0 ? FDead : 0)
        | ((Windup > 0 || Cool > Def.AttackEvery - 0.25f) ? FAttack : 0)
        | (Burn > 0 ? FBurning : 0) | (Sheared ? FSheared : 0) | (InWater ? FWater : 0)
        | (Angry ? FAngry : 0) | (Stuck ? FStuck : 0));
    /// <summary>
    /// Target starts at -1 rather than 0, apart from any real Id.
    /// </summary>
    public int Target = -1, Owner;
    public float ArrowDamage;
    public bool Stuck;
}
