/*
 * Checks enchanted item ids written as base@ followed by letter/level pairs. The tests cover
 * building and parsing ids, describing them, deriving stats, seeded rolls, and which items can
 * take enchants.
 */
using System.Collections.Generic;
using Xunit;

namespace Stratum.Core.Tests;

public class EnchantsTests
{
    [Fact]
    public void An_enchanted_sword_id_round_trips_and_hits_harder()
    {
        string id = Enchants.Make("iron_sword", new Dictionary<char, int> { ['u'] = 1, ['s'] = 3 });
        // Make writes the pairs sorted by code, so u1, s3 becomes s3u1.
        Assert.Equal("iron_sword@s3u1", id);
        Assert.Equal(new Dictionary<char, int> { ['s'] = 3, ['u'] = 1 }, Enchants.Parse(id));
        Assert.Equal(3, Enchants.Level(id, 's'));
        Assert.Equal(0, Enchants.Level(id, 'e'));
        Assert.Equal("iron_sword", Enchants.BaseOf(id));
        // Describe lists names with Roman levels in code order.
        Assert.Equal("Keen Edge III, Lasting I", Enchants.Describe(Enchants.Parse(id)));
        var d = Enchants.Derive(id);
        Assert.Equal(10.75f, d.Damage);
        Assert.Equal("Iron Sword (Keen Edge III, Lasting I)", d.Name);
        Assert.False(d.Creative);
        // Deriving must not change the base item's definition.
        Assert.Null(Items.Get("iron_sword").Enchants);
    }

    [Fact]
    public void Make_clamps_drops_zero_levels_and_replaces_an_old_suffix()
    {
        // Levels are clamped to the kind's maximum (9 becomes 5), and a new map replaces the old
        // suffix. A null map returns the id unchanged.
        Assert.Equal("bow@w5", Enchants.Make("bow@w1", new Dictionary<char, int> { ['w'] = 9 }));
        Assert.Equal("bow@", Enchants.Make("bow", new Dictionary<char, int> { ['w'] = 0 }));
        Assert.Equal("bow@w1", Enchants.Make("bow@w1", new Dictionary<char, int>()));
        Assert.Equal("bow", Enchants.Make("bow", null));
    }

    [Fact]
    public void Parse_skips_bad_pairs_clamps_and_keeps_the_last_repeat()
    {
        // z is unknown and skipped, e0 is dropped, s9 clamps to 5, the repeated f keeps 2, and the
        // trailing q with no level is ignored.
        Assert.Equal(new Dictionary<char, int> { ['s'] = 5, ['f'] = 2 }, Enchants.Parse("x@s9z3e0f1f2q"));
        Assert.Empty(Enchants.Parse("stone"));
        Assert.Empty(Enchants.Parse(null));
        Assert.Null(Enchants.BaseOf(null));
        Assert.Equal("stone", Enchants.BaseOf("stone"));
    }

    [Fact]
    public void Derive_refuses_ill_fitting_or_empty_enchants_but_books_take_any()
    {
        // Derive returns null for a kind that does not fit the item, an id with no enchants, an
        // unknown code, or an unknown base.
        Assert.Null(Enchants.Derive("iron_sword@g1"));
        Assert.Null(Enchants.Derive("iron_sword"));
        Assert.Null(Enchants.Derive("iron_sword@z1"));
        Assert.Null(Enchants.Derive("nothing@s1"));
        // One level of e raises the iron pickaxe's Speed to 9.1.
        Assert.Equal(9.1f, Enchants.Derive("iron_pickaxe@e1").Speed, 4);
        // Books accept any kind, stack to 1, and keep "book" as Base.
        var book = Enchants.Derive("book@g2");
        Assert.Equal("Enchanted Book (Soft Landing II)", book.Name);
        Assert.Equal(1, book.MaxStack);
        Assert.Equal("book", book.Base);
    }

    [Fact]
    public void Roll_is_seeded_and_gives_only_fitting_kinds_within_their_max()
    {
        var bow = Items.Get("bow");
        // The same item, power and seed give the same result.
        Assert.Equal(Enchants.Roll(bow, 30, 5), Enchants.Roll(bow, 30, 5));
        for (int seed = 0; seed < 40; seed++)
        {
            var got = Enchants.Roll(bow, 30, seed);
            Assert.InRange(got.Count, 1, 2);
            foreach (var (code, level) in got)
            {
                Assert.Contains(code, "wu");
                Assert.InRange(level, 1, Enchants.Find(code).Max);
            }
            // Boots at power 10 always get exactly one enchant across these seeds.
            Assert.Single(Enchants.Roll(Items.Get("iron_boots"), 10, seed));
        }
        // An item that cannot be enchanted rolls nothing.
        Assert.Empty(Enchants.Roll(Items.Get("stick"), 30, 1));
    }

    [Fact]
    public void CanEnchant_takes_plain_books_and_wearing_items_only()
    {
        Assert.True(Enchants.CanEnchant(Items.Get("book")));
        Assert.True(Enchants.CanEnchant(Items.Get("wood_pickaxe")));
        // A book that already carries an enchant cannot be enchanted again.
        Assert.False(Enchants.CanEnchant(Items.Get("book@s1")));
        Assert.False(Enchants.CanEnchant(Items.Get("stick")));
        Assert.False(Enchants.CanEnchant(null));
    }
}
