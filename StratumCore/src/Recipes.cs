/*
 * Item definitions, inventory stacks and crafting recipes held as plain data; stacks and recipes
 * refer to items by string id.
 */
using System.Collections.Generic;

namespace Stratum.Core {
    public sealed class ItemDef {
        public string Id, Name;
        public byte Block;                 // what it places/is made from
        /// <summary>
        /// MemberwiseClone is shallow, so a copy shares its Enchants dictionary with the original.
        /// </summary>
        public ItemDef MemberwiseCopy() { return (ItemDef)MemberwiseClone(); }
        public Tool Tool;
        public int Tier, Durability;
        public float Speed = 1, Damage = 1;
        public int MaxStack = 64;
        public int Food; public float Saturation;
        public int Armour, ArmourSlot = -1;
        public bool Ranged, Drink, Creative = true;
        public Dictionary<char, int> Enchants;
        public string Base;
        /// <summary>
        /// Gives the level for enchantment c, or 0 when Enchants is null or has no entry for c.
        /// </summary>
        public int Ench(char c) { int l; return Enchants != null && Enchants.TryGetValue(c, out l) ? l : 0; }
    }

    public struct Stack {
        public string Item;       // item id, not a block id
        public int Count, Wear;
        public static readonly Stack None = default;
        /// <summary>
        /// A default Stack such as None has a null Item, so it is empty; a Count of zero or less
        /// also counts as empty.
        /// </summary>
        public bool Empty { get { return Item == null || Count <= 0; } }
        public Stack(string item, int count) { Item = item; Count = count; Wear = 0; }
    }

    public sealed class Recipe {
        public string Out;
        public int Count;
        public (string item, int count)[] In;
        public string Station;
    }
}
