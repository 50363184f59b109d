using System;
using System.Collections.Generic;
using System.Text;

namespace Stratum.Core
{
    // an enchanted item is an item id of its own: the base id plus an optional `@`
    // suffix of <code><level> pairs. Make builds such an id, Parse reads it back,
    // and Derive builds the enchanted item from it.
    public static class Enchants
    {
        /// <summary>
        /// Code is one character and levels are one digit, which is why Max must stay at most 9.
        /// </summary>
        public sealed class Kind { public char Code; public string Name; public int Max; public Func<ItemDef, bool> Fits; }
        // the kinds, in canonical order, with the items each one fits
        public static readonly Kind[] All =
        {
            new Kind { Code = 's', Name = "Keen Edge", Max = 5, Fits = d => Weapon(d) },
            new Kind { Code = 'e', Name = "Swiftness", Max = 5, Fits = d => Digger(d) },
            new Kind { Code = 'f', Name = "Bounty", Max = 3, Fits = d => d.Tool == Tool.Pickaxe || d.Tool == Tool.Shovel },
            new Kind { Code = 'w', Name = "Draw Weight", Max = 5, Fits = d => d.Ranged },
            new Kind { Code = 'p', Name = "Warding", Max = 4, Fits = d => d.ArmourSlot >= 0 },
            new Kind { Code = 'g', Name = "Soft Landing", Max = 4, Fits = d => d.ArmourSlot == 3 },
            new Kind { Code = 'u', Name = "Lasting", Max = 3, Fits = d => Wears(d) },
        };
        static bool Weapon(ItemDef d) { return d.Tool == Tool.Sword || d.Tool == Tool.Axe; }
        static bool Digger(ItemDef d) { return d.Tool == Tool.Pickaxe || d.Tool == Tool.Axe || d.Tool == Tool.Shovel || d.Tool == Tool.Hoe; }
        static bool Wears(ItemDef d) { return d.Durability > 0; }
        /// <summary>
        /// Linear search; returns null for unknown codes, and callers must handle that.
        /// </summary>
        public static Kind Find(char c) { foreach (var k in All) if (k.Code == c) return k; return null; }
        // strips the enchantment suffix; null passes through
        public static string BaseOf(string id) { int i = id == null ? -1 : id.IndexOf('@'); return i < 0 ? id : id.Substring(0, i); }
        public static Dictionary<char, int> Parse(string id)
        {
            var d = new Dictionary<char, int>();
            int at = id == null ? -1 : id.IndexOf('@');
            if (at < 0) return d;
            // Reads pairs; a trailing odd character is ignored. Levels below 1 or unknown codes
            // are skipped, and values over Max are clamped: "@s9" gives s=5.
            for (int i = at + 1; i + 1 < id.Length; i += 2)
            {
                var k = Find(id[i]); int v = id[i + 1] - '0';
                // A repeated code keeps its last level.
                if (k != null && v >= 1) d[k.Code] = Math.Min(k.Max, v);
            }
            return d;
        }
        // canonical form: fixed code order so one combination is one id
        public static string Make(string baseId, Dictionary<char, int> e)
        {
            // Returns baseId unchanged, suffix included, when e is empty.
            if (e == null || e.Count == 0) return baseId;
            var sb = new StringBuilder(BaseOf(baseId)).Append('@');
            // Zero or negative levels are dropped, so Make({s:0}) gives "base@" with nothing after
            // it.
            foreach (var k in All) { int v; if (e.TryGetValue(k.Code, out v) && v > 0) sb.Append(k.Code).Append((char)('0' + Math.Min(k.Max, v))); }
            return sb.ToString();
        }
        public static int Level(string id, char code) { int v; return Parse(id).TryGetValue(code, out v) ? v : 0; }
        static readonly string[] Roman = { "", "I", "II", "III", "IV", "V" };
        public static string Describe(Dictionary<char, int> e)
        {
            var parts = new List<string>();
            // Roman is indexed up to V; levels are clamped to 5, which matches the largest Max.
            foreach (var k in All) { int v; if (e.TryGetValue(k.Code, out v)) parts.Add(k.Name + " " + Roman[Math.Min(5, v)]); }
            return string.Join(", ", parts);
        }
        // the item an enchanted id denotes; null when the id is not enchanted, carries
        // no valid levels, or names a kind that doesn't fit the base item
        public static ItemDef Derive(string id)
        {
            var b = Items.Get(BaseOf(id));
            // b.Id == id means the id had no suffix.
            if (b == null || b.Id == id) return null;
            var e = Parse(id);
            if (e.Count == 0) return null;
            bool book = b.Id == "book";
            // Books accept any kind; otherwise every kind must fit the base. Find cannot return
            // null here because Parse keeps only known codes.
            foreach (var k in e.Keys) if (!book && !Find(k).Fits(b)) return null;
            // A copy, so the base definition is never changed.
            var d = b.MemberwiseCopy();
            d.Id = id; d.Creative = false; d.Enchants = e; d.Base = b.Id;
            d.Name = (book ? "Enchanted Book" : b.Name) + " (" + Describe(e) + ")";
            if (book) d.MaxStack = 1;
            // gameplay = base + per-level delta for damage and speed
            int l;
            // Example: base damage 4 with Keen Edge III gives 4 + 3.75 = 7.75.
            if (e.TryGetValue('s', out l)) d.Damage = b.Damage + 1.25f * l;
            // Example: speed 2 with Swiftness II gives 2 * 1.6 = 3.2.
            if (e.TryGetValue('e', out l)) d.Speed = b.Speed * (1f + 0.3f * l);
            return d;
        }
        // pure table roll for an offer: the same seed always gives the same result
        public static Dictionary<char, int> Roll(ItemDef item, int levels, int seed)
        {
            var rng = new Random(seed);
            var pool = new List<Kind>();
            bool book = item.Id == "book";
            foreach (var k in All) if (book || k.Fits(item)) pool.Add(k);
            var got = new Dictionary<char, int>();
            if (pool.Count == 0) return got;
            // One kind is always given; 20+ levels add a 50% chance of a second, and 30+ a 35%
            // chance of a third.
            int n = 1 + (levels >= 20 && rng.NextDouble() < 0.50 ? 1 : 0) + (levels >= 30 && rng.NextDouble() < 0.35 ? 1 : 0);
            for (int i = 0; i < n && pool.Count > 0; i++)
            {
                // A kind is removed once drawn, so no code repeats in one roll.
                var k = pool[rng.Next(pool.Count)]; pool.Remove(k);
                float q = levels / 30f;
                // Example: Max 5, levels 30, factor 0.6..1.2 gives 3..6, clamped to 3..5; low
                // levels still give at least 1.
                int v = Math.Max(1, Math.Min(k.Max, (int)Math.Round(k.Max * q * (0.6 + rng.NextDouble() * 0.6))));
                got[k.Code] = v;
            }
            return got;
        }
        // only unenchanted books and items with durability can be enchanted
        public static bool CanEnchant(ItemDef d) { return d != null && d.Enchants == null && (d.Id == "book" || d.Durability > 0); }
    }
}
