/*
 * A shot's prefab name gives its kind, and the kind picks an area radius and a share of the
 * target's maximum health, which boss, rarity and star rules then reduce; the damage side turns
 * that share into an amount and splits it into damage types. Bind must run first, since every
 * reader dereferences the entries it assigns. All percentages are stored as 0 to 100 and scaled by
 * 0.01 where read.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MinoNex;

internal static class CannonBalance
{
    /// <summary>
    /// Set only by Bind and null until then.
    /// </summary>
    private static ConfigEntry<float> stone = null!, grausten = null!, iron = null!, blackmetal = null!;
    private static ConfigEntry<float> impact = null!, blast = null!;
    private static ConfigEntry<float> stoneRadius = null!, graustenRadius = null!, ironRadius = null!;
    private static ConfigEntry<float> blackmetalRadius = null!, bombRadius = null!;
    private static ConfigEntry<float> areaShare = null!, innerRadius = null!, edgeShare = null!;
    private static ConfigEntry<float> bossShare = null!, bossCap = null!, starDampening = null!;
    private static ConfigEntry<float> magic = null!, rare = null!, unique = null!;

    internal static void Bind(ConfigFile config)
    {
        // Every percentage is admin-only and clamped to 0 to 100, so a share never goes negative
        // or past the whole.
        ConfigEntry<float> Percent(string section, string name, float value, string description) =>
            config.Bind(section, name, value, new ConfigDescription(description,
                new AcceptableValueRange<float>(0f, 100f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        // Radii are clamped to 0.1 to 50, which keeps the divide in Splash away from zero for
        // configured radii.
        ConfigEntry<float> Radius(string name, float value) =>
            config.Bind("Radius in metres", name, value,
                new ConfigDescription("Radius for character hits. The original damage to props is not scaled.",
                    new AcceptableValueRange<float>(0.1f, 50f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

        stone = Percent("Damage percentages", "Stone", 20f,
            "Direct damage as a percentage of the target's maximum health before resistances.");
        grausten = Percent("Damage percentages", "Grausten", 25f,
            "Direct damage as a percentage of the target's maximum health before resistances.");
        iron = Percent("Damage percentages", "Iron", 35f,
            "Direct damage as a percentage of the target's maximum health before resistances.");
        blackmetal = Percent("Damage percentages", "Blackmetal", 50f,
            "Direct damage as a percentage of the target's maximum health before resistances.");
        impact = Percent("Damage percentages", "Bomb impact", 15f,
            "Direct damage as a percentage of the target's maximum health before resistances.");
        blast = Percent("Damage percentages", "Bomb explosion", 40f,
            "Direct damage as a percentage of the target's maximum health before resistances.");

        stoneRadius = Radius("Stone", 3f);
        graustenRadius = Radius("Grausten", 3.5f);
        ironRadius = Radius("Iron", 4f);
        blackmetalRadius = Radius("Blackmetal", 5f);
        bombRadius = Radius("Bomb explosion", 8f);

        areaShare = Percent("Area percentages", "Splash damage", 60f,
            "Percent of direct damage for targets struck only by the area.");
        innerRadius = Percent("Area percentages", "Full damage radius", 50f,
            "Percent of the radius before linear falloff begins.");
        edgeShare = Percent("Area percentages", "Edge damage", 40f,
            "Percent of splash damage remaining at the outer edge.");

        bossShare = Percent("Target percentages", "Boss damage", 20f,
            "Percent of the ammo's normal damage used against bosses.");
        bossCap = Percent("Target percentages", "Boss per shot cap", 10f,
            "Maximum percent of a boss's maximum health per shot, before resistances.");
        starDampening = Percent("Target percentages", "Denominator added per star", 15f,
            "Added to the damage denominator per non-boss star. 15 means divide by 1.15 at one star.");

        magic = Percent("Target percentages", "Magic creature damage", 80f,
            "Percent of normal damage dealt to a magic creature.");
        rare = Percent("Target percentages", "Rare creature damage", 65f,
            "Percent of normal damage dealt to a rare creature.");
        unique = Percent("Target percentages", "Unique creature damage", 50f,
            "Percent of normal damage dealt to a unique creature.");
    }

    /// <summary>
    /// The basic ball counts as blackmetal; any other prefab is None, which callers treat as not a
    /// cannon shot.
    /// </summary>
    internal static CannonHit ProjectileKind(Projectile projectile) => Utils.GetPrefabName(projectile.gameObject) switch
    {
        "projectile_cannonball_stone_DO" => CannonHit.Stone,
        "projectile_cannonball_grausten_DO" => CannonHit.Grausten,
        "projectile_cannonball_iron_DO" => CannonHit.Iron,
        "projectile_cannonball_blackmetal_DO" or "projectile_cannonball_basic_DO" => CannonHit.Blackmetal,
        "projectile_cannonball_bomb_DO" => CannonHit.BombImpact,
        _ => CannonHit.None
    };

    /// <summary>
    /// Relies on the cannon kinds forming one contiguous range of values from Stone to
    /// BombAreaBlast, written into the hit's type field by Mark; a null hit is not a cannon hit.
    /// </summary>
    internal static bool IsCannon(HitData hit) => hit is not null && (CannonHit)hit.m_hitType >= CannonHit.Stone && (CannonHit)hit.m_hitType <= CannonHit.BombAreaBlast;
    internal static bool IsBombBlast(Aoe area) => Utils.GetPrefabName(area.gameObject) == "aoe_cannonball_bomb_DO";
    /// <summary>
    /// Only bosses or wild creatures that are neither players nor tamed get the health-based
    /// damage.
    /// </summary>
    internal static bool IsHostile(Character target) => !target.IsPlayer() && !target.IsTamed() && (target.IsBoss() || PassiveTree.EnemyDifficulty.IsWild(target));

    /// <summary>
    /// Both bomb kinds, and anything not listed, use the bomb explosion radius.
    /// </summary>
    internal static float AreaRadius(CannonHit kind) => kind switch
    {
        CannonHit.Stone => stoneRadius.Value,
        CannonHit.Grausten => graustenRadius.Value,
        CannonHit.Iron => ironRadius.Value,
        CannonHit.Blackmetal => blackmetalRadius.Value,
        _ => bombRadius.Value
    };

    /// <summary>
    /// Returns the fraction of direct damage an area-only target takes, from its distance divided
    /// by the radius.
    /// </summary>
    internal static float Splash(Vector3 center, Character target, float radius)
    {
        float distance = Vector3.Distance(center, target.GetCenterPoint()) / radius;
        float full = innerRadius.Value * 0.01f;
        // Lerp clamps its factor, so targets inside the full-damage radius keep 1 and those at or
        // past the edge keep the edge share; the equality test avoids dividing by zero when full
        // is 100%. With defaults, a target at 0.75 of the radius gives t = 0.5, falloff 0.7, and
        // 0.6 × 0.7 = 0.42.
        float falloff = full == 1f ? 1f : Mathf.Lerp(1f, edgeShare.Value * 0.01f, (distance - full) / (1f - full));
        return areaShare.Value * 0.01f * falloff;
    }

    internal static float HealthShare(Character target, CannonHit kind)
    {
        // Both bomb blast kinds fall to the default branch and use the explosion percentage.
        float value = kind switch { CannonHit.Stone => stone.Value, CannonHit.Grausten => grausten.Value,
            CannonHit.Iron => iron.Value, CannonHit.Blackmetal => blackmetal.Value,
            CannonHit.BombImpact => impact.Value, _ => blast.Value };

        // Bosses return from this branch, so rarity and star rules apply only to other creatures.
        if (target.IsBoss())
        {
            float share = bossShare.Value * 0.01f;
            float cap = bossCap.Value;
            // The cap is lowered by what the bomb's impact could deal. Defaults: impact 15 × 0.2 =
            // 3, cap 10 − 3 = 7, blast 40 × 0.2 = 8, so the blast gives 7% and impact plus blast
            // stay within 10%.
            if (kind == CannonHit.BombDirectBlast) cap = Mathf.Max(0f, cap - Mathf.Min(cap, impact.Value * share));
            return Mathf.Min(cap, value * share) * 0.01f;
        }

        float multiplier = PassiveTree.CreatureRarity.Of(target) switch
        {
            PassiveTree.ItemRarity.Magic => magic.Value * 0.01f,
            PassiveTree.ItemRarity.Rare => rare.Value * 0.01f,
            PassiveTree.ItemRarity.Unique => unique.Value * 0.01f,
            _ => 1f
        };
        // Level 1 means no stars, so the count never goes negative. Example: iron 35% against a
        // rare creature at level 3 gives 0.35 × 0.65 / (1 + 0.15 × 2) = 0.175.
        int extraStars = Mathf.Max(0, target.GetLevel() - 1);
        return value * 0.01f * multiplier / (1f + starDampening.Value * 0.01f * extraStars);
    }

    /// <summary>
    /// Each split sums to the input: stone 5/6 + 1/6, grausten 0.8 + 0.2, bomb blasts 0.4 + 0.2 +
    /// 0.4; iron, blackmetal and bomb impact are all blunt.
    /// </summary>
    internal static HitData.DamageTypes DamageMix(CannonHit kind, float damage) => kind switch
    {
        CannonHit.Stone => new HitData.DamageTypes { m_blunt = damage * (5f / 6f), m_pierce = damage * (1f / 6f) },
        CannonHit.Grausten => new HitData.DamageTypes { m_blunt = damage * 0.8f, m_pierce = damage * 0.2f },
        CannonHit.BombDirectBlast or CannonHit.BombAreaBlast => new HitData.DamageTypes
            { m_blunt = damage * 0.4f, m_pierce = damage * 0.2f, m_fire = damage * 0.4f },
        _ => new HitData.DamageTypes { m_blunt = damage }
    };
}
