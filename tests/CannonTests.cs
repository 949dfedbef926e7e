/*
 * Drives the plug-in end to end through the Scene helpers and checks the health each target is
 * left with against worked shares of its maximum health. The static constructor clears the BepInEx
 * folder before the single load, so the settings file is written fresh with defaults. Tests that
 * change shared state, either the settings file or the Game statics, restore it in finally blocks.
 * This matters because the patches and settings stay in force for every later test, and the
 * assembly runs its tests one at a time.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Example;
using PassiveTree;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinoNex.Tests;

/// <summary>
/// Each test runs through the plug-in as the host loads it: once a run, since Harmony's patches are
/// process-wide, and with the default settings.
/// </summary>
public class CannonTests
{
    private static readonly Plugin plugin;

    static CannonTests()
    {
        // A settings file left by an earlier run would be read on load and replace the defaults
        // that every expected number here assumes.
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        plugin = Scene.Load();
    }

    [Fact]
    public void LoadBindsEverySettingAndTheFileChangesTheNextLoad()
    {
        // The settings are found by reflection over CannonBalance's private static fields, so
        // every bound ConfigEntry<float> is counted whatever its name.
        ConfigEntry<float>[] settings = typeof(CannonBalance).GetFields(BindingFlags.NonPublic | BindingFlags.Static)
            .Select(field => field.GetValue(null)).OfType<ConfigEntry<float>>().ToArray();
        Assert.Equal(20, settings.Length);
        Assert.Equal(4, settings.Select(setting => setting.Section).Distinct().Count());
        Assert.All(settings, setting =>
        {
            Assert.Equal(setting.DefaultValue, setting.Value);
            Assert.IsType<AcceptableValueRange<float>>(setting.Description.AcceptableValues);
            Assert.True(setting.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().IsAdminOnly);
        });

        string path = plugin.Config.ConfigFilePath;
        // The replacements rely on Save's "Key = value" layout. Iron goes to 50 and Stone to 500,
        // which is above its maximum.
        File.WriteAllText(path, File.ReadAllText(path).Replace("Iron = 35", "Iron = 50").Replace("Stone = 20", "Stone = 500"));
        try
        {
            CannonBalance.Bind(new ConfigFile(path));
            // With Iron at 50, an iron shot takes 50% of 1000 and leaves 500.
            Assert.Equal(500f, Scene.Shoot<Character>("iron", 1000f).GetHealth(), 2);
            // 500 is clamped to 100: the whole of its health.
            Assert.Equal(0f, Scene.Shoot<Character>("stone", 1000f).GetHealth(), 2);
            // Bind set the value, the setter clamped it and then saved, so the file now holds the
            // clamped 100 instead of 500.
            Assert.Contains("Stone = 100", File.ReadAllText(path));
        }
        finally
        {
            // With the file gone, the new ConfigFile reads nothing, so binding again restores the
            // defaults for later tests and writes the file back.
            File.Delete(path);
            CannonBalance.Bind(new ConfigFile(path));
        }
    }

    [Fact]
    public void DirectHitTakesTheAmmoShareInItsMixAlongTheShot()
    {
        // Iron takes 35% of maximum health (350 of 1000) and stone 20% (200).
        Assert.Equal(650f, Scene.Shoot<Character>("iron", 1000f).GetHealth(), 2);
        Character struck = Scene.Shoot<Character>("stone", 1000f);
        Assert.Equal(800f, struck.GetHealth(), 2);
        HitData hit = struck.m_lastHit!;
        // Stone's 200 is split five to one between blunt and pierce.
        Assert.Equal(200f * 5f / 6f, hit.m_damage.m_blunt, 2);
        Assert.Equal(200f / 6f, hit.m_damage.m_pierce, 2);
        Assert.Equal(30f, hit.m_pushForce);
        // The hit points along the shot, which is +z here.
        Assert.Equal(1f, hit.m_dir.z, 3);
    }

    [Fact]
    public void SplashFallsOffWithDistanceAndStopsAtTheRadius()
    {
        (var cannon, Character struck, Character beside, Character beyond) = Scene.Targets(1000f);
        Scene.Fire(cannon, "iron");
        Assert.Equal(650f, struck.GetHealth(), 2);
        // 2.5 m of the 4 m radius: 60% of the iron share, less 15% of falloff.
        Assert.Equal(1000f - 350f * 0.6f * 0.85f, beside.GetHealth(), 2);
        // At 6 m, outside the 4 m radius, no hit reached this creature at all, so m_lastHit stays
        // null rather than holding a zero hit.
        Assert.Null(beyond.m_lastHit);
    }

    [Fact]
    public void BombImpactsThenBlastsFromTheImpactPoint()
    {
        (var cannon, Character struck, _, Character beyond) = Scene.Targets(1000f);
        Character tamed = Scene.Creature(struck.transform.position + new Vector3(-1.5f, 0f, 0f), 1000f);
        tamed.m_tamed = true;
        Scene.Fire(cannon, "bomb");
        // The bomb's 150 impact share and its 400 explosion share both land on the struck
        // creature.
        Assert.Equal(1000f - 150f - 400f, struck.GetHealth(), 2);
        Assert.Equal(160f, struck.m_lastHit!.m_damage.m_fire, 2);
        // The last hit carries 160 fire, yet the creature is not left burning.
        Assert.Equal(0f, struck.m_burning);
        // 6 m of the 8 m blast radius: 60% of the explosion share, less 30% of falloff.
        Assert.Equal(1000f - 400f * 0.6f * 0.7f, beyond.GetHealth(), 2);
        // The game's own damage of the shot and the blast, 40 and 50 blunt; their fire burns.
        Assert.Equal(910f, tamed.GetHealth(), 2);
        Assert.Equal(90f, tamed.m_burning, 2);

        Character boss = Scene.Shoot<Character>("bomb", 10000f, creature => creature.m_boss = true);
        // On a boss of 10000 health, the impact takes 300 and the blast 700; the blast is the last
        // hit, at 700 in total.
        Assert.Equal(10000f - 300f - 700f, boss.GetHealth(), 2);
        Assert.Equal(700f, boss.m_lastHit!.m_damage.GetTotalDamage(), 2);
    }

    [Fact]
    public void BossesAndRareCreaturesTakeSmallerShares()
    {
        // A boss takes 700 of 10000, which is 7%; a magic creature takes 280 of 1000, which is 35%
        // × 80%.
        Assert.Equal(10000f - 700f, Scene.Shoot<Character>("iron", 10000f, creature => creature.m_boss = true).GetHealth(), 2);
        Assert.Equal(1000f - 280f, Scene.Shoot<Character>("iron", 1000f,
            creature => CreatureRarity.Set(creature, ItemRarity.Magic)).GetHealth(), 2);
        // 35% × 65% over 1 + 2 stars × 15%.
        Assert.Equal(1000f - 175f, Scene.Shoot<Character>("iron", 1000f,
            creature => CreatureRarity.Set(creature, ItemRarity.Rare), 3).GetHealth(), 2);
        Assert.Equal(1000f - 175f, Scene.Shoot<Character>("iron", 1000f,
            creature => CreatureRarity.Set(creature, ItemRarity.Unique)).GetHealth(), 2);
    }

    [Fact]
    public void PlayersTamedCreaturesAndOtherPeersGetNoCannonDamage()
    {
        Assert.Equal(1000f, Scene.Shoot<Player>("iron", 1000f).GetHealth());
        Character tamed = Scene.Shoot<Character>("iron", 1000f, creature => creature.m_tamed = true);
        Assert.Equal(1000f, tamed.GetHealth());

        // This hit is built by hand with CannonHit's type and a radius. The tamed creature loses
        // no health from it, and the hit's push is cleared to 0.
        HitData marked = new() { m_hitType = (HitData.HitType)CannonHit.Iron, m_radius = 1f, m_pushForce = 30f };
        tamed.Damage(marked);
        Assert.Equal(1000f, tamed.GetHealth());
        Assert.Equal(0f, marked.m_pushForce);

        Character remote = Scene.Creature(Scene.Place(), 1000f);
        // The creature's ZDO owner is set to 2. The marked hit carries no damage of its own, so
        // its total staying at 0 shows that no share was added for this creature.
        remote.GetComponent<ZNetView>().GetZDO().m_owner = 2L;
        HitData elsewhere = new() { m_hitType = (HitData.HitType)CannonHit.Iron, m_radius = 1f };
        remote.Damage(elsewhere);
        Assert.Equal(0f, elsewhere.m_damage.GetTotalDamage());
    }

    [Fact]
    public void GameModifiersApplyToOrdinaryHitsAlone()
    {
        (Game.m_worldLevel, Game.instance.m_difficultyScale, Game.m_playerDamageRate) = (2, 1.5f, 2f);
        try
        {
            // The iron shot ignores every modifier and still takes 350 of 1000.
            Assert.Equal(650f, Scene.Shoot<Character>("iron", 1000f, creature => creature.m_staggering = true).GetHealth(), 2);
            Character struck = Scene.Creature(Scene.Place(), 1000f);
            struck.m_staggering = true;
            struck.Damage(new HitData { m_damage = new() { m_blunt = 100f, m_fire = 10f } });
            // Stagger × 2, world level 2 armour ÷ 2, difficulty × 1.5, damage rate × 2; the fire burns.
            Assert.Equal(700f, struck.GetHealth(), 2);
            Assert.Equal(10f, struck.m_burning, 2);
        }
        finally
        {
            (Game.m_worldLevel, Game.instance.m_difficultyScale, Game.m_playerDamageRate) = (0, 1f, 1f);
        }
    }

    [Fact]
    public void CannonHitSettlesATinyRemainderToZero() =>
        Assert.Equal(0f, Scene.Shoot<Character>("iron", 10000f, creature => creature.SetHealth(3500.005f)).GetHealth());

    [Fact]
    public void ShotSparesItsOwnShipButNotOthers()
    {
        (Destructible own, Destructible other, Destructible rock) = Scene.BesideOwnShip("stone");
        // A stone landing on a rock beside the firing ship leaves that ship's piece whole, while
        // the other ship's piece and the rock drop to 20.
        Assert.Equal(100f, own.m_health);
        Assert.Equal(20f, other.m_health);
        Assert.Equal(20f, rock.m_health);
        // The bomb's blast does not spare the firing ship: its piece loses health.
        Assert.True(Scene.BesideOwnShip("bomb").Own.m_health < 100f);
    }
}
