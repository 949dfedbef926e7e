using System;
using Artisan_Mastery;
using MinoNex;
using UnityEngine;

namespace Example;

/// <summary>
/// The host's part: loads the plug-in as the loader does, lays out creatures and ships, and fires a
/// ship's cannon as the game does. Each layout stands far from the last, so no shot reaches another.
/// </summary>
public static class Scene
{
    private static float lastPlace;

    /// <summary>Like the loader: adds the plug-in to a GameObject, which runs its Awake.</summary>
    public static Plugin Load() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    public static Vector3 Place() => new(lastPlace += 1000f, 0f, 0f);

    public static T Creature<T>(Vector3 position, float health, int level = 1) where T : Character, new()
    {
        T creature = ZNetScene.Spawn("Creature(Clone)", position, "character").AddComponent<T>();
        creature.m_health = health;
        creature.m_level = level;
        return creature;
    }

    public static Character Creature(Vector3 position, float health, int level = 1) =>
        Creature<Character>(position, health, level);

    /// <summary>A ship at the place with a cannon there that faces +z.</summary>
    public static CannonFireRoot Ship(Vector3 position, out Transform ship)
    {
        ship = ZNetScene.Spawn("Ship(Clone)", position).transform;
        return ZNetScene.Spawn("Cannon(Clone)", position, parent: ship).AddComponent<CannonFireRoot>();
    }

    public static Destructible Piece(Vector3 position, Transform? ship = null) =>
        ZNetScene.Spawn("Piece(Clone)", position, "piece", ship).AddComponent<Destructible>();

    /// <summary>Fires the ammo ("stone", "bomb", ...) and runs the engine until the shot and its blast are done.</summary>
    public static void Fire(CannonFireRoot cannon, string ammo)
    {
        cannon.SpawnProjectileServer($"projectile_cannonball_{ammo}_DO");
        for (int step = 0; step < 100; step++) Physics.Simulate(0.02f);
    }

    /// <summary>Lays out a ship and a creature 10 m in front of its cannon, readies the creature, and fires.</summary>
    public static T Shoot<T>(string ammo, float health, Action<T>? ready = null, int level = 1) where T : Character, new()
    {
        Vector3 place = Place();
        CannonFireRoot cannon = Ship(place, out _);
        T target = Creature<T>(place + new Vector3(0f, 0f, 10f), health, level);
        ready?.Invoke(target);
        Fire(cannon, ammo);
        return target;
    }

    /// <summary>
    /// Fires the ammo at a rock 5 m in front of the cannon, beside a piece of the firing ship and a
    /// piece of another ship; each has 100 health.
    /// </summary>
    public static (Destructible Own, Destructible Other, Destructible Rock) BesideOwnShip(string ammo)
    {
        Vector3 place = Place();
        CannonFireRoot cannon = Ship(place, out Transform ship);
        Destructible own = Piece(place + new Vector3(1.5f, 0f, 4f), ship);
        Ship(place + new Vector3(-1.5f, 0f, 5.5f), out Transform other);
        Destructible others = Piece(place + new Vector3(-1.5f, 0f, 5.5f), other);
        Destructible rock = Piece(place + new Vector3(0f, 0f, 5f));
        Fire(cannon, ammo);
        return (own, others, rock);
    }

    /// <summary>A cannon 10 m in front of a creature, with a second 2.5 m beside it and a third 6 m away.</summary>
    public static (CannonFireRoot Cannon, Character Struck, Character Beside, Character Beyond) Targets(float health)
    {
        Vector3 place = Place();
        return (Ship(place, out _), Creature(place + new Vector3(0f, 0f, 10f), health),
            Creature(place + new Vector3(2.5f, 0f, 10f), health), Creature(place + new Vector3(6f, 0f, 10f), health));
    }
}
