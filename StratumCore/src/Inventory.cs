using System;

namespace Stratum.Core;

/// <summary>40 slots: 9-slot hotbar, 27 main, 4 armour (36-39).</summary>
public sealed class Inventory
{
    /// <summary>
    /// Main is an end index: slots 0..35 cover the hotbar plus the main grid. Armour slots 36..39
    /// are outside every Count, Add, Take and Room scan.
    /// </summary>
    public const int Hotbar = 9, Main = 36, Size = 40, ArmourStart = 36;

    public readonly Stack[] Slots = new Stack[Size];
    public int Selected;
    public Stack Held => Slots[Selected];

    private static readonly Random Luck = new();

    public int Count(string want)
    {
        int n = 0;
        // Scans hotbar and main slots only, so worn armour never counts as an ingredient.
        for (int i = 0; i < Main; i++)
        {
            var s = Slots[i];
            if (!s.Empty && Items.Matches(want, s.Item)) n += s.Count;
        }
        return n;
    }

    /// <summary>
    /// Returns how many did not fit, so 0 means everything was stored. Unknown ids and non-positive
    /// counts are returned unchanged.
    /// </summary>
    public int Add(string item, int count)
    {
        var def = Items.Get(item);
        if (def == null || count <= 0) return count;
        // The first pass tops up existing stacks of the same id, and the second pass fills empty
        // slots. Example with MaxStack 16: a stack of 10 plus 20 added makes 16, and 14 goes to
        // the first empty slot.
        for (int pass = 0; pass < 2 && count > 0; pass++)
            for (int i = 0; i < Main && count > 0; i++)
            {
                ref var s = ref Slots[i];
                // Merging compares only the id, so worn and unworn stacks of the same item combine
                // here.
                if (pass == 0 && !s.Empty && s.Item == item && s.Count < def.MaxStack)
                { int n = Math.Min(count, def.MaxStack - s.Count); s.Count += n; count -= n; }
                else if (pass == 1 && s.Empty)
                { int n = Math.Min(count, def.MaxStack); s = new Stack(item, n); count -= n; }
            }
        return count;
    }

    /// <summary>
    /// All or nothing: nothing is removed unless the whole count is available.
    /// </summary>
    public bool Take(string want, int count)
    {
        if (Count(want) < count) return false;
        // Scans from the last main slot backwards, so hotbar stacks are used last.
        for (int i = Main - 1; i >= 0 && count > 0; i--)
        {
            ref var s = ref Slots[i];
            if (!s.Empty && Items.Matches(want, s.Item))
            { int n = Math.Min(count, s.Count); s.Count -= n; count -= n; if (s.Count <= 0) s = Stack.None; }
        }
        return true;
    }

    /// <summary>
    /// Uses up held items without a bound check against Count. A result of zero or less empties the
    /// slot.
    /// </summary>
    public void UseHeld(int n = 1)
    {
        ref var s = ref Slots[Selected];
        if (s.Empty) return;
        s.Count -= n;
        if (s.Count <= 0) s = Stack.None;
    }

    /// <summary>Unbreaking ('u'): each level adds a chance that a use costs no wear.</summary>
    private static bool Spared(ItemDef d)
    { int u = d.Ench('u'); return u > 0 && Luck.Next(u + 1) != 0; }

    /// <summary>Sum of the protection ('p') levels on the worn armour.</summary>
    public int Warding
    {
        get
        {
            int w = 0;
            // Adds the protection levels of all four armour slots. Empty slots give a null def and
            // add nothing.
            for (int i = ArmourStart; i < Size; i++) { var d = Items.Get(Slots[i].Item); if (d != null) w += d.Ench('p'); }
            return w;
        }
    }

    /// <summary>Soft landing ('g') level of the boots.</summary>
    public int SoftLanding => Items.Get(Slots[39].Item)?.Ench('g') ?? 0;

    /// <summary>Wears the held item by one use; true when it broke.</summary>
    public bool WearHeld()
    {
        ref var s = ref Slots[Selected];
        var d = Items.Get(s.Item);
        // A Durability of 0 or less means the item never wears.
        if (d == null || d.Durability <= 0) return false;
        if (Spared(d)) return false;
        s.Wear++;
        // Once Wear reaches Durability the item is gone. A durability of 60 gives exactly 60 uses
        // that wear it.
        if (s.Wear >= d.Durability) { s = Stack.None; return true; }
        return false;
    }

    /// <summary>How many more of an item the main slots can take.</summary>
    public int Room(string item)
    {
        var def = Items.Get(item);
        if (def == null) return 0;
        int n = 0;
        for (int i = 0; i < Main; i++)
        {
            var s = Slots[i];
            // An empty slot counts as room for one full stack.
            if (s.Empty) n += def.MaxStack;
            else if (s.Item == item && s.Wear == 0) n += Math.Max(0, def.MaxStack - s.Count);
        }
        return n;
    }

    public int ArmourPoints
    {
        get
        {
            int a = 0;
            for (int i = ArmourStart; i < Size; i++) { var d = Items.Get(Slots[i].Item); if (d != null) a += d.Armour; }
            return a;
        }
    }

    /// <summary>Wears every worn piece by one; returns the name of a piece that broke, or null.</summary>
    public string WearArmour()
    {
        string broke = null;
        for (int i = ArmourStart; i < Size; i++)
        {
            ref var s = ref Slots[i];
            var d = Items.Get(s.Item);
            if (d != null && d.Durability > 0 && !Spared(d))
            {
                // Every piece that breaks is cleared, but only the name of the last one in slot
                // order is reported.
                if (++s.Wear >= d.Durability) { broke = d.Name; s = Stack.None; }
            }
        }
        return broke;
    }

    /// <summary>
    /// Each ingredient is checked on its own. Two inputs that match the same items are not counted
    /// against each other.
    /// </summary>
    public bool CanCraft(Recipe r)
    {
        foreach (var (id, n) in r.In)
            if (Count(id) < n) return false;
        return true;
    }

    /// <summary>Takes the inputs and adds the output; rolls back when an input runs short or the output doesn't fit.</summary>
    public bool Craft(Recipe r)
    {
        if (!CanCraft(r)) return false;
        // The snapshot is taken before any input is removed, so the slots can be restored when an
        // input runs short or the output does not fit.
        var backup = (Stack[])Slots.Clone();
        // Two inputs that match the same items can pass CanCraft and still run short here.
        foreach (var (id, n) in r.In)
            if (!Take(id, n)) { Array.Copy(backup, Slots, Size); return false; }
        // Any leftover output means the craft failed. The slots are restored from the snapshot so
        // that no inputs are lost.
        if (Add(r.Out, r.Count) > 0)
        {
            Array.Copy(backup, Slots, Size);
            return false;
        }
        return true;
    }
}
