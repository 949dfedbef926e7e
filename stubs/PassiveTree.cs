// Stand-in for the PassiveTree plug-in (Harmony id treextr.pathofvalheiman): the rarity that it
// gives a creature, and its test for a wild creature.
using System.Runtime.CompilerServices;

namespace PassiveTree;

public enum ItemRarity { Normal, Magic, Rare, Unique }

public static class CreatureRarity
{
    private static readonly ConditionalWeakTable<Character, object> given = new();

    public static void Set(Character creature, ItemRarity rarity) => given.AddOrUpdate(creature, rarity);

    public static ItemRarity Of(Character creature) =>
        given.TryGetValue(creature, out object? rarity) ? (ItemRarity)rarity : ItemRarity.Normal;
}

public static class EnemyDifficulty
{
    public static bool IsWild(Character creature) => !creature.IsPlayer() && !creature.IsTamed() && !creature.IsBoss();
}
